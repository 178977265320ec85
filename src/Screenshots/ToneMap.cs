using System.Drawing;
using System.Runtime.InteropServices;
using System.Threading.Tasks;

namespace HubDesktop.Screenshots;

/// <summary>
/// Turns the half-float HDR screenshot into an SDR image for anything that looks at it.
/// <para>
/// The peak - how much brighter than white the brightest pixels are - and how much of the picture
/// is brighter than white are measured first, and they decide where the roll-off begins.</para>
/// </summary>
internal static class ToneMap
{
    public sealed record Result(byte[] Bgra, UltraHdrJpeg.GainMap? GainMap, float Peak);

    /// <summary>
    /// Everything above the knee rolls off instead of clipping at 1 at once (Schlick 1994):
    /// from the knee on it moves towards white, and reaches it at the measured peak.
    /// </summary>
    private sealed class Curve(float peak, float knee)
    {
        public float Knee { get; } = knee;

        public float Map(float m)
        {
            if (m <= Knee)
            {
                return m;
            }
            if (m >= _peak)
            {
                return 1f;
            }
            float rest = _peak - Knee;
            float over = (m - Knee) / rest;
            // Schlick's rational curve: at over = 0 it gives Knee, at over = 1 it gives Knee + (1
            // - Knee)(1 + a)/(1 + a) = 1, so it meets white exactly at the peak.
            return Knee + (1f - Knee) * (1f + _a) * over / (1f + _a * over);
        }

        private readonly float _peak = peak;
        /// <summary>
        /// With a = 0 the curve is a straight line from knee to peak; it rises above 0 once peak -
        /// knee is more than 1 - knee, steepening the start of the roll-off.
        /// </summary>
        private readonly float _a = Math.Max(0f, (peak - knee) / (1f - knee) - 1f);
    }

    /// <summary>
    /// Where the roll-off begins, judged by how much of the screenshot is actually brighter than
    /// white: a small bright window in plenty of dim desktop keeps the knee high, and the more of
    /// the picture goes over, the lower the knee goes.
    /// </summary>
    private static float KneeFor(float brighter)
    {
        // 0.01 of the screenshot over white, up to a quarter of it

        return brighter <= 1e-2f ? 0.9f : brighter >= 0.25f ? 0.55f : 0.9f - 0.35f * MathF.Log(brighter / 1e-2f) / MathF.Log(25f);
    }

    /// <summary>
    /// Added to both sides of each pixel's gain ratio, so that near-black pixels don't blow the
    /// quotient up.
    /// </summary>
    public const float GainOffset = 1f / 64;

    /// <summary>
    /// 16384 steps keep dark sRGB codes apart, where the curve is steepest; the table has SrgbSteps
    /// + 1 entries so linear 1.0 lands on the last one.
    /// </summary>
    private const int SrgbSteps = 16384;

    private static readonly byte[] SrgbTable =
        Enumerable.Range(0, SrgbSteps + 1).Select(i =>
        {
            double x = i / (double)SrgbSteps;
            double v = x <= 0.0031308 ? 12.92 * x : 1.055 * Math.Pow(x, 1.0 / 2.4) - 0.055;
            return (byte)Math.Clamp(Math.Round(v * 255), 0, 255);
        }).ToArray();

    /// <param name="scRgb">The screenshot: linear light, 1.0 is 80 nits.</param>
    /// <param name="width">Its width in pixels.</param>
    /// <param name="region">The rectangle inside it to render.</param>
    /// <param name="whiteNits">How bright white is on the screen, so it can be drawn as 1.0.</param>
    /// <param name="withGainMap">Whether to measure what's above 1.0 for a gain map.</param>
    public static Result Render(
        Half[] scRgb, int width, Rectangle region, float whiteNits, bool withGainMap)
    {
        // scRGB counts 1.0 as 80 nits, so this is white in scRGB units; a 240-nit white gives 3.0
        // and is drawn as 1.0.
        float white = whiteNits / 80;
        (float peak, float brighter) = Measure(scRgb, width, region, white);
        // Below 2% over white no curve is built and the later clamp to 1 is all that happens;
        // without a curve there is no gain map either.
        Curve? tone = peak > 1.02f ? new Curve(peak, KneeFor(brighter)) : null;
        int w = region.Width;
        int h = region.Height;
        var bgra = new byte[w * h * 4];
        float[]? gains = withGainMap && tone != null ? new float[w * h] : null;
        float inverseWhite = 1f / white;
        Parallel.For(0, h, y =>
        {
            int source = ((region.Y + y) * width + region.X) * 4;
            int target = y * w * 4;
            for (int x = 0; x < w; x++, source += 4, target += 4)
            {
                // Pixels are read in groups of four halves; the fourth is skipped and alpha is
                // always written as 255.
                float r = Clean((float)scRgb[source] * inverseWhite);
                float g = Clean((float)scRgb[source + 1] * inverseWhite);
                float b = Clean((float)scRgb[source + 2] * inverseWhite);
                float tr = r;
                float tg = g;
                float tb = b;
                if (tone != null)
                {
                    // The largest channel is mapped and all three scaled by the same factor, so
                    // hue is kept while brightness rolls off.
                    float m = Math.Max(r, Math.Max(g, b));
                    if (m > tone.Knee)
                    {
                        float s = tone.Map(m) / m;
                        tr = r * s;
                        tg = g * s;
                        tb = b * s;
                    }
                }
                tr = Math.Min(tr, 1f);
                tg = Math.Min(tg, 1f);
                tb = Math.Min(tb, 1f);
                bgra[target] = Srgb(tb);
                bgra[target + 1] = Srgb(tg);
                bgra[target + 2] = Srgb(tr);
                bgra[target + 3] = 255;
                if (gains != null)
                {
                    // The gain uses the unclipped linear luminance against the tone-mapped one, so
                    // it records exactly what the SDR pixel lost.
                    float lin = 0.2126f * r + 0.7152f * g + 0.0722f * b;
                    float sdr = 0.2126f * tr + 0.7152f * tg + 0.0722f * tb;
                    gains[y * w + x] = MathF.Log2((lin + GainOffset) / (sdr + GainOffset));
                }
            }
        });
        return new Result(bgra, gains == null ? null : GainMapOf(gains), peak);
    }

    /// <summary>
    /// Zero for NaN and negative pixels, and no more than 1000 otherwise.
    /// </summary>
    private static float Clean(float v)
    {
        return v > 0 ? Math.Min(v, 1000) : 0; // NaN and negative pixels do happen; 1000 keeps the sum finite
    }

    private static UltraHdrJpeg.GainMap? GainMapOf(float[] gains)
    {
        float min = float.MaxValue;
        float max = float.MinValue;
        foreach (float g in gains)
        {
            if (g < min)
            {
                min = g;
            }
            if (g > max)
            {
                max = g;
            }
        }
        // Gains below zero are floored, so the map never darkens the SDR picture.
        min = Math.Max(0f, min);
        if (max - min < 0.05f)
        {
            return null; // nothing came out over white - no gain map needed
        }
        float scale = 255f / (max - min);
        var pixels = new byte[gains.Length];
        // Chunks of 4096 pixels keep the per-task work large; the + 1 covers the remainder, and an
        // empty last chunk runs no iterations.
        Parallel.For(0, gains.Length / 4096 + 1, chunk =>
        {
            int end = Math.Min(gains.Length, (chunk + 1) * 4096);
            for (int i = chunk * 4096; i < end; i++)
            {
                pixels[i] = (byte)Math.Clamp(MathF.Round((gains[i] - min) * scale), 0, 255);
            }
        });
        return new UltraHdrJpeg.GainMap(pixels, min, max, GainOffset);
    }

    /// <summary>
    /// The brightness all but the brightest 0.02% of pixels stay under, relative to white, and
    /// the share of pixels brighter than white - both read off a histogram of each pixel's
    /// brightest channel.
    /// </summary>
    private static (float Peak, float AboveOne) Measure(Half[] scRgb, int width, Rectangle region, float white)
    {
        var histogram = new long[1024];
        Parallel.For(0, region.Height,
            () => new long[1024],
            (y, _, local) =>
            {
                int i = ((region.Y + y) * width + region.X) * 4;
                for (int x = 0; x < region.Width; x++, i += 4)
                {
                    float p = Clean(Math.Max((float)scRgb[i], Math.Max((float)scRgb[i + 1], (float)scRgb[i + 2])) / white);
                    if (p > 0)
                    {
                        // Each of the 1024 bins spans 12/1024 of a stop; anything below 2^-4 of
                        // white is clamped into bin 0.
                        int bin = (int)((MathF.Log2(p) - MinStop) / Range * 1024);
                        local[Math.Clamp(bin, 0, 1023)]++;
                    }
                }
                return local;
            },
            local =>
            {
                lock (histogram)
                {
                    for (int i = 0; i < 1024; i++)
                    {
                        histogram[i] += local[i];
                    }
                }
            });
        // At least 1, so an empty region doesn't divide by zero.
        long pixels = Math.Max(1L, (long)region.Width * region.Height);
        // The first bin wholly above 1.02 times white, matching the threshold Render uses to build
        // a curve.
        int aboveOne = (int)((MathF.Log2(1.02f) - MinStop) / Range * 1024) + 1;
        long brighter = 0;
        for (int bin = aboveOne; bin < 1024; bin++)
        {
            brighter += histogram[bin];
        }
        long top = pixels / 5000; // the brightest 0.02%, which is what noise and a lone glint are

        long above = 0;
        for (int bin = 1023; bin >= 0; bin--)
        {
            above += histogram[bin];
            if (above > top)
            {
                // The peak is the top edge of the bin where the count passes the brightest 0.02%,
                // and never less than white.
                return (Math.Max(1f, MathF.Pow(2f, MinStop + (bin + 1) * Range / 1024)), brighter / (float)pixels);
            }
        }
        return (1f, 0f);
    }

    // Where the histogram's bins start and how many stops they span, 2^-4..2^8 times white.
    // Anything brighter still sorts into the last bin.
    private const float MinStop = -4f;
    private const float Range = 12f;

    /// <summary>
    /// Linear light in [0, 1] to an 8-bit sRGB value, through <see cref="SrgbTable"/>.
    /// </summary>
    private static byte Srgb(float linear)
    {
        return SrgbTable[(int)(linear * SrgbSteps + 0.5f)];
    }
}
