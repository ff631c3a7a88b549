// Stand-in for Emgu.CV written for this project: the enum values the callers use.
namespace Emgu.CV.CvEnum;

/// <summary>How CvInvoke.Imdecode lays out the channels of the decoded image.</summary>
public enum ImreadModes
{
    /// <summary>3 channels in BGR order.</summary>
    Color,
    /// <summary>3 channels in RGB order.</summary>
    ColorRgb,
}

/// <summary>Interpolation for Image.Resize.</summary>
public enum Inter
{
    Cubic,
}

/// <summary>Comparison used by CvInvoke.MatchTemplate.</summary>
public enum TemplateMatchingType
{
    /// <summary>Normalised correlation coefficient (OpenCV's TM_CCOEFF_NORMED).</summary>
    CcoeffNormed,
}
