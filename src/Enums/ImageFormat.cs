/*
 * Image output formats; Default comes first and so is the zero value.
 */
namespace Application.Common.Umbraco.Enums;

public enum ImageFormat
{
    Default,
    Src,
    Jpg,
    Jpeg,
    Bmp,
    Gif,
    Png,
    Png8,
    Tif,
    Tiff,
    Webp
}
