namespace BatchTableRecognition.Services.Network;

/// <summary>
/// The outcome of one account-server call. On failure <see cref="Message"/> always holds text to show
/// and <see cref="Data"/> may still carry the server's payload (for example free-pool next actions).
/// </summary>
public class ApiResult<T>
{
    public bool Success { get; set; }
    public int Code { get; set; }
    public string Message { get; set; } = string.Empty;
    public string? RequestId { get; set; }
    public T? Data { get; set; }
}

/// <summary>The outcome of a send-code request, with the server's timings or their defaults.</summary>
public class SendCodeResult
{
    public bool Success { get; set; }
    public int Code { get; set; }
    public string? RequestId { get; set; }
    public int ExpireSeconds { get; set; } = 300;
    public int ResendAfterSeconds { get; set; } = 60;
    public string Message { get; set; } = string.Empty;
}

/// <summary>The <c>data</c> of <c>POST /v1/auth/send-code</c>.</summary>
public class SendCodeData
{
    public int? ExpireSeconds { get; set; }
    public int? ResendAfterSeconds { get; set; }
}
