namespace BatchTableRecognition.Core.OCR.Accuracy;

/// <summary>
/// One request budget per page for the accuracy pass. The page processor enters it once and each
/// table's accuracy run enters again; a nested entry joins the page already open.
/// </summary>
public static class AccuracyPageScope
{
    private static readonly AsyncLocal<Dictionary<string, int>?> Page = new();

    public static IDisposable Enter()
    {
        if (Page.Value != null)
            return new Scope(null);
        Page.Value = new Dictionary<string, int>(StringComparer.Ordinal);
        return new Scope(Page.Value);
    }

    /// <summary>Counts one request for the engine on this page; false once <paramref name="limit"/> requests were reserved.</summary>
    public static bool TryReserve(string engineKey, int limit)
    {
        var page = Page.Value;
        if (page == null) return true;
        lock (page)
        {
            var used = page.GetValueOrDefault(engineKey);
            if (used >= limit) return false;
            page[engineKey] = used + 1;
            return true;
        }
    }

    private sealed class Scope(Dictionary<string, int>? owned) : IDisposable
    {
        public void Dispose()
        {
            if (owned != null && ReferenceEquals(Page.Value, owned))
                Page.Value = null;
            owned = null;
        }
    }
}
