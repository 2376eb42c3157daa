using BatchTableRecognition.Localization;
using BatchTableRecognition.Models;
using BatchTableRecognition.Models.User;
using BatchTableRecognition.Services;
using BatchTableRecognition.Services.Auth;
using BatchTableRecognition.Services.Interfaces;
using BatchTableRecognition.Services.Network;
using LocalServices;
using Microsoft.Extensions.DependencyInjection;

namespace BatchTableRecognition.Tests.Account;

/// <summary>The account jobs against the stand-in account server, wired the way App registers them.</summary>
[Collection("LocalServices")]
public sealed class AccountTests : IDisposable
{
    private readonly ServiceProvider _services;
    /// <summary>
    /// Held as a field so tests can check what a sign-in stored and clear it the way the account
    /// panel does.
    /// </summary>
    private readonly MemoryLoginStorage _storage = new();

    public AccountTests(LocalServicesFixture fixture)
    {
        // Set before the provider is built, so the services resolved from it talk to the fixture's
        // server under /api.
        Environment.SetEnvironmentVariable(ApiEndpoints.BaseUrlEnvironmentVariable, fixture.BaseUrl + "/api");
        var services = new ServiceCollection();
        services.AddAccountServices(_storage);
        _services = services.BuildServiceProvider();
    }

    public void Dispose() => _services.Dispose();

    private T Get<T>() where T : notnull => _services.GetRequiredService<T>();

    private Task<string> SignInAsync() => _services.SignInAsync();

    [Fact]
    public async Task Signing_in_with_the_mailed_code_signs_the_user_in_until_sign_out()
    {
        var email = await SignInAsync();
        var users = Get<IUserService>();
        Assert.True(users.IsLoggedIn);
        Assert.Equal(email, users.CurrentUser!.Email);
        // A successful sign-in must have persisted a refresh token, not just set the in-memory
        // user.
        Assert.False(string.IsNullOrEmpty(_storage.Load()?.RefreshToken));

        var account = await Get<AccountContractService>().GetAccountAsync();
        Assert.True(account.Success, account.Message);
        Assert.Equal(users.CurrentUser.Id.ToString(), account.Data!.User.Id);
        // A newly registered account has no licence.
        Assert.False(account.Data.License.Available);

        // Signing out, as the account panel does it.
        users.Logout();
        _storage.Clear();
        Assert.False(users.IsLoggedIn);
        // With both the user and the stored login cleared, the account call has no session left
        // and is refused.
        Assert.False((await Get<AccountContractService>().GetAccountAsync()).Success);
    }

    [Fact]
    public async Task A_wrong_code_shows_the_server_refusal()
    {
        var email = $"u{Guid.NewGuid():N}@example.test";
        await Get<IAuthService>().SendCodeAsync(email);
        // Picks a code that cannot be the sent one: if the server sent 111111 the test uses
        // 222222, otherwise 111111.
        var wrong = AccountServer.SentCode(email) == "111111" ? "222222" : "111111";

        var result = await Get<IAuthService>().LoginAsync(email, wrong);

        Assert.False(result.Success);
        Assert.Equal(1003, result.Code);
        // The server's refusal code 1003 is turned into its localized text; StartsWith lets the
        // message carry more after it.
        Assert.StartsWith(LocalizationService.Current["Remote.Code.1003"], result.Message);
        Assert.False(Get<IUserService>().IsLoggedIn);
        // A refused login must leave nothing in the login store.
        Assert.Null(_storage.Load());
    }

    [Fact]
    public async Task The_free_pool_reads_an_uploaded_image()
    {
        // FreePoolOcrEngine makes this same call; it can't run here because OcrResultCache protects
        // its entries with DPAPI.
        var result = await Get<ApiClient>().PostImageAsync<FreePoolOcrResult>("/v1/ocr/free-pool/recognize",
            TestImages.DrawText("Invoice 2048").Png(), Guid.NewGuid().ToString("N"), CancellationToken.None,
            new Dictionary<string, string> { ["mode"] = "auto" }, "image.png", "image/png");

        Assert.True(result.Success, result.Message);
        // Words are joined and spaces removed, so the check passes however the engine splits
        // "Invoice 2048" into words.
        Assert.Contains("Invoice2048", string.Concat(result.Data!.Words.Select(w => w.Text)).Replace(" ", ""));
    }

    [Fact]
    public async Task An_order_stays_unpaid()
    {
        await SignInAsync();
        var accounts = Get<AccountContractService>();

        var order = await accounts.CreatePaymentAsync("points.100", "native", Guid.NewGuid().ToString("N"));
        Assert.True(order.Success, order.Message);
        Assert.False(string.IsNullOrEmpty(order.Data!.Qr));

        var polled = await accounts.GetPaymentAsync(order.Data.OrderId);
        Assert.Equal("pending", polled.Data!.Status);
        Assert.Null(polled.Data.PaidAt);
        Assert.Equal(0, (await accounts.GetAccountAsync()).Data!.Points.Balance);
    }

    [Theory]
    [InlineData("local", false)]
    [InlineData("free_pool", true)]
    public async Task Local_only_execution_sends_nothing(string engineKey, bool reachesServer)
    {
        // While the scope for "local" is open, the guard refuses the request without reaching the
        // server; for "free_pool" the scope has no effect. After disposal, requests go through
        // again.
        using (LocalOnlyExecution.EnterIfLocal(engineKey))
        {
            var result = await Get<ApiClient>().GetAsync<ClientConfig>("/v1/client/config");
            Assert.Equal(reachesServer, result.Success);
            // A refused request still carries text to show.
            if (!result.Success) Assert.NotEmpty(result.Message);
        }
        Assert.True((await Get<ApiClient>().GetAsync<ClientConfig>("/v1/client/config")).Success);
    }

    [Theory]
    [InlineData(true, 10, true)]
    [InlineData(true, 11, false)]
    [InlineData(false, 21, false)]
    public async Task Guest_batches_are_capped_by_the_server_limits(bool templateBatch, int count, bool allowed)
    {
        // As a guest, a template batch of 10 is allowed and 11 refused, and a regular batch of 21
        // is refused; a refusal is the only case with a message.
        var decision = await Get<EntitlementPolicyService>().CheckBatchAsync(templateBatch, count);

        Assert.Equal(allowed, decision.Allowed);
        Assert.Equal(allowed, decision.Message is null);
    }

    [Theory]
    [InlineData("free_pool", false, true)]
    [InlineData("baidu_general", false, false)]
    [InlineData("baidu_general", true, true)]
    [InlineData("tencent_general", true, false)]
    [InlineData("professional_ocr", false, false)]
    [InlineData("professional_ocr", true, true)]
    [InlineData("local", true, false)]
    public async Task Engines_need_the_entitlement_they_use(string engineKey, bool signedIn, bool allowed)
    {
        // Only the free pool works as a guest; Baidu general and professional OCR need a signed-in
        // account, while Tencent general and the local engine are refused even then for a new
        // account.
        if (signedIn) await SignInAsync();

        Assert.Equal(allowed, (await Get<EntitlementPolicyService>().CheckOcrEngineAsync(engineKey)).Allowed);
    }

    [Fact]
    public async Task Templates_count_the_one_being_saved()
    {
        var policy = Get<EntitlementPolicyService>();

        // The argument is the number of templates already saved, and the guest limit counts the
        // one being saved: 0 + 1 fits, 1 + 1 does not.
        Assert.True((await policy.CheckTemplateSaveAsync(0)).Allowed);
        Assert.False((await policy.CheckTemplateSaveAsync(1)).Allowed);
    }

    [Fact]
    public async Task Local_inference_needs_a_verified_licence_or_trial()
    {
        await SignInAsync();
        var policy = Get<EntitlementPolicyService>();
        // The refresh loads the new account's entitlements, which carry no licence or trial, so
        // local inference is refused both outright and inside a local-only scope.
        await policy.GetCurrentAsync(forceRefresh: true);

        Assert.Throws<InvalidOperationException>(policy.AuthorizeLocalInference);
        using (LocalOnlyExecution.EnterIfLocal("local"))
            Assert.False((await policy.GetCurrentAsync()).CanUseOfflineOcr);
    }

    [Fact]
    public void The_licence_cache_refuses_what_it_cannot_verify()
    {
        var cache = new LicenseCacheService();
        var account = new AccountSnapshot
        {
            User = { Id = "1" },
            License = { Available = true, KeyId = "k1", Token = "e30.AAAA", ExpiresAt = DateTime.UtcNow.AddDays(30) },
        };

        // The token cannot be verified, so nothing is saved, an error is given and no licence can
        // be loaded back.
        Assert.False(cache.SaveVerified(account, "1", out var error));
        Assert.False(string.IsNullOrEmpty(error));
        Assert.False(cache.TryLoad(null, out var loaded, out _));
        Assert.Null(loaded);
    }
}
