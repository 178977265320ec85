using System.Numerics;

namespace HubDesktop.Streaming;

/// <summary>
/// Colour primaries, white point and luminance range of an HDR display.
/// </summary>
public sealed record HdrDisplayInfo(
    Vector2 Red,
    Vector2 Green,
    Vector2 Blue,
    Vector2 White,
    float MinLuminance,
    float MaxLuminance,
    float MaxFullFrameLuminance);
