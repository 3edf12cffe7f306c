/*
 * Gets an access token through the OAuth 2.0 client credentials grant and caches it until one
 * minute before it expires. GetTokenAsync either returns the cached token or posts the client id
 * and secret as a form to the token endpoint. It then parses the JSON reply into
 * AuthenticationResult and stores a new AuthenticationToken. ResetToken drops the cache so that
 * the next call requests a new token. The handler owns its HttpClient until Dispose.
 */
using System.Diagnostics.CodeAnalysis;
using System.Runtime.Versioning;
using System.Security.Authentication;
using System.Text.Json;
using System.Text.Json.Serialization;
using Fentania.Common.Connections.Connectors;

namespace Fentania.Common.Connections.Authentication;

[ExcludeFromCodeCoverage]
[UnsupportedOSPlatform("browser")]
[SuppressMessage("ReSharper", "InvertIf")]
internal class AuthenticationHandler(HttpMessageHandler httpClientHandler, GrpcConnectionOptions grpcConnectionOptions) :
    IAuthenticationTokenProvider, IDisposable
{
    private string AuthenticationEndpoint { get; } = grpcConnectionOptions.AuthenticationEndpoint!.TrimEnd('/');
    private string Username { get; } = grpcConnectionOptions.Username!;
    private string Password { get; } = grpcConnectionOptions.Password!;
    private AuthenticationToken? AccessToken { get; set; }
    private readonly HttpClient _httpClient = new(httpClientHandler)
    {
        DefaultVersionPolicy = HttpVersionPolicy.RequestVersionOrHigher,
        Timeout = TimeSpan.FromSeconds(30)
    };
    private const string AuthenticationEndpointPath = "realms/Fentania/protocol/openid-connect/token";

    public async ValueTask<AuthenticationToken> GetTokenAsync(CancellationToken token = default)
    {
        // Read once, as ResetToken may clear it on another thread.
        var accessToken = AccessToken;
        // Refresh starts one minute early: with ValidUntil at 12:00:00 UTC, the cached token is
        // served until 11:59:00, and after that a new one is requested.
        if (accessToken?.ValidUntil != null && DateTime.UtcNow < accessToken.ValidUntil.Value.AddMinutes(-1))
        {
            return accessToken;
        }
        var request = new HttpRequestMessage(HttpMethod.Post, $"{AuthenticationEndpoint}/{AuthenticationEndpointPath}")
        {
            Content = new FormUrlEncodedContent(new Dictionary<string, string>
            {
                { "client_id", Username },
                { "client_secret", Password },
                { "grant_type", "client_credentials" }
            })
        };
        // Nothing locks here, so callers that miss the cache at the same time each send a request,
        // and the last to finish sets AccessToken.
        var response = await _httpClient.SendAsync(request, token);
        // The body is read before the status check so that the failure message can include it.
        var responseBody = await response.Content.ReadAsStringAsync(token);
        if (!response.IsSuccessStatusCode)
        {
            throw new AuthenticationException($"Authentication request failed with status code '{response.StatusCode}' and body '{responseBody}'");
        }
        var accessTokenResult = JsonSerializer.Deserialize<AuthenticationResult>(responseBody);
        // A 2xx reply with no access_token, or a body of "null", still throws, and the message is
        // built from the error fields.
        if (string.IsNullOrWhiteSpace(accessTokenResult?.AccessToken))
        {
            throw new AuthenticationException($"{accessTokenResult?.Error}: {accessTokenResult?.ErrorDescription}");
        }

        // A missing expires_in counts as 0, which sets ValidUntil to now, so the next call fetches
        // again. With expires_in 300, the token is reused for four minutes.
        accessToken = AccessToken = new AuthenticationToken
        {
            Scheme = accessTokenResult.TokenType,
            Value = accessTokenResult.AccessToken,
            ValidUntil = DateTime.UtcNow.AddSeconds(accessTokenResult.ExpiresIn ?? 0)
        };
        return accessToken;
    }

    /// <summary>
    /// GrpcConnectionBase calls this on every connection failure, so the next GetTokenAsync posts
    /// to the endpoint again.
    /// </summary>
    public void ResetToken()
    {
        AccessToken = null;
    }

    public void Dispose()
    {
        // The HttpClient was built with the given handler and the default disposeHandler of true,
        // so that handler is disposed as well.
        _httpClient.Dispose();
    }
}

/// <summary>
/// Holds the token endpoint's JSON reply, with JsonPropertyName mapping its snake_case field names.
/// </summary>
[ExcludeFromCodeCoverage]
public class AuthenticationResult
{
    [JsonPropertyName("access_token")]
    public string? AccessToken { get; set; }
    [JsonPropertyName("error")]
    public string? Error { get; set; }
    [JsonPropertyName("error_description")]
    public string? ErrorDescription { get; set; }
    [JsonPropertyName("error_uri")]
    public string? ErrorUri { get; set; }
    [JsonPropertyName("expires_in")]
    public long? ExpiresIn { get; set; }
    [JsonPropertyName("token_type")]
    public string? TokenType { get; set; }
}
