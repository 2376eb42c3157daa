/*
 * Encrypts a credential with the supplied function and checks that decrypting gives back the same
 * text. It returns the result Base64-encoded behind a fixed prefix, and null or empty input gives
 * an empty string.
 */
namespace BatchTableRecognition.Services;

using System.Security.Cryptography;
using System.Text;

public static class CredentialProtection
{
    public static string Protect(string? plainText, Func<byte[], byte[]> encrypt, Func<byte[], byte[]> decrypt)
    {
        if (string.IsNullOrEmpty(plainText))
        {
            return string.Empty;
        }
        var source = Encoding.UTF8.GetBytes(plainText);
        var protectedBytes = encrypt(source);
        // Empty output or a failed round trip throws instead of returning unusable data.
        if (protectedBytes.Length == 0 || Encoding.UTF8.GetString(decrypt(protectedBytes)) != plainText)
        {
            throw new CryptographicException("Credential encryption verification failed.");
        }
        return "DPAPI:" + Convert.ToBase64String(protectedBytes);
    }
}
