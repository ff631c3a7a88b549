// Stand-in for Emgu.CV written for this project: the CvInvoke functions the callers use.
using System.Drawing;
using Emgu.CV.CvEnum;
using Emgu.CV.Structure;

namespace Emgu.CV;

public static class CvInvoke
{
    /// <summary>Decodes an image (PNG) into <paramref name="dst"/> as 8-bit 3 channels; throws if the data can't be decoded.</summary>
    public static void Imdecode(byte[] buf, ImreadModes loadType, Mat dst)
    {
        var (pixels, width, height) = PixelCodec.Decode(buf, rgb: loadType == ImreadModes.ColorRgb);
        dst.SetPixels(pixels, width, height);
    }

    /// <summary>
    /// Slides <paramref name="templ"/> over <paramref name="image"/> (its ROI) and writes a float
    /// matrix of (W - w + 1) x (H - h + 1) scores into <paramref name="result"/>.
    /// Both inputs must be Image&lt;Bgr, byte&gt; and the result a Mat.
    /// </summary>
    public static void MatchTemplate(IInputArray image, IInputArray templ, IOutputArray result, TemplateMatchingType method)
    {
        if (image is not Image<Bgr, byte> source || templ is not Image<Bgr, byte> template)
            throw new NotSupportedException("MatchTemplate takes Image<Bgr, byte> for the image and the template.");
        if (result is not Mat output)
            throw new NotSupportedException("MatchTemplate writes its result into a Mat.");
        var scores = TemplateMatcher.CcoeffNormed(source, template, out int cols, out int rows);
        output.SetValues(scores, cols, rows);
    }

    /// <summary>Finds the smallest and largest values of a float result Mat and their first (x, y) positions.</summary>
    public static void MinMaxLoc(IInputArray arr, ref double minVal, ref double maxVal, ref Point minLoc, ref Point maxLoc)
    {
        if (arr is not Mat { Values: { Length: > 0 } values } mat)
            throw new ArgumentException("MinMaxLoc needs a non-empty single-channel float Mat.", nameof(arr));
        int minIndex = 0, maxIndex = 0;
        for (int i = 1; i < values.Length; i++)
        {
            if (values[i] < values[minIndex]) minIndex = i;
            if (values[i] > values[maxIndex]) maxIndex = i;
        }
        minVal = values[minIndex];
        maxVal = values[maxIndex];
        minLoc = new Point(minIndex % mat.Cols, minIndex / mat.Cols);
        maxLoc = new Point(maxIndex % mat.Cols, maxIndex / mat.Cols);
    }
}
