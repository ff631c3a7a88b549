// Stand-in for Emgu.CV written for this project: a Mat holding either a decoded image or a float result.
namespace Emgu.CV;

/// <summary>
/// Either an 8-bit 3-channel image (filled by CvInvoke.Imdecode) or a 32-bit float
/// single-channel matrix (filled by CvInvoke.MatchTemplate). A new Mat is empty.
/// </summary>
public class Mat : IInputArray, IOutputArray, IDisposable
{
    internal int Rows { get; private set; }
    internal int Cols { get; private set; }

    /// <summary>Interleaved 3-channel pixels, row-major, in the order they were decoded.</summary>
    internal byte[] Pixels { get; private set; }

    /// <summary>Single-channel float values, row-major.</summary>
    internal float[] Values { get; private set; }

    internal void SetPixels(byte[] pixels, int cols, int rows) => Set(pixels, null, cols, rows);

    internal void SetValues(float[] values, int cols, int rows) => Set(null, values, cols, rows);

    private void Set(byte[] pixels, float[] values, int cols, int rows)
    {
        Pixels = pixels;
        Values = values;
        Cols = cols;
        Rows = rows;
    }

    public void Dispose() => Set(null, null, 0, 0);
}
