// Stand-in for Emgu.CV written for this project: Tesseract options, numbered as tesseract's --oem and --psm.
namespace Emgu.CV.OCR;

/// <summary>Which recogniser tesseract runs (its --oem value).</summary>
public enum OcrEngineMode
{
    /// <summary>Whatever the language data supports.</summary>
    Default = 3,
}

/// <summary>How tesseract splits the image into text (its --psm value).</summary>
public enum PageSegMode
{
    /// <summary>tesseract's own default.</summary>
    SingleBlock = 6,
    SingleLine = 7,
}
