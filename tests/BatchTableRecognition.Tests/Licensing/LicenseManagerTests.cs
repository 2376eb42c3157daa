/*
 * Checks licence validation against files on disk. A path inside a fresh random folder cannot
 * exist, so Validate returns false with an error message. A well-formed licence file gets past
 * that check, and Validate then throws when it looks for its embedded public key resource.
 */
using License.Core.Security;

namespace BatchTableRecognition.Tests.Licensing;

public class LicenseManagerTests
{
    [Fact]
    public void Validate_refuses_a_missing_licence_file()
    {
        var path = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"), "license.lic");

        Assert.False(LicenseManager.Validate(path, out var error));
        Assert.Equal("未找到授权文件", error);
    }

    [Fact]
    public void Validate_throws_for_a_present_licence_file_because_the_embedded_public_key_is_missing()
    {
        var path = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".lic");
        // The JSON only needs to be readable as a licence: it has a placeholder id, machine code
        // and expiry, and a short base64 signature.
        File.WriteAllText(path, """{"LicenseId":"x","MachineCode":"m","ExpireTicks":1,"Signature":"AAAA"}""");
        try
        {
            // The vendor's public key is not in this repository.
            var error = Assert.Throws<Exception>(() => LicenseManager.Validate(path, out _));
            Assert.Equal("无法找到嵌入的 public.pem 资源", error.Message);
        }
        finally { File.Delete(path); }
    }
}
