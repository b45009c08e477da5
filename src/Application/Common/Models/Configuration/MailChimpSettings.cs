namespace Application.Common.Models.Configuration;

/// <summary>
/// Settings of the MailChimp section; bound at start for the site's own code.
/// </summary>
public class MailChimpSettings
{
    /// <summary>
    /// The configuration key used in IConfiguration
    /// </summary>
    public const string ConfigurationKey = "Application:MailChimp";
}
