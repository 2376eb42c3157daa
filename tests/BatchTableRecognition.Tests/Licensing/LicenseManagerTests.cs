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
    public void Validate_refuses_a_licence_it_cannot_verify_without_the_vendor_key()
    {
        var path = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".lic");
        File.WriteAllText(path, """{"LicenseId":"x","MachineCode":"m","ExpireTicks":1,"Signature":"AAAA"}""");
        try
        {
            // The vendor's public key is not in this repository, so verification cannot pass.
            Assert.ThrowsAny<Exception>(() => LicenseManager.Validate(path, out _));
        }
        finally { File.Delete(path); }
    }
}
