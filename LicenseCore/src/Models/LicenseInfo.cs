/*
 * Holds a license as read from its JSON file: the signed fields plus the Base64 RSA signature that
 * LicenseManager verifies against them.
 */
namespace License.Core.Models
{
    public class LicenseInfo
    {
        public string LicenseId { get; set; }

        public string UserName { get; set; }

        public string MachineCode { get; set; }

        public long ExpireTicks { get; set; }

        public string Edition { get; set; }

        public int QpsLimit { get; set; }

        public int DailyLimit { get; set; }

        public int TotalLimit { get; set; }

        public string Signature { get; set; }
    }
}
