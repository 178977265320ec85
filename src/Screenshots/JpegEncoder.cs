namespace HubDesktop.Screenshots;

/// <summary>Baseline JPEG from raw pixels, with APPn segments written as given right after SOI, so
/// UltraHdrJpeg can find and patch its MPF segment in the output. Filled in by the [screenshot] issue.</summary>
internal static class JpegEncoder
{
    /// <param name="pixels">BGRA32, or one byte per pixel when <paramref name="gray"/>.</param>
    /// <param name="segments">Complete APPn segments (marker, length, payload).</param>
    public static byte[] Encode(byte[] pixels, int width, int height, bool gray, int quality, byte[][] segments) =>
        throw new NotImplementedException("[screenshot]");
}
