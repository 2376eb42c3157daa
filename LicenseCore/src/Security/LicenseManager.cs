/*
 * Validates a license file and, on success, publishes it through CurrentLicense. Checks run in a
 * fixed order, and the first one to fail returns false with a message: missing file, bad
 * signature, other machine, expired past the grace period, clock set back, missing fields.
 */
using License.Core.Models;
using System;
using System.IO;
using System.Text.Json;

namespace License.Core.Security
{
    public static class LicenseManager
    {
        /// <summary>
        /// Set only when Validate returns true; a failed call leaves the previous value in place.
        /// </summary>
        public static LicenseInfo CurrentLicense { get; private set; }

        public static bool Validate(
            string licenseFile,
            out string error)
        {
            error = "";

            if (!File.Exists(licenseFile))
            {
                error = "未找到授权文件";
                return false;
            }

            var json = File.ReadAllText(licenseFile);

            LicenseInfo license =
                JsonSerializer.Deserialize<LicenseInfo>(json)!;

            // Copying every field except Signature and serializing the copy gives the text the
            // signature covers; a field added to LicenseInfo stays unsigned unless it is also
            // added here.
            var signModel =
                new LicenseSignModel
                {
                    LicenseId = license.LicenseId,
                    UserName = license.UserName,
                    MachineCode = license.MachineCode,
                    ExpireTicks = license.ExpireTicks,
                    Edition = license.Edition,
                    QpsLimit = license.QpsLimit,
                    DailyLimit = license.DailyLimit,
                    TotalLimit = license.TotalLimit
                };

            var data =
                JsonSerializer.Serialize(signModel);

            var publicKey =
                PublicKeyProvider.GetPublicKey();

            var valid = RsaHelper.Verify(
                data,
                license.Signature,
                publicKey);

            if (!valid)
            {
                error = "授权签名验证失败";
                return false;
            }

            if (license.MachineCode !=
                MachineCodeProvider.GetMachineCode())
            {
                error = "授权与本机不匹配";
                return false;
            }

            var now = DateTime.UtcNow;

            var expireTime =
                new DateTime(
                    license.ExpireTicks,
                    DateTimeKind.Utc);

            // Expired licenses get a grace period: overdueDays counts whole days, so 7 days 23
            // hours overdue still passes while 8 days fails.
            if (expireTime < now)
            {
                var overdueDays =
                    (now - expireTime).Days;

                if (overdueDays > 7)
                {
                    error = "授权已过期，请续费";
                    return false;
                }
            }

            // TimeGuard.Check also stores the current time, so that write happens only for
            // licenses that passed the earlier checks.
            if (!TimeGuard.Check())
            {
                error = "检测到系统时间异常";
                return false;
            }

            if (!LicenseIntegrity.Check(json))
            {
                error = "授权文件被篡改";
                return false;
            }

            CurrentLicense = license;
            return true;
        }
    }
}
