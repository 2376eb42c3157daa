using System.Text.Json;
using BatchTableRecognition.Models.Update;

namespace BatchTableRecognition.Services.Updates;

/// <summary>
/// Keeps every announcement received from the update manifest in a JSON file under the update data
/// root, newest first and once per id, with its read state. Safe to call from any thread; Changed
/// is raised after each change, possibly off the UI thread.
/// </summary>
public sealed class AnnouncementHistoryService
{
    private readonly string _path;
    private readonly SemaphoreSlim _gate = new(1, 1);

    public event EventHandler? Changed;

    public AnnouncementHistoryService() : this(ProductEdition.UpdateDataRoot)
    {
    }

    public AnnouncementHistoryService(string dataRoot)
    {
        _path = Path.Combine(dataRoot, "announcements.json");
    }

    public async Task<IReadOnlyList<AnnouncementHistoryEntry>> GetAllAsync()
    {
        await _gate.WaitAsync().ConfigureAwait(false);
        try
        {
            return await LoadAsync().ConfigureAwait(false);
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// Records an announcement unless one with the same id is already stored; the stored entry
    /// keeps its read state.
    /// </summary>
    public Task AddAsync(ReleaseAnnouncement announcement, DateTimeOffset publishedAt) => ChangeAsync(entries =>
    {
        if (entries.Any(entry => entry.Id == announcement.Id)) return false;
        entries.Add(new AnnouncementHistoryEntry
        {
            Id = announcement.Id,
            Level = announcement.Level,
            Title = announcement.Title,
            Body = announcement.Body,
            Url = announcement.Url ?? string.Empty,
            Localizations = announcement.Localizations ?? new(),
            PublishedAt = publishedAt,
            ReceivedAt = DateTimeOffset.Now
        });
        return true;
    });

    public Task MarkReadAsync(string id) => ChangeAsync(entries =>
    {
        var index = entries.FindIndex(entry => entry.Id == id && !entry.IsRead);
        if (index < 0) return false;
        entries[index] = entries[index] with { IsRead = true };
        return true;
    });

    public Task MarkAllReadAsync() => ChangeAsync(entries =>
    {
        var changed = false;
        for (var i = 0; i < entries.Count; i++)
        {
            if (entries[i].IsRead) continue;
            entries[i] = entries[i] with { IsRead = true };
            changed = true;
        }
        return changed;
    });

    private async Task ChangeAsync(Func<List<AnnouncementHistoryEntry>, bool> change)
    {
        await _gate.WaitAsync().ConfigureAwait(false);
        try
        {
            var entries = await LoadAsync().ConfigureAwait(false);
            if (!change(entries)) return;
            var ordered = entries.OrderByDescending(entry => entry.PublishedAt)
                .ThenByDescending(entry => entry.ReceivedAt).ToList();
            Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
            // Written beside the file and moved over it, so a crash never leaves half a history.
            var temporary = _path + "." + Guid.NewGuid().ToString("N") + ".tmp";
            await File.WriteAllBytesAsync(temporary, JsonSerializer.SerializeToUtf8Bytes(ordered)).ConfigureAwait(false);
            File.Move(temporary, _path, overwrite: true);
        }
        finally
        {
            _gate.Release();
        }
        Changed?.Invoke(this, EventArgs.Empty);
    }

    private async Task<List<AnnouncementHistoryEntry>> LoadAsync()
    {
        if (!File.Exists(_path)) return new();
        try
        {
            await using var stream = File.OpenRead(_path);
            return await JsonSerializer.DeserializeAsync<List<AnnouncementHistoryEntry>>(stream).ConfigureAwait(false) ?? new();
        }
        catch (JsonException)
        {
            // An unreadable history starts over rather than blocking every later announcement.
            return new();
        }
    }
}
