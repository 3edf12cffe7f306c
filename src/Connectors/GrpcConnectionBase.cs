/*
 * Keeps a gRPC channel to a remote address and a background loop that probes the address and
 * tracks whether it is reachable. Connect stores the options and runs Initialize, which validates
 * them, builds the token provider and channel, and fills the derived class's ClientBase
 * properties. Connect then starts the watcher. About every five seconds the watcher fetches a
 * token and GETs the remote address. When the result differs from the current state, it starts or
 * stops the event streams of IControllerClient properties and raises OnConnected or
 * OnConnectionLost. Every gRPC call gets an Authorization header from a call-credentials
 * interceptor that asks the same token provider.
 */
using System.Net.Http.Headers;
using System.Reflection;
using Grpc.Core;
using Grpc.Net.Client;
using Fentania.Common.Connections.Authentication;
using Fentania.Common.Connections.Clients;
using Fentania.Common.Connections.Connectors.Interfaces;
using Fentania.Common.Connections.DelegatingHandlers;
using Microsoft.Extensions.Logging;
using Microsoft.Net.Http.Headers;

namespace Fentania.Common.Connections.Connectors;

public abstract class GrpcConnectionBase : IGrpcConnection
{
    /// <summary>
    /// Volatile because the watcher loop and stream callbacks read it from other threads. The
    /// Handle methods swap it with Interlocked.Exchange so that the side effects of each transition
    /// run once.
    /// </summary>
    private volatile ConnectorConnectionState _connectionState = ConnectorConnectionState.Disconnected;
    private readonly ILogger? _log;
    /// <summary>
    /// Stays null in the browser, where no token is fetched and no Authorization header is added.
    /// </summary>
    private IAuthenticationTokenProvider? _authenticationTokenProvider;
    
    protected GrpcChannel? GrpcChannel;
    private bool _initialized;
    /// <summary>
    /// A non-null value means a watcher loop is running. StartStateWatcher uses this to avoid
    /// starting a second loop, and StopStateWatcher clears it.
    /// </summary>
    private CancellationTokenSource? _stateCancellationTokenSource;
    private bool _disposed;

    public EventHandler? OnConnectionLost { get; set; }
    public EventHandler? OnConnected { get; set; }
    internal GrpcConnectionOptions GrpcConnectionOptions { get; set; } = null!;

    public virtual ConnectorConnectionState ConnectionState
    {
        get => _connectionState;
        private set => _connectionState = value;
    }
    
    protected GrpcConnectionBase(ILogger? log = null)
    {
        _log = log;
    }

    /// <summary>
    /// Order matters here. Options are validated before AuthenticationHandler reads the endpoint
    /// and username with the null-forgiving operator. Clients are built last because their
    /// constructors need the new channel.
    /// </summary>
    internal virtual void Initialize()
    {
        ValidateGrpcConnectionOptions();
        SetAuthenticationTokenProvider();
        GrpcChannel?.Dispose();
        GrpcChannel = CreateGrpcChannel();
        InitializeClients(GrpcChannel);
        _initialized = true;
    }
    
    private void ValidateGrpcConnectionOptions()
    {
        // In the browser, a caller-supplied HttpClient is required because CreateSocketHttpHandler
        // throws there. Elsewhere, the endpoint and username feed AuthenticationHandler.
        if (OperatingSystem.IsBrowser())
        {
            if (GrpcConnectionOptions.HttpClient == null) //In blazor web client it is likely not required to be passed as a parameter since it already exist
            {
                throw new NullReferenceException("'HttpClient' is required for browser implementations");
            }
        }
        else //Validate non-browser implementation
        {
            //These parameters might still be required in blazor but not for ConnectionController
            if (string.IsNullOrWhiteSpace(GrpcConnectionOptions.AuthenticationEndpoint))
            {
                throw new NullReferenceException("'AuthenticationEndpoint' is required for non-browser implementations");
            }

            if (string.IsNullOrWhiteSpace(GrpcConnectionOptions.Username))
            {
                throw new NullReferenceException("'Username' is required for non-browser implementations");
            }
        }
    }

    /// <summary>
    /// Serves as the liveness probe. Any exception returns false, including failed authentication,
    /// a non-2xx reply, the 30-second timeout or cancellation. The probe HttpClient is created once
    /// and kept in the options, so it is reused across reconnects.
    /// </summary>
    private async Task<bool> TryTestConnectionAsync(CancellationToken cancellationToken)
    {
        try
        {
            GrpcConnectionOptions.HttpClient ??= new HttpClient(CreateSocketHttpHandler())
            {
                DefaultVersionPolicy = HttpVersionPolicy.RequestVersionOrHigher,
                Timeout = TimeSpan.FromSeconds(30)
            };

            var remoteAddress = GrpcConnectionOptions.RemoteAddress.AbsoluteUri;
            if (remoteAddress.Last() != '/')
            {
                remoteAddress += "/";
            }

            if (_authenticationTokenProvider != null)
            {
                // The token is fetched only to prove that authentication succeeds. The handler
                // caches it, so the interceptor reuses it.
                await _authenticationTokenProvider.GetTokenAsync(cancellationToken);
            }
            
            (await GrpcConnectionOptions.HttpClient.GetAsync(remoteAddress, cancellationToken))
                .EnsureSuccessStatusCode();
            
            return true;
        }
        catch (Exception ex)
        {
            _log?.LogError(ex, "Unknown error has occurred while testing connection.");
            return false;
        }
    }

    /// <summary>
    /// Connect returns before the link is confirmed, because the state becomes Connected only after
    /// the watcher's first successful probe; callers learn of success through OnConnected. While
    /// the state is Disconnected, each call rebuilds the channel and clients, but the watcher is
    /// not started a second time.
    /// </summary>
    public virtual void Connect(GrpcConnectionOptions grpcConnectionOptions, CancellationToken token = default)
    {
        if (ConnectionState == ConnectorConnectionState.Connected)
        {
            return;
        }
        
        GrpcConnectionOptions = grpcConnectionOptions;
        Initialize();
        // Cancellation is checked only after Initialize has already replaced the channel.
        token.ThrowIfCancellationRequested();

        try
        {
            _log?.LogDebug("Starting state watching thread for this connector.");
            StartStateWatcher();
        }
        catch (Exception e)
        {
            _log?.LogError(e, "The was an unknown error while connecting to the remote client {remoteClient}.", GrpcConnectionOptions.RemoteAddress);
            throw;
        }

    }

    /// <summary>
    /// The previous provider is disposed before it is replaced, since it owns an HttpClient.
    /// </summary>
    private void SetAuthenticationTokenProvider()
    {
        if (OperatingSystem.IsBrowser())
        {
            return;
        }
        
        (_authenticationTokenProvider as IDisposable)?.Dispose();
        _authenticationTokenProvider = new AuthenticationHandler(CreateSocketHttpHandler(), GrpcConnectionOptions);
    }

    public virtual async Task DisconnectAsync()
    {
        // The watcher stops first, also when not connected, so it neither connects again later nor
        // starts the clients while the channel shuts down.
        StopStateWatcher();
        // When the state is not Connected, only the watcher is stopped; the channel stays open
        // until Dispose.
        if (!_initialized || ConnectionState != ConnectorConnectionState.Connected)
        {
            return;
        }

        try
        {
            await DisconnectCoreAsync().ConfigureAwait(false);
        }
        catch (Exception e)
        {
            _log?.LogError(e, "Unknown error has occurred while disconnecting.");
            throw;
        }
    }

    /// <summary>
    /// Reflects over the public properties of the runtime type whose type derives from ClientBase
    /// and builds each one through its public (GrpcChannel) constructor. A property type without
    /// such a constructor throws. A property without a setter makes SetValue throw.
    /// </summary>
    protected virtual void InitializeClients(GrpcChannel channel)
    {
        var controllerClients = GetType().GetProperties().Where(p => p.PropertyType.IsAssignableTo(typeof(ClientBase))).ToList();
        foreach (var controllerClientProperty in controllerClients)
        {
            if (controllerClientProperty.PropertyType.GetConstructor([typeof(GrpcChannel)]) != null)
            {
                var controllerClient = Activator.CreateInstance(controllerClientProperty.PropertyType, [channel])!;
                controllerClientProperty.SetValue(this, controllerClient);
            }
            else
            {
                throw new Exception($"ControllerClient '{controllerClientProperty.PropertyType.Name}' does not have a public constructor");
            }
        }
    }

    protected virtual GrpcChannel CreateGrpcChannel()
    {
        _log?.LogDebug("Creating connector for {className} to remote endpoint: {remoteEndPoint}.",
            GetType().Name,
            GrpcConnectionOptions.RemoteAddress);
        
        var options = CreateGrpcChannelOptions();
        // AbsoluteUri keeps any path. CreateHttpHandler routes addresses whose path is not "/"
        // through SubDirectoryHandler.
        return GrpcChannel.ForAddress(GrpcConnectionOptions.RemoteAddress.AbsoluteUri, options);
    }

    /// <summary>
    /// The token is reset on every report, even when the state is already Disconnected, so the next
    /// probe authenticates again. Exchange returns the previous state, so only a
    /// Connected-to-Disconnected change stops the streams and raises OnConnectionLost. Further
    /// reports from several streams end at the check.
    /// </summary>
    private void HandleConnectionFailure()
    {
        _authenticationTokenProvider?.ResetToken();
        
        if (Interlocked.Exchange(ref _connectionState, ConnectorConnectionState.Disconnected) == ConnectorConnectionState.Disconnected)
        {
            return;
        }
        _log?.LogTrace("gRPC connection lost to {remoteAddress}.", GrpcChannel!.Target);
        StopClients();
        OnConnectionLost?.Invoke(this, EventArgs.Empty);
    }

    private void HandleConnectionSuccess()
    {
        // Mirrors the failure path: only a Disconnected-to-Connected change starts the streams and
        // raises OnConnected.
        if (Interlocked.Exchange(ref _connectionState, ConnectorConnectionState.Connected) == ConnectorConnectionState.Connected)
        {
            return;
        }
        StartClients();
        _log?.LogInformation("The connection to {remoteClient} has successfully been started", GrpcConnectionOptions.RemoteAddress);
        OnConnected?.Invoke(this, EventArgs.Empty);
    }
    
    protected virtual GrpcChannelOptions CreateGrpcChannelOptions()
    {
        // MaxMessageSize is in megabytes: 100 gives 104,857,600 bytes. The product fits in an int
        // only up to 2047. An https address uses SslCredentials and any other scheme uses
        // Insecure; both are combined with the interceptor's call credentials.
        return new GrpcChannelOptions
        {
            MaxReceiveMessageSize = GrpcConnectionOptions.MaxMessageSize * 1024 * 1024,
            MaxSendMessageSize = GrpcConnectionOptions.MaxMessageSize * 1024 * 1024,
            Credentials = ChannelCredentials.Create(GrpcConnectionOptions.RemoteAddress.Scheme.Equals(Uri.UriSchemeHttps) ? ChannelCredentials.SecureSsl : ChannelCredentials.Insecure, CallCredentials.FromInterceptor(ChannelAuthenticationInterceptorAsync)),
            UnsafeUseInsecureChannelCallCredentials = true, // the token also goes on calls to a plain http RemoteAddress
            HttpHandler = !OperatingSystem.IsBrowser() ? CreateHttpHandler(GrpcConnectionOptions.RemoteAddress) : null,
            HttpClient = OperatingSystem.IsBrowser() ? GrpcConnectionOptions.HttpClient : null
        };
    }

    private HttpMessageHandler CreateHttpHandler(Uri uri)
    {
        if (uri.AbsolutePath != "/")
        {
            return new SubDirectoryHandler(CreateSocketHttpHandler(), uri);
        }

        return CreateSocketHttpHandler();
    }

    /// <summary>
    /// Each call returns a new handler. The channel, the probe HttpClient and AuthenticationHandler
    /// therefore each get their own connection pool.
    /// </summary>
    private SocketsHttpHandler CreateSocketHttpHandler()
    {
        if (OperatingSystem.IsBrowser())
        {
            throw new PlatformNotSupportedException("We cannot use socket communication checking when using the connector in wasm");
        }
        
        var sslClientAuthenticationOptions = new System.Net.Security.SslClientAuthenticationOptions();

        // When DisableSslVerification is set, every certificate is accepted. Otherwise a supplied
        // callback decides, and without one the default validation applies.
        if (GrpcConnectionOptions.DisableSslVerification)
        {
            sslClientAuthenticationOptions.RemoteCertificateValidationCallback = (_, _, _, _) => true;
        }
        else if (GrpcConnectionOptions.RemoteCertificateValidationCallback != null)
        {
            sslClientAuthenticationOptions.RemoteCertificateValidationCallback = GrpcConnectionOptions.RemoteCertificateValidationCallback;
        }
        // Idle connections are never closed, and HTTP/2 pings every 60 seconds even without active
        // calls, with a 30-second timeout, to keep long-running streams alive.
        return new SocketsHttpHandler
        {
            PooledConnectionIdleTimeout = Timeout.InfiniteTimeSpan,
            KeepAlivePingDelay = TimeSpan.FromSeconds(60),
            KeepAlivePingTimeout = TimeSpan.FromSeconds(30),
            KeepAlivePingPolicy = HttpKeepAlivePingPolicy.Always,
            
            EnableMultipleHttp2Connections = true,
            SslOptions = sslClientAuthenticationOptions,
            UseProxy = false,
            UseCookies = false
        };
    }

    /// <summary>
    /// Runs before each gRPC call and uses that call's cancellation token. If fetching the token
    /// throws, the call fails, and no header is added when there is no provider.
    /// </summary>
    private async Task ChannelAuthenticationInterceptorAsync(AuthInterceptorContext context, Metadata metadata)
    {
        if (_authenticationTokenProvider != null)
        {
            var token = await _authenticationTokenProvider.GetTokenAsync(context.CancellationToken);

            metadata.Add(new Metadata.Entry(HeaderNames.Authorization, new AuthenticationHeaderValue(token.Scheme, token.Value).ToString()));
        }
    }
    
    private void StartStateWatcher()
    {
        if (_stateCancellationTokenSource != null)
        {
            _log?.LogTrace("State watcher has already been started therefore it wont start again.");
            return;
        }
        _stateCancellationTokenSource = new CancellationTokenSource();
        // The task is not awaited, and the loop runs until StopStateWatcher cancels or clears the
        // source.
        Task.Factory.StartNew(StateWatchLoopAsync, CancellationToken.None, TaskCreationOptions.LongRunning, TaskScheduler.Default);
    }

    /// <summary>
    /// Sets Disconnected directly, without raising OnConnectionLost.
    /// </summary>
    private async Task DisconnectCoreAsync()
    {
        _log?.LogInformation("Stopping gRPC connection to {remoteEndPoint}.", GrpcConnectionOptions.RemoteAddress);
        await GrpcChannel!.ShutdownAsync().ConfigureAwait(false);
        StopClients();
        _log?.LogInformation("The gRPC Connection has successfully been stopped.");
        ConnectionState = ConnectorConnectionState.Disconnected;
    }   
    
    private void StartClients(CancellationToken token = default)
    {
        var clients = GetControllerClients();
        if (clients.Count == 0) return;
        _log?.LogDebug("Starting all the controller gRPC clients.");
        foreach (var eventStream in clients.SelectMany(client => client.EventStreams))
        {
            eventStream.Start(token);
            // ??= keeps any handler a stream already has, so repeated starts do not add
            // OnRequestFailure again.
            eventStream.ConnectionLost ??= OnRequestFailure;
        }
    }

    private void StopClients()
    {
        var clients = GetControllerClients();
        if (clients.Count == 0) return;

        _log?.LogDebug("Stopping all the controller gRPC clients.");
        foreach (var eventStream in clients.SelectMany(client => client.EventStreams))
        {
            eventStream.Stop();
        }
    }

    private protected List<IControllerClient> GetControllerClients()
    {
        // Properties that are still unset read as null, and OfType drops them.
        return GetControllerClientProperties().Select(p => p.GetValue(this)).OfType<IControllerClient>().ToList();
    }

    /// <summary>
    /// Stops the streams first, then sets every IControllerClient property to null, which requires
    /// setters.
    /// </summary>
    private protected void ClearControllerClients()
    {
        StopClients();
        foreach (var property in GetControllerClientProperties())
        {
            property.SetValue(this, default);
        }
    }
    
    private IEnumerable<PropertyInfo> GetControllerClientProperties()
    {
        return GetType().GetProperties().Where(p => p.PropertyType.IsAssignableTo(typeof(IControllerClient)));
    }

    private void OnRequestFailure(object? sender)
    {
        HandleConnectionFailure();
    }

    /// <summary>
    /// Probes every five seconds until the result disagrees with the current state and then returns
    /// the new value. For example, if the state is Connected and the probe fails, this returns
    /// false at once. If cancellation comes during the delay, Task.Delay throws and the watcher
    /// task ends.
    /// </summary>
    private async Task<bool> WaitForStateChangedAsync(CancellationToken cancellationToken)
    {
        while (!cancellationToken.IsCancellationRequested)
        {
            var isAlive = await TryTestConnectionAsync(cancellationToken);
            if (isAlive != (ConnectionState == ConnectorConnectionState.Connected))
            {
                return isAlive;
            }
            await Task.Delay(TimeSpan.FromSeconds(5), cancellationToken);
        }
        
        return false;
    }

    private async Task StateWatchLoopAsync()
    {
        _log?.LogTrace("The state watcher thread has started.");
        // The loop ends once the source is cancelled or has been set to null, because null
        // compared with false is false.
        while (_stateCancellationTokenSource?.IsCancellationRequested == false)
        {
            var isAlive = await WaitForStateChangedAsync(_stateCancellationTokenSource?.Token ?? CancellationToken.None);
            _log?.LogTrace("The state of the gRPC channel has changed to {state}.", isAlive);
            
            if (isAlive)
            {
                HandleConnectionSuccess();
            }
            else
            {
                HandleConnectionFailure();
            }

            await Task.Delay(TimeSpan.FromSeconds(5), _stateCancellationTokenSource?.Token ?? CancellationToken.None);
        }
        _log?.LogTrace("The state watcher thread has stopped.");
    }

    /// <summary>
    /// Cancels, disposes and then clears the source so that a later Connect can start a new loop.
    /// </summary>
    private void StopStateWatcher()
    {
        _stateCancellationTokenSource?.Cancel();
        _stateCancellationTokenSource?.Dispose();
        _stateCancellationTokenSource = null;
    }
    
    #region IDisposable

    /// <summary>
    /// Both Dispose paths clear the clients and set Disconnected without raising any event, and the
    /// _disposed flag makes repeat calls do nothing.
    /// </summary>
    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        Dispose(true);
        GC.SuppressFinalize(this);
        _disposed = true;
    }

    protected virtual void Dispose(bool disposing)
    {
        if (disposing)
        {
            StopStateWatcher();
            GrpcChannel?.Dispose();
            (_authenticationTokenProvider as IDisposable)?.Dispose();
        }
        ClearControllerClients();
        ConnectionState = ConnectorConnectionState.Disconnected;
    }

    /// <summary>
    /// DisposeCoreAsync shuts the channel down gracefully first. Dispose(false) then skips the
    /// synchronous disposals and only clears clients and state.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        if (_disposed)
        {
            return;
        }
        
        await DisposeCoreAsync();

        Dispose(false);
        GC.SuppressFinalize(this);
        _disposed = true;
    }

    protected virtual async ValueTask DisposeCoreAsync()
    {
        StopStateWatcher();
        if (GrpcChannel != null)
        {
            await GrpcChannel.ShutdownAsync();
        }
        (_authenticationTokenProvider as IDisposable)?.Dispose();
    }

    #endregion
}
