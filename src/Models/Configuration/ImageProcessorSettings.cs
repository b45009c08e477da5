namespace Application.Common.Umbraco.Models.Configuration;

/// <summary>
/// Settings from IMAGE PROCESSOR section from site's user secrets
/// </summary>
public class ImageProcessorSettings {
  /// <summary>
  /// The configuration key to retrieve from IConfiguration
  /// </summary>
  public const string ConfigurationKey = "Application:ImageProcessor";

  /// <summary>
  /// The quality value of the image to transform to (0-100)
  /// </summary>
  public int Quality { get; set; } = 90;
  /// <summary>
  /// Format to use when no explicit format is selected
  /// </summary>
  public string? DefaultFormat { get; set; }

  /// <summary>
  /// Default IImageProcessor options string in the form of &key=value&key=value
  /// </summary>
  public string? Options { get; set; }

  /// <summary>
  /// Automatically resize uploaded images to the specified image width/height (keeping image proportions)
  /// </summary>
  public bool AutoResizeEnabled { get; set; } = true;

  /// <summary>
  /// Image types to automatically resize (separated by comma without spaces).
  /// <para>Default: jpeg,jpg,gif,bmp,png,tiff,tif</para>
  /// </summary>
  public string[] ResizeFileTypes { get; set; } = StaticResizeFileTypes.Split(',');

  /// <summary>
  /// The maximum width/height an image can keep before being automatically resized (keeping image proportions)
  /// <para>Default: 2400</para>
  /// </summary>
  public int ResizeMaxSize { get; set; } = 2400;
  
  /// <summary>
  /// Changing this list changes the default ResizeFileTypes, matched case-insensitively against the
  /// media extension.
  /// </summary>
  internal const string StaticResizeFileTypes = "jpeg,jpg,gif,bmp,png,tiff,tif";
}
