// Stand-in for the sign-in server's client-credentials token endpoint: no OpenID Connect server is
// run here. The example's server maps it at POST /realms/Fentania/protocol/openid-connect/token.
using System.Security.Cryptography;

namespace Fentania.Common.Connections.Example;

/// <summary>
/// Issues a new random access token for the one client id and secret it is given; any other
/// credentials are answered 401 with error and error_description.
/// </summary>
public sealed class TokenEndpoint(string clientId, string clientSecret)
{
    public const string Path = "/realms/Fentania/protocol/openid-connect/token";
    private const int ExpiresInSeconds = 300;

    public string? LastToken { get; private set; }

    public IResult Issue(IFormCollection form)
    {
        if (form["grant_type"] != "client_credentials" || form["client_id"] != clientId || form["client_secret"] != clientSecret)
        {
            return Results.Json(new { error = "invalid_client", error_description = "Unknown client or wrong secret." },
                statusCode: StatusCodes.Status401Unauthorized);
        }

        LastToken = Convert.ToHexString(RandomNumberGenerator.GetBytes(32));
        return Results.Json(new { access_token = LastToken, expires_in = ExpiresInSeconds, token_type = "Bearer" });
    }
}
