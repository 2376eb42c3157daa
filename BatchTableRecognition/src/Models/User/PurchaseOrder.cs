/*
 * A payment order and a page of orders. Each order keeps its status, pay type and price as
 * strings, and its ExpiresAt, PaidAt and FulfilledAt are nullable. The list snapshot carries
 * NextCursor alongside its items.
 */
namespace BatchTableRecognition.Models.User;

public sealed class PaymentOrderSnapshot
{
    public string OrderId { get; set; } = string.Empty;

    public string ProductCode { get; set; } = string.Empty;

    public string ProductName { get; set; } = string.Empty;

    public string PayType { get; set; } = string.Empty;

    public string Status { get; set; } = string.Empty;

    /// <summary>
    /// Kept as text, so nothing here parses or rounds the amount.
    /// </summary>
    public string Price { get; set; } = string.Empty;

    public string? Qr { get; set; }

    public DateTime? ExpiresAt { get; set; }

    public DateTime? PaidAt { get; set; }

    public DateTime? FulfilledAt { get; set; }

    public DateTime CreatedAt { get; set; }

    public DateTime UpdatedAt { get; set; }
}

public sealed class PaymentOrderListSnapshot
{
    /// <summary>
    /// Defaults to an empty array rather than null.
    /// </summary>
    public IReadOnlyList<PaymentOrderSnapshot> Items { get; set; } = Array.Empty<PaymentOrderSnapshot>();

    public string? NextCursor { get; set; }
}
