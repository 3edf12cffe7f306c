/*
 * Runs AuthenticationHandler against an in-memory HttpMessageHandler that answers each request
 * through a delegate, so no sign-in server is contacted. The first test counts the sign-in
 * requests through numbered tokens. It checks that a token is reused, that ResetToken forces a new
 * request, and that a token with only a 60 s lifetime is never reused. The second test changes the
 * answer between calls to check both kinds of AuthenticationException message.
 */
using System.Net;
using System.Security.Authentication;
using System.Text;
using Fentania.Common.Connections.Authentication;
using Fentania.Common.Connections.Connectors;

namespace Fentania.Common.Connections.Tests;

public class AuthenticationHandlerTests
{
    private static readonly GrpcConnectionOptions Options = new()
    {
        AuthenticationEndpoint = "https://signin.test/",
        Username = "service",
        Password = "secret"
    };

    [Fact]
    public async Task PostsTheClientCredentialsAndReusesTheTokenUntilAMinuteBeforeItExpires()
    {
        var requests = new List<string>();
        // The delegate captures this variable, so setting it to 60 further down changes the
        // lifetime of every token issued after that.
        var expiresIn = 3600;
        using var handler = new AuthenticationHandler(new AnsweringHandler(async request =>
        {
            requests.Add($"{request.Method} {request.RequestUri} {await request.Content!.ReadAsStringAsync()}");
            // The token text ends with the request count, so token1, token2 and so on show how
            // many sign-in requests have been made so far.
            return Json(HttpStatusCode.OK, $$"""{"access_token":"token{{requests.Count}}","expires_in":{{expiresIn}},"token_type":"Bearer"}""");
        }), Options);

        var token = await handler.GetTokenAsync();
        Assert.Equal("Bearer token1", token.ToString());
        // Getting the same instance back shows that the cached token was returned; the single
        // recorded request confirms that no second POST was made.
        Assert.Same(token, await handler.GetTokenAsync());
        // The realm's token path is appended to AuthenticationEndpoint, and the credentials go as
        // a form body of client_id, client_secret and grant_type=client_credentials.
        Assert.Equal(["POST https://signin.test/realms/Fentania/protocol/openid-connect/token client_id=service&client_secret=secret&grant_type=client_credentials"], requests);

        handler.ResetToken();
        Assert.Equal("Bearer token2", (await handler.GetTokenAsync()).ToString());

        // A token is reused only until a minute before it expires; with expires_in 60 that point
        // is already reached when it is issued (60 - 60 = 0), so each call below signs in again:
        // token3, then token4.
        expiresIn = 60;
        handler.ResetToken();
        Assert.Equal("Bearer token3", (await handler.GetTokenAsync()).ToString());
        Assert.Equal("Bearer token4", (await handler.GetTokenAsync()).ToString());
    }

    [Fact]
    public async Task AFailedAnswerOrOneWithoutAccessTokenThrowsAuthenticationException()
    {
        // The delegate reads this variable on every call, so reassigning it below changes what the
        // second request gets back.
        var answer = Json(HttpStatusCode.Unauthorized, """{"error":"invalid_client"}""");
        using var handler = new AuthenticationHandler(new AnsweringHandler(_ => Task.FromResult(answer)), Options);

        var failed = await Assert.ThrowsAsync<AuthenticationException>(() => handler.GetTokenAsync().AsTask());
        // A failed status puts the status name and the raw response body into the message.
        Assert.Equal("Authentication request failed with status code 'Unauthorized' and body '{\"error\":\"invalid_client\"}'", failed.Message);

        answer = Json(HttpStatusCode.OK, """{"error":"invalid_grant","error_description":"Grant not allowed"}""");
        failed = await Assert.ThrowsAsync<AuthenticationException>(() => handler.GetTokenAsync().AsTask());
        // A 200 answer without access_token is still a failure; its message joins error and
        // error_description with ": ".
        Assert.Equal("invalid_grant: Grant not allowed", failed.Message);
    }

    private static HttpResponseMessage Json(HttpStatusCode status, string body) =>
        new(status) { Content = new StringContent(body, Encoding.UTF8, "application/json") };

    private sealed class AnsweringHandler(Func<HttpRequestMessage, Task<HttpResponseMessage>> answer) : HttpMessageHandler
    {
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken) => answer(request);
    }
}
