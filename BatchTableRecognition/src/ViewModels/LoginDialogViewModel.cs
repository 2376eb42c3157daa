/*
 * Backs a login dialog in which the user enters an email, asks for a verification code, and then
 * logs in with that code. SendCode checks the email, calls the auth service, shows an expiry hint,
 * and counts down on the send button. IsSending stays true for the whole countdown, so repeated
 * clicks return early. Any change to Email or Code recomputes CanLogin. A successful Login, or
 * Cancel, hides the dialog through MainViewModel and resets the code, hint, error and button
 * state, but keeps the email.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Net.Mail;
using BatchTableRecognition.Services.Interfaces;
using BatchTableRecognition.Services.Network;
using BatchTableRecognition.Localization;

namespace BatchTableRecognition.ViewModels
{
    public partial class LoginDialogViewModel : ObservableObject
    {
        private readonly IAuthService _authService;
        /// <summary>
        /// Shared main view model; its IsLoginVisible flag decides whether this dialog is shown.
        /// </summary>
        private readonly MainViewModel _mainViewModel;

        [ObservableProperty]
        private string email = string.Empty;

        [ObservableProperty]
        private string code = string.Empty;

        [ObservableProperty]
        private bool canLogin;

        [ObservableProperty]
        private bool hasError;

        [ObservableProperty]
        private string errorMessage = string.Empty;

        /// <summary>
        /// Initial button label; Reset restores this same key.
        /// </summary>
        [ObservableProperty]
        private string sendButtonText = LocalizationService.Current["Ui.LoginDialogViewModel.sendButtonText.Text01"];

        [ObservableProperty]
        private bool isSending;

        [ObservableProperty]
        private string codeHint = string.Empty;

        public bool ShowEnvironmentHint
        {
            get
            {
                // A base URL that cannot be parsed as absolute is treated as non-official, so the
                // hint is shown.
                if (!Uri.TryCreate(
                        ApiEndpoints.BaseUrl,
                        UriKind.Absolute,
                        out var uri))
                {
                    return true;
                }

                // 只有官方正式服务地址不提示
                return !(
                    uri.Scheme == Uri.UriSchemeHttps &&
                    string.Equals(uri.Host, "api.ixlara.com", StringComparison.OrdinalIgnoreCase) &&
                    uri.IsDefaultPort &&
                    string.IsNullOrEmpty(uri.UserInfo) &&
                    uri.AbsolutePath.TrimEnd('/') == "/api" &&
                    string.IsNullOrEmpty(uri.Query) &&
                    string.IsNullOrEmpty(uri.Fragment));
            }
        }

        /// <summary>
        /// 当前登录服务环境提示文字。
        ///
        /// 用于在登录窗口底部显示当前 API 地址，
        /// 避免用户在本地环境、Docker 环境、test 环境之间切换后误登。
        /// </summary>
        public string EnvironmentText
        {
            get
            {
                if (!ShowEnvironmentHint)
                {
                    return string.Empty;
                }

                // Fills the localized template's p0 placeholder with the raw base URL.
                return LocalizationService.Current.Format(
                    "Ui.LoginDialogViewModel.EnvironmentText.Text01",
                    ("p0",ApiEndpoints.BaseUrl));
            }
        }

        // 构造函数必须与 IoC 注入一致，外部构造调用
        public LoginDialogViewModel(
            IAuthService authService,
            MainViewModel mainViewModel)
        {
            _authService = authService;
            _mainViewModel = mainViewModel;
        }

        private void ShowError(string message)
        {
            ErrorMessage = message;
            HasError = true;
        }

        /// <summary>
        /// 校验邮箱格式是否正确。
        /// </summary>
        private bool IsValidEmail(string email)
        {
            if (string.IsNullOrWhiteSpace(email))
            {
                return false;
            }

            try
            {
                var address = new MailAddress(email);
                return address.Address == email;
            }
            catch
            {
                return false;
            }
        }

        [RelayCommand]
        private async Task SendCode()
        {
            // IsSending remains true until the countdown below finishes, so clicks during it do
            // nothing.
            if (IsSending)
            {
                return;
            }

            if (string.IsNullOrWhiteSpace(Email))
            {
                ShowError(LocalizationService.Current["Ui.LoginDialogViewModel.SendCode.Text01"]);
                return;
            }

            if (!IsValidEmail(Email))
            {
                ShowError(LocalizationService.Current["Ui.LoginDialogViewModel.SendCode.Text02"]);
                return;
            }

            try
            {
                IsSending = true;
                HasError = false;
                ErrorMessage = string.Empty;
                CodeHint = string.Empty;
                SendButtonText = LocalizationService.Current["Ui.LoginDialogViewModel.SendCode.Text03"];

                var result = await _authService.SendCodeAsync(Email);

                if (result.Success)
                {
                    SendButtonText = LocalizationService.Current["Ui.LoginDialogViewModel.SendCode.Text04"];
                    // Integer division, floored at one minute: ExpireSeconds 300 gives 5, while 45
                    // gives 0 and is raised to 1.
                    CodeHint = LocalizationService.Current.Format(
                        "Remote.SendHint",
                        ("minutes", Math.Max(1, result.ExpireSeconds / 60)));

                    // Clamped to 1–3600 seconds: 0 or a negative value becomes 1. A value of 60
                    // shows "60s" down to "1s", one step per second.
                    var resendAfterSeconds = Math.Clamp(result.ResendAfterSeconds, 1, 3600);
                    for (var i = resendAfterSeconds; i > 0; i--)
                    {
                        SendButtonText = $"{i}s";
                        await Task.Delay(1000);
                    }

                    SendButtonText = LocalizationService.Current["Ui.LoginDialogViewModel.SendCode.Text05"];
                }
                else
                {
                    // A blank server message falls back to a generic localized error.
                    ShowError(string.IsNullOrWhiteSpace(result.Message)
                        ? LocalizationService.Current["Ui.LoginDialogViewModel.SendCode.Text06"]
                        : result.Message);
                }
            }
            finally
            {
                // Runs after the countdown, after a failure result, or when SendCodeAsync throws.
                // It re-enables sending and restores the label; any exception still propagates.
                IsSending = false;
                SendButtonText = LocalizationService.Current["Ui.LoginDialogViewModel.SendCode.Text05"];
            }
        }

        partial void OnEmailChanged(string value)
        {
            UpdateCanLogin();
        }

        partial void OnCodeChanged(string value)
        {
            UpdateCanLogin();
        }

        private void UpdateCanLogin()
        {
            // Only checks that both fields are non-blank; the email format is checked in SendCode
            // alone.
            CanLogin =
                !string.IsNullOrWhiteSpace(Email) &&
                !string.IsNullOrWhiteSpace(Code);
        }

        [RelayCommand]
        private async Task Login()
        {
            // On failure the service's message is shown and the dialog stays open with the entered
            // values.
            var result = await _authService.LoginAsync(Email, Code);

            if (!result.Success)
            {
                ShowError(result.Message);
                return;
            }

            // Success reuses Cancel to hide the dialog and clear its state.
            Cancel();
        }

        [RelayCommand]
        private void Cancel()
        {
            _mainViewModel.IsLoginVisible = false;
            Reset();
        }

        private void Reset()
        {
            // Email is not cleared, so reopening the dialog keeps the last address.
            Code = string.Empty;
            CodeHint = string.Empty;
            ErrorMessage = string.Empty;
            HasError = false;
            SendButtonText = LocalizationService.Current["Ui.LoginDialogViewModel.sendButtonText.Text01"];
            IsSending = false;
        }
    }
}
