/*
 * Derives a per-machine code from the first processor ID, the first disk serial and the MAC of the
 * first IP-enabled adapter, read through WMI, so it runs on Windows only. The three values are
 * concatenated with a fixed salt and hashed with SHA-256.
 */
using System;
using System.Management;
using System.Security.Cryptography;
using System.Text;

namespace License.Core.Security
{
    public static class MachineCodeProvider
    {
        public static string GetMachineCode()
        {
            var raw =
                GetCpuId()
                + GetDiskId()
                + GetMac();

            // Changing this salt changes every machine code, so existing licenses stop matching.
            raw += "YourSecretSalt_2026";

            using var sha =
                SHA256.Create();

            var bytes =
                sha.ComputeHash(
                    Encoding.UTF8.GetBytes(raw));

            // Uppercase hex of the 32-byte hash, 64 characters.
            return Convert.ToHexString(bytes);
        }

        private static string GetCpuId()
        {
            using var mc =
                new ManagementClass("win32_processor");

            foreach (ManagementObject mo
                in mc.GetInstances())
            {
                // Only the first instance is used; a missing property gives null, which string
                // concatenation treats as empty.
                return mo["processorID"]?.ToString()!;
            }

            return "";
        }

        private static string GetDiskId()
        {
            using var mc =
                new ManagementClass(
                    "Win32_DiskDrive");

            foreach (ManagementObject mo
                in mc.GetInstances())
            {
                return mo["SerialNumber"]?.ToString()!;
            }

            return "";
        }

        private static string GetMac()
        {
            using var mc =
                new ManagementClass(
                    "Win32_NetworkAdapterConfiguration");

            foreach (ManagementObject mo
                in mc.GetInstances())
            {
                if ((bool)mo["IPEnabled"])
                {
                    return mo["MACAddress"]?.ToString()!;
                }
            }

            return "";
        }
    }
}
