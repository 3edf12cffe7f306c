/*
 * Holds a token's scheme, value and expiry; ToString joins scheme and value, e.g. "Bearer abc".
 */
namespace Fentania.Common.Connections.Authentication;

public class AuthenticationToken
{
    public const string Bearer = "Bearer";
    
    public string Scheme { get; init; } = Bearer;
    public string? Value { get; init; }
    public DateTime? ValidUntil { get; init; }

    public override string ToString() => $"{Scheme} {Value}";
}
