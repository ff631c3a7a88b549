// Stand-in for Emgu.CV written for this project: the colour type tag of Image<Bgr, byte>.
namespace Emgu.CV.Structure;

/// <summary>Marks an image as 3-channel BGR.</summary>
public struct Bgr
{
}
