using System.Security.Cryptography;
using System.Text;
using Application.Common.Models.Configuration;
using Microsoft.Extensions.Options;

namespace Application.Common.Services;

/// <summary>
/// Encrypts text with AES-GCM under a key derived from Application:Encryption:Key. The result is
/// Base64 of nonce, tag and cipher text; text that was changed or made under another key does not
/// decrypt.
/// </summary>
public class EncryptionService
{
    private readonly EncryptionSettings _encryptionSettings;

    public EncryptionService(IOptions<EncryptionSettings> encryptionSettings)
    {
        _encryptionSettings = encryptionSettings.Value;
    }

    public virtual string Encrypt(string text)
    {
        var plain = Encoding.UTF8.GetBytes(text);
        var result = new byte[AesGcm.NonceByteSizes.MaxSize + AesGcm.TagByteSizes.MaxSize + plain.Length];
        var nonce = result.AsSpan(0, AesGcm.NonceByteSizes.MaxSize);
        RandomNumberGenerator.Fill(nonce);
        using var aes = new AesGcm(GetKey(), AesGcm.TagByteSizes.MaxSize);
        aes.Encrypt(nonce, plain, result.AsSpan(nonce.Length + AesGcm.TagByteSizes.MaxSize),
            result.AsSpan(nonce.Length, AesGcm.TagByteSizes.MaxSize));
        return Convert.ToBase64String(result);
    }

    /// <summary>
    /// Throws a FormatException or CryptographicException for text that does not decrypt.
    /// </summary>
    public virtual string Decrypt(string encryptedText)
    {
        var data = Convert.FromBase64String(encryptedText);
        var headerLength = AesGcm.NonceByteSizes.MaxSize + AesGcm.TagByteSizes.MaxSize;
        if (data.Length < headerLength) throw new CryptographicException("Encrypted text is too short");
        var plain = new byte[data.Length - headerLength];
        using var aes = new AesGcm(GetKey(), AesGcm.TagByteSizes.MaxSize);
        aes.Decrypt(data.AsSpan(0, AesGcm.NonceByteSizes.MaxSize), data.AsSpan(headerLength),
            data.AsSpan(AesGcm.NonceByteSizes.MaxSize, AesGcm.TagByteSizes.MaxSize), plain);
        return Encoding.UTF8.GetString(plain);
    }

    private byte[] GetKey()
    {
        if (string.IsNullOrEmpty(_encryptionSettings.Key))
            throw new InvalidOperationException($"{EncryptionSettings.ConfigurationKey}:Key is not set");
        return SHA256.HashData(Encoding.UTF8.GetBytes(_encryptionSettings.Key));
    }
}
