using System.Buffers.Text;
using System.Globalization;
using System.Text;

namespace HubDesktop.Screenshots;

/// <summary>
/// A JPEG that still reads as the SDR picture in ordinary software, with a second JPEG appended
/// after it - the gain map that holds its extra brightness. XMP in both and an MPF segment in the
/// primary image tell an HDR-aware viewer where the gain map is and how to apply it.
/// </summary>
internal static class UltraHdrJpeg
{
    public sealed record GainMap(
        // 0 = the map's minimum, 255 = its maximum; one channel, the same for all three -
        // what a player takes as a luminance ratio applied to each of them alike.
        byte[] Pixels,
        // in stops: the gain (the HDR brightness / the SDR picture's brightness there).
        float MinLog2,
        float MaxLog2,
        // Added to both before dividing, so that a quotient of nearly 0 / nearly 0 stays tame.
        float Offset);

    /// <param name="sdrBgra">The picture in the classic range, what a viewer shows without reading the map.</param>
    /// <param name="map">Its gain relative to those pixels; see <see cref="ToneMap.Render"/>.</param>
    /// <param name="quality">For the JPEG the viewer shows.</param>
    /// <param name="mapQuality">For the gain map's JPEG.</param>
    public static byte[] Encode(byte[] sdrBgra, int width, int height, GainMap map, int quality = 93, int mapQuality = 90)
    {
        // The gain map first, as its own little JPEG - the primary image refers to it by length
        // in the MPF segment, so it has to be known before that one's encoded.
        byte[] gainMap = JpegEncoder.Encode(map.Pixels, width, height, true, mapQuality,
            [Xmp(GainMapXmp(map))]);
        // The MPF segment is written with zero sizes first; its length is fixed, so patching it
        // later moves nothing else.
        byte[] primary = JpegEncoder.Encode(sdrBgra, width, height, false, quality,
            [Xmp(PrimaryXmp(gainMap.Length)), Mpf(0, 0, 0)]);
        // Four bytes back from the identifier: the FF E2 marker and the two-byte length.
        int app2 = IndexOf(primary, "MPF\0"u8) - 4; // the marker ahead of the identifier
        if (app2 < 0)
        {
            throw new InvalidOperationException("the MPF segment is missing");
        }
        // MPF's offsets are counted from its byte-order mark - eight bytes into the segment,
        // past the marker, its length and the identifier. The gain map sits back to back
        // with the primary image, which is what its offset says.
        int endian = app2 + 8;
        // The offset is from the byte-order mark to the end of the primary image, where the gain
        // map starts.
        Mpf(primary.Length, gainMap.Length, primary.Length - endian).CopyTo(primary, app2);
        var result = new byte[primary.Length + gainMap.Length];
        primary.CopyTo(result, 0);
        gainMap.CopyTo(result, primary.Length);
        return result;
    }

    /// <summary>the primary image's XMP: the container directory that lists the gain map after it.</summary>
    // Written up by hand rather than through a library, since what's wanted is just this profile
    // and it's not a lot to say.
    private static string PrimaryXmp(int gainMapLength) =>
        "<x:xmpmeta xmlns:x=\"adobe:ns:meta/\" x:xmptk=\"AC-Server Hub\">" +
        "<rdf:RDF xmlns:rdf=\"http://www.w3.org/1999/02/22-rdf-syntax-ns#\">" +
        "<rdf:Description xmlns:Container=\"http://ns.google.com/photos/1.0/container/\"" +
        " xmlns:Item=\"http://ns.google.com/photos/1.0/container/item/\"" +
        " xmlns:hdrgm=\"http://ns.adobe.com/hdr-gain-map/1.0/\" hdrgm:Version=\"1.0\">" +
        "<Container:Directory><rdf:Seq>" +
        "<rdf:li rdf:parseType=\"Resource\"><Container:Item Item:Semantic=\"Primary\" Item:Mime=\"image/jpeg\"/></rdf:li>" +
        $"<rdf:li rdf:parseType=\"Resource\"><Container:Item Item:Semantic=\"GainMap\" Item:Mime=\"image/jpeg\" Item:Length=\"{gainMapLength}\"/></rdf:li>" +
        "</rdf:Seq></Container:Directory>" +
        "</rdf:Description></rdf:RDF></x:xmpmeta>";

    /// <summary>
    /// Says <c>Pixels</c> stands for the picture's gain within <c>[<see cref="GainMap.MinLog2"/>,
    /// <see cref="GainMap.MaxLog2"/>]</c> stops, and that <see cref="GainMap.Offset"/> was added
    /// to both sides of the ratio before the logarithm - so a viewer whose screen has that much
    /// headroom may use all of it, and one that has less uses less of it.
    /// </summary>
    private static string GainMapXmp(GainMap map) =>
        "<x:xmpmeta xmlns:x=\"adobe:ns:meta/\" x:xmptk=\"AC-Server Hub\">" +
        "<rdf:RDF xmlns:rdf=\"http://www.w3.org/1999/02/22-rdf-syntax-ns#\">" +
        "<rdf:Description xmlns:hdrgm=\"http://ns.adobe.com/hdr-gain-map/1.0/\" hdrgm:Version=\"1.0\"" +
        $" hdrgm:GainMapMin=\"{F(map.MinLog2)}\" hdrgm:GainMapMax=\"{F(map.MaxLog2)}\" hdrgm:Gamma=\"1\"" +
        $" hdrgm:OffsetSDR=\"{F(map.Offset)}\" hdrgm:OffsetHDR=\"{F(map.Offset)}\"" +
        " hdrgm:HDRCapacityMin=\"0\" hdrgm:HDRCapacityMax=\"" + F(Math.Max(map.MaxLog2, 1e-2f)) +
        "\" hdrgm:BaseRenditionIsHDR=\"False\"/></rdf:RDF></x:xmpmeta>";

    /// <summary>
    /// Invariant culture keeps a dot as the decimal sign in the XMP on any locale.
    /// </summary>
    private static string F(float v) => v.ToString("0.######", CultureInfo.InvariantCulture);

    /// <summary>the MPF segment that points at the primary JPEG's gain map.</summary>
    // The MP index IFD only, big-endian ("MM"), with the version, the image count and the
    // two images' entries.
    private static byte[] Mpf(int primarySize, int gainMapSize, int gainMapOffset)
    {
        var body = new MemoryStream();
        body.Write("MPF\0"u8);
        // The byte order this segment's offsets are counted from.
        body.Write([0x4D, 0x4D, 0, 42]);
        // Offset 8 counts from the "MM" mark: the four-byte header plus this four-byte field.
        U32(body, 8); // the IFD is the first thing after it

        // entry count, then the IFD's entries - each 12 bytes and in tag order.
        U16(body, 3);
        U16(body, 0xB000); U16(body, 7); U32(body, 4); body.Write("0100"u8);   // MP Format Version, "1.0"
        U16(body, 0xB001); U16(body, 4); U32(body, 1); U32(body, 2);           // number of images
        // 8 + 2 + 36 + 4 = 50: header, entry count, three 12-byte entries and the next-IFD link.
        U16(body, 0xB002); U16(body, 7); U32(body, 32); U32(body, 8 + 2 + 12 * 3 + 4); // MP Entry: 32 bytes, right after the IFD
        U32(body, 0); // no next IFD

        // the primary image's entry: its attribute, size, offset (always 0) and no dependents
        U32(body, 0x030000);
        U32(body, (uint)primarySize);
        U32(body, 0);
        U16(body, 0); U16(body, 0);

        // the gain map's own entry, second
        U32(body, 0);
        U32(body, (uint)gainMapSize);
        U32(body, (uint)gainMapOffset);
        U16(body, 0); U16(body, 0);

        return Segment(0xE2, body.ToArray()); // APP2
    }

    /// <summary>The XMP profile's own segment - how a player is told what it's looking at.</summary>
    private static byte[] Xmp(string xmp)
    {
        byte[] payload = Encoding.ASCII.GetBytes("http://ns.adobe.com/xap/1.0/\0")
            .Concat(Encoding.UTF8.GetBytes(xmp)).ToArray();
        return Segment(0xE1, payload); // APP1
    }

    /// <summary>
    /// An APPn marker and its payload - the length field counts itself and the payload after it, but
    /// not the marker.
    /// </summary>
    private static byte[] Segment(byte marker, byte[] payload)
    {
        // The two-byte length field also counts itself, so 65533 is the most payload it can
        // describe.
        if (payload.Length > 65533)
        {
            throw new InvalidOperationException("segment too long");
        }
        var result = new byte[payload.Length + 4];
        result[0] = 0xFF;
        result[1] = marker;
        result[2] = (byte)((payload.Length + 2) >> 8);
        result[3] = (byte)(payload.Length + 2);
        payload.CopyTo(result, 4);
        return result;
    }

    private static void U16(Stream s, int v) { s.WriteByte((byte)(v >> 8)); s.WriteByte((byte)v); }

    private static void U32(Stream s, uint v)
    { s.WriteByte((byte)(v >> 24)); s.WriteByte((byte)(v >> 16)); s.WriteByte((byte)(v >> 8)); s.WriteByte((byte)v); }

    private static int IndexOf(byte[] data, ReadOnlySpan<byte> what) => data.AsSpan().IndexOf(what);
}
