namespace BatchTableRecognition.Services.Network;

/// <summary>
/// Ambient "local-only" mode for a run with the local OCR engine: while it is active no network
/// call is made (see <see cref="LocalOnlyHttpGuard"/>). It flows with the run's awaits and child
/// tasks, and is re-entrant: nested entries keep it active until the outermost one is disposed.
/// </summary>
public static class LocalOnlyExecution
{
    private static readonly AsyncLocal<int> Depth = new();

    public static bool IsActive => Depth.Value > 0;

    /// <summary>Enters local-only mode for the engine key "local"; any other key changes nothing.</summary>
    public static IDisposable EnterIfLocal(string engineKey)
    {
        if (engineKey != "local")
            return Scope.None;
        Depth.Value++;
        return new Scope();
    }

    private sealed class Scope : IDisposable
    {
        public static readonly IDisposable None = new NoScope();
        private bool _disposed;

        public void Dispose()
        {
            if (_disposed) return;
            _disposed = true;
            Depth.Value--;
        }

        private sealed class NoScope : IDisposable
        {
            public void Dispose() { }
        }
    }
}
