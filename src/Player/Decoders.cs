/*
 * Finds which video codecs the first graphics adapter can decode in hardware, and at what bit
 * depth, and runs the probe only once, when Current is first read. Detect creates a Direct3D 11
 * device with video support on adapter 0 and collects every decoder profile GUID the video device
 * reports into a set. Takes then tests each codec against that set and against an output surface
 * format, trying P010 (10-bit) before NV12 (8-bit). Any exception is logged, and the result falls
 * back to 8-bit H.264 only.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using Vortice.Direct3D;
using Vortice.Direct3D11;
using Vortice.DXGI;
using static Vortice.Direct3D11.D3D11;
using static Vortice.DXGI.DXGI;

namespace HubDesktop.Player;

/// <summary>
/// Which video codecs the first graphics adapter decodes in hardware, and at what bit depth, read once through
/// the Direct3D 11 video device. If the probe fails, H.264 at 8 bits is assumed and nothing else.
/// </summary>
internal static class Decoders
{
    private static readonly System.Guid H264VldNoFgt = new("1b81be68-a0c7-11d3-b984-00c04f2e73c5");
    private static readonly System.Guid HevcMain = new("5b11d51b-2f4c-4452-bcc3-09f2a1160cc0");
    private static readonly System.Guid HevcMain10 = new("107af0e0-ef1a-4d19-aba8-67a163073d13");
    private static readonly System.Guid Av1Profile0 = new("b8be4ccb-cf53-46ba-8d59-d6b8a6da5d2a");

    /// <summary>
    /// The set lookup comes first, so CheckVideoDecoderFormat is called only for profiles the
    /// device actually lists.
    /// </summary>
    private static bool Takes(HashSet<System.Guid> profiles, ID3D11VideoDevice video, System.Guid profile,
        Format format) => profiles.Contains(profile) && video.CheckVideoDecoderFormat(profile, format);

    /// <summary>
    /// Lazy's default thread-safety mode runs Detect at most once, even when several threads read
    /// Current at the same time.
    /// </summary>
    private static readonly Lazy<Support> Found = new(Detect);

    public static Support Current => Found.Value;

    private static Support Detect()
    {
        try
        {
            using var dxgi = CreateDXGIFactory1<IDXGIFactory1>();
            var result = dxgi.EnumAdapters1(0, out var adapter);
            // With no adapter 0, the fallback is returned without a log entry, unlike the
            // exception path below.
            if (result.Failure) return new Support(H264: 8, Hevc: 0, Av1: 0);
            using (adapter)
            {
                // An empty feature-level list lets Direct3D choose its default levels.
                result = D3D11CreateDevice(adapter, DriverType.Hardware, DeviceCreationFlags.VideoSupport,
                    [], out var device, out _);
                // A failed device creation throws here, and the catch turns that into the logged
                // H.264-only fallback.
                result.CheckError();
                using (device)
                using (var video = device.QueryInterface<ID3D11VideoDevice>())
                {
                    var profiles = new HashSet<System.Guid>();
                    // A profile whose lookup fails is skipped, not treated as an error.
                    for (uint i = 0; i < video.VideoDecoderProfileCount; i++)
                        if (video.GetVideoDecoderProfile(i, out var guid).Success) profiles.Add(guid);
                    // Example: an adapter that lists Av1Profile0 and accepts NV12 but not P010
                    // gives 8.
                    var av1 = Takes(profiles, video, Av1Profile0, Format.P010) ? 10
                        : Takes(profiles, video, Av1Profile0, Format.NV12) ? 8 : 0;
                    // HEVC uses two separate profiles. An adapter that lists only HevcMain with
                    // NV12 gives 8, and one that lists HevcMain10 with P010 gives 10.
                    var hevc = Takes(profiles, video, HevcMain10, Format.P010) ? 10
                        : Takes(profiles, video, HevcMain, Format.NV12) ? 8 : 0;
                    var h264 = Takes(profiles, video, H264VldNoFgt, Format.NV12) ? 8 : 0;
                    var verdict = new Support(av1, hevc, h264);
                    // The adapter is still alive inside its using block, so its description can be
                    // read for the log line.
                    Log.Info($"video decoders: AV1 {av1}, H.265 {hevc}, H.264 {h264} ({adapter.Description1.Description.Trim()})");
                    return verdict;
                }
            }
        }
        catch (Exception e)
        {
            Log.Error("reading the video decoders", e);
            return new Support(H264: 8, Hevc: 0, Av1: 0);
        }
    }

    /// <summary>The bit depths this machine's hardware decodes, zero meaning none.</summary>
    public sealed record Support(int Av1, int Hevc, int H264);
}
