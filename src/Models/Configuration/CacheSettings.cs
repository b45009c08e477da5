/*
 * Cache options under Application:Cache; default 60 seconds, and zero or less disables caching.
 */
namespace Application.Common.Umbraco.Models.Configuration;

/// <summary>
/// Cache settings.
/// </summary>
public class CacheSettings {
  public const string ConfigurationKey = "Application:Cache";
  public int DurationInSeconds { get; set; } = 60;
  public bool IsEnabled => DurationInSeconds > 0;
}
