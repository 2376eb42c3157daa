/*
 * Returns a localized reason a purchase action is blocked, or null when it is allowed. Configs
 * with a contract version below 1 skip every check. Otherwise the client version is checked first,
 * then the redeem and points flags, where a missing Purchase section counts as disabled.
 */
namespace BatchTableRecognition.Services;

using BatchTableRecognition.Localization;
using BatchTableRecognition.Models.User;
using IxlaRa.ClientPolicies;

public static class ClientPurchasePolicy
{
    public static string? Check(ClientConfig config, string clientVersion, bool redeem = false, bool pointsPurchase = false)
    {
        if (config.PolicyContractVersion < 1) return null;
        if (ClientPolicyVersion.UpgradeMessage(config.MinClientVersion, clientVersion) is not null)
        {
            // An unparsable configured minimum yields an invalid-minimum message instead of an
            // upgrade prompt.
            if (!ClientPolicyVersion.TryParse(config.MinClientVersion, out _))
            {
                return LocalizationService.Current["Policy.InvalidMinimum"];
            }
            return LocalizationService.Current.Format("Policy.UpgradeRequired", ("minimum", config.MinClientVersion));
        }
        if (redeem && config.Purchase?.RedeemEnabled != true) return LocalizationService.Current["Ui.ClientPurchasePolicy.Check.Text01"];
        if (pointsPurchase && config.Purchase?.PointsEnabled != true) return LocalizationService.Current["Ui.ClientPurchasePolicy.Check.Text02"];
        return null;
    }
}
