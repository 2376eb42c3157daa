namespace BatchTableRecognition.Services;

/// <summary>
/// Fixes the accuracy options for one run (a batch, a page or a single recognition, including its
/// deferred accuracy pass) and remembers which engines failed during it. It flows with the run's
/// awaits and child tasks; a nested capture joins the outer one.
/// </summary>
public static class AccuracyExecutionScope
{
    private static readonly AsyncLocal<State?> Active = new();

    /// <summary>The options of the current run, or the stored options outside any run.</summary>
    public static AccuracyOptions Current => Active.Value?.Options ?? AccuracyOptionsStore.Load();

    public static IDisposable Capture(AccuracyOptions? options = null)
    {
        if (Active.Value != null)
            return new Scope(null);
        Active.Value = new State(options ?? AccuracyOptionsStore.Load());
        return new Scope(Active.Value);
    }

    public static bool IsEngineDisabled(string engineKey)
    {
        var state = Active.Value;
        if (state == null) return false;
        lock (state.Disabled) return state.Disabled.Contains(engineKey);
    }

    public static void DisableEngine(string engineKey)
    {
        var state = Active.Value;
        if (state == null) return;
        lock (state.Disabled) state.Disabled.Add(engineKey);
    }

    private sealed record State(AccuracyOptions Options)
    {
        public HashSet<string> Disabled { get; } = new(StringComparer.Ordinal);
    }

    private sealed class Scope(State? owned) : IDisposable
    {
        public void Dispose()
        {
            if (owned != null && ReferenceEquals(Active.Value, owned))
                Active.Value = null;
            owned = null;
        }
    }
}
