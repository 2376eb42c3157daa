/*
 * Loads saved preferences and the current OCR engine when it is built, exposes them as bindable
 * properties, and writes each later change back through the generated property-change hooks. The
 * selected OCR interface drives most of the work: changing it rebuilds the per-engine credential
 * fields from the config store, refreshes the test command and the local component status, runs an
 * asynchronous entitlement check and saves the choice. The flags isInitialized and
 * _isSynchronizingInterface gate those hooks, so loading and resyncing from engine state cause no
 * saves, toasts or entitlement checks. Credential edits reach disk only through the shared
 * TrySaveOcrConfiguration helper, which turns storage failures into a toast.
 */
using BatchTableRecognition;
using BatchTableRecognition.Core.OCR;
using BatchTableRecognition.Core.OCR.Engines;
using BatchTableRecognition.Helpers;
using BatchTableRecognition.Models;
using BatchTableRecognition.Services;
using BatchTableRecognition.Services.Interfaces;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Win32;
using System.IO;
using System.Threading.Tasks;
using System.Collections.ObjectModel;
using System.Security.Cryptography;
using System.Configuration;
using BatchTableRecognition.Localization;
using Wpf.Ui.Appearance;
using Wpf.Ui.Controls;
using Button = System.Windows.Controls.Button;
using MessageBoxResult = System.Windows.MessageBoxResult;
using MessageBoxImage = System.Windows.MessageBoxImage;
using MessageBoxButton = System.Windows.MessageBoxButton;

namespace BatchTableRecognition.ViewModels
{
    public partial class SettingsViewModel : ObservableObject
    {
        /// <summary>
        /// Pairs the culture code saved as the language preference with the name shown in the
        /// language picker.
        /// </summary>
        public sealed record LanguageOption(string Code, string Name);

        /// <summary>
        /// Set only while OnSelectedLanguageChanged rolls SelectedLanguage back after a failed
        /// save, so that the rollback assignment does not try to save again and raise a second
        /// toast.
        /// </summary>
        private bool _restoringLanguage;
        public IReadOnlyList<LanguageOption> LanguageOptions { get; } =
        [
            new("zh-CN", "简体中文"),
            new("en", "English")
        ];

        /// <summary>
        /// The initializer writes the backing field directly, so no change hook runs for the
        /// starting value taken from the saved preference.
        /// </summary>
        [ObservableProperty]
        private string selectedLanguage = LocalizationService.Current.PreferredLanguage;
        private readonly IOcrEngineFactory _ocrFactory;
        private readonly IOcrConfigStore _configStore;
        private readonly AppDialogService _dialog = new();
        private readonly LocalOcrComponentManager _localComponents;
        private readonly EntitlementPolicyService _entitlements;
        private readonly PrivacyPolicyService _privacy;
        private readonly XfyunPromotionLifecycle _xfyunPromotionLifecycle;
        private readonly StartupRegistrationService _startupRegistration;
        /// <summary>
        /// Guards OnLaunchOnStartupChanged while it puts LaunchOnStartup back after a failed
        /// registration, so the revert does not call the registration service a second time.
        /// </summary>
        private bool _isSynchronizingStartupSetting;
        /// <summary>
        /// True while SelectedInterface is being set from the factory's current engine.
        /// OnSelectedInterfaceChanged then skips the entitlement check and does not save
        /// InterfaceType, because the value came from existing state and not from the user.
        /// </summary>
        private bool _isSynchronizingInterface;
        [ObservableProperty]
        private int excelExportLayoutModeIndex;

        [ObservableProperty]
        private int cellTextLineBreakModeIndex;
        /// <summary>
        /// A plain field, set as the constructor's last step. Until then SaveSetting, the language
        /// and startup hooks and the entitlement check all do nothing, so loading stored values
        /// never writes them back or raises toasts.
        /// </summary>
        private bool isInitialized;

        [ObservableProperty]
        private ApplicationTheme currentApplicationTheme;

        [ObservableProperty]
        private bool launchOnStartup;

        [ObservableProperty]
        private string startupStatusText = LocalizationService.Current["Ui.SettingsViewModel.startupStatusText.Text01"];

        /// <summary>
        /// Filled by RebuildInterfaceOptions from the factory's options. Selection lookups here
        /// consider only options whose IsEnabled is true.
        /// </summary>
        public ObservableCollection<InterfaceOption> InterfaceOptions { get; } = new();

        [ObservableProperty]
        private InterfaceOption _selectedInterface;

        [ObservableProperty]
        private string localComponentStatus = string.Empty;

        [ObservableProperty]
        private bool saveProcessImages;

        [ObservableProperty]
        private string cacheImagePath = string.Empty;

        [ObservableProperty]
        private bool hasOcrConfigFields;

        [ObservableProperty]
        [NotifyCanExecuteChangedFor(nameof(TestConnectionCommand))]
        private bool isTestingConnection;

        [ObservableProperty]
        private string ocrConfigStatus = string.Empty;

        [ObservableProperty]
        private string ocrTestStatus = string.Empty;

        /// <summary>
        /// Rebuilt from the config store whenever the selection changes. The save paths copy these
        /// values back under the selected engine's ConfigGroup.
        /// </summary>
        public ObservableCollection<OcrConfigFieldViewModel> OcrConfigFields { get; } = new();

        /// <summary>
        /// Recomputed from the index through ParseMode. The fallback arm covers every mode other
        /// than Original and Proportional, and OnExcelExportLayoutModeIndexChanged raises its
        /// change notification by hand.
        /// </summary>
        public string ExcelExportLayoutDescription => ExcelExportLayoutOptions.ParseMode(ExcelExportLayoutModeIndex) switch
        {
            ExcelExportLayoutMode.Original => LocalizationService.Current["Ui.SettingsViewModel.ExcelExportLayoutDescription.Text01"],
            ExcelExportLayoutMode.Proportional => LocalizationService.Current["Ui.SettingsViewModel.ExcelExportLayoutDescription.Text02"],
            _ => LocalizationService.Current["Ui.SettingsViewModel.ExcelExportLayoutDescription.Text03"]
        };

        public SettingsViewModel(IOcrEngineFactory ocrFactory, IOcrConfigStore configStore,
            EntitlementPolicyService entitlements, PrivacyPolicyService privacy,
            XfyunPromotionLifecycle xfyunPromotionLifecycle,
            StartupRegistrationService startupRegistration,
            LocalOcrComponentManager localComponents)
        {
            _ocrFactory = ocrFactory;
            _configStore = configStore;
            _localComponents = localComponents;
            _entitlements = entitlements;
            _privacy = privacy;
            _xfyunPromotionLifecycle = xfyunPromotionLifecycle;
            _startupRegistration = startupRegistration;
            // Subscribed before loading. The handler may be raised off the UI thread, so it
            // marshals before touching the bound collection.
            _xfyunPromotionLifecycle.AvailabilityChanged += OnXfyunPromotionAvailabilityChanged;
            // Must run before LoadSettings, because LoadSettings resolves the current engine key
            // against InterfaceOptions. With an empty collection the lookup and the default would
            // both yield null.
            RebuildInterfaceOptions();
            LoadSettings();
            // Both index assignments happen while isInitialized is false, so their hooks update
            // the description but SaveSetting returns at once. Parsing maps a stored value to a
            // known mode before it is cast back to an index.
            CellTextLineBreakModeIndex = (int)CellTextFormatting.Parse(Properties.Settings.Default.CellTextLineBreakMode);
            ExcelExportLayoutModeIndex = (int)ExcelExportLayoutOptions.ParseMode(Properties.Settings.Default.ExcelExportLayoutMode);
            RebuildOcrConfigFields();
            isInitialized = true;
        }

        /// <summary>
        /// Runs the rebuild inline when there is no dispatcher or the caller is already on the UI
        /// thread. Otherwise it queues the rebuild with BeginInvoke, because InterfaceOptions is an
        /// ObservableCollection bound to the view.
        /// </summary>
        private void OnXfyunPromotionAvailabilityChanged(bool available)
        {
            var dispatcher = System.Windows.Application.Current?.Dispatcher;
            if (dispatcher is not null && !dispatcher.CheckAccess())
                dispatcher.BeginInvoke(RebuildInterfaceOptions);
            else
                RebuildInterfaceOptions();
        }

        /// <summary>
        /// Started fire-and-forget by OnSelectedInterfaceChanged. The SelectedInterface != selected
        /// test drops a stale result when the user picked something else during the await. A
        /// refused choice reverts to oldValue, or else to an enabled free_pool option, or to null
        /// if neither exists; that revert passes through the change hook again, so it is checked
        /// and saved in turn.
        /// </summary>
        private async Task ValidateSelectedInterfaceAsync(
            InterfaceOption? oldValue,
            InterfaceOption selected)
        {
            var decision = await _entitlements.CheckOcrEngineAsync(selected.Key);
            if (decision.Allowed || SelectedInterface != selected)
                return;

            SelectedInterface = oldValue
                ?? InterfaceOptions.FirstOrDefault(option =>
                    option.Key == "free_pool" && option.IsEnabled);
            await _dialog.Info(decision.Message ?? LocalizationService.Current["Ui.SettingsViewModel.ValidateSelectedInterfaceAsync.Text01"],
                LocalizationService.Current["Ui.SettingsViewModel.ValidateSelectedInterfaceAsync.Text02"]);
        }

        /// <summary>
        /// True for exactly the five listed engine keys; any other key, free_pool and local
        /// included, gives false.
        /// </summary>
        private static bool IsByok(string key) => key is "baidu_general" or "baidu_accurate"
            or "tencent_general" or "tencent_accurate" or "xfyun_general";

        /// <summary>
        /// Holds the synchronizing flag across the clear, the refill and the reselection, so none
        /// of the selection changes they cause count as user choices. The finally block clears the
        /// flag even if the factory throws.
        /// </summary>
        private void RebuildInterfaceOptions()
        {
            _isSynchronizingInterface = true;
            try
            {
                InterfaceOptions.Clear();
                foreach (var option in _ocrFactory.Options)
                {
                    // When the promotion has expired its option is left out. If it was the
                    // factory's current engine, FindInterfaceOption then returns null and
                    // SynchronizeSelectedInterface falls back to the default option.
                    if (option.Key == "xfyun_promotion" && _xfyunPromotionLifecycle.IsExpired)
                        continue;
                    InterfaceOptions.Add(option);
                }
                SynchronizeSelectedInterface();
            }
            finally
            {
                _isSynchronizingInterface = false;
            }
        }

        /// <summary>
        /// Public entry point for re-reading the factory's current engine without saving it or
        /// checking entitlement, using the same guard as RebuildInterfaceOptions.
        /// </summary>
        public void RefreshOcrSettings()
        {
            _isSynchronizingInterface = true;
            try
            {
                SynchronizeSelectedInterface();
            }
            finally
            {
                _isSynchronizingInterface = false;
            }
        }

        private void SynchronizeSelectedInterface()
        {
            // Falls back in order: an enabled option matching the current key, an enabled
            // free_pool option, any enabled option, then the first option even if it is disabled.
            SelectedInterface = FindInterfaceOption(_ocrFactory.Current.Key) ?? GetDefaultInterfaceOption();
            // Called directly because the change hook does not run when the same option is
            // assigned again, and the fields must still reflect a config store that may have
            // changed.
            RebuildOcrConfigFields();
            TestConnectionCommand.NotifyCanExecuteChanged();
            RefreshLocalComponentStatus();
        }

        /// <summary>
        /// When the local engine is selected the test button acts as a component-prepare button, so
        /// its text and hint change with the selection.
        /// </summary>
        public string OcrTestButtonText => LocalizationService.Current[
            SelectedInterface?.Key == "local" ? "Settings.LocalPrepareButton" : "Ui.SettingsViewModel.TestConnection.Text02"];

        public string OcrTestHint => LocalizationService.Current[
            SelectedInterface?.Key == "local" ? "Settings.LocalPrepareHint" : "Ui.SettingsWindow.ToolTip.Text08"];

        public bool IsLocalOcrSelected => SelectedInterface?.Key == "local";

        /// <summary>
        /// A null or true checkResult shows the installed or missing text from IsInstalled; only an
        /// explicit false shows the failure text. For example, a successful local test passes true
        /// and the text then depends on the manager.
        /// </summary>
        private void RefreshLocalComponentStatus(bool? checkResult = null)
        {
            LocalComponentStatus = LocalizationService.Current[checkResult == false
                ? "Settings.LocalComponentsFailed"
                : _localComponents.IsInstalled ? "Settings.LocalComponentsInstalled"
                : "Settings.LocalComponentsMissing"];
        }

        /// <summary>
        /// Both guide properties depend on SelectedInterface, so OnSelectedInterfaceChanged raises
        /// their notifications.
        /// </summary>
        public bool HasOcrSetupGuide => OcrSetupGuide.IsSupported(SelectedInterface?.Key);
        public string OcrSetupGuideButtonText => HasOcrSetupGuide
            ? LocalizationService.Current.Format(
                "Ui.SettingsViewModel.OcrSetupGuideButtonText.Text01",
                ("p0", OcrSetupGuide.Create(SelectedInterface?.Key).ProviderName))
            : LocalizationService.Current["Ui.AppDialogService.OfferOcrSetupWizardAsync.Text03"];

        /// <summary>
        /// Reloads the store before reading, so the fields show persisted values; unsaved edits in
        /// the old field view models are dropped.
        /// </summary>
        public void RebuildOcrConfigFields()
        {
            _configStore.Reload();
            OcrConfigFields.Clear();

            var engine = GetSelectedEngine();
            if (engine is null)
            {
                HasOcrConfigFields = false;
                OcrConfigStatus = string.Empty;
                return;
            }

            foreach (var field in engine.ConfigFields)
            {
                OcrConfigFields.Add(new OcrConfigFieldViewModel(
                    field,
                    _configStore.Get(engine.ConfigGroup, field.Key)));
            }

            HasOcrConfigFields = OcrConfigFields.Count > 0;
            RefreshOcrConfigStatus();
        }

        /// <summary>
        /// Shows no status when nothing is selected or the engine has no fields to configure.
        /// </summary>
        private void RefreshOcrConfigStatus()
        {
            var engine = GetSelectedEngine();
            if (engine is null || OcrConfigFields.Count == 0)
            {
                OcrConfigStatus = string.Empty;
                return;
            }

            OcrConfigStatus = engine.IsConfigured
                ? LocalizationService.Current["Ui.SettingsViewModel.RefreshOcrConfigStatus.Text01"]
                : LocalizationService.Current["Ui.SettingsViewModel.RefreshOcrConfigStatus.Text02"];
        }

        /// <summary>
        /// A null, empty or blank key gives null without asking the factory.
        /// </summary>
        private IOcrEngine? GetSelectedEngine()
        {
            var selectedKey = SelectedInterface?.Key;
            if (string.IsNullOrWhiteSpace(selectedKey))
                return null;

            return _ocrFactory.GetEngine(selectedKey);
        }

        /// <summary>
        /// Copies every field value into the store under the engine's ConfigGroup, then saves. The
        /// status refresh and success toast run only after a successful save; on failure
        /// TrySaveOcrConfiguration has already shown an error.
        /// </summary>
        [RelayCommand]
        private void SaveOcrConfig()
        {
            var engine = GetSelectedEngine();
            if (engine is null)
            {
                _dialog.ToastError(LocalizationService.Current["Ui.SettingsViewModel.SaveOcrConfig.Text01"]);
                return;
            }

            foreach (var field in OcrConfigFields)
            {
                _configStore.Set(engine.ConfigGroup, field.Key, field.Value);
            }

            if (!TrySaveOcrConfiguration())
                return;

            RefreshOcrConfigStatus();
            _dialog.ToastSuccess(LocalizationService.Current.Format(
                "Ui.SettingsViewModel.SaveOcrConfig.Text02",
                ("p0", engine.DisplayName)));
        }

        /// <summary>
        /// Saves the typed values first so the test runs with them. A failed save ends the command
        /// before any test starts.
        /// </summary>
        [RelayCommand(CanExecute = nameof(CanTestConnection))]
        private async Task TestConnection()
        {
            var engine = GetSelectedEngine();
            if (engine is null)
            {
                _dialog.ToastError(LocalizationService.Current["Ui.SettingsViewModel.SaveOcrConfig.Text01"]);
                return;
            }

            foreach (var field in OcrConfigFields)
            {
                _configStore.Set(engine.ConfigGroup, field.Key, field.Value);
            }

            if (!TrySaveOcrConfiguration())
                return;
            RefreshOcrConfigStatus();

            // Set before the await; through NotifyCanExecuteChangedFor this makes
            // CanTestConnection false, so the command cannot run twice at once.
            IsTestingConnection = true;
            if (engine.Key == "local") LocalComponentStatus = LocalizationService.Current["Settings.LocalComponentsPreparing"];
            OcrTestStatus = LocalizationService.Current[engine.Key == "local" ? "Settings.LocalPrepareProgress" : "Ui.SettingsViewModel.TestConnection.Text01"];
            try
            {
                var result = await engine.TestConnectionAsync();
                OcrTestStatus = result.Message;
                // Passing result.Ok means a failed local preparation shows the failure text
                // instead of the install state.
                if (engine.Key == "local") RefreshLocalComponentStatus(result.Ok);
                if (result.Ok)
                {
                    await _dialog.Success(result.Message, OcrTestButtonText);
                }
                else
                {
                    // A failed test reports its category to the recovery dialog; thrown exceptions
                    // instead reach the catch block with a generic error.
                    await _dialog.OfferOcrRecoveryAsync(
                        result.Message,
                        result.Category,
                        OcrTestButtonText,
                        engine.Key);
                }
            }
            catch (Exception ex)
            {
                // Any exception from the test lands here, and a local engine is then marked as
                // failed.
                if (engine.Key == "local") RefreshLocalComponentStatus(false);
                OcrTestStatus = LocalizationService.Current.Format("Ui.SettingsViewModel.TestConnection.Text03", ("p0", ex.Message));
                await _dialog.Error(OcrTestStatus, OcrTestButtonText);
            }
            finally
            {
                // Runs on success, failure and exception, so the command always becomes available
                // again.
                IsTestingConnection = false;
            }
        }

        /// <summary>
        /// Disabled while a test runs, and when there is no selected engine or the engine reports
        /// IsAvailable false.
        /// </summary>
        private bool CanTestConnection()
        {
            if (IsTestingConnection)
                return false;

            return GetSelectedEngine()?.IsAvailable == true;
        }

        [RelayCommand]
        private async Task OpenOcrSetupWizard()
        {
            await _dialog.ShowOcrSetupWizardAsync(SelectedInterface?.Key);
        }

        [RelayCommand]
        private void OpenPrivacyPolicy() => _privacy.Show(false);

        /// <summary>
        /// Theme, startup and interface assignments go through their change hooks and are applied
        /// and saved at once. SaveProcessImages and CacheImagePath have no hooks, so they are
        /// stored only when SetDefault runs SaveSettings.
        /// </summary>
        [RelayCommand]
        private void ResetDefault()
        {
            CurrentApplicationTheme = ApplicationTheme.Light;
            LaunchOnStartup = false;
            SelectedInterface = GetDefaultInterfaceOption();
            SaveProcessImages = false;
            CacheImagePath = DefaultCache.GetDefaultCachePath();
        }

        [RelayCommand]
        private void SetDefault()
        {
            SaveSettings();
        }

        /// <summary>
        /// Uses a file dialog to pick a folder: CheckFileExists false accepts the placeholder file
        /// name, and only the directory part of the chosen path is kept. An empty directory part
        /// leaves CacheImagePath unchanged.
        /// </summary>
        [RelayCommand]
        private void BrowseFolder()
        {
            var dialog = new OpenFileDialog
            {
                CheckFileExists = false,
                FileName = LocalizationService.Current["Ui.SettingsViewModel.BrowseFolder.Text01"]
            };

            if (dialog.ShowDialog() == true)
            {
                var selectedPath = Path.GetDirectoryName(dialog.FileName);
                if (!string.IsNullOrEmpty(selectedPath))
                {
                    CacheImagePath = selectedPath;
                }
            }
        }

        /// <summary>
        /// Existence is checked on CacheImagePath, while the files to delete come from
        /// CachePathProvider.EnumerateCacheFiles. Errors outside the per-file deletes become an
        /// error toast.
        /// </summary>
        [RelayCommand]
        private async Task ClearCache()
        {
            try
            {
                if (!Directory.Exists(CacheImagePath))
                {
                    _dialog.ToastError(LocalizationService.Current["Ui.SettingsViewModel.ClearCache.Text01"]);
                    return;
                }
                var confirm = await _dialog.Confirm(LocalizationService.Current["Ui.SettingsViewModel.ClearCache.Text02"]);
                if (!confirm)
                    return;

                var files = CachePathProvider.EnumerateCacheFiles();

                foreach (var file in files)
                {
                    try
                    {
                        File.Delete(file);
                    }
                    catch
                    {
                        // 某些文件被系统或其他程序占用时，忽略异常，继续清理其他文件
                    }
                }

                // The count is the number of files enumerated, including any whose delete threw
                // and was skipped.
                _dialog.ToastSuccess(LocalizationService.Current.Format("Ui.SettingsViewModel.ClearCache.Text03", ("p0", files.Count)));

            }
            catch (Exception ex)
            {
                _dialog.ToastError(LocalizationService.Current["Ui.SettingsViewModel.ClearCache.Text04"] + ex.Message);

            }
        }

        /// <summary>
        /// A blank path falls back to the default cache folder. The folder is created first so that
        /// opening it with shell execute finds a real directory.
        /// </summary>
        [RelayCommand]
        private void OpenCacheFolder()
        {
            var folderPath = string.IsNullOrWhiteSpace(CacheImagePath)
                ? DefaultCache.GetDefaultCachePath()
                : CacheImagePath;
            Directory.CreateDirectory(folderPath);
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(folderPath) { UseShellExecute = true });
        }

        /// <summary>
        /// Only the preference is saved, and the toast tells the user to restart. On an I/O, access
        /// or argument failure the earlier language is restored under _restoringLanguage, and the
        /// error toast is shown instead.
        /// </summary>
        partial void OnSelectedLanguageChanged(string value)
        {
            if (!isInitialized || _restoringLanguage) return;
            var previousLanguage = LocalizationService.Current.PreferredLanguage;
            try
            {
                LocalizationService.Current.SavePreference(value);
                _dialog.ToastSuccess(LocalizationService.Current["Settings.LanguageRestart"]);
            }
            catch (Exception exception) when (
                exception is IOException or UnauthorizedAccessException or ArgumentException)
            {
                _restoringLanguage = true;
                SelectedLanguage = previousLanguage;
                _restoringLanguage = false;
                _dialog.ToastError(LocalizationService.Current["Settings.LanguageSaveFailed"]);
            }
        }
        /// <summary>
        /// The description depends on this index, so its notification is raised here; the parsed
        /// mode is saved and not the raw index.
        /// </summary>
        partial void OnExcelExportLayoutModeIndexChanged(int value)
        {
            OnPropertyChanged(nameof(ExcelExportLayoutDescription));
            SaveSetting(() =>
            Properties.Settings.Default.ExcelExportLayoutMode = (int)ExcelExportLayoutOptions.ParseMode(value));
        }
        partial void OnCellTextLineBreakModeIndexChanged(int value) => SaveSetting(() =>
            Properties.Settings.Default.CellTextLineBreakMode = (int)CellTextFormatting.Parse(value));

        /// <summary>
        /// Every per-setting hook ends here: it applies the update, saves the whole settings object
        /// and shows a success toast. Before initialization it does nothing, so the constructor's
        /// assignments write nothing.
        /// </summary>
        private void SaveSetting(Action updateAction)
        {
            if (!isInitialized) return;
            updateAction();
            Properties.Settings.Default.Save();
            Task.Delay(500);
            _dialog.ToastSuccess(LocalizationService.Current.Format("Ui.SettingsViewModel.SaveSetting.Text01"));
        }

        /// <summary>
        /// The theme is applied even during loading, so the stored theme takes effect; it is saved
        /// only after initialization.
        /// </summary>
        partial void OnCurrentApplicationThemeChanged(ApplicationTheme oldValue, ApplicationTheme newValue)
        {
            ApplicationThemeManager.Apply(newValue, WindowBackdropType.Mica, true);
            if (!isInitialized) return;
            SaveSetting(() => Properties.Settings.Default.Theme = CurrentApplicationTheme.ToString());
        }
        /// <summary>
        /// A failed registration puts the checkbox back to oldValue under
        /// _isSynchronizingStartupSetting, so the revert does not attempt registration again; the
        /// error text is appended to the toast.
        /// </summary>
        partial void OnLaunchOnStartupChanged(bool oldValue, bool newValue)
        {
            if (!isInitialized || _isSynchronizingStartupSetting)
                return;

            if (_startupRegistration.TrySetEnabled(newValue, out var error))
            {
                StartupStatusText = newValue
                    ? LocalizationService.Current["Ui.SettingsViewModel.OnLaunchOnStartupChanged.Text01"]
                    : LocalizationService.Current["Ui.SettingsViewModel.OnLaunchOnStartupChanged.Text02"];
                _dialog.ToastSuccess(newValue
                    ? LocalizationService.Current["Ui.SettingsViewModel.OnLaunchOnStartupChanged.Text03"]
                    : LocalizationService.Current["Ui.SettingsViewModel.OnLaunchOnStartupChanged.Text04"]);
            }
            else
            {
                _isSynchronizingStartupSetting = true;
                LaunchOnStartup = oldValue;
                _isSynchronizingStartupSetting = false;
                StartupStatusText = LocalizationService.Current["Ui.SettingsViewModel.OnLaunchOnStartupChanged.Text05"];
                _dialog.ToastError(LocalizationService.Current["Ui.SettingsViewModel.OnLaunchOnStartupChanged.Text06"] + error);
            }
        }

        /// <summary>
        /// The notifications run first so that bound text matches the new selection before the
        /// fields and the command state are rebuilt.
        /// </summary>
        partial void OnSelectedInterfaceChanged(InterfaceOption? oldValue, InterfaceOption? newValue)
        {
            OnPropertyChanged(nameof(HasOcrSetupGuide));
            OnPropertyChanged(nameof(OcrTestButtonText));
            OnPropertyChanged(nameof(OcrTestHint));
            OnPropertyChanged(nameof(IsLocalOcrSelected));
            RefreshLocalComponentStatus();
            OnPropertyChanged(nameof(OcrSetupGuideButtonText));
            // The entitlement check runs only for a choice made by the user after construction and
            // not during a resync.
            if (newValue is not null && isInitialized && !_isSynchronizingInterface)
                _ = ValidateSelectedInterfaceAsync(oldValue, newValue);
            RebuildOcrConfigFields();
            TestConnectionCommand.NotifyCanExecuteChanged();
            // Saving is skipped during a resync, and SaveSetting also does nothing before
            // initialization.
            if (newValue is not null && !_isSynchronizingInterface)
                SaveSetting(() => Properties.Settings.Default.InterfaceType = newValue.Key);
        }

        /// <summary>
        /// An unparsable stored theme keeps the current value. A blank stored cache path is
        /// replaced by the default path, but only in memory.
        /// </summary>
        private void LoadSettings()
        {
            // 主题
            if (Enum.TryParse<ApplicationTheme>(Properties.Settings.Default.Theme, out var theme))
            {
                CurrentApplicationTheme = theme;
            }

            // 接口
            RefreshOcrSettings();

            // 保存图片
            SaveProcessImages = Properties.Settings.Default.SaveProcessImages;

            // 缓存路径
            CacheImagePath = string.IsNullOrWhiteSpace(Properties.Settings.Default.CacheImagePath)
                ? DefaultCache.GetDefaultCachePath()
                : Properties.Settings.Default.CacheImagePath;

            LoadStartupSetting();
        }

        /// <summary>
        /// The startup checkbox always mirrors the registration state. When an entry exists but
        /// does not use the current executable, it is registered again for the current one, and the
        /// status reports whether that worked.
        /// </summary>
        private void LoadStartupSetting()
        {
            var state = _startupRegistration.GetState();
            // During construction isInitialized is false, so this assignment does not call
            // TrySetEnabled through the change hook.
            LaunchOnStartup = state.Enabled;
            if (!string.IsNullOrWhiteSpace(state.Error))
            {
                StartupStatusText = LocalizationService.Current["Ui.SettingsViewModel.LoadStartupSetting.Text01"] + state.Error;
            }
            else if (!state.Enabled)
            {
                StartupStatusText = LocalizationService.Current["Ui.SettingsViewModel.LoadStartupSetting.Text02"];
            }
            else if (state.UsesCurrentExecutable)
            {
                StartupStatusText = LocalizationService.Current["Ui.SettingsViewModel.OnLaunchOnStartupChanged.Text01"];
            }
            else if (_startupRegistration.TrySetEnabled(true, out var error))
            {
                StartupStatusText = LocalizationService.Current["Ui.SettingsViewModel.LoadStartupSetting.Text03"];
            }
            else
            {
                StartupStatusText = LocalizationService.Current["Ui.SettingsViewModel.LoadStartupSetting.Text04"] + error;
            }
        }

        /// <summary>
        /// Writes the settings that have no hooks of their own, along with theme and interface,
        /// saves them in one call and then saves the OCR fields. A blank cache path is replaced by
        /// the default and created before it is stored; with no selection InterfaceType is stored
        /// as free_pool.
        /// </summary>
        private void SaveSettings()
        {
            if (string.IsNullOrWhiteSpace(CacheImagePath))
            {
                CacheImagePath = DefaultCache.GetDefaultCachePath();
            }

            Directory.CreateDirectory(CacheImagePath);

            // 主题
            Properties.Settings.Default.Theme = CurrentApplicationTheme.ToString();

            // 接口
            Properties.Settings.Default.InterfaceType = SelectedInterface?.Key ?? "free_pool";

            // 保存图片
            Properties.Settings.Default.SaveProcessImages = SaveProcessImages;

            // 缓存路径
            Properties.Settings.Default.CacheImagePath = CacheImagePath;

            Properties.Settings.Default.Save();

            // 强制保存 OCR 配置
            SaveOcrConfigSilently();

            // Shown after the OCR save even if that save failed and raised its own error toast.
            _dialog.ToastSuccess(LocalizationService.Current["Ui.SettingsViewModel.SaveSettings.Text01"]);
        }

        /// <summary>
        /// Same copy-and-save as SaveOcrConfig but without the success toast; a missing engine is
        /// skipped quietly.
        /// </summary>
        private void SaveOcrConfigSilently()
        {
            var engine = GetSelectedEngine();
            if (engine is null) return;

            foreach (var field in OcrConfigFields)
            {
                _configStore.Set(engine.ConfigGroup, field.Key, field.Value);
            }

            if (!TrySaveOcrConfiguration())
                return;
            RefreshOcrConfigStatus();
        }

        /// <summary>
        /// Only the listed cryptography, I/O, access and configuration exceptions become a toast
        /// and a false result; any other exception reaches the caller.
        /// </summary>
        private bool TrySaveOcrConfiguration()
        {
            try
            {
                _configStore.Save();
                return true;
            }
            catch (Exception exception) when (
                exception is CryptographicException or IOException
                    or UnauthorizedAccessException
                    or System.Configuration.ConfigurationErrorsException)
            {
                _dialog.ToastError(LocalizationService.Current["Community.KeySaveFailed"]);
                return false;
            }
        }

        /// <summary>
        /// Disabled options never match, so a stored key for a disabled option resolves to null.
        /// </summary>
        private InterfaceOption? FindInterfaceOption(string key)
        {
            foreach (var option in InterfaceOptions)
            {
                if (option.IsEnabled && option.Key == key)
                    return option;
            }

            return null;
        }

        /// <summary>
        /// Returns null only when InterfaceOptions is empty.
        /// </summary>
        private InterfaceOption? GetDefaultInterfaceOption()
        {
            var defaultOption = InterfaceOptions.FirstOrDefault(option => option.IsEnabled && option.Key == "free_pool");
            if (defaultOption is not null)
                return defaultOption;

            return InterfaceOptions.FirstOrDefault(option => option.IsEnabled) ?? InterfaceOptions.FirstOrDefault();
        }
    }
}
