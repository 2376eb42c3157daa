/*
 * Detects the clock moving backwards by storing the last seen UTC time in sys_guard.dat under the
 * user's application-data folder. Check fails when now is earlier than the stored time; otherwise
 * it overwrites the file with now.
 */
using System;
using System.IO;
using System.Text;

namespace License.Core.Security
{
    public static class TimeGuard
    {
        private static readonly string FilePath =
            Path.Combine(
                Environment.GetFolderPath(
                    Environment.SpecialFolder.ApplicationData),
                "sys_guard.dat");

        public static bool Check()
        {
            DateTime now = DateTime.UtcNow;

            if (!File.Exists(FilePath))
            {
                // First run has nothing to compare, so it records now and passes.
                Save(now);
                return true;
            }

            DateTime last = DateTime.FromBinary(
                BitConverter.ToInt64(
                    File.ReadAllBytes(FilePath)));

            if (now < last)
                return false;

            Save(now);
            return true;
        }

        private static void Save(DateTime time)
        {
            Directory.CreateDirectory(
                Path.GetDirectoryName(FilePath));

            File.WriteAllBytes(
                FilePath,
                BitConverter.GetBytes(time.ToBinary()));
        }
    }
}
