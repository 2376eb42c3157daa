// Stands in for the account server (sign-in, account, devices, billing and the OCR pool) that the program
// reaches at IXLARA_API_BASE_URL. Sign-in codes are written to this console instead of being mailed.
// It grants no licence, trial or paid entitlement: licence.available is false, trials are "none", and a
// payment order is created and stays unpaid. Every answer is {success, code, message, requestId, data};
// failures carry only the code, which the program turns into its own text.
using System.Security.Cryptography;

namespace LocalServices;

public static class AccountServer
{
    private sealed class User
    {
        public int Id; public string Email = ""; public long Points;
        /// <summary>Paid-onboarding and promotion recognitions granted to the account; nothing here grants any.</summary>
        public int OnboardingRemaining, PromotionRemaining;
        public readonly List<Device> Devices = [];
        public int SelfUnbindsLeft = 3;
        public int SelfUnbindMonth = DateTime.UtcNow.Month;
    }
    private sealed record Device(long Id, string DeviceId, DateTime FirstSeenAt)
    {
        public string Name { get; set; } = "";
        public DateTime LastSeenAt { get; set; } = FirstSeenAt;
    }
    private sealed record Session(User User, string DeviceId, DateTime ExpiresAt);
    private sealed record PendingCode(string Code, DateTime ExpiresAt, DateTime SentAt)
    {
        public int Failures { get; set; }
    }
    private sealed class Order
    {
        public int UserId; public string OrderId = "", ProductCode = "", ProductName = "", PayType = "", Price = "", Qr = "";
        public string Status = "pending";
        public DateTime ExpiresAt, CreatedAt, UpdatedAt;
    }

    private const int CodeSeconds = 300, ResendSeconds = 60, FreePoolDailyGuest = 20, FreePoolDailyRegistered = 50;
    private static readonly Dictionary<string, (string Name, string Price)> Products = new()
    {
        ["points.100"] = ("100 points", "9.9"), ["points.500"] = ("500 points", "39"), ["points.2000"] = ("2000 points", "129"),
        ["license.standard"] = ("Standard plan", "99"), ["license.professional"] = ("Professional plan", "299"),
    };
    private static readonly object Gate = new();
    private static readonly Dictionary<string, User> Users = new(StringComparer.OrdinalIgnoreCase);
    private static readonly Dictionary<string, PendingCode> Codes = new(StringComparer.OrdinalIgnoreCase);
    private static readonly Dictionary<string, Session> AccessTokens = new(), RefreshTokens = new();
    private static readonly List<Order> Orders = [];
    private static readonly Dictionary<string, object> Replies = new();
    private static readonly Dictionary<string, int> FreePoolUsed = new();
    private static int _nextUserId = 1000;
    private static long _nextDeviceId = 1;

    /// <summary>The code last sent to <paramref name="email"/> and not yet used, as printed on the console.</summary>
    public static string? SentCode(string email)
    {
        lock (Gate) return Codes.TryGetValue(email, out var pending) ? pending.Code : null;
    }

    public static void MapAccountServer(this WebApplication app)
    {
        app.MapGet("/api/v1/client/config", () => Ok(ClientConfig()));

        app.MapPost("/api/v1/auth/send-code", (SendCodeRequest body) =>
        {
            var email = body.Email?.Trim() ?? "";
            if (!email.Contains('@') || email.StartsWith('@') || email.EndsWith('@')) return Fail(1001);
            lock (Gate)
            {
                var now = DateTime.UtcNow;
                if (Codes.TryGetValue(email, out var last) && last.SentAt.AddSeconds(ResendSeconds) > now) return Fail(1002, 429);
                var code = RandomNumberGenerator.GetInt32(0, 1_000_000).ToString("D6");
                Codes[email] = new PendingCode(code, now.AddSeconds(CodeSeconds), now);
                // The code is only printed here for a person to read, where the account server
                // mails it; a test can take it from SentCode instead.
                Console.WriteLine($"[account] sign-in code for {email}: {code}");
            }
            return Ok(new { expireSeconds = CodeSeconds, resendAfterSeconds = ResendSeconds });
        });

        app.MapPost("/api/v1/auth/login", (LoginRequest body) =>
        {
            var email = body.Email?.Trim() ?? "";
            if (string.IsNullOrWhiteSpace(body.DeviceId)) return Fail(1000);
            lock (Gate)
            {
                if (!Codes.TryGetValue(email, out var pending) || pending.ExpiresAt <= DateTime.UtcNow)
                {
                    Codes.Remove(email);
                    return Fail(1004);
                }
                if (pending.Code != body.Code?.Trim())
                {
                    if (++pending.Failures >= 5) { Codes.Remove(email); return Fail(1005, 429); }
                    return Fail(1003);
                }
                Codes.Remove(email);
                if (!Users.TryGetValue(email, out var user))
                    Users[email] = user = new User { Id = _nextUserId++, Email = email };
                var device = user.Devices.FirstOrDefault(d => d.DeviceId == body.DeviceId);
                if (device is null)
                {
                    if (user.Devices.Count >= 2) return Fail(4101, 403);
                    user.Devices.Add(device = new Device(_nextDeviceId++, body.DeviceId, DateTime.UtcNow));
                }
                device.Name = body.DeviceName ?? "";
                return Ok(IssueTokens(user, body.DeviceId));
            }
        });

        app.MapPost("/api/v1/auth/refresh", (RefreshRequest body) =>
        {
            lock (Gate)
            {
                if (body.RefreshToken is null || !RefreshTokens.Remove(body.RefreshToken, out var session) ||
                    session.ExpiresAt <= DateTime.UtcNow || session.DeviceId != body.DeviceId ||
                    session.User.Devices.All(d => d.DeviceId != session.DeviceId))
                    return Fail(1012, 401);
                return Ok(IssueTokens(session.User, session.DeviceId));
            }
        });

        app.MapGet("/api/v1/account/me", (HttpContext http) => Authorized(http, s => Ok(Account(s.User))));

        app.MapPost("/api/v1/account/heartbeat", (HttpContext http, HeartbeatRequest body) => Authorized(http, s =>
        {
            var device = s.User.Devices.First(d => d.DeviceId == s.DeviceId);
            device.LastSeenAt = DateTime.UtcNow;
            if (!string.IsNullOrWhiteSpace(body.DeviceName)) device.Name = body.DeviceName;
            return Ok(new { account = Account(s.User), clientConfig = ClientConfig(), nextHeartbeatAt = DateTime.UtcNow.AddMinutes(10) });
        }));

        app.MapGet("/api/v1/account/devices", (HttpContext http) => Authorized(http, s =>
        {
            ResetMonthlyUnbinds(s.User);
            return Ok(new
            {
                activeCount = s.User.Devices.Count, limit = 2, selfUnbindRemainingThisMonth = s.User.SelfUnbindsLeft,
                items = s.User.Devices.Select(d => new
                {
                    id = d.Id, name = d.Name, isCurrent = d.DeviceId == s.DeviceId, firstSeenAt = d.FirstSeenAt,
                    lastSeenAt = d.LastSeenAt, autoReleaseAt = d.LastSeenAt.AddDays(90),
                }),
            });
        }));

        app.MapDelete("/api/v1/account/devices/{id:long}", (HttpContext http, long id) => Authorized(http, s =>
        {
            ResetMonthlyUnbinds(s.User);
            var device = s.User.Devices.FirstOrDefault(d => d.Id == id);
            if (device is null) return Fail(4100, 404);
            if (s.User.SelfUnbindsLeft <= 0) return Fail(4102, 403);
            s.User.SelfUnbindsLeft--;
            s.User.Devices.Remove(device);
            // A released device loses its sessions.
            foreach (var tokens in new[] { AccessTokens, RefreshTokens })
                foreach (var key in tokens.Where(t => t.Value.User == s.User && t.Value.DeviceId == device.DeviceId).Select(t => t.Key).ToList())
                    tokens.Remove(key);
            return Ok(new
            {
                deviceId = device.Id, currentDeviceReleased = device.DeviceId == s.DeviceId,
                activeCount = s.User.Devices.Count, selfUnbindRemainingThisMonth = s.User.SelfUnbindsLeft,
            });
        }));

        // No redeem codes exist here, so every code is refused as invalid.
        app.MapPost("/api/v1/account/redeem", (HttpContext http, RedeemRequest body) =>
            Authorized(http, _ => Fail(string.IsNullOrWhiteSpace(body.Code) ? 1000 : 4000)));

        app.MapPost("/api/v1/payments/orders", (HttpContext http, OrderRequest body) => Authorized(http, s =>
        {
            if (body.ProductCode is null || !Products.TryGetValue(body.ProductCode, out var product)) return Fail(4201);
            if (body.PayType is not ("native" or "alipay")) return Fail(4206);
            return Idempotent(http, $"order:{s.User.Id}", () =>
            {
                var now = DateTime.UtcNow;
                var order = new Order
                {
                    UserId = s.User.Id, OrderId = "ord_" + Guid.NewGuid().ToString("N"), ProductCode = body.ProductCode,
                    ProductName = product.Name, PayType = body.PayType, Price = product.Price,
                    ExpiresAt = now.AddMinutes(15), CreatedAt = now, UpdatedAt = now,
                };
                order.Qr = "local-pay://" + order.OrderId;
                Orders.Add(order);
                Console.WriteLine($"[account] order {order.OrderId} ({order.ProductCode}) created, unpaid");
                return Envelope(OrderView(order));
            });
        }));

        app.MapGet("/api/v1/payments/orders/{orderId}", (HttpContext http, string orderId) => Authorized(http, s =>
        {
            var order = Orders.FirstOrDefault(o => o.OrderId == orderId && o.UserId == s.User.Id);
            return order is null ? Fail(4202, 404) : Ok(OrderView(order));
        }));

        app.MapGet("/api/v1/payments/orders", (HttpContext http, int? limit, string? cursor) => Authorized(http, s =>
        {
            var take = Math.Clamp(limit ?? 20, 1, 50);
            var skip = int.TryParse(cursor, out var offset) ? Math.Max(0, offset) : 0;
            var mine = Orders.Where(o => o.UserId == s.User.Id).OrderByDescending(o => o.CreatedAt).ToList();
            return Ok(new
            {
                items = mine.Skip(skip).Take(take).Select(OrderView).ToList(),
                nextCursor = skip + take < mine.Count ? (skip + take).ToString() : null,
            });
        }));

        app.MapPost("/api/v1/ocr/free-pool/recognize", async (HttpContext http, CancellationToken aborted) =>
        {
            var session = SessionOf(http, out _);
            var form = await http.Request.ReadFormAsync(aborted);
            if (form["mode"] == "high_accuracy" && form["allowDowngrade"] != "true") return Fail(3003, 429);
            var image = await ImageOf(form, 307200);
            if (image.Error != 0) return Fail(image.Error);
            var caller = session is null ? "guest:" + http.Connection.RemoteIpAddress : "user:" + session.User.Id;
            var daily = session is null ? FreePoolDailyGuest : FreePoolDailyRegistered;
            var replay = Replay(http, "free-pool:" + caller);
            if (replay is not null) return replay;
            int remaining;
            lock (Gate)
            {
                var dayKey = caller + ":" + DateTime.UtcNow.ToString("yyyyMMdd");
                var used = FreePoolUsed.GetValueOrDefault(dayKey);
                if (used >= daily)
                    return Fail(3002, 429, new { nextActions = session is null ? new[] { "register" } : new[] { "configureByok" } });
                FreePoolUsed[dayKey] = ++used;
                remaining = daily - used;
            }
            var lines = await ImageTextReader.ReadAsync(image.Bytes!, aborted);
            if (lines is null) return Fail(3005);
            return Remember(http, "free-pool:" + caller, Envelope(new
            {
                requestId = Guid.NewGuid().ToString("N"), actualMode = "standard", degraded = form["mode"] == "high_accuracy",
                image = new { width = image.Width, height = image.Height },
                words = lines.Select(l => new { text = l.Text, confidence = l.Confidence, location = new { left = l.X, top = l.Y, width = l.Width, height = l.Height } }),
                quota = new
                {
                    standardRemainingToday = remaining, highAccuracyRemainingToday = 0, paidHighAccuracyRemainingThisMonth = 0,
                    guideCreditsRemaining = 0, resetsAt = DateTime.UtcNow.Date.AddDays(1),
                },
                nextActions = Array.Empty<string>(),
            }));
        });

        // The paid channels spend a grant or points; this stand-in grants neither, so they answer with
        // their quota refusal unless an account holds some.
        app.MapPost("/api/v1/ocr/paid-onboarding/recognize", (HttpContext http, CancellationToken aborted) => PaidOcr(http, aborted, 3001, 3145728,
            u => u.OnboardingRemaining, (u, lines) => new { mode = "standard_with_location", remaining = --u.OnboardingRemaining, words = PointWords(lines) }));
        app.MapPost("/api/v1/ocr/professional/recognize", (HttpContext http, CancellationToken aborted) => PaidOcr(http, aborted, 3010, 3145728,
            u => u.Points, (u, lines) => { u.Points--; return new { mode = "standard_with_location", remainingPoints = u.Points, words = PointWords(lines) }; }));
        app.MapPost("/api/v1/ocr/xfyun-promo/recognize", (HttpContext http, CancellationToken aborted) => PaidOcr(http, aborted, 3001, 3145728,
            u => u.PromotionRemaining, (u, lines) => new { mode = "standard_with_location", remaining = --u.PromotionRemaining, endsAt = DateTime.UtcNow.Date.AddDays(1), words = PointWords(lines) }));
    }

    private static async Task<IResult> PaidOcr(HttpContext http, CancellationToken aborted, int quotaCode, int maxBytes, Func<User, long> available, Func<User, IReadOnlyList<ReadLine>, object> spend)
    {
        var session = SessionOf(http, out var authCode);
        if (session is null) return Fail(authCode, 401);
        var scope = http.Request.Path + ":" + session.User.Id;
        var replay = Replay(http, scope);
        if (replay is not null) return replay;
        lock (Gate)
            if (available(session.User) <= 0) return Fail(quotaCode, 429);
        var image = await ImageOf(await http.Request.ReadFormAsync(aborted), maxBytes);
        if (image.Error != 0) return Fail(image.Error);
        var lines = await ImageTextReader.ReadAsync(image.Bytes!, aborted);
        if (lines is null) return Fail(3005);
        lock (Gate)
            return available(session.User) <= 0 ? Fail(quotaCode, 429) : Remember(http, scope, Envelope(spend(session.User, lines)));
    }

    private static object PointWords(IReadOnlyList<ReadLine> lines) => lines.Select(l => new
    {
        words = l.Text, confidence = l.Confidence,
        location = new[] { new { x = l.X, y = l.Y }, new { x = l.X + l.Width, y = l.Y }, new { x = l.X + l.Width, y = l.Y + l.Height }, new { x = l.X, y = l.Y + l.Height } },
    }).ToList();

    private static async Task<(int Error, byte[]? Bytes, int Width, int Height)> ImageOf(IFormCollection form, int maxBytes)
    {
        var file = form.Files["file"];
        if (file is null || file.Length == 0) return (1000, null, 0, 0);
        if (file.Length > maxBytes) return (3004, null, 0, 0);
        using var memory = new MemoryStream();
        await file.CopyToAsync(memory);
        var bytes = memory.ToArray();
        var info = SkiaSharp.SKBitmap.DecodeBounds(bytes);
        return info.Width <= 0 ? (3005, null, 0, 0) : (0, bytes, info.Width, info.Height);
    }

    private static object IssueTokens(User user, string deviceId)
    {
        var now = DateTime.UtcNow;
        var access = new Session(user, deviceId, now.AddHours(2));
        var refresh = new Session(user, deviceId, now.AddDays(30));
        var accessToken = Convert.ToHexString(RandomNumberGenerator.GetBytes(32));
        var refreshToken = Convert.ToHexString(RandomNumberGenerator.GetBytes(32));
        AccessTokens[accessToken] = access;
        RefreshTokens[refreshToken] = refresh;
        return new
        {
            accessToken, refreshToken, accessTokenExpiresAt = access.ExpiresAt, refreshTokenExpiresAt = refresh.ExpiresAt,
            user = new { id = user.Id, publicId = "U" + user.Id, userName = user.Email.Split('@')[0], email = user.Email },
        };
    }

    private static Session? SessionOf(HttpContext http, out int code)
    {
        var header = http.Request.Headers.Authorization.ToString();
        code = 1010;
        if (!header.StartsWith("Bearer ", StringComparison.Ordinal)) return null;
        code = 1011;
        lock (Gate)
            return AccessTokens.TryGetValue(header["Bearer ".Length..].Trim(), out var session) && session.ExpiresAt > DateTime.UtcNow
                ? session : null;
    }

    private static IResult Authorized(HttpContext http, Func<Session, IResult> handle)
    {
        var session = SessionOf(http, out var code);
        if (session is null) return Fail(code, 401);
        lock (Gate) return handle(session);
    }

    private static void ResetMonthlyUnbinds(User user)
    {
        if (user.SelfUnbindMonth == DateTime.UtcNow.Month) return;
        user.SelfUnbindMonth = DateTime.UtcNow.Month;
        user.SelfUnbindsLeft = 3;
    }

    /// <summary>A repeated idempotency key within a scope gets the first answer back.</summary>
    private static IResult? Replay(HttpContext http, string scope)
    {
        var key = http.Request.Headers["Idempotency-Key"].ToString();
        lock (Gate)
            return key.Length > 0 && Replies.TryGetValue(scope + ":" + key, out var stored) ? Results.Json(stored) : null;
    }

    private static IResult Remember(HttpContext http, string scope, object envelope)
    {
        var key = http.Request.Headers["Idempotency-Key"].ToString();
        lock (Gate)
            if (key.Length > 0) Replies[scope + ":" + key] = envelope;
        return Results.Json(envelope);
    }

    private static IResult Idempotent(HttpContext http, string scope, Func<object> create) =>
        Replay(http, scope) ?? Remember(http, scope, create());

    private static object OrderView(Order order)
    {
        if (order.Status == "pending" && order.ExpiresAt <= DateTime.UtcNow)
        {
            order.Status = "expired";
            order.UpdatedAt = DateTime.UtcNow;
        }
        // Here an order leaves pending only by expiring. Nothing pays or fulfils it, so paidAt and
        // fulfilledAt are always null and no points or plan are ever added.
        return new
        {
            orderId = order.OrderId, productCode = order.ProductCode, productName = order.ProductName, payType = order.PayType,
            status = order.Status, price = order.Price, qr = order.Status == "pending" ? order.Qr : null, expiresAt = order.ExpiresAt,
            paidAt = (DateTime?)null, fulfilledAt = (DateTime?)null, createdAt = order.CreatedAt, updatedAt = order.UpdatedAt,
        };
    }

    private static object Limits(string tier) => tier == "guest"
        ? new { templates = 1, templateBatchImages = 10, regularBatchImages = 20, parallelism = 1 }
        : new { templates = 5, templateBatchImages = 30, regularBatchImages = 30, parallelism = 1 };

    private static object ClientConfig() => new
    {
        policyContractVersion = 1, configVersion = 1, minClientVersion = (string?)null,
        freePool = new { enabled = true, maxImageBytes = 307200, maxLongEdge = 2000, maxParallelism = 2, upstreamQps = 2 },
        guestLimits = Limits("guest"), registeredLimits = Limits("free"),
        purchase = new { redeemEnabled = true, pointsEnabled = true },
    };

    private static object Account(User user) => new
    {
        user = new { id = user.Id.ToString(), publicId = "U" + user.Id, email = user.Email, userName = user.Email.Split('@')[0] },
        entitlement = new
        {
            tier = "free", trial = new { status = "none" },
            capabilities = new { multiProviderByok = false, offlineOcr = false, cloudTemplateSync = false, byok = new { enabled = true, providers = new[] { "baidu" } } },
            limits = Limits("free"),
        },
        freePool = new { available = true },
        paidOnboarding = new { eligible = user.OnboardingRemaining > 0, granted = user.OnboardingRemaining, remaining = user.OnboardingRemaining, reserved = 0, consumed = 0, ocrMode = "standard_with_location" },
        xfyunPromotion = new
        {
            available = user.PromotionRemaining > 0, status = user.PromotionRemaining > 0 ? "active" : "unavailable", grantLevel = "none",
            granted = user.PromotionRemaining, remaining = user.PromotionRemaining, consumed = 0, endsAt = DateTime.UtcNow.Date.AddDays(1),
        },
        points = new { balance = user.Points },
        license = new { available = false, offlineGraceDays = 0, isOffline = false },
    };

    private static object Envelope(object data) =>
        new { success = true, code = 0, message = "", requestId = Guid.NewGuid().ToString("N"), data };

    private static IResult Ok(object data) => Results.Json(Envelope(data));

    private static IResult Fail(int code, int status = 400, object? data = null) =>
        Results.Json(new { success = false, code, message = "", requestId = Guid.NewGuid().ToString("N"), data }, statusCode: status);

    private sealed record SendCodeRequest(string? Email, string? Language);
    private sealed record LoginRequest(string? Email, string? Code, string? DeviceId, string? DeviceName);
    private sealed record RefreshRequest(string? RefreshToken, string? DeviceId);
    private sealed record HeartbeatRequest(string? DeviceName);
    private sealed record RedeemRequest(string? Code);
    private sealed record OrderRequest(string? ProductCode, string? PayType, string? PurchasePolicyVersion);
}
