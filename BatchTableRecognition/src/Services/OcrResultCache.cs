/*
 * Caches OCR results per image on disk, with each entry held in a DPAPI-encrypted JSON file in the
 * cache directory. Each file is named by a SHA-256 key over the engine, variant, server address,
 * user and image bytes. Open either returns the stored words of a completed entry, or records a
 * pending entry and hands back an idempotency key that stays the same for the same image for up to
 * 24 hours. Complete takes the lookup from Open and overwrites that entry with the recognised
 * words. Open and Complete share one static lock, and I/O, access, decryption and parse failures
 * become cache misses instead of errors.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using BatchTableRecognition.Helpers;
using BatchTableRecognition.Models;
using BatchTableRecognition.Services.Interfaces;
using BatchTableRecognition.Services.Network;
using OpenCvSharp;

namespace BatchTableRecognition.Services;

public sealed class OcrResultCache
{
    private const int FormatVersion = 1;
    private static readonly TimeSpan ResultLifetime = TimeSpan.FromDays(7);
    private static readonly TimeSpan PendingLifetime = TimeSpan.FromHours(24);
    private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("IxlaRa.OcrResultCache.v1");
    private static readonly object CacheLock = new();
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);
    private readonly IUserService _users;

    public OcrResultCache(IUserService users)
    {
        _users = users;
        PurgeExpiredFiles();
    }

    public OcrCacheLookup Open(string engineKey, string variant, byte[] imageBytes)
    {
        var user = _users.CurrentUser;
        // A signed-in user with a positive Id gets a private scope; for example, Id 42 gives
        // "user:42", and anyone else shares "guest". The base URL is trimmed, stripped of trailing
        // slashes and lowercased, so spelling variants of one address share a key.
        var identity = user is not null && user.Id > 0 ? $"user:{user.Id}" : "guest";
        var scope = ApiEndpoints.BaseUrl.Trim().TrimEnd('/').ToLowerInvariant() + "\n" + identity;
        var cacheKey = ComputeCacheKey(engineKey, variant, scope, imageBytes);
        var path = Path.Combine(CachePathProvider.GetCacheDirectory(), "btr_ocr_result_" + cacheKey + ".dat");
        lock (CacheLock)
        {
            var entry = TryRead(path);
            var now = DateTimeOffset.UtcNow;
            // A hit needs the current format version, the state "completed", a stored key equal to
            // the computed key, an update within the last 7 days and a word list.
            if (entry is { Version: FormatVersion, CacheKey: var storedKey, State: "completed" } &&
                storedKey == cacheKey && entry.UpdatedAt >= now - ResultLifetime && entry.Words is not null)
            {
                return new OcrCacheLookup(cacheKey, path, entry.IdempotencyKey, entry.Words.Select(ToOcrWord).ToList());
            }
            // A pending entry younger than 24 hours keeps its idempotency key, so reopening the
            // same image reuses it. A missing, older or unreadable entry gets a fresh 32-digit
            // GUID.
            var idempotencyKey = entry is { Version: FormatVersion, CacheKey: var key, State: "pending" } &&
                                 key == cacheKey && entry.UpdatedAt >= now - PendingLifetime
                ? entry.IdempotencyKey
                : Guid.NewGuid().ToString("N");
            // The pending entry is rewritten even when its key is reused, which refreshes
            // UpdatedAt and restarts its 24-hour window. CreatedAt is kept from any earlier entry.
            TryWrite(path, new CacheEntry
            {
                Version = FormatVersion,
                CacheKey = cacheKey,
                IdempotencyKey = idempotencyKey,
                State = "pending",
                CreatedAt = entry?.CreatedAt ?? now,
                UpdatedAt = now
            });
            return new OcrCacheLookup(cacheKey, path, idempotencyKey, null);
        }
    }

    public void Complete(OcrCacheLookup lookup, IReadOnlyList<OcrWord> words)
    {
        lock (CacheLock)
        {
            var now = DateTimeOffset.UtcNow;
            TryWrite(lookup.Path, new CacheEntry
            {
                Version = FormatVersion,
                CacheKey = lookup.CacheKey,
                IdempotencyKey = lookup.IdempotencyKey,
                State = "completed",
                CreatedAt = TryRead(lookup.Path)?.CreatedAt ?? now,
                UpdatedAt = now,
                Words = words.Select(FromOcrWord).ToList()
            });
        }
    }

    private static string ComputeCacheKey(string engineKey, string variant, string scope, byte[] imageBytes)
    {
        using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        // Fields are separated by newlines before the image bytes, so engine "ab" with variant "c"
        // hashes differently from engine "a" with variant "bc". The result is 64 lowercase hex
        // characters.
        hash.AppendData(Encoding.UTF8.GetBytes($"{FormatVersion}\n{engineKey}\n{variant}\n{scope}\n"));
        hash.AppendData(imageBytes);
        return Convert.ToHexString(hash.GetHashAndReset()).ToLowerInvariant();
    }

    private static CacheEntry? TryRead(string path)
    {
        if (!File.Exists(path)) return null;
        try
        {
            var protectedBytes = File.ReadAllBytes(path);
            var plain = ProtectedData.Unprotect(protectedBytes, Entropy, DataProtectionScope.CurrentUser);
            return JsonSerializer.Deserialize<CacheEntry>(plain, JsonOptions);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or CryptographicException or JsonException)
        {
            // An unreadable, undecryptable or malformed file is deleted and reported as absent, so
            // Open treats it as a miss and writes a fresh pending entry.
            TryDelete(path);
            return null;
        }
    }

    private static void TryWrite(string path, CacheEntry entry)
    {
        var tempPath = path + ".tmp";
        try
        {
            var plain = JsonSerializer.SerializeToUtf8Bytes(entry, JsonOptions);
            var protectedBytes = ProtectedData.Protect(plain, Entropy, DataProtectionScope.CurrentUser);
            // Writing to a temporary file and then moving it over the target keeps readers from
            // seeing a half-written entry. A failed write removes the temporary file and leaves
            // any earlier file untouched.
            File.WriteAllBytes(tempPath, protectedBytes);
            File.Move(tempPath, path, overwrite: true);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or CryptographicException)
        {
            TryDelete(tempPath);
        }
    }

    private static void TryDelete(string path)
    {
        try
        {
            if (File.Exists(path)) File.Delete(path);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }

    private static void PurgeExpiredFiles()
    {
        try
        {
            var expiryCutoff = DateTime.UtcNow - ResultLifetime;
            // The name pattern also matches leftover ".tmp" files. Age is judged by file write
            // time, not by the dates inside each entry, and errors while listing end the purge
            // silently.
            foreach (var file in Directory.EnumerateFiles(CachePathProvider.GetCacheDirectory(), "btr_ocr_result_*",
                         SearchOption.TopDirectoryOnly))
            {
                if (File.GetLastWriteTimeUtc(file) < expiryCutoff) TryDelete(file);
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }

    private static CachedWord FromOcrWord(OcrWord word) => new()
    {
        Text = word.Text ?? string.Empty,
        X = word.BoundingBox.X,
        Y = word.BoundingBox.Y,
        Width = word.BoundingBox.Width,
        Height = word.BoundingBox.Height,
        Confidence = word.Confidence,
        HasConfidence = word.HasConfidence,
        IsSplitChar = word.IsSplitChar,
        MinConfidence = word.MinConfidence,
        Variance = word.Variance
    };

    private static OcrWord ToOcrWord(CachedWord word) => new()
    {
        Text = word.Text,
        BoundingBox = new Rect(word.X, word.Y, word.Width, word.Height),
        Confidence = word.Confidence,
        HasConfidence = word.HasConfidence,
        IsSplitChar = word.IsSplitChar,
        MinConfidence = word.MinConfidence,
        Variance = word.Variance
    };

    /// <summary>
    /// State holds "pending" or "completed" as written by Open and Complete, and Words stays null
    /// for pending entries.
    /// </summary>
    private sealed class CacheEntry
    {
        public int Version { get; set; }
        public string CacheKey { get; set; } = string.Empty;
        public string IdempotencyKey { get; set; } = string.Empty;
        public string State { get; set; } = string.Empty;
        public DateTimeOffset CreatedAt { get; set; }
        public DateTimeOffset UpdatedAt { get; set; }
        public List<CachedWord>? Words { get; set; }
    }

    private sealed class CachedWord
    {
        public string Text { get; set; } = string.Empty;
        public int X { get; set; }
        public int Y { get; set; }
        public int Width { get; set; }
        public int Height { get; set; }
        public double Confidence { get; set; }
        public bool HasConfidence { get; set; }
        public bool IsSplitChar { get; set; }
        public double MinConfidence { get; set; }
        public double Variance { get; set; }
    }
}

/// <summary>
/// CachedWords is non-null only on a hit. On a miss, the other three values carry what Complete
/// needs to store the result.
/// </summary>
public sealed record OcrCacheLookup(
    string CacheKey,
    string Path,
    string IdempotencyKey,
    List<OcrWord>? CachedWords);
