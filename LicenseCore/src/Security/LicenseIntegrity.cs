/*
 * Returns true when the raw license JSON text contains all three property names anywhere, as plain
 * substrings.
 */
using System;
using System.Linq;

namespace License.Core.Security
{
    public static class LicenseIntegrity
    {
        public static bool Check(string json)
        {
            return json.Contains("MachineCode")
                && json.Contains("ExpireTicks")
                && json.Contains("Signature");
        }
    }
}
