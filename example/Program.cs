using Fentania.Common.Connections.Example;

// Plays both sides in one process: the remote server on a free port of 127.0.0.1, and the caller
// that connects to it, sends each word given on the command line and prints every event that the
// server echoes back.
string[] words = args.Length > 0 ? args : ["hello", "world"];
await using var server = await EventServer.StartAsync();
await using var connection = new EventsConnection();
var allReceived = new TaskCompletionSource();
var received = 0;
connection.OnConnected += (_, _) =>
{
    Console.WriteLine($"connected to {server.Address}");
    connection.Client!.Received.EventReceived += (_, @event) =>
    {
        Console.WriteLine($"received back: {@event.Text}");
        if (Interlocked.Increment(ref received) == words.Length)
        {
            allReceived.TrySetResult();
        }
        return Task.CompletedTask;
    };
    foreach (var word in words)
    {
        connection.Client.Sender.TrySendEvent(new Event { Text = word });
    }
};
connection.Connect(server.ConnectionOptions());
await allReceived.Task.WaitAsync(TimeSpan.FromSeconds(30));
await connection.DisconnectAsync();
Console.WriteLine($"connection {connection.ConnectionState}");
