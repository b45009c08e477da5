/*
 * Two plain data holders that pair URLs with cultures; one adds names, the other a two-letter
 * language name.
 */
namespace Application.Common.Umbraco.Models;

public class LanguageRoot {
  public string Name { get; set; }
  public string ShortName { get; set; }
  public string Url { get; set; }
  public string Culture { get; set; }
}

public class LanguageVariant {
  public string Url { get; set; }
  public string Culture { get; set; }
  public string TwoLetterISOLanguageName { get; set; }
}
