namespace Application.Common.Models.Configuration;

/// <summary>
/// Settings of the EncryptionService.
/// </summary>
public class EncryptionSettings
{
    /// <summary>
    /// The configuration key used in IConfiguration
    /// </summary>
    public const string ConfigurationKey = "Application:Encryption";

    /// <summary>
    /// The secret that the encryption key is derived from; changing it invalidates every token
    /// made before.
    /// </summary>
    public string? Key { get; set; }
}
