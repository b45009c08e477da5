/*
 * Shrinks oversized images while media is being saved, before the save completes, so the stored
 * file matches its width, height and byte-size properties. It handles each saved item of type
 * Image whose extension is listed in ResizeFileTypes. For each one it reads the file path from the
 * umbracoFile JSON, loads the file with ImageSharp, and resizes it in place when either side
 * exceeds ResizeMaxSize. An error on one item is logged and does not stop the others.
 */
using Application.Common.Umbraco.Models.Configuration;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Newtonsoft.Json;
using System;
using System.IO;
using Umbraco.Cms.Core.Events;
using Umbraco.Cms.Core.IO;
using Umbraco.Cms.Core.Models;
using Umbraco.Cms.Core.Notifications;
using Umbraco.Cms.Core.PropertyEditors.ValueConverters;
using Umbraco.Extensions;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.Processing;

namespace Application.Common.Umbraco.NotificationHandlers;

/// <summary>
///     Automatically resize uploaded image file to configuration size.
/// </summary>
public class OptimizeUploadedMediaHandler : INotificationHandler<MediaSavingNotification> {
  private readonly ILogger<OptimizeUploadedMediaHandler> _logger;
  private readonly ImageProcessorSettings _imageProcessorSettings;
  private readonly MediaFileManager _mediaFileManager;

  public OptimizeUploadedMediaHandler(
      ILogger<OptimizeUploadedMediaHandler> logger,
      IOptions<ImageProcessorSettings> imageProcessorSettings,
      MediaFileManager mediaFileManager
  ) {
    _logger = logger;
    _imageProcessorSettings = imageProcessorSettings.Value;
    _mediaFileManager = mediaFileManager;
  }

  public void Handle(MediaSavingNotification notification) {
    if (!_imageProcessorSettings.AutoResizeEnabled) return;
    var resizeFileTypes = _imageProcessorSettings.ResizeFileTypes;
    var maxSize = _imageProcessorSettings.ResizeMaxSize;
    foreach (var media in notification.SavedEntities) {
      try {
        // if image, resize to max resolution
        if (!media.HasProperty("umbracoFile") ||
            media.ContentType.Alias != "Image") continue;
        var value = media.GetValue<string>("umbracoFile");
        var umbracoExtension = media.GetValue<string>("umbracoExtension");
        if (value == null || umbracoExtension == null) continue;
        // InvariantContains compares without regard to case, so an extension of "JPG" matches
        // "jpg".
        if (!resizeFileTypes.InvariantContains(umbracoExtension)) continue;
        // umbracoFile holds image cropper JSON, and only its src path is needed to find the file
        // on disk.
        var imageUrl = JsonConvert.DeserializeObject<ImageCropperValue>(value)?.Src;
        if (imageUrl == null) continue;
        var fullPath = _mediaFileManager.FileSystem.GetFullPath(imageUrl);

        using var image = Image.Load(fullPath);
        var width = image.Width;
        var height = image.Height;
        if (width <= maxSize && height <= maxSize) continue; // image is smaller than max - don't resize

        // Max mode fits the image inside a maxSize square and keeps its proportions: with maxSize
        // 2400, a 4800x3200 image becomes 2400x1600.
        var resizeOptions = new ResizeOptions {
          Size = new Size { Width = maxSize, Height = maxSize },
          Mode = ResizeMode.Max
        };

        image.Mutate(x => x.Resize(resizeOptions));
        // Writes over the uploaded file at the same path.
        image.Save(fullPath);
        
        // Set properties
        media.SetValue("umbracoWidth", image.Width);
        media.SetValue("umbracoHeight", image.Height);
        // The size is read back from disk because the re-encoded file no longer matches the
        // uploaded byte count.
        media.SetValue("umbracoBytes", new FileInfo(fullPath).Length);
      } catch (Exception e) {
        // The catch sits inside the loop, so an unreadable or corrupt file skips only that item.
        _logger.LogError(e, "Failed to automatically resize image '{MediaName}' ({MediaId})",
            media.Name, media.Id);
      }
    }
  }
}
