/*
 * Wraps the server's account, redeem, payment, heartbeat and device endpoints on top of ApiClient,
 * adding session checks and the local license cache. GetAccountAsync and HeartbeatAsync first call
 * EnsureOnlineSessionAsync, which may ask IAuthService to refresh the token. When the returned
 * license is available, the snapshot goes through LicenseCacheService.SaveVerified before
 * SnapshotUpdated is raised. If the server cannot be reached while a user is still logged in,
 * GetAccountAsync answers from that cache instead. Redeem and payment creation fetch the client
 * config first, and ClientPurchasePolicy.Check can stop them before any POST is sent.
 */
using BatchTableRecognition.Models.User;
using BatchTableRecognition.Localization;
using BatchTableRecognition.Services.Network;
using BatchTableRecognition.Services.Interfaces;
using System.Threading.Tasks;
using IxlaRa.ClientPolicies;
using System;

namespace BatchTableRecognition.Services.Auth;

/// <summary>Typed client for the versioned account, entitlement, and device contract.</summary>
public sealed class AccountContractService
{
    /// <summary>
    /// Sent as purchasePolicyVersion in the body of every payment order created by
    /// CreatePaymentAsync.
    /// </summary>
    public const string CurrentPurchasePolicyVersion = "2026-10-16.2";
    private readonly ApiClient _apiClient;
    private readonly LicenseCacheService _licenses;
    private readonly IUserService _users;
    private readonly IAuthService _auth;

    /// <summary>
    /// Raised synchronously for each successful snapshot, whether it came from the server or from
    /// the offline cache; a failed cache write suppresses it.
    /// </summary>
    public event Action<AccountSnapshot>? SnapshotUpdated;

    public AccountContractService(ApiClient apiClient, LicenseCacheService licenses, IUserService users, IAuthService auth)
    {
        _apiClient = apiClient; _licenses = licenses; _users = users; _auth = auth;
    }

    /// <summary>
    /// Asks for a refresh when the token is empty or within 30 s of expiry, ignores the refresh
    /// result, then re-reads the state with no margin. So a token that still has 20 s left and
    /// could not be refreshed still counts as online.
    /// </summary>
    private async Task<bool> EnsureOnlineSessionAsync()
    {
        if (!_users.IsLoggedIn) return false;
        if (string.IsNullOrWhiteSpace(_users.Token) || _users.ExpireTime <= DateTime.UtcNow.AddSeconds(30))
            await _auth.RefreshTokenAsync();
        return !string.IsNullOrWhiteSpace(_users.Token) && _users.ExpireTime > DateTime.UtcNow;
    }

    public async Task<ApiResult<AccountSnapshot>> GetAccountAsync()
    {
        // Captured before any refresh and used as the expected owner when reading or writing the
        // cache.
        var userId = _users.CurrentUser?.Id.ToString();
        if (!await EnsureOnlineSessionAsync())
        {
            // A logged-out user gets error 2002 without touching the cache; a logged-in user with
            // no usable token falls back to the cache.
            if (!_users.IsLoggedIn) return new ApiResult<AccountSnapshot> { Success=false, Code=2002, Message=BatchTableRecognition.Localization.LocalizationService.Current["Ui.AccountContractService.GetAccountAsync.Text01"] };
            return FromOfflineCache(userId);
        }
        var result = await _apiClient.GetAsync<AccountSnapshot>("/v1/account/me");
        if (result.Success && result.Data is not null)
        {
            // Discards a snapshot for a different user, such as after a logout or account switch
            // during the request.
            if (!_users.IsLoggedIn || result.Data.User.Id != _users.CurrentUser?.Id.ToString())
                return new ApiResult<AccountSnapshot> { Success=false, Code=2002, Message=BatchTableRecognition.Localization.LocalizationService.Current["Ui.AccountContractService.GetAccountAsync.Text02"] };
            // Only available licenses are cached; if the write fails, the whole call fails and no
            // event is raised.
            if (result.Data.License.Available && !_licenses.SaveVerified(result.Data, userId, out var cacheError))
                return new ApiResult<AccountSnapshot> { Success=false, Code=2002, Message=cacheError };
            SnapshotUpdated?.Invoke(result.Data);
            return result;
        }
        // After a server failure, the cache is tried only for a logged-in user, and if that also
        // fails the server's error is returned rather than the cache error.
        if (!_users.IsLoggedIn) return result;
        var offline = FromOfflineCache(userId);
        return offline.Success ? offline : result;
    }

    private ApiResult<AccountSnapshot> FromOfflineCache(string? expectedUserId)
    {
        var success = _licenses.TryLoad(expectedUserId, out var account, out var error);
        var result = success
            ? new ApiResult<AccountSnapshot> { Success=true, Data=account, Message=BatchTableRecognition.Localization.LocalizationService.Current["Ui.AccountContractService.FromOfflineCache.Text01"] }
            : new ApiResult<AccountSnapshot> { Success=false, Code=2002, Message=error };
        if (result.Success && result.Data is not null) SnapshotUpdated?.Invoke(result.Data);
        return result;
    }
    /// <summary>Explicit local entitlement fallback for guarded offline startup; callers must validate freshness.</summary>
    public bool TryGetVerifiedOfflineAccount(string expectedUserId, out AccountSnapshot? account) => _licenses.TryLoad(expectedUserId, out account, out _);

    public static string CurrentClientVersion =>
        typeof(AccountContractService).Assembly.GetName().Version?.ToString(3) ?? "0.0.0";

    public async Task<ApiResult<RedeemCodeResult>> RedeemAsync(string code, string idempotencyKey)
    {
        var config = await GetClientConfigAsync();
        var policyError = ClientPurchasePolicy.Check(config, CurrentClientVersion, redeem: true, pointsPurchase: false);
        if (policyError is not null)
            return new ApiResult<RedeemCodeResult> { Success=false, Code=IxlaRa.ClientPolicies.ClientPolicyVersion.UpgradeMessage(config.MinClientVersion, CurrentClientVersion) is null ? 4002 : 2001, Message=policyError };
        return await _apiClient.PostAsync<RedeemCodeResult>("/v1/account/redeem", new { code }, idempotencyKey);
    }

    public async Task<ApiResult<PaymentOrderSnapshot>> CreatePaymentAsync(string productCode, string payType, string idempotencyKey)
    {
        var config = await GetClientConfigAsync();
        var policyError = ClientPurchasePolicy.Check(
            config,
            CurrentClientVersion,
            redeem: false,
            pointsPurchase: productCode.Trim().StartsWith("points.", StringComparison.OrdinalIgnoreCase));
        if (policyError is not null)
            return new ApiResult<PaymentOrderSnapshot> { Success=false, Code=IxlaRa.ClientPolicies.ClientPolicyVersion.UpgradeMessage(config.MinClientVersion, CurrentClientVersion) is null ? 4200 : 2001, Message=policyError };
        return await _apiClient.PostAsync<PaymentOrderSnapshot>(
            "/v1/payments/orders",
            new { productCode, payType, purchasePolicyVersion = CurrentPurchasePolicyVersion },
            idempotencyKey);
    }

    public Task<ApiResult<PaymentOrderSnapshot>> GetPaymentAsync(string orderId) =>
        _apiClient.GetAsync<PaymentOrderSnapshot>($"/v1/payments/orders/{Uri.EscapeDataString(orderId)}?refresh=true");

    public Task<ApiResult<PaymentOrderListSnapshot>> ListPaymentsAsync(string? cursor = null, int limit = 20)
    {
        // Limit is clamped to 1..50, so 0 becomes 1 and 200 becomes 50.
        var path = $"/v1/payments/orders?limit={Math.Clamp(limit, 1, 50)}";
        if (!string.IsNullOrWhiteSpace(cursor))
            path += "&cursor=" + Uri.EscapeDataString(cursor);
        return _apiClient.GetAsync<PaymentOrderListSnapshot>(path);
    }

    public async Task<ApiResult<HeartbeatSnapshot>> HeartbeatAsync(string deviceName)
    {
        // Unlike the other failures here, this one carries no error code.
        if (!await EnsureOnlineSessionAsync())
            return new ApiResult<HeartbeatSnapshot> { Success = false, Message = BatchTableRecognition.Localization.LocalizationService.Current["Ui.AccountContractService.HeartbeatAsync.Text01"] };
        var result = await _apiClient.PostAsync<HeartbeatSnapshot>(
            "/v1/account/heartbeat",
            new { deviceName },
            idempotencyKey: null);
        // Caches only when the license is available; a failed write returns 2002 and skips the
        // event.
        if (result.Success && result.Data?.Account.License.Available == true)
        {
            var userId = _users.CurrentUser?.Id.ToString();
            if (!_licenses.SaveVerified(result.Data.Account, userId, out var cacheError))
                return new ApiResult<HeartbeatSnapshot> { Success=false, Code=2002, Message=cacheError };
        }
        // Raised even when the license is unavailable, so listeners also see lapsed accounts.
        if (result.Success && result.Data is not null) SnapshotUpdated?.Invoke(result.Data.Account);
        return result;
    }

    public Task<ApiResult<DeviceListSnapshot>> GetDevicesAsync() => _apiClient.GetAsync<DeviceListSnapshot>("/v1/account/devices");

    public Task<ApiResult<DeviceUnbindResult>> UnbindDeviceAsync(long deviceId) =>
        _apiClient.DeleteAsync<DeviceUnbindResult>($"/v1/account/devices/{deviceId}");

    public async Task<ClientConfig> GetClientConfigAsync()
    {
        // Any failed config fetch is replaced by ClientConfig.SafeFallback(), so the purchase
        // checks always receive a config.
        var result = await _apiClient.GetAsync<ClientConfig>("/v1/client/config");
        return result.Success && result.Data is not null ? result.Data : ClientConfig.SafeFallback();
    }
}
