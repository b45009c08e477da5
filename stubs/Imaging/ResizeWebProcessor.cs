// Stand-in for the resize command names of SixLabors.ImageSharp.Web.
namespace SixLabors.ImageSharp.Web.Processors;

public static class ResizeWebProcessor
{
    public const string Width = "width";
    public const string Height = "height";
}
