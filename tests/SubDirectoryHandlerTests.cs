/*
 * Checks that SubDirectoryHandler puts the path of the remote address in front of each request's
 * path, while keeping the scheme, host, port and query. RecordingHandler, as the inner handler,
 * captures the URI it is given and answers with an empty response instead of sending anything.
 */
using Fentania.Common.Connections.DelegatingHandlers;

namespace Fentania.Common.Connections.Tests;

public class SubDirectoryHandlerTests
{
    [Theory]
    [InlineData("https://127.0.0.1:37375/sub")]
    [InlineData("https://127.0.0.1:37375/sub/")]
    public async Task PutsTheSubdirectoryBeforeTheMethodPathAndKeepsThePortAndQuery(string remoteAddress)
    {
        Uri? sentTo = null;
        using var invoker = new HttpMessageInvoker(new SubDirectoryHandler(new RecordingHandler(uri => sentTo = uri), new Uri(remoteAddress)));

        await invoker.SendAsync(new HttpRequestMessage(HttpMethod.Post, "https://127.0.0.1:37375/example.Events/Publish?name=value"), CancellationToken.None);

        Assert.Equal("https://127.0.0.1:37375/sub/example.Events/Publish?name=value", sentTo?.AbsoluteUri);
    }

    private sealed class RecordingHandler(Action<Uri?> record) : HttpMessageHandler
    {
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            record(request.RequestUri);
            return Task.FromResult(new HttpResponseMessage());
        }
    }
}
