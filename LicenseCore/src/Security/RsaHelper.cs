/*
 * Checks an RSA PKCS#1 v1.5 SHA-256 signature over the UTF-8 bytes of a string, using a PEM public
 * key.
 */
using System;
using System.Security.Cryptography;
using System.Text;

namespace License.Core.Security
{
    public static class RsaHelper
    {
        public static bool Verify(
            string data,
            string signatureBase64,
            string publicKey)
        {
            using var rsa =
                RSA.Create();

            rsa.ImportFromPem(publicKey);

            var bytes =
                Encoding.UTF8.GetBytes(data);

            // The signature must be valid Base64, otherwise this throws rather than returning
            // false.
            var signature =
                Convert.FromBase64String(
                    signatureBase64);

            return rsa.VerifyData(
                bytes,
                signature,
                HashAlgorithmName.SHA256,
                RSASignaturePadding.Pkcs1);
        }
    }
}
