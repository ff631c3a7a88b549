// Stand-in for Emgu.CV written for this project: OCR by running Debian's tesseract command.
using System.ComponentModel;
using System.Diagnostics;
using System.Text;
using Emgu.CV.Structure;

namespace Emgu.CV.OCR;

/// <summary>
/// Reads text with the tesseract command-line program (Debian package tesseract-ocr): the image
/// ROI goes to a temporary PNG and tesseract's standard output becomes the text.
/// </summary>
public class Tesseract : IDisposable
{
    private readonly string _dataPath;
    private readonly string _language;
    private readonly OcrEngineMode _mode;
    private byte[] _pixels;
    private int _width, _height;
    private string _text = "";

    /// <param name="dataPath">Folder holding the .traineddata files (tesseract's --tessdata-dir).</param>
    /// <param name="language">Language code, such as "eng".</param>
    public Tesseract(string dataPath, string language, OcrEngineMode mode)
    {
        _dataPath = dataPath;
        _language = language;
        _mode = mode;
    }

    public PageSegMode PageSegMode { get; set; } = PageSegMode.SingleBlock;

    /// <summary>Takes a copy of the image's ROI (an Image&lt;Bgr, byte&gt;) to recognise.</summary>
    public void SetImage(IInputArray image)
    {
        if (image is not Image<Bgr, byte> source)
            throw new NotSupportedException("Tesseract.SetImage takes an Image<Bgr, byte>.");
        _pixels = source.CropRoi();
        (_width, _height) = (source.ROI.Width, source.ROI.Height);
    }

    /// <summary>Runs tesseract on the image; returns 0. Throws if tesseract fails.</summary>
    public int Recognize()
    {
        if (_pixels == null)
            throw new InvalidOperationException("Call SetImage before Recognize.");
        string png = Path.Combine(Path.GetTempPath(), $"ocr-{Guid.NewGuid():N}.png");
        try
        {
            PixelCodec.WritePng(_pixels, _width, _height, png);
            var start = new ProcessStartInfo("tesseract")
            {
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                StandardOutputEncoding = Encoding.UTF8,
                UseShellExecute = false,
            };
            foreach (var arg in new[] { png, "stdout", "--tessdata-dir", _dataPath, "-l", _language,
                                        "--psm", ((int)PageSegMode).ToString(), "--oem", ((int)_mode).ToString() })
                start.ArgumentList.Add(arg);
            Process process;
            try
            {
                process = Process.Start(start);
            }
            catch (Win32Exception e)
            {
                throw new InvalidOperationException("The tesseract command could not be started; install Debian's tesseract-ocr package.", e);
            }
            using (process)
            {
                var error = process.StandardError.ReadToEndAsync();
                string output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                if (process.ExitCode != 0)
                    throw new InvalidOperationException($"tesseract exited with code {process.ExitCode}: {error.Result.Trim()}");
                _text = output;
            }
            return 0;
        }
        finally
        {
            File.Delete(png);
        }
    }

    /// <summary>The text found by the last Recognize.</summary>
    public string GetUTF8Text() => _text;

    public void Dispose() => _pixels = null;
}
