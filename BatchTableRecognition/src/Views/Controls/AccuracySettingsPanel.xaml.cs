/*
 * Binds the accuracy settings panel to a model that loads the accuracy options once through
 * AccuracyOptionsStore and writes each toggle change straight back through it. Each flag setter
 * copies the options record with one field changed and hands the copy to Save. Save persists the
 * copy, then adopts it and raises a change for that one property. A save that throws an IO or
 * access error keeps the previous options and shows a localized failure status.
 */
using System;
using System.Windows.Controls;
using BatchTableRecognition.Localization;
using BatchTableRecognition.Services;
using CommunityToolkit.Mvvm.ComponentModel;
using Microsoft.Extensions.DependencyInjection;

namespace BatchTableRecognition.Views.Controls
{
    /// <summary>
    /// 「准确性」设置面板：总开关 + 各识别服务的传输许可开关。
    /// </summary>
    public partial class AccuracySettingsPanel : UserControl
    {
        public AccuracySettingsPanel()
        {
            InitializeComponent();
            // Each panel builds its own model, so a newly created panel reads the stored options
            // again.
            DataContext = new AccuracySettingsModel();
        }
    }

    public class AccuracySettingsModel : ObservableObject
    {
        private string _status = "";
        /// <summary>
        /// Reassigned only after a successful store write, so it holds what was last loaded or
        /// persisted.
        /// </summary>
        private AccuracyOptions _options = AccuracyOptionsStore.Load();

        public string Title => AccuracyText.Get("Title");
        public string Explanation => AccuracyText.Get("Explanation");
        public string ProviderConsentHint => AccuracyText.Get("ProviderConsentHint");
        public string BaiduLabel => AccuracyText.Get("AllowBaidu");
        public string TencentLabel => AccuracyText.Get("AllowTencent");
        public string XfyunLabel => AccuracyText.Get("AllowXfyun");
        public string Status { get => _status; private set => SetProperty(ref _status, value); }

        public bool Enabled
        {
            get => _options.Enabled;
            // The equality check skips a save when a binding writes back the value it already has.
            set { if (value != Enabled) Save(_options with { Enabled = value }, nameof(Enabled)); }
        }

        public bool AllowBaidu
        {
            get => _options.AllowBaidu;
            set { if (value != AllowBaidu) Save(_options with { AllowBaidu = value }, nameof(AllowBaidu)); }
        }

        public bool AllowTencent
        {
            get => _options.AllowTencent;
            set { if (value != AllowTencent) Save(_options with { AllowTencent = value }, nameof(AllowTencent)); }
        }

        public bool AllowXfyun
        {
            get => _options.AllowXfyun;
            set { if (value != AllowXfyun) Save(_options with { AllowXfyun = value }, nameof(AllowXfyun)); }
        }

        /// <summary>
        /// The store is written before _options is replaced, so a failed write never leaves the
        /// model showing a value that was not persisted.
        /// </summary>
        private void Save(AccuracyOptions options, string property)
        {
            try
            {
                AccuracyOptionsStore.Save(options);
                _options = options;
                Status = "";
                OnPropertyChanged(property);
            }
            catch (Exception ex) when (ex is System.IO.IOException or UnauthorizedAccessException)
            {
                Status = AccuracyText.Get("SaveFailed");
                // The change is still raised so the bound toggle re-reads the old, unchanged value
                // and flips back instead of keeping the user's click. Exceptions of other types
                // propagate.
                OnPropertyChanged(property);
            }
        }
    }
}
