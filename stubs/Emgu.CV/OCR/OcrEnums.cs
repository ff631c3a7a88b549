// Stand-in for Emgu.CV written for this project: Tesseract options, numbered as tesseract's --oem and --psm.
namespace Emgu.CV.OCR;

/// <summary>Which recogniser tesseract runs (its --oem value).</summary>
public enum OcrEngineMode
{
    TesseractOnly = 0,
    LstmOnly = 1,
    TesseractLstmCombined = 2,
    /// <summary>Whatever the language data supports.</summary>
    Default = 3,
}

/// <summary>How tesseract splits the image into text (its --psm value).</summary>
public enum PageSegMode
{
    Auto = 3,
    SingleBlock = 6,
    SingleLine = 7,
    SingleWord = 8,
    SingleChar = 10,
}
