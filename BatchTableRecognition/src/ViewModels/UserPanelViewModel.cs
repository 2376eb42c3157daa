/*
 * Drives the signed-in user's account panel: it loads an account snapshot from
 * AccountContractService, turns it into display strings and flags for the view, and offers
 * commands to redeem codes, point the saved OCR interface setting at an entitlement, log out, and
 * open the account or member dialogs. Snapshots arrive from a refresh on login or command, from
 * the SnapshotUpdated event, from a timer at the promotion end and after a redeem, and each is
 * applied by ApplyAccountSnapshot, which keeps it in _account. Static OCR engine events then patch
 * counters inside that stored snapshot without a reload. A version counter, bumped on every load
 * and on logout, discards stale loads, and handlers raised off the UI thread are moved onto the
 * WPF dispatcher before they touch bound properties.
 */
using System.ComponentModel;
using System.Windows;
using BatchTableRecognition.Core.OCR;
using BatchTableRecognition.Localization;
using BatchTableRecognition.Models;
using BatchTableRecognition.Models.User;
using BatchTableRecognition.Properties;
using BatchTableRecognition.Services;
using BatchTableRecognition.Services.Auth;
using BatchTableRecognition.Services.Network;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using BatchTableRecognition.Services.Interfaces;
namespace BatchTableRecognition.ViewModels
{
    public partial class UserPanelViewModel : ObservableObject
    {
        /// <summary>
        /// Used only to show the login overlay from OpenLoginDialog.
        /// </summary>
        private readonly MainViewModel mainViewModel;
        private readonly BatchTableRecognition.Services.Interfaces.ILoginStorageService _loginStorageService;
        private readonly AccountContractService _accountContractService;
        private readonly IOcrEngineFactory _ocrFactory;
        private readonly XfyunPromotionLifecycle _xfyunPromotionLifecycle;
        /// <summary>
        /// Ticket counter for account loads: each refresh takes the next value and applies its
        /// result only if no later load or logout has bumped it since. Example: refresh A takes 1
        /// and refresh B takes 2; when A's response arrives the counter reads 2, so A returns and
        /// cannot overwrite B's newer data.
        /// </summary>
        private int _entitlementLoadVersion;
        /// <summary>
        /// Last applied snapshot, or null before the first successful load and after logout. The
        /// engine event handlers mutate its fields in place, so later dialogs opened from the
        /// commands see the patched counts.
        /// </summary>
        private AccountSnapshot? _account;
        /// <summary>
        /// The user object whose PropertyChanged is currently subscribed, kept so the handler can
        /// be detached when the current user changes.
        /// </summary>
        private UserInfo? _observedUser;
        /// <summary>
        /// Code and idempotency key of the last redeem attempt. A retry of the same code reuses the
        /// key; both are cleared on success and on logout.
        /// </summary>
        private string? _redeemAttemptCode;
        private string? _redeemAttemptKey;
        /// <summary>
        /// Cancels the pending promotion-end refresh; replaced on every applied snapshot and
        /// cancelled on logout.
        /// </summary>
        private CancellationTokenSource? _promotionExpiryRefreshCts;
        private readonly AppDialogService _dialog = new();
        /// <summary>
        /// Last load failure message, shown by Account and Vip when there is no snapshot to
        /// display; cleared on any successful apply.
        /// </summary>
        private string _accountLoadError = string.Empty;

        /// <summary>
        /// Every command that opens a dialog sets this to false first.
        /// </summary>
        [ObservableProperty] private bool isFlyoutOpen;
        [ObservableProperty] private bool showPaidOnboarding;
        [ObservableProperty] private string paidOnboardingText = string.Empty;
        [ObservableProperty] private bool showXfyunPromotion;
        [ObservableProperty] private string xfyunPromotionText = string.Empty;

        /// <summary>
        /// Same default tier text that ResetAccountDisplay restores and that ApplyAccountSnapshot
        /// uses for unknown tiers.
        /// </summary>
        [ObservableProperty] private string tierName = LocalizationService.Current["Ui.AppDialogService.TierDisplayName.Text01"];
        [ObservableProperty] private bool isPaidTier;
        [ObservableProperty] private bool hasTrial;
        [ObservableProperty] private string trialText = string.Empty;
        [ObservableProperty] private bool hasFreePool;
        [ObservableProperty] private string freePoolText = string.Empty;
        [ObservableProperty] private string pointsText = "0";
        [ObservableProperty] private string byokText = string.Empty;
        [ObservableProperty] private bool hasServiceEnd;
        [ObservableProperty] private string serviceEndText = string.Empty;
        [ObservableProperty] private string subtitleText = string.Empty;
        [ObservableProperty] private string redeemCode = string.Empty;
        [ObservableProperty] private string redeemStatusText = string.Empty;
        /// <summary>
        /// The attributes re-raise RedeemButtonText and re-query the redeem command's CanExecute,
        /// so the command is disabled while a request is running.
        /// </summary>
        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(RedeemButtonText))]
        [NotifyCanExecuteChangedFor(nameof(RedeemCommand))]
        private bool isRedeeming;

        private const string DefaultUserAvatarPath = "pack://application:,,,/BatchTableRecognition;component/Assets/Images/avatar.png";

        /// <summary>
        /// Computed on each read rather than stored, so change notifications are raised by hand
        /// when the user object is switched or its AvatarPath changes.
        /// </summary>
        public string UserAvatarPath
        {
            get
            {
                // A null, empty or whitespace path falls back to the bundled default image.
                if (!string.IsNullOrWhiteSpace(UserService.CurrentUser?.AvatarPath))
                {
                    return UserService.CurrentUser.AvatarPath;
                }

                return DefaultUserAvatarPath;
            }
        }

        public string RedeemButtonText => IsRedeeming
            ? LocalizationService.Current["Ui.UserPanelViewModel.RedeemButtonText.Text01"]
            : LocalizationService.Current["Ui.UserPanelViewModel.RedeemButtonText.Text02"];

        public IUserService UserService { get; }

        /// <summary>
        /// Subscribes to the account, user-service and static OCR engine events before any load, so
        /// no update raised during the first refresh is missed. The first refresh starts here only
        /// if a user is already logged in; otherwise it waits for the IsLoggedIn change.
        /// </summary>
        public UserPanelViewModel(
            IUserService userService,
            MainViewModel mainViewModel,
            ILoginStorageService loginStorageService,
            AccountContractService accountContractService,
            IOcrEngineFactory ocrFactory,
            XfyunPromotionLifecycle xfyunPromotionLifecycle)
        {
            UserService = userService;
            this.mainViewModel = mainViewModel;
            _loginStorageService = loginStorageService;
            _accountContractService = accountContractService;
            _ocrFactory = ocrFactory;
            _xfyunPromotionLifecycle = xfyunPromotionLifecycle;
            _accountContractService.SnapshotUpdated += OnAccountSnapshotUpdated;
            UserService.PropertyChanged += OnUserServicePropertyChanged;
            ObserveCurrentUser();
            PaidOnboardingOcrEngine.RemainingChanged += OnPaidOnboardingRemainingChanged;
            XfyunPromotionOcrEngine.RemainingChanged += OnXfyunPromotionRemainingChanged;
            ProfessionalOcrEngine.PointsBalanceChanged += OnPointsBalanceChanged;
            FreePoolOcrEngine.QuotaChanged += OnFreePoolQuotaChanged;
            if (UserService.IsLoggedIn)
            {
                // Started without awaiting; the result is applied whenever it arrives, subject to
                // the version check.
                _ = RefreshEntitlementAsync();
            }
        }

        /// <summary>
        /// Only login state and user identity matter here; any other property change is ignored.
        /// </summary>
        private void OnUserServicePropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName != nameof(IUserService.IsLoggedIn) &&
                e.PropertyName != nameof(IUserService.CurrentUser))
            {
                return;
            }

            // Re-subscribing comes first so AvatarPath changes on the new user object are tracked
            // before the avatar is re-read.
            ObserveCurrentUser();
            OnPropertyChanged(nameof(UserAvatarPath));
            if (UserService.IsLoggedIn)
            {
                _ = RefreshEntitlementAsync();
            }
            else
            {
                // Bumping the version makes any refresh still in flight from before logout return
                // without applying its snapshot.
                _entitlementLoadVersion++;
                ResetAccountDisplay();
            }
        }

        /// <summary>
        /// Detaches from the previous user and attaches to the current one; either may be null.
        /// </summary>
        private void ObserveCurrentUser()
        {
            if (_observedUser != null)
            {
                _observedUser.PropertyChanged -= OnCurrentUserPropertyChanged;
            }

            _observedUser = UserService.CurrentUser;
            if (_observedUser != null)
            {
                _observedUser.PropertyChanged += OnCurrentUserPropertyChanged;
            }
        }

        private void OnCurrentUserPropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(UserInfo.AvatarPath))
            {
                OnPropertyChanged(nameof(UserAvatarPath));
            }
        }

        /// <summary>
        /// Loads the account and applies it only if this is still the newest load and the user is
        /// still logged in. On failure it only records an error message, so whatever snapshot and
        /// display were already present stay as they are.
        /// </summary>
        private async Task RefreshEntitlementAsync()
        {
            var loadVersion = ++_entitlementLoadVersion;

            var accountResult = await _accountContractService.GetAccountAsync();

            // Checked after the await because a logout or a newer refresh may have happened while
            // the call was pending.
            if (loadVersion != _entitlementLoadVersion || !UserService.IsLoggedIn)
            {
                return;
            }

            // A failed call and a successful call with no data are treated alike; a blank server
            // message is replaced by a localized default.
            if (!accountResult.Success || accountResult.Data == null)
            {
                _accountLoadError = string.IsNullOrWhiteSpace(accountResult.Message)
                    ? LocalizationService.Current["Ui.UserPanelViewModel.RefreshEntitlementAsync.Text01"]
                    : accountResult.Message;
                return;
            }

            _accountLoadError = string.Empty;
            ApplyAccountSnapshot(accountResult.Data);
        }

        /// <summary>
        /// The event may be raised on any thread. Without a running Application there is no
        /// dispatcher and the update is dropped.
        /// </summary>
        private void OnAccountSnapshotUpdated(AccountSnapshot account)
        {
            var dispatcher = Application.Current?.Dispatcher;
            if (dispatcher == null)
            {
                return;
            }

            // On the UI thread the snapshot is applied synchronously; otherwise it is queued
            // without blocking the raising thread.
            if (dispatcher.CheckAccess())
            {
                ApplyUpdatedAccount();
            }
            else
            {
                _ = dispatcher.InvokeAsync(ApplyUpdatedAccount);
            }

            void ApplyUpdatedAccount()
            {
                // The snapshot's user id is a string, so the current user's id is converted with
                // ToString before comparing; a snapshot for another account, or one that arrives
                // after logout, is ignored.
                if (UserService.IsLoggedIn && account.User.Id == UserService.CurrentUser?.Id.ToString())
                {
                    _accountLoadError = string.Empty;
                    ApplyAccountSnapshot(account);
                }
            }
        }

        /// <summary>
        /// Copies one snapshot into every bound property and also has side effects: it reschedules
        /// the promotion-end refresh, may rewrite the saved interface setting when the promotion
        /// has expired, and may start the one-time expiry notice.
        /// </summary>
        private void ApplyAccountSnapshot(AccountSnapshot account)
        {
            _account = account;
            var entitlement = account.Entitlement;
            // Any tier other than these two exact strings, including null, counts as unpaid and
            // takes the default name.
            IsPaidTier = entitlement.Tier is "standard" or "professional";
            TierName = entitlement.Tier switch
            {
                "standard" => LocalizationService.Current["Ui.AppDialogService.BuildPlanCards.Text11"],
                "professional" => LocalizationService.Current["Ui.AppDialogService.BuildPlanCards.Text16"],
                _ => LocalizationService.Current["Ui.AppDialogService.TierDisplayName.Text01"]
            };

            var trial = entitlement.Trial;
            // Only an active trial sets HasTrial; an expired trial still yields text, but that
            // text is left out of the subtitle below.
            HasTrial = trial.Status == "active";
            TrialText = trial.Status switch
            {
                "active" => trial.RemainingDays is { } days
                    ? LocalizationService.Current.Format("Ui.UserPanelViewModel.ApplyAccountSnapshot.Text01", ("p0", days))
                    : LocalizationService.Current["Ui.UserPanelViewModel.ApplyAccountSnapshot.Text02"],
                "expired" => LocalizationService.Current["Ui.UserPanelViewModel.ApplyAccountSnapshot.Text03"],
                _ => string.Empty
            };

            var freePool = account.FreePool;
            HasFreePool = freePool.Available;
            FreePoolText = BuildFreePoolText(freePool);

            PointsText = account.Points.Balance.ToString();

            var capabilities = entitlement.Capabilities;
            // Three cases: BYOK disabled, enabled for one provider only, or enabled with
            // multi-provider support.
            ByokText = !capabilities.Byok.Enabled
                ? LocalizationService.Current["Ui.AppDialogService.FormatByokCapability.Text01"]
                : !capabilities.MultiProviderByok
                    ? LocalizationService.Current["Ui.UserPanelViewModel.ApplyAccountSnapshot.Text05"]
                    : LocalizationService.Current["Ui.UserPanelViewModel.ApplyAccountSnapshot.Text04"];

            var maintenanceUntil = entitlement.MaintenanceUntil;
            HasServiceEnd = maintenanceUntil.HasValue;
            ServiceEndText = maintenanceUntil is { } endDate
                ? LocalizationService.Current.Format("Ui.UserPanelViewModel.ApplyAccountSnapshot.Text06", ("p0", endDate))
                : string.Empty;

            // Example: tier "standard" with an active trial of 5 days gives the standard name, a
            // middle dot and the 5-day trial text. With no active trial, an offline license wraps
            // the tier name in a formatted string and an online one shows the bare name.
            SubtitleText = !HasTrial
                ? account.License.IsOffline
                    ? LocalizationService.Current.Format("Ui.UserPanelViewModel.ApplyAccountSnapshot.Text07", ("p0", TierName))
                    : TierName
                : $"{TierName} · {TrialText}";

            var paidOnboarding = account.PaidOnboarding;
            ShowPaidOnboarding = paidOnboarding.Eligible;
            PaidOnboardingText = paidOnboarding.Eligible
                ? LocalizationService.Current.Format(
                    "Ui.UserPanelViewModel.ApplyAccountSnapshot.Text08",
                    ("p0", paidOnboarding.Remaining),
                    ("p1", paidOnboarding.Granted))
                : string.Empty;

            var xfyunPromotion = account.XfyunPromotion;
            // Scheduled before the expiry handling, so any earlier timer is cancelled even when
            // this snapshot needs none.
            SchedulePromotionExpiryRefresh(account);
            string? promotionFallbackDisplayName = null;
            // Automatic fallback happens only online, only once the promotion reports "expired",
            // and only while the saved interface is still the promotion's own key; a user who
            // already chose another engine keeps it.
            if (!account.License.IsOffline && xfyunPromotion.Status == "expired" &&
                Settings.Default.InterfaceType == "xfyun_promotion")
            {
                var fallbackKey = FindPromotionFallbackKey(account);
                if (!string.IsNullOrWhiteSpace(fallbackKey))
                {
                    Settings.Default.InterfaceType = fallbackKey;
                    Settings.Default.Save();
                    // Can be null when the key has no exactly matching registered engine; the
                    // notice then uses its generic wording.
                    promotionFallbackDisplayName = GetRegisteredEngine(fallbackKey)?.DisplayName;
                }
            }

            // Offline licenses skip the Update call entirely because of the short-circuit; its
            // result alone decides whether the expiry notice is started below.
            var promotionExpiredJustNow = !account.License.IsOffline &&
                                          _xfyunPromotionLifecycle.Update(xfyunPromotion.Status);
            // Example: granted 100 with status "active" shows the banner; the same grant with
            // status "paused" or "expired", or any status with granted 0, hides it.
            ShowXfyunPromotion = xfyunPromotion.Granted > 0 &&
                                 xfyunPromotion.Status is not ("expired" or "paused");
            XfyunPromotionText = ShowXfyunPromotion
                ? LocalizationService.Current.Format(
                    "Ui.UserPanelViewModel.ApplyAccountSnapshot.Text09",
                    ("p0", xfyunPromotion.Remaining),
                    ("p1", xfyunPromotion.Granted),
                    ("p2", xfyunPromotion.EndsAt.ToLocalTime()))
                : string.Empty;

            // Started without awaiting so applying the snapshot is not held up by the dialog.
            if (promotionExpiredJustNow)
            {
                _ = NotifyPromotionExpiredOnceAsync(xfyunPromotion.EndsAt, promotionFallbackDisplayName);
            }
        }

        /// <summary>
        /// Picks a replacement engine key in fixed priority order: points-based professional OCR,
        /// the free pool, single-provider BYOK, the multi-provider BYOK keys, then local OCR, each
        /// gated by its entitlement and by engine availability or configuration. Example: balance
        /// 0, free pool unavailable, BYOK disabled, OfflineOcr true and a usable local engine gives
        /// "local".
        /// </summary>
        private string? FindPromotionFallbackKey(AccountSnapshot account)
        {
            if (account.Points.Balance > 0 && IsUsable("professional_ocr")) return "professional_ocr";
            if (account.FreePool.Available && IsUsable("free_pool")) return "free_pool";
            if (account.Entitlement.Capabilities.Byok.Enabled && IsConfigured("baidu_general")) return "baidu_general";
            // The extra provider keys are tried only with multi-provider BYOK, in the listed
            // order.
            if (account.Entitlement.Capabilities.MultiProviderByok)
            {
                if (IsConfigured("tencent_general")) return "tencent_general";
                if (IsConfigured("xfyun_general")) return "xfyun_general";
            }
            if (account.Entitlement.Capabilities.OfflineOcr && IsUsable("local")) return "local";

            // When no exact free-pool engine is registered, the first enabled factory option other
            // than the promotion whose engine is registered and available is used, or null if
            // there is none, and the caller then leaves the setting alone. When the free-pool
            // engine is registered, its key is returned even though its availability check above
            // failed.
            if (GetRegisteredEngine("free_pool") == null)
                return _ocrFactory.Options.Where(option => option.IsEnabled && option.Key != "xfyun_promotion")
                    .Select(option => GetRegisteredEngine(option.Key))
                    .FirstOrDefault(engine => engine is { IsAvailable: true })?.Key;
            return "free_pool";
        }

        /// <summary>
        /// Cancels and disposes any earlier timer so at most one is pending. No new timer starts
        /// for offline licenses, an expired promotion, or an end time already passed.
        /// </summary>
        private void SchedulePromotionExpiryRefresh(AccountSnapshot account)
        {
            _promotionExpiryRefreshCts?.Cancel();
            _promotionExpiryRefreshCts?.Dispose();
            _promotionExpiryRefreshCts = null;

            var promotion = account.XfyunPromotion;
            if (account.License.IsOffline || promotion.Status == "expired" || promotion.EndsAt <= DateTime.UtcNow)
            {
                return;
            }

            var cts = new CancellationTokenSource();
            _promotionExpiryRefreshCts = cts;
            _ = RefreshAtPromotionEndAsync(promotion.EndsAt, cts.Token);
        }

        /// <summary>
        /// Waits in slices of at most 30 days, recomputing the time left from the clock after each
        /// slice until the end time has passed, then refreshes if the user is still logged in.
        /// Cancellation by a newer snapshot or by logout ends it silently through the empty catch.
        /// </summary>
        private async Task RefreshAtPromotionEndAsync(DateTime endsAt, CancellationToken cancellationToken)
        {
            try
            {
                while (true)
                {
                    var remaining = endsAt.ToUniversalTime() - DateTime.UtcNow;
                    if (remaining <= TimeSpan.Zero) break;
                    await Task.Delay(remaining > TimeSpan.FromDays(30) ? TimeSpan.FromDays(30) : remaining, cancellationToken);
                }

                // Give the promotion service a short grace period after the end time.
                await Task.Delay(TimeSpan.FromSeconds(2), cancellationToken);
                if (UserService.IsLoggedIn)
                {
                    await RefreshEntitlementAsync();
                }
            }
            catch (OperationCanceledException)
            {
            }
        }

        /// <summary>
        /// Usable means an exactly registered engine that reports itself available; IsConfigured
        /// additionally requires it to be configured and is used for the BYOK keys.
        /// </summary>
        private bool IsUsable(string key)
        {
            var engine = GetRegisteredEngine(key);
            return engine is { IsAvailable: true };
        }

        private bool IsConfigured(string key)
        {
            var engine = GetRegisteredEngine(key);
            return engine is { IsAvailable: true, IsConfigured: true };
        }

        private IOcrEngine? GetRegisteredEngine(string key)
        {
            // Only an engine whose key matches exactly counts as registered.
            var engine = _ocrFactory.GetEngine(key);
            return engine.Key == key ? engine : null;
        }

        /// <summary>
        /// Shows the expiry notice at most once per promotion end time. The end time as a
        /// round-trip UTC string is saved as a marker before the dialog opens, so the notice does
        /// not repeat on later snapshots or restarts even if the dialog is never closed.
        /// </summary>
        private async Task NotifyPromotionExpiredOnceAsync(DateTime endsAt, string? fallbackDisplayName)
        {
            var marker = endsAt.ToUniversalTime().ToString("O");
            if (string.Equals(Settings.Default.XfyunPromotionExpiryNoticeEndsAt, marker, StringComparison.Ordinal))
            {
                return;
            }

            Settings.Default.XfyunPromotionExpiryNoticeEndsAt = marker;
            Settings.Default.Save();

            // Without a fallback engine name a generic message is used; otherwise the name is
            // placed into the formatted text.
            var fallbackName = string.IsNullOrWhiteSpace(fallbackDisplayName)
                ? LocalizationService.Current["Ui.UserPanelViewModel.NotifyPromotionExpiredOnceAsync.Text01"]
                : LocalizationService.Current.Format(
                    "Ui.UserPanelViewModel.NotifyPromotionExpiredOnceAsync.Text02",
                    ("p0", fallbackDisplayName));
            await _dialog.Info(
                LocalizationService.Current.Format(
                    "Ui.UserPanelViewModel.NotifyPromotionExpiredOnceAsync.Text03",
                    ("p0", fallbackName)),
                LocalizationService.Current["Ui.UserPanelViewModel.NotifyPromotionExpiredOnceAsync.Text04"]);
        }

        /// <summary>
        /// Off the UI thread the handler re-invokes itself through a blocking Dispatcher.Invoke, so
        /// the raising thread waits until the text is updated. Updates are ignored without a
        /// snapshot or with no granted promotion units.
        /// </summary>
        private void OnXfyunPromotionRemainingChanged(int remaining)
        {
            if (System.Windows.Application.Current.Dispatcher.CheckAccess())
            {
                var promotion = _account?.XfyunPromotion;
                if (promotion == null || promotion.Granted <= 0)
                {
                    return;
                }

                // Stored back into the snapshot so UseXfyunPromotionAsync sees the current count;
                // the text uses the same format key as ApplyAccountSnapshot, and it is rewritten
                // even while the banner is hidden.
                promotion.Remaining = remaining;
                XfyunPromotionText = LocalizationService.Current.Format(
                    "Ui.UserPanelViewModel.ApplyAccountSnapshot.Text09",
                    ("p0", remaining),
                    ("p1", promotion.Granted),
                    ("p2", promotion.EndsAt.ToLocalTime()));
            }
            else
            {
                System.Windows.Application.Current.Dispatcher.Invoke(() => OnXfyunPromotionRemainingChanged(remaining));
            }
        }

        /// <summary>
        /// Same marshalling pattern; the balance goes into the snapshot when one exists, but the
        /// displayed text updates regardless.
        /// </summary>
        private void OnPointsBalanceChanged(long balance)
        {
            if (System.Windows.Application.Current.Dispatcher.CheckAccess())
            {
                if (_account != null)
                {
                    _account.Points.Balance = balance;
                }

                PointsText = balance.ToString();
            }
            else
            {
                System.Windows.Application.Current.Dispatcher.Invoke(() => OnPointsBalanceChanged(balance));
            }
        }

        /// <summary>
        /// Same pattern as the promotion handler; ignored unless a snapshot exists and marks the
        /// user eligible.
        /// </summary>
        private void OnPaidOnboardingRemainingChanged(int remaining)
        {
            if (System.Windows.Application.Current.Dispatcher.CheckAccess())
            {
                var paidOnboarding = _account?.PaidOnboarding;
                if (paidOnboarding == null || !paidOnboarding.Eligible)
                {
                    return;
                }

                paidOnboarding.Remaining = remaining;
                PaidOnboardingText = LocalizationService.Current.Format(
                    "Ui.UserPanelViewModel.ApplyAccountSnapshot.Text08",
                    ("p0", remaining),
                    ("p1", paidOnboarding.Granted));
            }
            else
            {
                System.Windows.Application.Current.Dispatcher.Invoke(() => OnPaidOnboardingRemainingChanged(remaining));
            }
        }

        /// <summary>
        /// A quota event marks the pool available, copies its three counters into the snapshot and
        /// rebuilds the text; it is ignored when there is no snapshot.
        /// </summary>
        private void OnFreePoolQuotaChanged(FreePoolQuota quota)
        {
            if (System.Windows.Application.Current.Dispatcher.CheckAccess())
            {
                if (_account == null)
                {
                    return;
                }

                var pool = _account.FreePool;
                pool.Available = true;
                pool.StandardRemainingToday = quota.StandardRemainingToday;
                pool.HighAccuracyRemainingToday = quota.HighAccuracyRemainingToday;
                pool.PaidHighAccuracyRemainingThisMonth = quota.PaidHighAccuracyRemainingThisMonth;
                HasFreePool = true;
                FreePoolText = BuildFreePoolText(pool);
            }
            else
            {
                System.Windows.Application.Current.Dispatcher.Invoke(() => OnFreePoolQuotaChanged(quota));
            }
        }

        /// <summary>
        /// Joins up to three parts with a middle dot: standard and high-accuracy daily counts when
        /// present, and the paid monthly count only when above zero. Example: standard 5, high
        /// accuracy null, paid 0 gives just the standard part; all three missing gives a localized
        /// placeholder.
        /// </summary>
        private static string BuildFreePoolText(FreePoolSnapshot pool)
        {
            var lines = new List<string>(3);
            if (pool.StandardRemainingToday is { } standard)
            {
                lines.Add(LocalizationService.Current.Format(
                    "Ui.AppDialogService.BuildEntitlementRows.Text06",
                    ("p0", standard)));
            }

            if (pool.HighAccuracyRemainingToday is { } highAccuracy)
            {
                lines.Add(LocalizationService.Current.Format(
                    "Ui.AppDialogService.BuildEntitlementRows.Text07",
                    ("p0", highAccuracy)));
            }

            if (pool.PaidHighAccuracyRemainingThisMonth is { } paidHighAccuracy && paidHighAccuracy > 0)
            {
                lines.Add(LocalizationService.Current.Format(
                    "Ui.UserPanelViewModel.BuildFreePoolText.Text01",
                    ("p0", paidHighAccuracy)));
            }

            return lines.Count > 0
                ? string.Join(" · ", lines)
                : LocalizationService.Current["Ui.UserPanelViewModel.BuildFreePoolText.Text02"];
        }

        /// <summary>
        /// Returns every bound value to the field defaults, cancels the promotion timer and forgets
        /// the snapshot and redeem attempt. The saved interface setting is left untouched.
        /// </summary>
        private void ResetAccountDisplay()
        {
            _promotionExpiryRefreshCts?.Cancel();
            _promotionExpiryRefreshCts?.Dispose();
            _promotionExpiryRefreshCts = null;
            _account = null;
            _accountLoadError = string.Empty;
            TierName = LocalizationService.Current["Ui.AppDialogService.TierDisplayName.Text01"];
            IsPaidTier = false;
            HasTrial = false;
            TrialText = string.Empty;
            HasFreePool = false;
            FreePoolText = string.Empty;
            PointsText = "0";
            ByokText = string.Empty;
            HasServiceEnd = false;
            ServiceEndText = string.Empty;
            SubtitleText = string.Empty;
            ShowPaidOnboarding = false;
            PaidOnboardingText = string.Empty;
            ShowXfyunPromotion = false;
            XfyunPromotionText = string.Empty;
            RedeemCode = string.Empty;
            RedeemStatusText = string.Empty;
            _redeemAttemptCode = null;
            _redeemAttemptKey = null;
        }

        private bool CanRedeem() => !IsRedeeming;

        /// <summary>
        /// Rejects codes shorter than 8 characters after trimming. The idempotency key survives a
        /// failed attempt so a retry of the same code is recognised. Example: "ABCD-1234" fails,
        /// then "abcd-1234" is retried and reuses the key because the comparison ignores case; a
        /// different code gets a new GUID.
        /// </summary>
        [RelayCommand(CanExecute = nameof(CanRedeem))]
        private async Task RedeemAsync()
        {
            var code = RedeemCode.Trim();
            if (code.Length < 8)
            {
                RedeemStatusText = LocalizationService.Current["Ui.UserPanelViewModel.RedeemAsync.Text01"];
                return;
            }

            if (!string.Equals(_redeemAttemptCode, code, StringComparison.OrdinalIgnoreCase))
            {
                _redeemAttemptCode = code;
                _redeemAttemptKey = Guid.NewGuid().ToString("D");
            }

            IsRedeeming = true;
            RedeemStatusText = string.Empty;
            try
            {
                // The key cannot be null here because it is assigned above whenever the code
                // differs.
                var result = await _accountContractService.RedeemAsync(code, _redeemAttemptKey!);
                if (!result.Success || result.Data == null)
                {
                    RedeemStatusText = string.IsNullOrWhiteSpace(result.Message)
                        ? LocalizationService.Current["Ui.UserPanelViewModel.RedeemAsync.Text02"]
                        : result.Message;
                    return;
                }

                var redeemed = result.Data;
                // The reload is applied directly, without the version check used by
                // RefreshEntitlementAsync. If it fails, the redemption still counts as done and a
                // note is appended to the success text.
                var accountResult = await _accountContractService.GetAccountAsync();
                if (accountResult.Success && accountResult.Data != null)
                {
                    ApplyAccountSnapshot(accountResult.Data);
                }

                RedeemCode = string.Empty;
                _redeemAttemptCode = null;
                _redeemAttemptKey = null;
                // A points redemption reports the points added, with null treated as 0, and the
                // new balance; any other type reports the tier name and maintenance date.
                var success = redeemed.RedeemType == "points"
                    ? LocalizationService.Current.Format("Ui.UserPanelViewModel.RedeemAsync.Text03", ("p0", redeemed.PointsAdded ?? 0), ("p1", redeemed.PointsBalance))
                    : LocalizationService.Current.Format("Ui.UserPanelViewModel.RedeemAsync.Text04", ("p0", TierDisplayName(redeemed.Tier)), ("p1", redeemed.MaintenanceUntil));
                if (!accountResult.Success)
                {
                    success += LocalizationService.Current["Ui.UserPanelViewModel.RedeemAsync.Text05"];
                }

                RedeemStatusText = success;
            }
            finally
            {
                // Runs even if a call throws, so the command is always re-enabled.
                IsRedeeming = false;
            }
        }

        /// <summary>
        /// Unknown tiers use a different default text from the one ApplyAccountSnapshot shows.
        /// </summary>
        private static string TierDisplayName(string tier) => tier switch
        {
            "standard" => LocalizationService.Current["Ui.AppDialogService.BuildPlanCards.Text11"],
            "professional" => LocalizationService.Current["Ui.AppDialogService.BuildPlanCards.Text16"],
            _ => LocalizationService.Current["Ui.UserPanelViewModel.TierDisplayName.Text01"]
        };

        [RelayCommand]
        private void OpenLoginDialog()
        {
            mainViewModel.IsLoginVisible = true;
        }

        /// <summary>
        /// Checks the stored snapshot rather than reloading, so its counts are as fresh as the last
        /// event or load. On success it saves "paid_onboarding" as the interface and closes the
        /// flyout before the confirmation dialog.
        /// </summary>
        [RelayCommand]
        private async Task UsePaidOnboardingAsync()
        {
            var paidOnboarding = _account?.PaidOnboarding;
            if (paidOnboarding == null || !paidOnboarding.Eligible)
            {
                await _dialog.Info(LocalizationService.Current["Ui.UserPanelViewModel.UsePaidOnboardingAsync.Text01"], LocalizationService.Current["Ui.UserPanelViewModel.UsePaidOnboardingAsync.Text02"]);
                return;
            }

            if (paidOnboarding.Remaining <= 0)
            {
                await _dialog.Info(LocalizationService.Current["Ui.UserPanelViewModel.UsePaidOnboardingAsync.Text03"], LocalizationService.Current["Ui.UserPanelViewModel.UsePaidOnboardingAsync.Text02"]);
                return;
            }

            Settings.Default.InterfaceType = "paid_onboarding";
            Settings.Default.Save();
            IsFlyoutOpen = false;
            await _dialog.Success(
                LocalizationService.Current.Format(
                    "Ui.UserPanelViewModel.UsePaidOnboardingAsync.Text04",
                    ("p0", paidOnboarding.Remaining),
                    ("p1", paidOnboarding.Granted)),
                LocalizationService.Current["Ui.UserPanelViewModel.UsePaidOnboardingAsync.Text05"]);
        }

        /// <summary>
        /// Switches the saved interface to the free pool only if the snapshot marks it available,
        /// and shows the current quota text built from that snapshot.
        /// </summary>
        [RelayCommand]
        private async Task UseFreePoolAsync()
        {
            var freePool = _account?.FreePool;
            if (freePool == null || !freePool.Available)
            {
                await _dialog.Info(LocalizationService.Current["Ui.UserPanelViewModel.UseFreePoolAsync.Text01"], LocalizationService.Current["Ui.UserPanelViewModel.UseFreePoolAsync.Text02"]);
                return;
            }

            Settings.Default.InterfaceType = "free_pool";
            Settings.Default.Save();
            IsFlyoutOpen = false;
            await _dialog.Success(
                LocalizationService.Current.Format(
                    "Ui.UserPanelViewModel.UseFreePoolAsync.Text03",
                    ("p0", BuildFreePoolText(freePool))),
                LocalizationService.Current["Ui.UserPanelViewModel.UsePaidOnboardingAsync.Text05"]);
        }

        /// <summary>
        /// Requires the promotion to be available with units remaining; an expired status picks a
        /// distinct explanation, and any other failure a generic one.
        /// </summary>
        [RelayCommand]
        private async Task UseXfyunPromotionAsync()
        {
            var promotion = _account?.XfyunPromotion;
            if (promotion == null || !promotion.Available || promotion.Remaining <= 0)
            {
                await _dialog.Info(
                    promotion?.Status == "expired"
                        ? LocalizationService.Current["Ui.UserPanelViewModel.UseXfyunPromotionAsync.Text01"]
                        : LocalizationService.Current["Ui.UserPanelViewModel.UseXfyunPromotionAsync.Text02"],
                    LocalizationService.Current["Ui.UserPanelViewModel.UseXfyunPromotionAsync.Text03"]);
                return;
            }

            Settings.Default.InterfaceType = "xfyun_promotion";
            Settings.Default.Save();
            IsFlyoutOpen = false;
            await _dialog.Success(
                LocalizationService.Current.Format("Ui.UserPanelViewModel.UseXfyunPromotionAsync.Text04", ("p0", promotion.Remaining), ("p1", promotion.Granted)) +
                LocalizationService.Current.Format("Ui.UserPanelViewModel.UseXfyunPromotionAsync.Text05", ("p0", promotion.EndsAt.ToLocalTime())),
                LocalizationService.Current["Ui.UserPanelViewModel.UsePaidOnboardingAsync.Text05"]);
        }

        /// <summary>
        /// Asks for confirmation, then logs out and clears stored login data. The panel itself is
        /// reset by the IsLoggedIn handler when the service raises that change.
        /// </summary>
        [RelayCommand]
        private async Task LogoutAsync()
        {
            IsFlyoutOpen = false;

            var confirmed = await _dialog.Confirm(LocalizationService.Current["Ui.UserPanelViewModel.LogoutAsync.Text01"], null);

            if (!confirmed)
                return;

            UserService.Logout();

            _loginStorageService.Clear();
        }

        /// <summary>
        /// Refreshes first when logged in; a failed refresh keeps any earlier snapshot, so the
        /// dialog may show older data. Without a snapshot or a current user it reports the recorded
        /// load error instead.
        /// </summary>
        [RelayCommand]
        private async Task Account()
        {
            IsFlyoutOpen = false;

            if (UserService.IsLoggedIn)
            {
                await RefreshEntitlementAsync();
            }

            if (_account == null || !(UserService.CurrentUser is { } user))
            {
                var message = string.IsNullOrWhiteSpace(_accountLoadError)
                    ? LocalizationService.Current["Ui.UserPanelViewModel.Account.Text01"]
                    : LocalizationService.Current.Format("Ui.UserPanelViewModel.Account.Text02", ("p0", _accountLoadError));
                await _dialog.Info(message, LocalizationService.Current["Ui.AppDialogService.ShowAccountCenterAsync.Text14"]);
                return;
            }

            // A failed device fetch gives null devices; the account center still opens, but the
            // unbind flow is skipped.
            var deviceResult = await _accountContractService.GetDevicesAsync();
            var devices = deviceResult.Success ? deviceResult.Data : null;
            // Unbinding continues only when the account center dialog returns true and a device
            // list exists, followed by device selection and a second confirmation.
            if (!await _dialog.ShowAccountCenterAsync(_account, user, devices) || devices == null)
            {
                return;
            }

            var selected = await _dialog.SelectDeviceToUnbindAsync(devices);
            if (selected == null)
            {
                return;
            }

            if (!await _dialog.Confirm(LocalizationService.Current.Format("Ui.UserPanelViewModel.Account.Text03", ("p0", selected.Name)), LocalizationService.Current["Ui.UserPanelViewModel.Account.Text04"]))
            {
                return;
            }

            var unbindResult = await _accountContractService.UnbindDeviceAsync(selected.Id);
            if (!unbindResult.Success || unbindResult.Data == null)
            {
                await _dialog.Error(string.IsNullOrWhiteSpace(unbindResult.Message)
                    ? LocalizationService.Current["Ui.UserPanelViewModel.Account.Text05"]
                    : unbindResult.Message, LocalizationService.Current["Ui.UserPanelViewModel.Account.Text06"]);
                return;
            }

            // Releasing this machine's own device ends the local session the same way LogoutAsync
            // does.
            if (unbindResult.Data.CurrentDeviceReleased)
            {
                UserService.Logout();
                _loginStorageService.Clear();
                await _dialog.Success(LocalizationService.Current["Ui.UserPanelViewModel.Account.Text07"], LocalizationService.Current["Ui.UserPanelViewModel.Account.Text08"]);
            }
            else
            {
                await _dialog.Success(LocalizationService.Current["Ui.UserPanelViewModel.Account.Text09"], LocalizationService.Current["Ui.UserPanelViewModel.Account.Text08"]);
            }
        }

        /// <summary>
        /// Refreshes first when logged in, then opens the member center with the stored snapshot,
        /// or reports the load error when there is none.
        /// </summary>
        [RelayCommand]
        private async Task Vip()
        {
            IsFlyoutOpen = false;

            if (UserService.IsLoggedIn)
            {
                await RefreshEntitlementAsync();
            }

            if (_account == null)
            {
                var message = string.IsNullOrWhiteSpace(_accountLoadError)
                    ? LocalizationService.Current["Ui.UserPanelViewModel.Account.Text01"]
                    : LocalizationService.Current.Format("Ui.UserPanelViewModel.Account.Text02", ("p0", _accountLoadError));
                await _dialog.Info(message, LocalizationService.Current["Ui.AppDialogService.ShowPurchaseCenterAsync.Text02"]);
                return;
            }

            await _dialog.ShowMemberCenterAsync(_account);
        }
    }
}
