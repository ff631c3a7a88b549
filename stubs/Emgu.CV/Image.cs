// Stand-in for Emgu.CV written for this project: an 8-bit BGR image with a region of interest.
using System.Drawing;
using Emgu.CV.CvEnum;

namespace Emgu.CV;

/// <summary>
/// An 8-bit 3-channel BGR image. The type parameters only tag the image the way Emgu does;
/// the pixels are always stored as interleaved BGR bytes.
/// </summary>
public class Image<TColor, TDepth> : IInputArray, IDisposable where TColor : struct
{
    private Rectangle _roi; // Rectangle.Empty: the whole image

    /// <summary>Loads an image file (PNG) as BGR.</summary>
    public Image(string fileName)
    {
        (Data, Width, Height) = PixelCodec.Decode(File.ReadAllBytes(fileName), rgb: false);
    }

    /// <summary>Copies the 3-channel image held by a decoded Mat.</summary>
    public Image(Mat mat)
        : this((byte[])(mat.Pixels ?? throw new ArgumentException("The Mat holds no 8-bit 3-channel image.", nameof(mat))).Clone(),
               mat.Cols, mat.Rows)
    {
    }

    private Image(byte[] data, int width, int height)
    {
        Data = data;
        Width = width;
        Height = height;
    }

    /// <summary>Width of the whole image, ignoring the ROI.</summary>
    public int Width { get; }

    /// <summary>Height of the whole image, ignoring the ROI.</summary>
    public int Height { get; }

    /// <summary>
    /// The region that operations work on. Setting a rectangle that reaches past the image
    /// clips it to the image; Rectangle.Empty selects the whole image again.
    /// </summary>
    public Rectangle ROI
    {
        get => _roi.IsEmpty ? new Rectangle(0, 0, Width, Height) : _roi;
        set
        {
            if (value.IsEmpty)
            {
                _roi = Rectangle.Empty;
                return;
            }
            var clipped = Rectangle.Intersect(value, new Rectangle(0, 0, Width, Height));
            if (clipped.Width <= 0 || clipped.Height <= 0)
                throw new ArgumentOutOfRangeException(nameof(value), $"ROI {value} lies outside the {Width}x{Height} image.");
            _roi = clipped;
        }
    }

    /// <summary>Interleaved BGR pixels of the whole image, row-major.</summary>
    internal byte[] Data { get; private set; }

    /// <summary>Template-matching data for the current ROI, kept while it stays the same.</summary>
    internal RoiSpectrum MatchCache { get; set; }

    /// <summary>
    /// Returns the ROI (the whole image when none is set) scaled to round(width * scale) by
    /// round(height * scale), resampled with a bicubic (Catmull-Rom) filter.
    /// </summary>
    public Image<TColor, TDepth> Resize(double scale, Inter interpolationType)
    {
        var roi = ROI;
        int width = (int)Math.Round(roi.Width * scale), height = (int)Math.Round(roi.Height * scale);
        if (width < 1 || height < 1)
            throw new ArgumentOutOfRangeException(nameof(scale), $"Scaling {roi.Width}x{roi.Height} by {scale} leaves no pixels.");
        return new Image<TColor, TDepth>(PixelCodec.ResizeCubic(CropRoi(), roi.Width, roi.Height, width, height), width, height);
    }

    /// <summary>Copies the ROI's pixels into a new interleaved BGR array.</summary>
    internal byte[] CropRoi()
    {
        var roi = ROI;
        var crop = new byte[roi.Width * roi.Height * 3];
        for (int y = 0; y < roi.Height; y++)
            Array.Copy(Data, ((roi.Y + y) * Width + roi.X) * 3, crop, y * roi.Width * 3, roi.Width * 3);
        return crop;
    }

    public void Dispose()
    {
        Data = null;
        MatchCache = null;
    }
}
