using System.Text;

namespace MelveVo.Plugin.Misc.Zendesk.Services;

/// <summary>
/// Result of one Zendesk API call
/// </summary>
public class ZendeskResponse<TResult>
{
    public bool IsSuccess { get; set; }
    public int StatusCode { get; set; }
    public TResult Data { get; set; }
    public string Error { get; set; }
    public string ErrorCode { get; set; }
    public string Method { get; set; }
    public string Url { get; set; }
    public string RequestBody { get; set; }
    public string Body { get; set; }
    public int DurationMs { get; set; }
    public int? RateLimit { get; set; }
    public int? RateLimitRemaining { get; set; }
    public DateTime? RetryAtUtc { get; set; }
    public bool IsValidationError { get; set; }
    public bool IsAuthorizationError { get; set; }
    public bool IsNotFound { get; set; }
    public bool IsConflict { get; set; }
    public bool IsRateLimited { get; set; }
    public bool IsTimeout { get; set; }

    /// <summary>
    /// Whether the request may have reached Zendesk although no answer was read
    /// </summary>
    public bool IsUncertain { get; set; }

    /// <summary>
    /// Whether Zendesk could not be reached or did not answer, or asked to wait
    /// </summary>
    public bool IsConnectionProblem => !IsSuccess && (StatusCode == 0 || StatusCode >= 500 || IsRateLimited || IsTimeout);

    /// <summary>
    /// The request and the answer as text for the integration log
    /// </summary>
    public string FormatDetails()
    {
        var details = new StringBuilder()
            .AppendLine($"{Method} {Url}")
            .AppendLine($"Status: {StatusCode}, {DurationMs} ms" + (RateLimit.HasValue ? $", rate limit {RateLimitRemaining}/{RateLimit}" : string.Empty));
        if (!string.IsNullOrEmpty(Error))
            details.AppendLine("Error: " + Error);
        if (!string.IsNullOrEmpty(RequestBody))
            details.AppendLine("Request: " + ZendeskHttpClient.Truncate(RequestBody, 20000));
        if (!string.IsNullOrEmpty(Body))
            details.AppendLine("Response: " + ZendeskHttpClient.Truncate(Body, 20000));
        return details.ToString().TrimEnd();
    }
}
