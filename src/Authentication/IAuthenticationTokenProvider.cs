/*
 * Supplies an access token and can drop a cached token so the next request fetches anew.
 */
namespace Fentania.Common.Connections.Authentication;

public interface IAuthenticationTokenProvider
{
    ValueTask<AuthenticationToken> GetTokenAsync(CancellationToken token = default);
    void ResetToken();
}
