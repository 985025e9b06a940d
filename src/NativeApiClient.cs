/*
 * Wraps one HttpClient to post JSON to four client endpoints under a single origin: challenge,
 * login, heartbeat and logout. Every call goes through PostAsync. It serializes an anonymous
 * payload, adds a bearer token when one is given, and unwraps the "data" member of a successful
 * response into the matching response class. A non-success status becomes an exception that
 * carries the status code and a message taken from error.message when the body supplies one. Login
 * takes the challengeId returned by the challenge call, and heartbeat and logout need the token
 * from login.
 */
using System;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Net.Http.Headers;
using System.Threading;
using System.Threading.Tasks;

namespace Sellalix.Companion
{
    internal sealed class SellalixApiException : Exception
    {
        /// <summary>
        /// Usually the HTTP error status; it also holds a 2xx status when a successful body has no
        /// data envelope.
        /// </summary>
        public int StatusCode { get; }
        public SellalixApiException(int statusCode, string message) : base(message) { StatusCode = statusCode; }
    }

    internal sealed class ChallengeResponse
    {
        [JsonPropertyName("challengeId")] public string? ChallengeId { get; set; }
        [JsonPropertyName("nonce")] public string? Nonce { get; set; }
        [JsonPropertyName("expiresAt")] public string? ExpiresAt { get; set; }
    }

    internal sealed class LoginResponse
    {
        [JsonPropertyName("token")] public string? Token { get; set; }
        [JsonPropertyName("sessionId")] public string? SessionId { get; set; }
        [JsonPropertyName("deviceId")] public string? DeviceId { get; set; }
        [JsonPropertyName("grant")] public string? Grant { get; set; }
        /// <summary>
        /// These initializers remain when the response omits the member, giving 60 and 180 seconds.
        /// </summary>
        [JsonPropertyName("heartbeatIntervalSeconds")] public int HeartbeatIntervalSeconds { get; set; } = 60;
        [JsonPropertyName("leaseSeconds")] public int LeaseSeconds { get; set; } = 180;
        [JsonPropertyName("sessionExpiresAt")] public string? SessionExpiresAt { get; set; }
    }

    internal sealed class HeartbeatResponse
    {
        [JsonPropertyName("serverTime")] public string? ServerTime { get; set; }
        [JsonPropertyName("expiresAt")] public string? ExpiresAt { get; set; }
        [JsonPropertyName("grant")] public string? Grant { get; set; }
    }

    internal sealed class NativeApiClient : IDisposable
    {
        private readonly HttpClient _http;
        public string ApiOrigin { get; }

        public NativeApiClient(string apiOrigin)
        {
            // Trimming the trailing slash keeps ApiOrigin + "/api/..." from producing a double
            // slash when the origin is configured ending in '/'.
            ApiOrigin = apiOrigin.TrimEnd('/');
            // A request taking longer than 20 seconds is cancelled by HttpClient, and that
            // exception propagates to the caller.
            _http = new HttpClient { Timeout = TimeSpan.FromSeconds(20) };
        }

        /// <summary>
        /// The payload's property names are sent as written, and platform is always the literal
        /// "windows".
        /// </summary>
        public Task<ChallengeResponse> RequestChallengeAsync(string identity, string password, string deviceName,
            string hwidHash, string publicKeyPem, bool rememberMe = false, CancellationToken cancellationToken = default)
            => PostAsync<ChallengeResponse>("/api/client/challenge", new
            {
                identity, password, platform = "windows", deviceName, hwidHash, publicKeyPem, rememberMe
            }, null, cancellationToken);

        /// <summary>
        /// Sent without a bearer token; the challengeId and signature in the body identify the
        /// attempt.
        /// </summary>
        public Task<LoginResponse> RequestLoginAsync(string challengeId, string signature, CancellationToken cancellationToken = default)
            => PostAsync<LoginResponse>("/api/client/login", new { challengeId, signature }, null, cancellationToken);

        /// <summary>
        /// The token travels in the Authorization header, while the timestamp, nonce and signature
        /// go in the body.
        /// </summary>
        public Task<HeartbeatResponse> RequestHeartbeatAsync(string token, long timestamp, string nonce, string signature, CancellationToken cancellationToken = default)
            => PostAsync<HeartbeatResponse>("/api/client/heartbeat", new { timestamp, nonce, signature }, token, cancellationToken);

        public async Task RequestLogoutAsync(
            string token,
            long timestamp,
            string nonce,
            string signature,
            CancellationToken cancellationToken = default
        )
        {
            // allowEmptyResponse makes PostAsync return default without parsing, so any body on a
            // successful logout is ignored.
            await PostAsync<JsonElement?>(
                "/api/client/logout",
                new { timestamp, nonce, signature },
                token,
                cancellationToken,
                allowEmptyResponse: true
            ).ConfigureAwait(false);
        }

        /// <summary>
        /// A non-2xx status throws SellalixApiException. A 2xx body must be an object with a "data"
        /// member, which is deserialized into T.
        /// </summary>
        private async Task<T?> PostAsync<T>(string path, object payload, string? bearerToken, CancellationToken cancellationToken, bool allowEmptyResponse = false)
        {
            using var request = new HttpRequestMessage(HttpMethod.Post, ApiOrigin + path)
            {
                Content = new StringContent(JsonSerializer.Serialize(payload, JsonOptions), Encoding.UTF8, "application/json")
            };
            request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
            // A null or empty token sends no Authorization header at all.
            if (!string.IsNullOrEmpty(bearerToken))
            {
                request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", bearerToken);
            }
            using var response = await _http.SendAsync(request, cancellationToken).ConfigureAwait(false);
            // The body is read before the status check so that error responses can supply their
            // message.
            var body = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
            if (!response.IsSuccessStatusCode)
            {
                throw new SellalixApiException((int)response.StatusCode, ExtractErrorMessage(body, (int)response.StatusCode));
            }
            // A blank successful body also returns default, which is null for the response
            // classes, so callers can receive null.
            if (allowEmptyResponse || string.IsNullOrWhiteSpace(body))
            {
                return default;
            }
            // A malformed 2xx body throws JsonException here, not SellalixApiException.
            using var document = JsonDocument.Parse(body);
            if (!document.RootElement.TryGetProperty("data", out var data))
            {
                throw new SellalixApiException((int)response.StatusCode, "Response did not contain a data envelope");
            }
            // Matching is case-sensitive by default, so members must match the JsonPropertyName
            // values exactly.
            return JsonSerializer.Deserialize<T>(data, JsonOptions);
        }

        /// <summary>
        /// For example, a 502 whose body is HTML fails JSON parsing and yields "Request failed
        /// (502)".
        /// </summary>
        private static string ExtractErrorMessage(string body, int statusCode)
        {
            try
            {
                using var document = JsonDocument.Parse(body);
                if (document.RootElement.TryGetProperty("error", out var error) && error.TryGetProperty("message", out var message))
                {
                    // A JSON null message falls back to the status-based text.
                    return message.GetString() ?? "Request failed (" + statusCode + ")";
                }
            }
            catch (JsonException)
            {
            }
            return "Request failed (" + statusCode + ")";
        }

        /// <summary>
        /// Omits null members from request bodies, so a null argument such as deviceName is left
        /// out of the payload instead of being sent as null.
        /// </summary>
        private static readonly JsonSerializerOptions JsonOptions = new()
        {
            DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
        };

        /// <summary>
        /// Disposes the shared HttpClient; the instance cannot send requests after this.
        /// </summary>
        public void Dispose() { _http.Dispose(); }
    }
}
