// Stand-in for Emgu.CV written for this project: the FFT behind CvInvoke.MatchTemplate.
using System.Collections.Concurrent;
using System.Numerics;

namespace Emgu.CV.Util;

/// <summary>In-place radix-2 complex FFT for power-of-two lengths.</summary>
internal static class Fft
{
    private static readonly ConcurrentDictionary<int, (Complex[] Twiddles, int[] Reversed)> Plans = new();

    public static int PaddedLength(int n) => (int)BitOperations.RoundUpToPowerOf2((uint)n);

    /// <summary>Transforms the first <paramref name="count"/> rows of a matrix stored row by row.</summary>
    public static void Rows(Complex[] data, int rowLength, int count, bool inverse)
    {
        for (int r = 0; r < count; r++)
            Transform(data, r * rowLength, rowLength, 1, 1, inverse);
    }

    /// <summary>Transforms every column of a matrix stored row by row.</summary>
    public static void Columns(Complex[] data, int rowLength, int rowCount, bool inverse) =>
        Transform(data, 0, rowCount, rowLength, rowLength, inverse);

    /// <summary>
    /// Transforms n elements in place, where element i is the run of <paramref name="width"/>
    /// values starting at offset + i * stride, so one call handles a row (width 1) or all
    /// columns at once (stride = width = row length), touching memory row by row.
    /// Unscaled in both directions: an inverse must be divided by n afterwards.
    /// </summary>
    private static void Transform(Complex[] data, int offset, int n, int stride, int width, bool inverse)
    {
        var (twiddles, reversed) = Plans.GetOrAdd(n, CreatePlan);
        for (int i = 0; i < n; i++)
        {
            int j = reversed[i];
            if (j <= i) continue;
            for (int c = 0; c < width; c++)
                (data[offset + i * stride + c], data[offset + j * stride + c]) = (data[offset + j * stride + c], data[offset + i * stride + c]);
        }
        for (int half = 1; half < n; half <<= 1)
        {
            int step = n / (2 * half);
            for (int start = 0; start < n; start += 2 * half)
            {
                for (int k = 0; k < half; k++)
                {
                    var w = twiddles[k * step];
                    if (inverse) w = Complex.Conjugate(w);
                    int a = offset + (start + k) * stride, b = a + half * stride;
                    for (int c = 0; c < width; c++)
                    {
                        var t = data[b + c] * w;
                        data[b + c] = data[a + c] - t;
                        data[a + c] += t;
                    }
                }
            }
        }
    }

    private static (Complex[], int[]) CreatePlan(int n)
    {
        var twiddles = new Complex[n / 2];
        for (int k = 0; k < n / 2; k++)
            twiddles[k] = Complex.FromPolarCoordinates(1, -2 * Math.PI * k / n);
        var reversed = new int[n];
        for (int i = 1; i < n; i++)
            reversed[i] = (reversed[i >> 1] >> 1) | ((i & 1) * (n >> 1));
        return (twiddles, reversed);
    }
}
