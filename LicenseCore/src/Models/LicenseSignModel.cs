/*
 * Same fields as LicenseInfo minus Signature; LicenseManager serializes it to rebuild the exact
 * text that was signed, so property order matters.
 */
namespace License.Core.Models
{
    public class LicenseSignModel
    {
        public string LicenseId { get; set; }

        public string UserName { get; set; }

        public string MachineCode { get; set; }

        public long ExpireTicks { get; set; }

        public string Edition { get; set; }

        public int QpsLimit { get; set; }

        public int DailyLimit { get; set; }

        public int TotalLimit { get; set; }
    }
}
