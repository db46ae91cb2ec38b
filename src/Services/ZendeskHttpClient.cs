/*
 * Sends authenticated JSON calls to the Zendesk REST API and its OAuth token endpoint, and reports
 * each outcome as a ZendeskResponse with status, body, parsed data and error flags. HTTP failures
 * and timeouts come back as flags rather than exceptions. SendAsync runs each call through the
 * same steps: build the URL and snake_case body, refresh an expiring OAuth token, wait for a
 * per-account rate slot, authorize, send under its own timeout, then classify the result with
 * ApplyError and ParseError to decide on a retry. The rate schedule is static, so all instances in
 * the process share it per account. The endpoint methods at the end only fix the path, HTTP
 * method, query and idempotency key for each call.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Globalization;
using System.Net;
using System.Net.Http.Headers;
using System.Text;
using MelveVo.Plugin.Misc.Zendesk.Api;
using MelveVo.Plugin.Misc.Zendesk.Domain;
using MelveVo.Plugin.Misc.Zendesk.Logger;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json.Serialization;
using Nop.Services.Configuration;

namespace MelveVo.Plugin.Misc.Zendesk.Services;

public class ZendeskHttpClient
{
    /// <summary>
    /// Property names become snake_case and nulls are left out of outgoing JSON. Dates stay as
    /// strings because DateParseHandling is None, which is why ParseDateTime converts them
    /// separately.
    /// </summary>
    public static readonly JsonSerializerSettings SerializerSettings = new()
    {
        ContractResolver = new DefaultContractResolver { NamingStrategy = new SnakeCaseNamingStrategy() },
        NullValueHandling = NullValueHandling.Ignore,
        Formatting = Formatting.None,
        Culture = CultureInfo.InvariantCulture,
        DateParseHandling = DateParseHandling.None,
        FloatParseHandling = FloatParseHandling.Double
    };

    /// <summary>
    /// Keyed by connection.AccountKey and static, so every client instance spaces its calls to one
    /// account on one shared schedule. Entries are added on first use and never removed.
    /// </summary>
    private static readonly ConcurrentDictionary<string, SlotState> _slots = new();
    protected readonly ZENDATRALogger _zendatraLogger;
    protected readonly HttpClient _httpClient;
    protected readonly ISettingService _settingService;
    /// <summary>
    /// Filled on the first IsDebugEnabledAsync call and kept for the life of this instance, so a
    /// later change to the setting is not seen by this instance.
    /// </summary>
    private bool? _debugEnabled;

    public ZendeskHttpClient(ZENDATRALogger zendatraLogger, HttpClient httpClient, ISettingService settingService)
    {
        // Each call sets its own limit through a CancellationTokenSource; without this,
        // HttpClient's default 100-second timeout could end a call before a longer per-call
        // timeout is reached.
        httpClient.Timeout = Timeout.InfiniteTimeSpan;
        httpClient.DefaultRequestHeaders.UserAgent.TryParseAdd("nopCommerce plugin MelveVo.Misc.Zendesk/1.1.0");

        _zendatraLogger = zendatraLogger;
        _httpClient = httpClient;
        _settingService = settingService;
    }

    /// <summary>
    /// Null or empty gives an empty string. Values of up to 12 characters give only "***", so a
    /// short secret shows nothing. A longer value keeps the last four characters of its trimmed
    /// form, so a 40-character token becomes "***" plus its final four characters.
    /// </summary>
    public static string Mask(string secret)
    {
        if (string.IsNullOrEmpty(secret))
            return string.Empty;

        if (secret.Length <= 12)
            return "***";

        var trimmed = secret.Trim();
        return "***" + trimmed[^4..];
    }

    /// <summary>
    /// Reserves the next free send time while holding the slot lock, then sleeps outside the lock.
    /// The interval is 60000 / rate milliseconds, with the rate clamped to 1..6000 and a
    /// non-positive rate replaced by the default. For example, a rate of 200 gives 300 ms, so three
    /// calls arriving together on an idle account wait 0, 300 and 600 ms.
    /// </summary>
    protected static async Task WaitForSlotAsync(ZendeskConnection connection)
    {
        var slot = _slots.GetOrAdd(connection.AccountKey, _ => new SlotState());
        var rate = connection.RateLimitPerMinute > 0 ? connection.RateLimitPerMinute : ZendeskDefaults.DefaultRateLimitPerMinute;
        var interval = TimeSpan.FromMilliseconds(60000d / Math.Clamp(rate, 1, 6000));
        TimeSpan wait;
        // Reading and advancing NextAllowedAtUtc must happen as one step, or concurrent callers
        // could claim the same slot.
        lock (slot.LockObject)
        {
            var now = DateTime.UtcNow;
            // When the schedule is in the past (an idle account), it restarts from now, so idle
            // time does not build up into a burst of back-to-back calls.
            var scheduled = slot.NextAllowedAtUtc > now ? slot.NextAllowedAtUtc : now;
            slot.NextAllowedAtUtc = scheduled.Add(interval);
            wait = scheduled - now;
        }

        if (wait > TimeSpan.Zero)
            await Task.Delay(wait);
    }

    /// <summary>
    /// Moves the account's next slot to now plus delay, but never earlier than it already is. After
    /// a 429 this makes every caller for the account wait out the server's delay.
    /// </summary>
    protected static void DelaySlots(ZendeskConnection connection, TimeSpan delay)
    {
        var slot = _slots.GetOrAdd(connection.AccountKey, _ => new SlotState());
        lock (slot.LockObject)
        {
            var target = DateTime.UtcNow.Add(delay);
            if (target > slot.NextAllowedAtUtc)
                slot.NextAllowedAtUtc = target;
        }
    }

    protected async Task<bool> IsDebugEnabledAsync()
    {
        // The settings are loaded only while the cached value is still null; after that the cached
        // flag is returned.
        return _debugEnabled ??= (await _settingService.LoadSettingAsync<ZendeskSettings>()).showDebugInfo;
    }

    /// <summary>
    /// A positive Retry-After delta is used first, then a Retry-After date that is still in the
    /// future. Otherwise the delay grows as 2^attempt seconds: attempt 1 waits 2 s, attempt 2 waits
    /// 4 s, attempt 3 waits 8 s. A null response, as after an exception, goes straight to the
    /// exponential delay.
    /// </summary>
    protected static TimeSpan GetRetryDelay(HttpResponseMessage response, int attempt)
    {
        var retryAfter = response?.Headers.RetryAfter;
        if (retryAfter?.Delta is { } delta && delta > TimeSpan.Zero)
            return delta;

        if (retryAfter?.Date is { } date && date > DateTimeOffset.UtcNow)
            return date - DateTimeOffset.UtcNow;

        return TimeSpan.FromSeconds(Math.Pow(2, attempt));
    }

    /// <summary>
    /// Pairs with null or empty values are dropped. Values are escaped but keys are not, so keys
    /// such as "page[size]" go out as written. If nothing is left, the result is an empty string,
    /// not a bare "?". For example, ("query", "email:a b") becomes "?query=email%3Aa%20b".
    /// </summary>
    protected static string BuildQuery(IEnumerable<KeyValuePair<string, string>> query)
    {
        var parameters = query?
            .Where(parameter => !string.IsNullOrEmpty(parameter.Value))
            .Select(parameter => parameter.Key + "=" + Uri.EscapeDataString(parameter.Value))
            .ToList();

        return parameters == null || !parameters.Any()
            ? string.Empty
            : "?" + string.Join("&", parameters);
    }

    /// <summary>
    /// OAuth connections send the trimmed access token as a Bearer token. Every other mode sends
    /// Basic credentials in the form "email/token:apitoken", UTF-8 and base64 encoded.
    /// </summary>
    protected static void Authorize(HttpRequestMessage request, ZendeskConnection connection)
    {
        if (connection.AuthMode == ZendeskAuthMode.OAuth)
        {
            request.Headers.Authorization = new AuthenticationHeaderValue(
                "Bearer",
                connection.AccessToken.Trim());
            return;
        }

        var encodedCredentials = Convert.ToBase64String(Encoding.UTF8.GetBytes(
            connection.AgentEmail.Trim() + "/token:" + connection.ApiToken.Trim()));

        request.Headers.Authorization = new AuthenticationHeaderValue("Basic", encodedCredentials);
    }

    protected static void ReadRateLimit<TResult>(ZendeskResponse<TResult> result, HttpResponseMessage response)
    {
        // Takes the first value of the named header and parses it as an invariant integer. A
        // missing or non-numeric header gives null.
        int? readHeader(HttpResponseMessage message, string name)
        {
            if (message.Headers.TryGetValues(name, out var values) && int.TryParse(values.FirstOrDefault(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var value))
                return value;

            return null;
        }

        result.RateLimit = readHeader(response, "x-rate-limit");
        result.RateLimitRemaining = readHeader(response, "x-rate-limit-remaining");
    }

    /// <summary>
    /// Writes nothing unless debug info is enabled. The connection is null for token requests, so
    /// no auth text appears for them. Credentials are masked, and the request and response bodies
    /// are each cut to 20000 characters.
    /// </summary>
    protected async Task LogRequestAsync<TResult>(ZendeskResponse<TResult> result, int attempt, ZendeskConnection connection)
    {
        if (!await IsDebugEnabledAsync())
            return;

        var auth = connection == null
            ? string.Empty
            : connection.AuthMode == ZendeskAuthMode.OAuth
                ? "oauth access token=" + Mask(connection.AccessToken)
                : connection.AgentEmail + "/token:" + Mask(connection.ApiToken);
        await _zendatraLogger.LogMessageAsync($"Zendesk call attempt {attempt}: {result.Method} {result.Url} {result.StatusCode} in {result.DurationMs} ms with {auth}, rate-limit remaining {result.RateLimitRemaining}"
            + Environment.NewLine + "Request: " + Truncate(result.RequestBody, 20000)
            + Environment.NewLine + "Response: " + Truncate(result.Body, 20000)
            + (string.IsNullOrEmpty(result.Error) ? string.Empty : Environment.NewLine + "Error: " + result.Error));
    }

    /// <summary>
    /// Sets the result's error text, code and category flags, and returns whether the caller may
    /// retry. 400 and 422 are validation errors, 401 and 403 are authorization errors and 404 is
    /// not found; none of these are retried. 409 is retried only for idempotent calls. 429 returns
    /// true. A 5xx on a non-idempotent call is marked uncertain, because the write may already have
    /// been applied, and is not retried. Any other status, such as 405, returns false.
    /// </summary>
    protected static bool ApplyError<TResult>(ZendeskResponse<TResult> result, HttpResponseMessage response, bool isIdempotent)
    {
        (result.Error, result.ErrorCode) = ParseError(result.StatusCode, result.Body);

        switch (response.StatusCode)
        {
            case HttpStatusCode.BadRequest:
            case HttpStatusCode.UnprocessableEntity:
                result.IsValidationError = true;
                return false;
            case HttpStatusCode.Unauthorized:
                result.IsAuthorizationError = true;
                result.Error += " The call was not retried blindly.";
                return false;
            case HttpStatusCode.Forbidden:
                result.IsAuthorizationError = true;
                result.Error += " Zendesk rejected access for this integration or account.";
                return false;
            case HttpStatusCode.NotFound:
                result.IsNotFound = true;
                return false;
            case HttpStatusCode.Conflict:
                result.IsConflict = true;
                return isIdempotent;
            case HttpStatusCode.TooManyRequests:
                return true;
        }

        if (result.StatusCode >= 500)
        {
            if (!isIdempotent)
                result.IsUncertain = true;

            return isIdempotent;
        }

        return false;
    }

    /// <summary>
    /// Tries the known error shapes in order: an error object with title and message; a details map
    /// whose entries are arrays of {description, error}; a top-level error string with
    /// error_description or description, as in OAuth replies. If none matches, or the JSON cannot
    /// be parsed, it falls back to the first 500 characters of the raw body.
    /// </summary>
    public static (string Message, string Code) ParseError(int statusCode, string body)
    {
        // A status of zero means no HTTP response was received.
        var status = statusCode > 0 ? $"Zendesk returned {statusCode}" : "Zendesk request failed";

        if (string.IsNullOrWhiteSpace(body))
            return (status, null);

        try
        {
            if (JToken.Parse(body) is JObject root && root.ToObject<ZendeskApiError>(JsonSerializer.Create(SerializerSettings)) is var error)
            {
                if (error?.Error is JObject container)
                {
                    var code = container.Value<string>("title");
                    var description = container.Value<string>("message");
                    // Blank parts are skipped, so a title with no message gives "Zendesk returned
                    // 403: title". The title is also returned as the code.
                    return (status + ": " + string.Join(" ", new[] { code, description }.Where(part => !string.IsNullOrWhiteSpace(part))), code);
                }

                var topCode = error?.Error?.Type == JTokenType.String ? error.Error.Value<string>() : null;
                // A details value that is not an array is used as one description with no code.
                // Entries with a blank description are dropped.
                var details = error?.Details?
                    .Properties()
                    .SelectMany(property => property.Value is JArray array
                        ? array.OfType<JObject>().Select(item => (Description: item.Value<string>("description"), Code: item.Value<string>("error")))
                        : new[] { (Description: property.Value?.ToString(), Code: (string)null) })
                    .Where(detail => !string.IsNullOrWhiteSpace(detail.Description))
                    .ToList();

                if (details != null && details.Any())
                {
                    // Distinct removes repeated lines, such as the same rule reported for several
                    // fields.
                    var joinedDetails = string.Join("; ", details
                        .Select(detail => string.IsNullOrWhiteSpace(detail.Code) ? detail.Description : detail.Description + " (" + detail.Code + ")")
                        .Distinct());

                    // For example, a 422 with error "RecordInvalid" and one email detail
                    // {description "Email is invalid", error "InvalidFormat"} gives "Zendesk
                    // returned 422: RecordInvalid - Email is invalid (InvalidFormat)" with code
                    // "InvalidFormat". The first non-blank detail code wins over the top-level
                    // code.
                    return (status + ": " + (string.IsNullOrWhiteSpace(topCode) ? string.Empty : topCode + " - ") + joinedDetails,
                        details.Select(detail => detail.Code).FirstOrDefault(detailCode => !string.IsNullOrWhiteSpace(detailCode)) ?? topCode);
                }

                var oauthDescription = error?.ErrorDescription ?? error?.Description;
                if (!string.IsNullOrWhiteSpace(topCode) || !string.IsNullOrWhiteSpace(oauthDescription))
                    return (status + ": " + string.Join(" ", new[] { topCode, oauthDescription }.Where(part => !string.IsNullOrWhiteSpace(part))), topCode);
            }
        }
        catch
        {
        }

        return (status + ": " + (body.Length > 500 ? body.Substring(0, 500) : body), null);
    }

    /// <summary>
    /// Null or empty text is returned unchanged. Because the marker is added after cutting, the
    /// result can be longer than maxLength by the length of the marker.
    /// </summary>
    public static string Truncate(string text, int maxLength)
    {
        if (string.IsNullOrEmpty(text) || text.Length <= maxLength)
            return text;

        return text.Substring(0, maxLength) + "... [truncated]";
    }

    /// <summary>
    /// A value with no offset is taken as UTC, and any parsed value is returned as a UTC DateTime.
    /// Blank or unparseable input gives null.
    /// </summary>
    public static DateTime? ParseDateTime(string value)
    {
        if (string.IsNullOrWhiteSpace(value))
            return null;

        if (DateTimeOffset.TryParse(value, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal,
            out var parsedValue))
        {
            return parsedValue.UtcDateTime;
        }

        return null;
    }

    /// <summary>
    /// Exceptions other than HttpRequestException and OperationCanceledException are not caught and
    /// reach the caller.
    /// </summary>
    public virtual async Task<ZendeskResponse<TResult>> SendAsync<TResult>(ZendeskConnection connection, HttpMethod method, string path,
        IEnumerable<KeyValuePair<string, string>> query = null, object body = null, string idempotencyKey = null,
        int timeoutSeconds = 0)
    {
        // With a null connection the URL is still built, so the "not connected" result carries the
        // path and query.
        var url = connection?.ApiUrl + path + BuildQuery(query);
        // The body is serialized once, so every attempt sends identical JSON.
        var json = body == null ? null : JsonConvert.SerializeObject(body, SerializerSettings);
        // GET and DELETE count as idempotent. POST and PUT count only when an idempotency key is
        // supplied.
        var isIdempotent = method == HttpMethod.Get || method == HttpMethod.Delete || !string.IsNullOrEmpty(idempotencyKey);
        // Only GET and DELETE get the configured attempt limit. Every other method gets two
        // attempts, even with an idempotency key.
        var maxAttempts = method == HttpMethod.Get || method == HttpMethod.Delete ? ZendeskDefaults.MaxAttemptsPerRequest : 2;
        var timeout = TimeSpan.FromSeconds(timeoutSeconds > 0 ? timeoutSeconds : ZendeskDefaults.RequestTimeoutSeconds);
        // Limits each SendAsync to one token refresh, whether it happens before the first send or
        // after a 401.
        var refreshed = false;

        for (var attempt = 1;; attempt++)
        {
            // A new result is created for each attempt, so flags and errors from a failed attempt
            // do not carry into the next one.
            var result = new ZendeskResponse<TResult>
            {
                Method = method.Method,
                Url = url,
                RequestBody = json
            };

            if (connection == null || !connection.HasCredentials)
            {
                result.Error = "Zendesk is not connected.";
                result.IsAuthorizationError = true;
                return result;
            }

            // Refreshes ahead of time when the token expires within RefreshBeforeRequest, so the
            // call is not sent with a token about to lapse.
            if (!refreshed && connection.CanRefresh && connection.AccessTokenExpiresOnUtc.HasValue &&
                connection.AccessTokenExpiresOnUtc.Value - DateTime.UtcNow < ZendeskDefaults.RefreshBeforeRequest)
            {
                refreshed = true;
                // An empty or null reply from TokenRefresher means success. The following
                // Authorize call reads the token from the same connection object.
                var refreshError = await connection.TokenRefresher(connection);
                if (!string.IsNullOrEmpty(refreshError))
                {
                    result.Error = $"Zendesk did not return a usable token. {refreshError}";
                    result.IsAuthorizationError = true;
                    return result;
                }
            }

            // Waiting for the rate slot happens before the timeout and stopwatch start, so
            // queueing time counts against neither.
            await WaitForSlotAsync(connection);

            HttpResponseMessage response = null;
            // A request message can be sent only once, so a new one is built on every attempt and
            // disposed when the iteration ends.
            using var request = new HttpRequestMessage(method, url);

            Authorize(request, connection);
            request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));

            if (!string.IsNullOrEmpty(idempotencyKey))
                request.Headers.TryAddWithoutValidation("Idempotency-Key", idempotencyKey);

            if (json != null)
                request.Content = new StringContent(json, Encoding.UTF8, "application/json");

            // The timeout covers both sending the request and reading the response body.
            using var requestTimeout = new CancellationTokenSource(timeout);
            var retry = false;
            var stopwatch = Stopwatch.StartNew();

            try
            {
                response = await _httpClient.SendAsync(request, requestTimeout.Token);
                var responseBody = await response.Content.ReadAsStringAsync(requestTimeout.Token);
                stopwatch.Stop();
                result.StatusCode = (int)response.StatusCode;
                result.Body = responseBody;
                result.IsSuccess = response.IsSuccessStatusCode;
                ReadRateLimit(result, response);

                if (result.IsSuccess)
                {
                    // A success with an empty body leaves Data at its default.
                    if (!string.IsNullOrWhiteSpace(responseBody))
                    {
                        try
                        {
                            result.Data = JsonConvert.DeserializeObject<TResult>(responseBody, SerializerSettings);
                        }
                        catch (Exception deserializationException)
                        {
                            result.IsSuccess = false;
                            // The request may already have changed data, so a non-GET call with an
                            // unreadable reply is marked uncertain.
                            result.IsUncertain = method != HttpMethod.Get;
                            result.Error = "Zendesk returned an unexpected response. " + deserializationException.Message;
                        }
                    }
                }
                else
                {
                    retry = ApplyError(result, response, isIdempotent);

                    // A 401 on a connection that can refresh gets one refresh and then a retry,
                    // whether or not the call is idempotent. If the refresh fails, its error is
                    // added to the message and the call is not retried.
                    if (response.StatusCode == HttpStatusCode.Unauthorized && !refreshed && connection.CanRefresh)
                    {
                        refreshed = true;
                        var refreshError = await connection.TokenRefresher(connection);
                        if (string.IsNullOrEmpty(refreshError))
                        {
                            result.IsAuthorizationError = false;
                            retry = true;
                        }
                        else
                        {
                            result.Error += " Token refresh failed: " + refreshError;
                        }
                    }
                }
            }
            catch (OperationCanceledException)
            {
                stopwatch.Stop();
                result.Error = $"Zendesk did not answer within {timeout.TotalSeconds:0} seconds.";
                result.IsTimeout = true;
                result.IsUncertain = !isIdempotent;
                retry = isIdempotent;
            }
            catch (HttpRequestException exception)
            {
                stopwatch.Stop();
                result.Error = "Zendesk could not be reached. " + exception.Message;

                // Connection and name-resolution errors mean the request was never delivered, so
                // even writes are retried and not marked uncertain. Any other network error on a
                // non-idempotent call is marked uncertain.
                var canRetry = exception.HttpRequestError == HttpRequestError.ConnectionError ||
                               exception.HttpRequestError == HttpRequestError.NameResolutionError;

                retry = isIdempotent || canRetry;
                result.IsUncertain = !isIdempotent && !canRetry;

                if (exception.HttpRequestError == HttpRequestError.NameResolutionError)
                    result.Error += " The nopCommerce server could not resolve the Zendesk hostname.";
            }

            result.DurationMs = (int)stopwatch.ElapsedMilliseconds;
            await LogRequestAsync(result, attempt, connection);

            // A retry after a 401 follows a fresh token and so starts at once. Calls that will not
            // be retried need no delay.
            var delay = retry && result.StatusCode != 401 ? GetRetryDelay(response, attempt) : TimeSpan.Zero;
            // Pushing the shared slot makes every other caller for the account wait out the 429
            // too.
            if (result.StatusCode == 429)
                DelaySlots(connection, delay);

            // The response is declared outside the try block, so it is disposed here by hand.
            response?.Dispose();

            // Stops when no retry is allowed, when the attempt limit is reached, or when the delay
            // is longer than MaxRetryDelay. A 429 is an exception to the attempt limit: a POST
            // with a two-attempt limit keeps retrying 429s up to MaxAttemptsPerRequest whenever
            // that is larger than two.
            if (!retry || (attempt >= maxAttempts && !(result.StatusCode == 429 && attempt < ZendeskDefaults.MaxAttemptsPerRequest)) || delay > ZendeskDefaults.MaxRetryDelay)
            {
                if (result.StatusCode == 429)
                {
                    result.IsRateLimited = true;
                    // RetryAtUtc falls back to one minute from now when no delay is known.
                    result.RetryAtUtc = DateTime.UtcNow.Add(delay > TimeSpan.Zero ? delay : TimeSpan.FromMinutes(1));
                }

                return result;
            }

            // The caller sleeps here as well, and after a 429 the slot was moved by the same
            // delay, so the next WaitForSlotAsync adds little extra wait.
            if (delay > TimeSpan.Zero)
                await Task.Delay(delay);
        }
    }

    /// <summary>
    /// Makes a single attempt with no Authorization header and no rate slot, using
    /// InlineTimeoutSeconds. The parameters are sent as a plain dictionary with their keys as
    /// given. The logged copy masks client_secret, code and refresh_token.
    /// </summary>
    public virtual async Task<ZendeskResponse<ZendeskOAuthTokenResponse>> RequestTokenAsync(string subdomain, IDictionary<string, string> parameters)
    {
        // A temporary connection is built only to get the base URL for the subdomain.
        var url = new ZendeskConnection { Subdomain = subdomain }.BaseUrl + "/oauth/tokens";
        var json = JsonConvert.SerializeObject(parameters);
        var result = new ZendeskResponse<ZendeskOAuthTokenResponse>
        {
            Method = HttpMethod.Post.Method,
            Url = url,
            RequestBody = JsonConvert.SerializeObject(parameters.ToDictionary(parameter => parameter.Key,
                parameter => parameter.Key is "client_secret" or "code" or "refresh_token" ? Mask(parameter.Value) : parameter.Value))
        };

        using var request = new HttpRequestMessage(HttpMethod.Post, url);
        request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
        request.Content = new StringContent(json, Encoding.UTF8, "application/json");
        using var requestTimeout = new CancellationTokenSource(TimeSpan.FromSeconds(ZendeskDefaults.InlineTimeoutSeconds));
        var stopwatch = Stopwatch.StartNew();

        try
        {
            using var response = await _httpClient.SendAsync(request, requestTimeout.Token);
            var body = await response.Content.ReadAsStringAsync(requestTimeout.Token);
            stopwatch.Stop();
            result.StatusCode = (int)response.StatusCode;
            result.IsSuccess = response.IsSuccessStatusCode;

            if (result.IsSuccess)
            {
                result.Data = JsonConvert.DeserializeObject<ZendeskOAuthTokenResponse>(body, SerializerSettings);
                // The raw body is replaced by a summary with a masked access token, so the real
                // token is not written to the debug log.
                result.Body = $"OAuth {result.Data?.TokenType} scope={result.Data?.Scope} expires_in={result.Data?.ExpiresIn ?? 0} refresh_expires_in={result.Data?.RefreshTokenExpiresIn ?? 0} access_token={Mask(result.Data?.AccessToken)}";
                // A 2xx reply with no access token still counts as a failure.
                if (string.IsNullOrWhiteSpace(result.Data?.AccessToken))
                {
                    result.IsSuccess = false;
                    result.Error = "Zendesk returned no access token.";
                }
            }
            else
            {
                result.Body = body;
                (result.Error, result.ErrorCode) = ParseError(result.StatusCode, body);
                // Any non-success status here is reported as an authorization error.
                result.IsAuthorizationError = true;
            }
        }
        catch (OperationCanceledException)
        {
            stopwatch.Stop();
            result.Error = $"The fixed Zendesk OAuth broker did not answer within {ZendeskDefaults.InlineTimeoutSeconds} seconds.";
            result.IsTimeout = true;
        }
        catch (HttpRequestException exception)
        {
            stopwatch.Stop();
            result.Error = "The Zendesk OAuth broker could not be reached. " + exception.Message;
        }
        catch (JsonException exception)
        {
            result.IsSuccess = false;
            result.Error = "The Zendesk OAuth broker returned an invalid token response. " + exception.Message;
        }

        result.DurationMs = (int)stopwatch.ElapsedMilliseconds;
        // Passing a null connection leaves the auth part of the log line empty.
        await LogRequestAsync(result, 1, null);
        return result;
    }

    public virtual Task<ZendeskResponse<ZendeskUserWrapper>> GetMeAsync(
        ZendeskConnection connection, int timeoutSeconds = 0) =>
        SendAsync<ZendeskUserWrapper>(connection, HttpMethod.Get, "/users/me.json",
            timeoutSeconds: timeoutSeconds);

    /// <summary>
    /// A POST with no idempotency key, so a 5xx is not retried and comes back marked uncertain.
    /// </summary>
    public virtual Task<ZendeskResponse<ZendeskUserWrapper>> CreateOrUpdateUserAsync(
        ZendeskConnection connection, ZendeskUser user, int timeoutSeconds = 0) =>
        SendAsync<ZendeskUserWrapper>(connection, HttpMethod.Post, "/users/create_or_update.json",
            body: new ZendeskUserWrapper { User = user }, timeoutSeconds: timeoutSeconds);

    public virtual Task<ZendeskResponse<ZendeskUserWrapper>> CreateUserAsync(
        ZendeskConnection connection, ZendeskUser user, int timeoutSeconds = 0) =>
        SendAsync<ZendeskUserWrapper>(connection, HttpMethod.Post, "/users.json",
            body: new ZendeskUserWrapper { User = user }, timeoutSeconds: timeoutSeconds);

    /// <summary>
    /// Returns a job status rather than users; GetJobStatusAsync reads the job's progress by its
    /// id.
    /// </summary>
    public virtual Task<ZendeskResponse<ZendeskJobStatusWrapper>> CreateOrUpdateManyUsersAsync(
        ZendeskConnection connection, List<ZendeskUser> users) =>
        SendAsync<ZendeskJobStatusWrapper>(connection, HttpMethod.Post, "/users/create_or_update_many.json",
            body: new ZendeskUsersRequest { Users = users });

    /// <summary>
    /// The job id is escaped because it goes straight into the path.
    /// </summary>
    public virtual Task<ZendeskResponse<ZendeskJobStatusWrapper>> GetJobStatusAsync(
        ZendeskConnection connection, string jobId) =>
        SendAsync<ZendeskJobStatusWrapper>(connection, HttpMethod.Get, "/job_statuses/" + Uri.EscapeDataString(jobId));

    /// <summary>
    /// The query is always "email:" plus the trimmed address, so even a null email sends a search.
    /// </summary>
    public virtual Task<ZendeskResponse<ZendeskUsersWrapper>> SearchUsersByEmailAsync(
        ZendeskConnection connection, string email, int timeoutSeconds = 0) =>
        SendAsync<ZendeskUsersWrapper>(connection, HttpMethod.Get, "/users/search.json",
            query: new List<KeyValuePair<string, string>>
            {
                new("query", "email:" + email?.Trim())
            }, timeoutSeconds: timeoutSeconds);

    /// <summary>
    /// A null or blank id is dropped by BuildQuery, so the search is sent with no external_id
    /// filter.
    /// </summary>
    public virtual Task<ZendeskResponse<ZendeskUsersWrapper>> SearchUsersByExternalIdAsync(
        ZendeskConnection connection, string externalId, int timeoutSeconds = 0) =>
        SendAsync<ZendeskUsersWrapper>(connection, HttpMethod.Get, "/users/search.json",
            query: new List<KeyValuePair<string, string>>
            {
                new("external_id", externalId?.Trim())
            }, timeoutSeconds: timeoutSeconds);

    public virtual Task<ZendeskResponse<ZendeskUserWrapper>> GetUserAsync(
        ZendeskConnection connection, long userId, int timeoutSeconds = 0) =>
        SendAsync<ZendeskUserWrapper>(connection, HttpMethod.Get, $"/users/{userId}",
            timeoutSeconds: timeoutSeconds);

    public virtual Task<ZendeskResponse<ZendeskIdentitiesWrapper>> GetUserIdentitiesAsync(
        ZendeskConnection connection, long userId) =>
        SendAsync<ZendeskIdentitiesWrapper>(connection, HttpMethod.Get, $"/users/{userId}/identities.json");

    /// <summary>
    /// The key is fixed for each user and identity pair, so this PUT counts as idempotent and a 409
    /// or 5xx can be retried.
    /// </summary>
    public virtual Task<ZendeskResponse<ZendeskIdentitiesWrapper>> MakeIdentityPrimaryAsync(
        ZendeskConnection connection, long userId, long identityId) =>
        SendAsync<ZendeskIdentitiesWrapper>(connection, HttpMethod.Put,
            $"/users/{userId}/identities/{identityId}/make_primary.json",
            idempotencyKey: $"make-primary-{userId}-{identityId}");

    /// <summary>
    /// A DELETE counts as idempotent, so it gets the full attempt limit and 5xx retries.
    /// </summary>
    public virtual Task<ZendeskResponse<ZendeskUserWrapper>> DeleteUserAsync(
        ZendeskConnection connection, long userId) =>
        SendAsync<ZendeskUserWrapper>(connection, HttpMethod.Delete, $"/users/{userId}");

    public virtual Task<ZendeskResponse<JObject>> PermanentlyDeleteUserAsync(ZendeskConnection connection, long userId) =>
        SendAsync<JObject>(connection, HttpMethod.Delete, $"/deleted_users/{userId}");

    /// <summary>
    /// Passing an idempotency key makes the POST count as idempotent, but it still gets only two
    /// attempts.
    /// </summary>
    public virtual Task<ZendeskResponse<ZendeskTicketWrapper>> CreateTicketAsync(ZendeskConnection connection
        , ZendeskTicket ticket, string idempotencyKey, int timeoutSeconds = 0) =>
        SendAsync<ZendeskTicketWrapper>(connection, HttpMethod.Post, "/tickets.json",
            body: new ZendeskTicketWrapper { Ticket = ticket },
            idempotencyKey: idempotencyKey, timeoutSeconds: timeoutSeconds);

    public virtual Task<ZendeskResponse<ZendeskTicketWrapper>> GetTicketAsync(
        ZendeskConnection connection, long ticketId, int timeoutSeconds = 0) =>
        SendAsync<ZendeskTicketWrapper>(connection, HttpMethod.Get, $"/tickets/{ticketId}",
            timeoutSeconds: timeoutSeconds);

    public virtual Task<ZendeskResponse<ZendeskTicketsWrapper>> GetTicketsByExternalIdAsync(
        ZendeskConnection connection, string externalId, int timeoutSeconds = 0) =>
        SendAsync<ZendeskTicketsWrapper>(connection, HttpMethod.Get, "/tickets.json",
            query: new List<KeyValuePair<string, string>>
            {
                new("external_id", externalId)
            }, timeoutSeconds: timeoutSeconds);

    /// <summary>
    /// With no idempotency key this PUT is not idempotent, so a timeout or 5xx comes back marked
    /// uncertain.
    /// </summary>
    public virtual Task<ZendeskResponse<ZendeskTicketWrapper>> UpdateTicketAsync(ZendeskConnection connection, long ticketId,
        ZendeskTicket update, int timeoutSeconds = 0) =>
        SendAsync<ZendeskTicketWrapper>(connection, HttpMethod.Put, $"/tickets/{ticketId}",
            body: new ZendeskTicketWrapper { Ticket = update }, timeoutSeconds: timeoutSeconds);

    /// <summary>
    /// perPage is clamped to 1..100 before it is sent.
    /// </summary>
    public virtual Task<ZendeskResponse<ZendeskTicketsWrapper>> GetRequestedTicketsAsync(ZendeskConnection connection,
        long userId, int perPage, int timeoutSeconds = 0) =>
        SendAsync<ZendeskTicketsWrapper>(connection, HttpMethod.Get, $"/users/{userId}/tickets/requested.json",
            query: new List<KeyValuePair<string, string>>
            {
                new("sort_by", "created_at"),
                new("sort_order", "desc"),
                new("per_page", Math.Clamp(perPage, 1, 100).ToString(CultureInfo.InvariantCulture))
            }, timeoutSeconds: timeoutSeconds);

    /// <summary>
    /// Only the first page of up to 100 comments is requested, oldest first, with the related users
    /// and organizations included.
    /// </summary>
    public virtual Task<ZendeskResponse<ZendeskCommentsWrapper>> GetTicketCommentsAsync(
        ZendeskConnection connection, long ticketId, int timeoutSeconds = 0) =>
        SendAsync<ZendeskCommentsWrapper>(connection, HttpMethod.Get,
            $"/tickets/{ticketId}/comments.json",
            query: new List<KeyValuePair<string, string>>
            {
                new("sort_order", "asc"),
                new("include", "users,organizations"),
                new("page[size]", "100")
            }, timeoutSeconds: timeoutSeconds);

    /// <summary>
    /// The query text is passed unchanged and escaped by BuildQuery.
    /// </summary>
    public virtual Task<ZendeskResponse<ZendeskSearchResults>> SearchAsync(ZendeskConnection connection, string query,
        int perPage = 20, int timeoutSeconds = 0) =>
        SendAsync<ZendeskSearchResults>(connection, HttpMethod.Get, "/search.json",
            query: new List<KeyValuePair<string, string>>
            {
                new("query", query),
                new("sort_by", "created_at"),
                new("sort_order", "desc"),
                new("per_page", Math.Clamp(perPage, 1, 100).ToString(CultureInfo.InvariantCulture))
            }, timeoutSeconds: timeoutSeconds);

    /// <summary>
    /// Only the first page of up to 100 fields is requested.
    /// </summary>
    public virtual Task<ZendeskResponse<ZendeskUserFieldsWrapper>> GetUserFieldsAsync(ZendeskConnection connection) =>
        SendAsync<ZendeskUserFieldsWrapper>(connection, HttpMethod.Get, "/user_fields.json",
            query: new List<KeyValuePair<string, string>>
            {
                new("page[size]", "100")
            });

    public virtual Task<ZendeskResponse<ZendeskUserFieldWrapper>> CreateUserFieldAsync(
        ZendeskConnection connection, ZendeskUserField field) =>
        SendAsync<ZendeskUserFieldWrapper>(connection, HttpMethod.Post, "/user_fields.json",
            body: new ZendeskUserFieldWrapper { UserField = field });

    /// <summary>
    /// Only the first page of up to 100 fields is requested.
    /// </summary>
    public virtual Task<ZendeskResponse<ZendeskTicketFieldsWrapper>> GetTicketFieldsAsync(ZendeskConnection connection) =>
        SendAsync<ZendeskTicketFieldsWrapper>(connection, HttpMethod.Get, "/ticket_fields.json",
            query: new List<KeyValuePair<string, string>>
            {
                new("page[size]", "100")
            });

    public virtual Task<ZendeskResponse<ZendeskTicketFieldWrapper>> CreateTicketFieldAsync(
        ZendeskConnection connection, ZendeskTicketField field) =>
        SendAsync<ZendeskTicketFieldWrapper>(connection, HttpMethod.Post, "/ticket_fields.json",
            body: new ZendeskTicketFieldWrapper { TicketField = field });

    /// <summary>
    /// Holds one account's next allowed send time. It starts at DateTime.MinValue, so an account's
    /// first call never waits.
    /// </summary>
    private class SlotState
    {
        public readonly object LockObject = new();
        public DateTime NextAllowedAtUtc = DateTime.MinValue;
    }
}
