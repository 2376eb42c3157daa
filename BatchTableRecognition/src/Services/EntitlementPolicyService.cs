/*
 * Decides what the current user may do (tier, numeric limits, BYOK and offline OCR) and turns that
 * into allow or deny decisions with localized messages. GetCurrentAsync builds an
 * EntitlementContext from the client config plus, when logged in, the account snapshot, and caches
 * it for five minutes behind a semaphore. The Check methods read that context to gate batches,
 * template saves and OCR engines. An active trial's expiry and user id are remembered apart from
 * the cache, so local-only mode and AuthorizeLocalInference can still honor it. User changes and
 * snapshot updates drop the cached context.
 */
using System.ComponentModel;
using BatchTableRecognition.Models.User;
using BatchTableRecognition.Services.Interfaces;

namespace BatchTableRecognition.Services;

public sealed record EntitlementContext(
    bool IsLoggedIn,
    string Tier,
    FeatureLimits Limits,
    bool CanUseByok,
    bool CanUseMultiProviderByok,
    bool CanUseOfflineOcr,
    bool TrialActive)
{
    /// <summary>
    /// An active trial overrides the tier label. The `when IsLoggedIn` guard covers both
    /// "registered" and "free", so a logged-out "free" tier falls through to the last label.
    /// </summary>
    public string DisplayTier => TrialActive ? BatchTableRecognition.Localization.LocalizationService.Current["Ui.EntitlementContext.DisplayTier.Text01"]
        : Tier switch
        {
            "standard" => Localization.LocalizationService.Current["Ui.AppDialogService.BuildPlanCards.Text11"],
            "pro" or "professional" => Localization.LocalizationService.Current["Ui.AppDialogService.BuildPlanCards.Text16"],
            "registered" or "free" when IsLoggedIn => Localization.LocalizationService.Current["Ui.AppDialogService.BuildPlanCards.Text01"],
            _ => BatchTableRecognition.Localization.LocalizationService.Current["Ui.EntitlementContext.DisplayTier.Text02"]
        };
}

public sealed record EntitlementDecision(bool Allowed, int? Limit, string? Message, EntitlementContext Context)
{
    /// <summary>
    /// Allow carries the limit that was checked, which may be null, and no message.
    /// </summary>
    public static EntitlementDecision Allow(EntitlementContext context, int? limit) => new(true, limit, null, context);
}

/// <summary>Single source for anonymous/free/paid contracts and their local caps.</summary>
public sealed class EntitlementPolicyService
{
    private static readonly TimeSpan CacheLifetime = TimeSpan.FromMinutes(5);
    private readonly Auth.AccountContractService _contracts;
    private readonly IUserService _users;
    /// <summary>
    /// Serializes refreshes so callers arriving together after expiry trigger one fetch; the cache
    /// is checked again once the lock is held.
    /// </summary>
    private readonly SemaphoreSlim _refreshLock = new(1, 1);
    private EntitlementContext? _cached;
    private DateTime _cachedAtUtc;
    /// <summary>
    /// These trial fields are kept outside _cached and survive Invalidate. The user id stops one
    /// user's trial from being applied to another.
    /// </summary>
    private DateTime? _localTrialExpiresAtUtc;
    private string? _localTrialUserId;

    public EntitlementPolicyService(Auth.AccountContractService contracts, IUserService users)
    {
        _contracts = contracts; _users = users;
        _users.PropertyChanged += OnUserChanged;
        // On each snapshot the trial is remembered only for a non-offline license, an active trial
        // and the offline OCR capability. Any other snapshot, including null, clears it.
        _contracts.SnapshotUpdated += account =>
        {
            _localTrialExpiresAtUtc = account?.License is { IsOffline: false } &&
                account.Entitlement.Trial.Status == "active" &&
                account.Entitlement.Capabilities.OfflineOcr
                    ? account.Entitlement.Trial.ExpiresAt : null;
            // The `!` holds because a remembered expiry implies the account was non-null.
            _localTrialUserId = _localTrialExpiresAtUtc.HasValue ? account!.User.Id : null;
            Invalidate();
        };
    }

    public async Task<EntitlementContext> GetCurrentAsync(bool forceRefresh = false)
    {
        // Local-only mode makes no network calls and does not store what it builds.
        if (Network.LocalOnlyExecution.IsActive)
        {
            var localUserId = _users.CurrentUser?.Id.ToString();
            var localAccount = _users.IsLoggedIn && localUserId is not null &&
                _contracts.TryGetVerifiedOfflineAccount(localUserId, out var verified)
                ? verified : null;
            // A verified offline account wins and is treated as logged in, with fallback config
            // values.
            if (localAccount is not null)
                return BuildContext(ClientConfig.SafeFallback(), localAccount, true);
            // The cached context is reused only if the remembered trial belongs to this user, has
            // not expired, and that context grants offline OCR.
            if (_users.IsLoggedIn && localUserId is not null && _localTrialUserId == localUserId &&
                _localTrialExpiresAtUtc is { } localTrialExpiresAt &&
                localTrialExpiresAt > DateTime.UtcNow &&
                _cached is { CanUseOfflineOcr: true })
                return _cached;
            return BuildContext(ClientConfig.SafeFallback(), null, _users.IsLoggedIn);
        }
        // Lock-free fast path for a fresh cache.
        if (!forceRefresh && _cached is not null && DateTime.UtcNow - _cachedAtUtc < CacheLifetime)
            return _cached;
        await _refreshLock.WaitAsync();
        try
        {
            if (!forceRefresh && _cached is not null && DateTime.UtcNow - _cachedAtUtc < CacheLifetime)
                return _cached;
            var config = await _contracts.GetClientConfigAsync();
            AccountSnapshot? account = null;
            if (_users.IsLoggedIn)
            {
                var result = await _contracts.GetAccountAsync();
                // A failed account fetch leaves account null, so a logged-in user falls back to
                // the config's registered limits.
                if (result.Success) account = result.Data;
            }
            _cached = BuildContext(config, account, _users.IsLoggedIn);
            // Unlike the snapshot handler, this only sets the trial fields and never clears them.
            if (account is { License.IsOffline: false } &&
                account.Entitlement.Trial.Status == "active" &&
                account.Entitlement.Capabilities.OfflineOcr)
            {
                _localTrialExpiresAtUtc = account.Entitlement.Trial.ExpiresAt;
                _localTrialUserId = account.User.Id;
            }
            // Stamped after building, so the five minutes count from the finished refresh.
            _cachedAtUtc = DateTime.UtcNow;
            return _cached;
        }
        finally
        {
            // Released in finally, so a throwing fetch does not leave later callers blocked.
            _refreshLock.Release();
        }
    }

    public async Task<EntitlementDecision> CheckBatchAsync(bool templateBatch, int requestedCount)
    {
        var context = await GetCurrentAsync();
        // Template and regular batches have separate caps.
        var limit = templateBatch ? context.Limits.TemplateBatchImages : context.Limits.RegularBatchImages;
        return CheckLimit(context, requestedCount, limit,
            templateBatch ? Localization.LocalizationService.Current["Ui.AppDialogService.BuildEntitlementRows.Text01"] : Localization.LocalizationService.Current["Ui.AppDialogService.BuildEntitlementRows.Text02"]);
    }

    /// <summary>Run-start gate: fresh account/policy plus batch and engine validation.
    /// Returns the resolved worker count so authorization and scheduling share a single decision.</summary>
    public async Task<int> AuthorizeBatchExecutionAsync(bool templateBatch, int requestedCount, string engineKey)
    {
        // A forced refresh first, so the following checks read the just-fetched context from
        // cache.
        await GetCurrentAsync(true);
        var batch = await CheckBatchAsync(templateBatch, requestedCount);
        var engine = await CheckOcrEngineAsync(engineKey);
        // The batch message takes precedence when both checks deny.
        if (!batch.Allowed || !engine.Allowed)
            throw new InvalidOperationException(batch.Message ?? engine.Message);
        // The worker count comes from the same context that authorized the run.
        return batch.Context.Limits.Parallelism;
    }

    public async Task<EntitlementDecision> CheckTemplateSaveAsync(int existingCount)
    {
        var context = await GetCurrentAsync();
        // Counts the template being saved. With limit 3 and 3 existing, requested becomes 4, which
        // is over the limit and denied.
        return CheckLimit(context, existingCount + 1, context.Limits.Templates, BatchTableRecognition.Localization.LocalizationService.Current["Ui.EntitlementPolicyService.CheckTemplateSaveAsync.Text01"]);
    }

    public async Task<EntitlementDecision> CheckOcrEngineAsync(string engineKey)
    {
        var context = await GetCurrentAsync();
        // Community edition checks run first: engine inclusion, then login.
        if (ProductEdition.IsCommunity && !CommunityEditionPolicy.IsEngineIncluded(engineKey))
            return Denied(context, Localization.LocalizationService.Current["Community.Channels"]);
        if (ProductEdition.IsCommunity && !context.IsLoggedIn)
            return Denied(context, Localization.LocalizationService.Current["Community.LoginRequired"]);
        // Baidu engines need only BYOK. Tencent and xfyun also need multi-provider BYOK. Keys that
        // match no branch are allowed.
        if (engineKey is "baidu_general" or "baidu_accurate")
        {
            if (!context.CanUseByok)
                return Denied(context, Localization.LocalizationService.Current["Ui.EntitlementPolicyService.CheckOcrEngineAsync.Text01"]);
        }
        else if (engineKey is "tencent_general" or "tencent_accurate" or "xfyun_general")
        {
            if (!context.CanUseByok)
                return Denied(context, Localization.LocalizationService.Current["Ui.EntitlementPolicyService.CheckOcrEngineAsync.Text01"]);
            if (!context.CanUseMultiProviderByok)
                return Denied(context, Localization.LocalizationService.Current["Ui.EntitlementPolicyService.CheckOcrEngineAsync.Text02"]);
        }
        else if (engineKey == "professional_ocr" && !context.IsLoggedIn)
        {
            return Denied(context, Localization.LocalizationService.Current["Ui.EntitlementPolicyService.CheckOcrEngineAsync.Text03"]);
        }
        else if (engineKey == "local" && !context.CanUseOfflineOcr)
        {
            return Denied(context, Localization.LocalizationService.Current["Ui.EntitlementPolicyService.CheckOcrEngineAsync.Text04"]);
        }
        // Engine checks carry no numeric limit.
        return EntitlementDecision.Allow(context, null);
    }

    /// <summary>
    /// Only the context cache is cleared; the remembered trial stays.
    /// </summary>
    public void Invalidate() { _cached = null; _cachedAtUtc = default; }

    /// <summary>Mandatory local-inference gate used by execution, previews, and view-model guards.</summary>
    public void AuthorizeLocalInference()
    {
        // Runs synchronously without the cache. It passes for a verified offline account with
        // offline OCR, or for an unexpired remembered trial of the same logged-in user.
        var userId = _users.CurrentUser?.Id.ToString();
        var verifiedAccount = _users.IsLoggedIn && userId is not null &&
            _contracts.TryGetVerifiedOfflineAccount(userId, out var verified)
            ? verified : null;
        var localTrialActive = _users.IsLoggedIn && userId is not null &&
            _localTrialUserId == userId &&
            _localTrialExpiresAtUtc is { } expiresAt &&
            expiresAt > DateTime.UtcNow;
        if (!((verifiedAccount?.Entitlement.Capabilities.OfflineOcr ?? false) || localTrialActive))
            throw new InvalidOperationException(Localization.AccuracyText.Get("OfflineDenied"));
    }

    private void OnUserChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Other property changes leave the cache intact.
        if (e.PropertyName is nameof(IUserService.CurrentUser) or nameof(IUserService.IsLoggedIn)) Invalidate();
    }

    private static EntitlementContext BuildContext(ClientConfig config, AccountSnapshot? account, bool isLoggedIn)
    {
        // With an account, everything comes from its entitlement. A blank tier becomes
        // "registered", and the user counts as logged in.
        if (account is not null)
            return new EntitlementContext(true,
                string.IsNullOrWhiteSpace(account.Entitlement.Tier) ? "registered" : account.Entitlement.Tier,
                account.Entitlement.Limits, account.Entitlement.Capabilities.Byok.Enabled,
                account.Entitlement.Capabilities.MultiProviderByok,
                account.Entitlement.Capabilities.OfflineOcr,
                account.Entitlement.Trial.Status == "active");
        // Without an account, BYOK follows login alone; multi-provider, offline OCR and trial are
        // always off.
        return new EntitlementContext(isLoggedIn, isLoggedIn ? "registered" : "guest",
            isLoggedIn ? config.RegisteredLimits : config.GuestLimits,
            CanUseByok: isLoggedIn, CanUseMultiProviderByok: false, CanUseOfflineOcr: false, TrialActive: false);
    }

    private static EntitlementDecision CheckLimit(
        EntitlementContext context,
        int requested,
        int? limit,
        string feature)
    {
        // A null or negative limit means unlimited, and reaching the limit exactly is allowed.
        // With limit 10, a request for 10 passes and 11 is denied.
        if (limit is null || limit < 0 || requested <= limit)
            return EntitlementDecision.Allow(context, limit);
        // The community message omits the upgrade hint.
        if (ProductEdition.IsCommunity)
            return Denied(context, BatchTableRecognition.Localization.LocalizationService.Current.Format("Community.LimitReached", ("feature", feature), ("limit", limit), ("requested", requested)), limit);
        // The hint differs between logged-in and guest users.
        var next = context.IsLoggedIn ? BatchTableRecognition.Localization.LocalizationService.Current["Ui.EntitlementPolicyService.CheckLimit.Text01"] : BatchTableRecognition.Localization.LocalizationService.Current["Ui.EntitlementPolicyService.CheckLimit.Text02"];
        return Denied(context, BatchTableRecognition.Localization.LocalizationService.Current.Format("Ui.EntitlementPolicyService.CheckLimit.Text03", ("p0", context.DisplayTier), ("p1", feature), ("p2", limit), ("p3", requested), ("p4", next)), limit);
    }

    /// <summary>
    /// The limit defaults to null for denials that are not about a count.
    /// </summary>
    private static EntitlementDecision Denied(
        EntitlementContext context,
        string message,
        int? limit = null) => new(false, limit, message, context);
}
