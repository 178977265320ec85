using BitMiracle.LibJpeg.Classic;

namespace HubDesktop.Screenshots;

/// <summary>Baseline JPEG from raw pixels, with APPn segments written as given right after SOI, so
/// UltraHdrJpeg can find and patch its MPF segment in the output. LibJpeg.NET does the coding.</summary>
internal static class JpegEncoder
{
    /// <param name="pixels">BGRA32, or one byte per pixel when <paramref name="gray"/>.</param>
    /// <param name="segments">Complete APPn segments (marker, length, payload).</param>
    public static byte[] Encode(byte[] pixels, int width, int height, bool gray, int quality, byte[][] segments)
    {
        var output = new MemoryStream();
        var jpeg = new jpeg_compress_struct(new jpeg_error_mgr());
        jpeg.jpeg_stdio_dest(output);
        jpeg.Image_width = width;
        jpeg.Image_height = height;
        jpeg.Input_components = gray ? 1 : 3;
        jpeg.In_color_space = gray ? J_COLOR_SPACE.JCS_GRAYSCALE : J_COLOR_SPACE.JCS_RGB;
        jpeg.jpeg_set_defaults();
        jpeg.jpeg_set_quality(quality, true);
        // No JFIF APP0: the given segments are to be the first thing after SOI.
        jpeg.Write_JFIF_header = false;
        jpeg.jpeg_start_compress(true);
        foreach (byte[] segment in segments)
        {
            // The library writes the marker and the length itself from the payload.
            jpeg.jpeg_write_marker(segment[1], segment.Skip(4).ToArray());
        }
        var row = new byte[width * jpeg.Input_components];
        byte[][] rows = [row];
        for (int y = 0; y < height; y++)
        {
            if (gray)
            {
                Buffer.BlockCopy(pixels, y * width, row, 0, width);
            }
            else
            {
                for (int x = 0, source = y * width * 4; x < width; x++, source += 4)
                {
                    row[x * 3] = pixels[source + 2];
                    row[x * 3 + 1] = pixels[source + 1];
                    row[x * 3 + 2] = pixels[source];
                }
            }
            jpeg.jpeg_write_scanlines(rows, 1);
        }
        jpeg.jpeg_finish_compress();
        return output.ToArray();
    }
}
