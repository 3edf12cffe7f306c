using System.Net.Security;
using System.Runtime.Versioning;

namespace Fentania.Common.Connections.Connectors;

public class GrpcConnectionOptions
{
    public Uri RemoteAddress { get; set; } = null!;
    public bool DisableSslVerification { get; set; } = true; //Setting on by default to keep this class backward compatible
    [UnsupportedOSPlatformGuard("browser")]
    public RemoteCertificateValidationCallback? RemoteCertificateValidationCallback { get; set; }
    [UnsupportedOSPlatformGuard("browser")]
    public string? AuthenticationEndpoint { get; set; }
    [UnsupportedOSPlatformGuard("browser")]
    public string? Username { get; set; }
    [UnsupportedOSPlatformGuard("browser")]
    public string Password { get; set; }
    /// <summary>
    /// The value is multiplied by 1024 * 1024 into an int byte count, so it must stay at or below
    /// 2047. The default 100 gives 104,857,600 bytes.
    /// </summary>
    public int MaxMessageSize { get; set; } = 100; // In Megabytes
    /// Deprecated since Grpc.Net.Client uses no timeout by default.
    /// Timeouts however can be passed at individual call level.
    /// You are, however, free to use the gRPC channel for any other purposes.
    /// https://github.com/grpc/grpc-dotnet/blob/master/docs/deadlines.md#request-deadlines
    [Obsolete]
    public int GrpcTimeout { get; set; } = 60; // In Seconds.
    /// <summary>
    /// In the browser this client is required and carries the channel. Elsewhere, if it is null,
    /// the first connection probe creates one and keeps it here.
    /// </summary>
    [SupportedOSPlatformGuard("browser")]
    public HttpClient? HttpClient { get; set; }
}
