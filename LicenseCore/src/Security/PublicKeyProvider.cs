/*
 * Reads the PEM public key embedded in this assembly as a manifest resource and returns it as
 * text; throws if the resource is absent.
 */
using System;
using System.IO;
using System.Reflection;

namespace License.Core.Security
{
    public static class PublicKeyProvider
    {
        public static string GetPublicKey()
        {
            var assembly =
                Assembly.GetExecutingAssembly();

            // 这里是公开公钥
            var resource =
                "License.Core.Resources.public.pem";

            // The lookup needs the resource name exactly as embedded, case included.
            using var stream =
                assembly
                .GetManifestResourceStream(resource);

            if (stream == null)
                throw new Exception(
                    "无法找到嵌入的 public.pem 资源");

            using var sr =
                new StreamReader(stream);

            return sr.ReadToEnd();
        }
    }
}
