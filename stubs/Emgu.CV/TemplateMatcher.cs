// Stand-in for Emgu.CV written for this project: normalised correlation coefficient by FFT.
using System.Drawing;
using System.Numerics;
using Emgu.CV.Structure;
using Emgu.CV.Util;

namespace Emgu.CV;

/// <summary>
/// What matching needs from one image ROI, computed once and reused for every template matched
/// against the same ROI: the forward spectra of the channels, zero-padded to powers of two, and
/// integral images of the channel sums and of the summed squares.
/// </summary>
internal sealed class RoiSpectrum
{
    public RoiSpectrum(byte[] bgr, Rectangle roi)
    {
        Roi = roi;
        int w = roi.Width, h = roi.Height, stride = w + 1;
        PadWidth = Fft.PaddedLength(w);
        PadHeight = Fft.PaddedLength(h);
        BlueGreen = new Complex[PadWidth * PadHeight];
        Red = new Complex[PadWidth * PadHeight];
        Integrals = new double[4][];
        for (int c = 0; c < 4; c++)
            Integrals[c] = new double[stride * (h + 1)];
        var rowSums = new double[4];
        for (int y = 0; y < h; y++)
        {
            Array.Clear(rowSums);
            for (int x = 0; x < w; x++)
            {
                int p = (y * w + x) * 3;
                double b = bgr[p], g = bgr[p + 1], r = bgr[p + 2];
                BlueGreen[y * PadWidth + x] = new Complex(b, g);
                Red[y * PadWidth + x] = r;
                rowSums[0] += b;
                rowSums[1] += g;
                rowSums[2] += r;
                rowSums[3] += b * b + g * g + r * r;
                for (int c = 0; c < 4; c++)
                    Integrals[c][(y + 1) * stride + x + 1] = Integrals[c][y * stride + x + 1] + rowSums[c];
            }
        }
        TemplateMatcher.Forward(BlueGreen, PadWidth, PadHeight, h);
        TemplateMatcher.Forward(Red, PadWidth, PadHeight, h);
    }

    public Rectangle Roi { get; }
    public int PadWidth { get; }
    public int PadHeight { get; }

    /// <summary>Spectrum of blue + i * green.</summary>
    public Complex[] BlueGreen { get; }

    /// <summary>Spectrum of red.</summary>
    public Complex[] Red { get; }

    /// <summary>Integral images, (width+1) x (height+1): blue, green, red sums, then sum of squares over all channels.</summary>
    public double[][] Integrals { get; }

    /// <summary>Sum of integral image <paramref name="c"/> over a w x h window at (x, y).</summary>
    public double WindowSum(int c, int x, int y, int w, int h)
    {
        var ii = Integrals[c];
        int stride = Roi.Width + 1;
        return ii[(y + h) * stride + x + w] - ii[y * stride + x + w] - ii[(y + h) * stride + x] + ii[y * stride + x];
    }
}

/// <summary>OpenCV's TM_CCOEFF_NORMED for 3-channel images.</summary>
internal static class TemplateMatcher
{
    /// <summary>
    /// Scores every placement of the template's ROI inside the image's ROI. For offset (x, y):
    /// sum over channels and template pixels of (T - mean T_c)(I - mean window_c), divided by
    /// the square roots of both summed squared deviations; 0 where the template or the window
    /// is flat. The correlation is one frequency-domain product (blue and green packed as one
    /// complex signal, red as another) and a single inverse FFT; padding to at least the ROI
    /// size keeps every valid offset free of wrap-around.
    /// </summary>
    public static float[] CcoeffNormed(Image<Bgr, byte> image, Image<Bgr, byte> templ, out int cols, out int rows)
    {
        Rectangle roi = image.ROI, troi = templ.ROI;
        int tw = troi.Width, th = troi.Height, n = tw * th;
        if (tw > roi.Width || th > roi.Height)
            throw new ArgumentException($"The {tw}x{th} template is larger than the {roi.Width}x{roi.Height} image ROI.", nameof(templ));
        if (image.MatchCache?.Roi != roi)
            image.MatchCache = new RoiSpectrum(image.CropRoi(), roi);
        var spectrum = image.MatchCache;
        int pw = spectrum.PadWidth, ph = spectrum.PadHeight;
        cols = roi.Width - tw + 1;
        rows = roi.Height - th + 1;
        var result = new float[cols * rows];

        var t = templ.CropRoi();
        var mean = new double[3];
        for (int i = 0; i < t.Length; i++)
            mean[i % 3] += t[i];
        for (int c = 0; c < 3; c++)
            mean[c] /= n;
        var blueGreen = new Complex[pw * ph];
        var red = new Complex[pw * ph];
        double templNorm2 = 0;
        for (int y = 0; y < th; y++)
        {
            for (int x = 0; x < tw; x++)
            {
                int p = (y * tw + x) * 3;
                double b = t[p] - mean[0], g = t[p + 1] - mean[1], r = t[p + 2] - mean[2];
                blueGreen[y * pw + x] = new Complex(b, g);
                red[y * pw + x] = r;
                templNorm2 += b * b + g * g + r * r;
            }
        }
        if (templNorm2 == 0)
            return result; // flat template

        // Re(IFFT(F(Ib + i Ig) conj(F(Tb + i Tg)))) = corr(Ib, Tb) + corr(Ig, Tg); red adds its own term.
        Forward(blueGreen, pw, ph, th);
        Forward(red, pw, ph, th);
        for (int k = 0; k < blueGreen.Length; k++)
            blueGreen[k] = spectrum.BlueGreen[k] * Complex.Conjugate(blueGreen[k]) + spectrum.Red[k] * Complex.Conjugate(red[k]);
        Fft.Columns(blueGreen, pw, ph, inverse: true);
        Fft.Rows(blueGreen, pw, rows, inverse: true);

        double scale = 1.0 / ((double)pw * ph);
        for (int y = 0; y < rows; y++)
        {
            for (int x = 0; x < cols; x++)
            {
                double sb = spectrum.WindowSum(0, x, y, tw, th);
                double sg = spectrum.WindowSum(1, x, y, tw, th);
                double sr = spectrum.WindowSum(2, x, y, tw, th);
                // n times the window's squared deviations summed over channels; whole numbers, so a flat window gives exactly 0.
                double windowVar = n * spectrum.WindowSum(3, x, y, tw, th) - (sb * sb + sg * sg + sr * sr);
                if (windowVar < 0.5)
                    continue;
                double numerator = blueGreen[y * pw + x].Real * scale;
                result[y * cols + x] = (float)Math.Clamp(numerator / Math.Sqrt(templNorm2 * windowVar / n), -1, 1);
            }
        }
        return result;
    }

    /// <summary>2-D forward FFT of a padded matrix whose rows from <paramref name="usedRows"/> on are zero.</summary>
    internal static void Forward(Complex[] data, int padWidth, int padHeight, int usedRows)
    {
        Fft.Rows(data, padWidth, usedRows, inverse: false);
        Fft.Columns(data, padWidth, padHeight, inverse: false);
    }
}
