using System;

namespace BatchTableRecognition.Services;

/// <summary>
/// Tracks whether the iFlytek promotion is switched off because the
/// authorization has expired.
/// </summary>
public sealed class XfyunPromotionLifecycle
{
    private readonly object _gate = new();
    private bool _isExpired;

    /// <summary>
    /// Starts false, so the offer counts as available until an "expired" status arrives.
    /// </summary>
    public bool IsExpired
    {
        get { lock (_gate) return _isExpired; }
    }

    public event Action<bool>? AvailabilityChanged;

    /// <summary>Applies an authorization status and returns whether this
    /// update transitioned from valid to expired.</summary>
    public bool Update(string? status)
    {
        // Only "expired" (any case) counts; null or any other status restores availability.
        var expired = string.Equals(status, "expired", StringComparison.OrdinalIgnoreCase);
        bool changed;
        bool transitionedToExpired;
        lock (_gate)
        {
            changed = _isExpired != expired;
            transitionedToExpired = !_isExpired && expired;
            _isExpired = expired;
        }

        // Raised outside the lock so handlers cannot deadlock against Update. The argument is the
        // new availability.
        if (changed)
        {
            AvailabilityChanged?.Invoke(!expired);
        }

        return transitionedToExpired;
    }
}
