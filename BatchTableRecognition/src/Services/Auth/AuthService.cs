/*
 * Handles email-code login, token refresh and startup auto-login, keeping IUserService and the
 * persisted LoginCache in step. Successful login or refresh goes through SetLoginState, which
 * updates the user service and then saves the cache. RefreshTokenAsync runs one refresh at a time
 * behind a semaphore and makes at most one attempt per 15 s. When the refresh token is missing or
 * expired, or the server fails with any code other than 1012, TryRestoreOffline signs the user in
 * from the verified license cache with an empty token. Code 1012 logs out and clears the stored
 * login.
 */
using BatchTableRecognition.Models.User;
using BatchTableRecognition.Localization;
using BatchTableRecognition.Services.Network;
using System.Net.Http;
using System.Net.Http.Json;
using BatchTableRecognition.Services.Interfaces;
using CommunityToolkit.Mvvm.ComponentModel;

namespace BatchTableRecognition.Services.Auth
{
    public class AuthService: ObservableObject,IAuthService
    {
        private readonly ApiClient apiClient;
        private readonly ILoginStorageService _storage;
        private readonly IUserService _userService;
        private readonly LicenseCacheService _licenses;
        /// <summary>
        /// Earliest time for the next refresh attempt; default means no wait. It is set 15 s ahead
        /// before each attempt and reset once a usable token exists.
        /// </summary>
        private DateTime _nextRefreshAttemptUtc;
        /// <summary>
        /// Concurrent callers wait here, then usually take the early return because the first
        /// caller has already refreshed.
        /// </summary>
        private readonly SemaphoreSlim _refreshLock = new(1, 1);

        public AuthService(ApiClient apiClient, IUserService userService, ILoginStorageService storage, LicenseCacheService licenses)
        {
            this.apiClient = apiClient;
            _storage = storage;
            _userService = userService;
            _licenses = licenses;
        }

        public async Task<ApiResult<LoginResponse>> LoginAsync(string email,string code)
        {
            if (ProductEdition.IsCommunity)
            {
                // Fail closed before submitting credentials if the account service is absent or has not yet
                // advertised the versioned community contract. This keeps the client's promise accurate during
                // staged deployments and prevents an unexpected "trial" login response.
                var support = await apiClient.GetAsync<CommunityServerSupport>("/v1/client/editions");
                if (!support.Success || support.Data is not { SchemaVersion: 1, CommunitySupported: true, CommunityLoginStartsTrial: false })
                {
                    return new ApiResult<LoginResponse>
                    {
                        Success = false,
                        Message = LocalizationService.Current["Community.BackendNotReady"],
                    };
                }
            }

            // The same deviceId is sent again by RefreshFromCacheAsync.
            var payload=new {email=email,code=code,deviceId=apiClient.DeviceId,deviceName=apiClient.DeviceName};
            var result = await apiClient.PostAsync<LoginResponse>("/v1/auth/login", payload);

            if (result.Success && result.Data is not null)
            {
                // A success response with no token or user is turned into a failure that keeps the
                // server's code, and nothing is stored.
                if (string.IsNullOrWhiteSpace(result.Data.Token) || result.Data.User is null)
                    return new ApiResult<LoginResponse>
                    {
                        Success = false,
                        Message = BatchTableRecognition.Localization.LocalizationService.Current["Ui.AuthService.LoginAsync.Text01"],
                        Code = result.Code
                    };
                SetLoginState(result.Data);
            }
            else if (result.Success)
            {
                // A success response with no data is also reported as a failure.
                return new ApiResult<LoginResponse>
                {
                    Success = false,
                    Message = BatchTableRecognition.Localization.LocalizationService.Current["Ui.AuthService.LoginAsync.Text01"],
                    Code = result.Code
                };
            }

            return result;
        }

        public async Task<SendCodeResult> SendCodeAsync(string email)
        {
            var payload=new {email=email, language=BatchTableRecognition.Localization.LocalizationService.Current.ActiveLanguage};
            var result= await apiClient.PostAsync<SendCodeData>("/v1/auth/send-code", payload);
            return new SendCodeResult
            {
                Success=result.Success,
                Code=result.Code,
                RequestId=result.RequestId,
                ExpireSeconds=result.Data?.ExpireSeconds ?? 300,
                ResendAfterSeconds=result.Data?.ResendAfterSeconds ?? 60,
                Message=result.Message
            };
        }

        public async Task<bool> RefreshTokenAsync()
        {
            await _refreshLock.WaitAsync();
            try
            {
                // Same 30 s margin as EnsureOnlineSessionAsync; a token that still has that long
                // left needs no network call.
                if (!string.IsNullOrWhiteSpace(_userService.Token) && _userService.ExpireTime > DateTime.UtcNow.AddSeconds(30))
                    return true;
                // Inside the wait window the current login state is returned with no attempt, e.g.
                // a call 5 s after a failed refresh.
                if (DateTime.UtcNow < _nextRefreshAttemptUtc)
                    return _userService.IsLoggedIn;

                var cache = _storage.Load();
                if (cache is null)
                    return false;

                // Set before the refresh-token check, so offline restores are also limited to one
                // per 15 s.
                _nextRefreshAttemptUtc = DateTime.UtcNow.AddSeconds(15);
                if (string.IsNullOrWhiteSpace(cache.RefreshToken) || cache.RefreshTokenExpireTime <= DateTime.UtcNow)
                    return TryRestoreOffline(cache);

                // When someone was logged in at the start, the result is discarded if that user
                // changed during the request.
                var refreshed = await RefreshFromCacheAsync(cache, requireCurrentUser: _userService.IsLoggedIn);
                // Offline restore leaves an empty token, so the wait window stays in force after
                // it.
                if (!string.IsNullOrWhiteSpace(_userService.Token) && _userService.ExpireTime > DateTime.UtcNow.AddSeconds(30))
                    _nextRefreshAttemptUtc = default;
                return refreshed;
            }
            finally
            {
                _refreshLock.Release();
            }
        }

        private async Task<bool> RefreshFromCacheAsync(LoginCache cache, bool requireCurrentUser)
        {
            var payload=new {refreshToken=cache.RefreshToken,deviceId=apiClient.DeviceId};
            var result=await apiClient.PostAsync<LoginResponse>("/v1/auth/refresh", payload);
            // Checked after the request returns, so a successful response for a replaced user is
            // never applied.
            if (requireCurrentUser && (!_userService.IsLoggedIn || _userService.CurrentUser?.Id != cache.User?.Id))
                return false;

            if (result.Success && result.Data is not null)
            {
                SetLoginState(result.Data);
                return true;
            }
            if (result.Code == 1012)
            {
                // Both the session and the stored login are cleared, so auto-login will not retry
                // with this refresh token.
                _userService.Logout();
                _storage.Clear();
                return false;
            }

            // Any other failure, including network errors, falls back to the license cache.
            return TryRestoreOffline(cache);
        }

        public async Task<bool> TryAutoLoginAsync()
        {
            var cache = _storage.Load();
            if (cache is null || string.IsNullOrWhiteSpace(cache.Token)) return false;
            // An expired access token is refreshed when the refresh token is still valid,
            // otherwise the offline cache is tried.
            if (cache.ExpireTime <= DateTime.UtcNow)
            {
                return !string.IsNullOrWhiteSpace(cache.RefreshToken) && cache.RefreshTokenExpireTime > DateTime.UtcNow
                    ? await RefreshTokenAsync()
                    : TryRestoreOffline(cache);
            }

            // An unexpired cached token is used without contacting the server; a missing user gets
            // a placeholder with a localized name.
            var user = cache.User ?? new UserInfo { UserName = BatchTableRecognition.Localization.LocalizationService.Current["Ui.AuthService.TryAutoLoginAsync.Text01"], Email = string.Empty };
            _userService.SetLoginState(user, cache.Token, cache.ExpireTime); return true;
        }

        private bool TryRestoreOffline(LoginCache cache)
        {
            // A missing user or an Id of 0 or less passes a null expected owner to TryLoad.
            var expectedUserId = cache.User?.Id > 0 ? cache.User.Id.ToString() : null;
            if (!_licenses.TryLoad(expectedUserId, out var account, out _) || account is null) return false;
            var user = cache.User ?? new UserInfo();
            // A non-numeric account id leaves the cached Id unchanged.
            if (int.TryParse(account.User.Id, out var id)) user.Id = id;
            user.UserName = string.IsNullOrWhiteSpace(account.User.UserName) ? BatchTableRecognition.Localization.LocalizationService.Current["Ui.AuthService.TryAutoLoginAsync.Text01"] : account.User.UserName;
            user.Email = account.User.Email;
            user.PublicId = account.User.PublicId;
            // The empty token marks an offline session, whose expiry is the license end, or now
            // when there is none.
            _userService.SetLoginState(user, string.Empty, account.License.ExpiresAt ?? DateTime.UtcNow); return true;
        }
        private void SetLoginState(LoginResponse data)
        {
            // A fresh session clears any wait left by earlier failures.
            _nextRefreshAttemptUtc = default;
            _userService.SetLoginState(data.User, data.Token,data.ExpireTime);

            var cache=new LoginCache
            {
                Token=data.Token,
                RefreshToken=data.RefreshToken,
                ExpireTime=data.ExpireTime,
                RefreshTokenExpireTime=data.RefreshTokenExpireTime,
                User=data.User
            };
            _storage.Save(cache);
        }
    }
}
