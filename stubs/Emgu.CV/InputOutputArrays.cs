// Stand-in for Emgu.CV written for this project: marker interfaces for CvInvoke arguments.
namespace Emgu.CV;

/// <summary>Something CvInvoke can read from (an Image or a Mat).</summary>
public interface IInputArray
{
}

/// <summary>Something CvInvoke can write its result into (a Mat).</summary>
public interface IOutputArray
{
}
