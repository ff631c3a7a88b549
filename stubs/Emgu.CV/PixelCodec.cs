// Stand-in for Emgu.CV written for this project: moves 3-channel pixels in and out of SkiaSharp.
using System.Runtime.InteropServices;
using SkiaSharp;

namespace Emgu.CV;

/// <summary>Conversions between interleaved 3-channel byte pixels and SkiaSharp bitmaps.</summary>
internal static class PixelCodec
{
    /// <summary>
    /// Decodes an encoded image (PNG, or anything else Skia reads) to 3 channels, BGR order or,
    /// with <paramref name="rgb"/>, RGB order. Alpha is dropped without blending, as OpenCV does.
    /// </summary>
    public static (byte[] Pixels, int Width, int Height) Decode(byte[] buffer, bool rgb)
    {
        if (buffer == null || buffer.Length == 0)
            throw new ArgumentException("No image data to decode.", nameof(buffer));
        using var data = SKData.CreateCopy(buffer);
        using var codec = SKCodec.Create(data)
            ?? throw new ArgumentException("The data is not an image format that can be decoded.", nameof(buffer));
        var info = new SKImageInfo(codec.Info.Width, codec.Info.Height, SKColorType.Bgra8888, SKAlphaType.Unpremul);
        using var bitmap = new SKBitmap(info);
        var result = codec.GetPixels(info, bitmap.GetPixels());
        if (result != SKCodecResult.Success)
            throw new ArgumentException($"The image could not be decoded ({result}).", nameof(buffer));
        return (FromBitmap(bitmap, rgb), info.Width, info.Height);
    }

    /// <summary>Resamples BGR pixels to a new size with Catmull-Rom bicubic filtering.</summary>
    public static byte[] ResizeCubic(byte[] bgr, int width, int height, int newWidth, int newHeight)
    {
        using var source = ToBitmap(bgr, width, height);
        using var target = new SKBitmap(new SKImageInfo(newWidth, newHeight, SKColorType.Bgra8888, SKAlphaType.Opaque));
        if (!source.ScalePixels(target, new SKSamplingOptions(SKCubicResampler.CatmullRom)))
            throw new InvalidOperationException("SkiaSharp could not resize the image.");
        return FromBitmap(target, rgb: false);
    }

    /// <summary>Encodes BGR pixels as a PNG file.</summary>
    public static void WritePng(byte[] bgr, int width, int height, string path)
    {
        using var bitmap = ToBitmap(bgr, width, height);
        using var png = bitmap.Encode(SKEncodedImageFormat.Png, 100);
        File.WriteAllBytes(path, png.ToArray());
    }

    private static SKBitmap ToBitmap(byte[] bgr, int width, int height)
    {
        var bitmap = new SKBitmap(new SKImageInfo(width, height, SKColorType.Bgra8888, SKAlphaType.Opaque));
        int rowBytes = bitmap.RowBytes;
        var bgra = new byte[rowBytes * height];
        for (int y = 0; y < height; y++)
        {
            for (int x = 0; x < width; x++)
            {
                int s = (y * width + x) * 3, d = y * rowBytes + x * 4;
                bgra[d] = bgr[s];
                bgra[d + 1] = bgr[s + 1];
                bgra[d + 2] = bgr[s + 2];
                bgra[d + 3] = 255;
            }
        }
        Marshal.Copy(bgra, 0, bitmap.GetPixels(), bgra.Length);
        return bitmap;
    }

    private static byte[] FromBitmap(SKBitmap bitmap, bool rgb)
    {
        int width = bitmap.Width, height = bitmap.Height, rowBytes = bitmap.RowBytes;
        var bgra = bitmap.GetPixelSpan();
        var pixels = new byte[width * height * 3];
        int first = rgb ? 2 : 0, last = rgb ? 0 : 2;
        for (int y = 0; y < height; y++)
        {
            for (int x = 0; x < width; x++)
            {
                int s = y * rowBytes + x * 4, d = (y * width + x) * 3;
                pixels[d] = bgra[s + first];
                pixels[d + 1] = bgra[s + 1];
                pixels[d + 2] = bgra[s + last];
            }
        }
        return pixels;
    }
}
