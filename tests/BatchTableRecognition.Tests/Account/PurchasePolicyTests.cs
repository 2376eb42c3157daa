/*
 * Checks the purchase rules that ClientPurchasePolicy applies from the server's client config, and
 * which engines and template limits CommunityEditionPolicy grants. Config builds a config with a
 * given minimum version and the redeem and points switches. Check returns null when the purchase
 * is allowed, otherwise the refusal text.
 */
using BatchTableRecognition.Localization;
using BatchTableRecognition.Models.User;
using BatchTableRecognition.Services;

namespace BatchTableRecognition.Tests.Account;

public class PurchasePolicyTests
{
    private static ClientConfig Config(string? minimum, bool redeemEnabled, bool pointsEnabled) => new()
    {
        PolicyContractVersion = 1,
        MinClientVersion = minimum,
        Purchase = new PurchaseClientConfig { RedeemEnabled = redeemEnabled, PointsEnabled = pointsEnabled },
    };

    /// <summary>
    /// Traced rows: redeem asked while redeem is off gives Text01; points asked while points are
    /// off gives Text02; a minimum of 1.0.0 equal to the client's 1.0.0 passes; an unparsable
    /// minimum "abc" is refused even with both switches on.
    /// </summary>
    [Theory]
    [InlineData(null, true, false, true, false, null)]
    [InlineData(null, false, true, true, false, "Ui.ClientPurchasePolicy.Check.Text01")]
    [InlineData(null, true, false, false, true, "Ui.ClientPurchasePolicy.Check.Text02")]
    [InlineData("1.0.0", true, true, false, true, null)]
    [InlineData("abc", true, true, true, false, "Policy.InvalidMinimum")]
    public void Purchases_follow_the_server_switches_and_minimum_version(
        string? minimum, bool redeemEnabled, bool pointsEnabled, bool redeem, bool points, string? refusalKey)
    {
        var message = ClientPurchasePolicy.Check(Config(minimum, redeemEnabled, pointsEnabled), "1.0.0", redeem: redeem, pointsPurchase: points);

        Assert.Equal(refusalKey is null ? null : LocalizationService.Current[refusalKey], message);
    }

    [Fact]
    public void An_older_client_is_asked_to_upgrade_even_for_plans()
    {
        // Neither redeem nor points is asked here, yet a client at 1.0.0 below the minimum 2.0.0
        // is still refused with the upgrade text naming that minimum.
        var message = ClientPurchasePolicy.Check(Config("2.0.0", true, true), "1.0.0");

        Assert.Equal(LocalizationService.Current.Format("Policy.UpgradeRequired", ("minimum", "2.0.0")), message);
    }

    [Fact]
    public void Without_a_server_config_redeem_and_points_are_refused()
    {
        // The fallback config used when the server has none must refuse both redeem and points
        // purchases.
        Assert.NotNull(ClientPurchasePolicy.Check(ClientConfig.SafeFallback(), "1.0.0", redeem: true));
        Assert.NotNull(ClientPurchasePolicy.Check(ClientConfig.SafeFallback(), "1.0.0", pointsPurchase: true));
    }

    [Theory]
    [InlineData("free_pool", true)]
    [InlineData("baidu_accurate", true)]
    [InlineData("professional_ocr", false)]
    [InlineData("local", false)]
    public void The_community_edition_includes_only_its_engines(string engineKey, bool included)
    {
        Assert.Equal(included, CommunityEditionPolicy.IsEngineIncluded(engineKey));
        // The template limit is 1 for Limits(false) and 5 for Limits(true), whatever engine the
        // row checks.
        Assert.Equal(1, CommunityEditionPolicy.Limits(false).Templates);
        Assert.Equal(5, CommunityEditionPolicy.Limits(true).Templates);
    }
}
