// Stand-in for the server's "RisServices" hub, which cannot be had here: just enough of the
// ASP.NET SignalR 2 protocol (client protocol 2.1, Server-Sent Events only) for the client to connect.
// Each input line "<UserPersonKey> <hub method> <JSON argument>" is sent to that user's connections.
using System.Collections.Concurrent;
using System.Text.Json;
using System.Threading.Channels;

var app = WebApplication.Create(args);
var authorization = "Bearer " + Environment.GetEnvironmentVariable("RIS_ACCESS_TOKEN");
var connections = new ConcurrentDictionary<string, (string User, Channel<string> Messages)>();

IResult Json(object value) => Results.Text(JsonSerializer.Serialize(value), "application/json");

app.Use(async (context, next) =>
{
    if (context.Request.Headers.Authorization != authorization)
    {
        context.Response.StatusCode = 401;
        return;
    }
    await next();
});

// Real SignalR 2 also returns a connection id and fields such as Url, KeepAliveTimeout and
// TryWebSockets. This stub leaves the id empty and leaves those fields out.
app.MapGet("/signalr/negotiate", () => Json(new
{
    ConnectionToken = Guid.NewGuid().ToString(),
    ConnectionId = "",
    ProtocolVersion = "2.1",
    DisconnectTimeout = 30,
    TransportConnectTimeout = 5
}));

app.MapGet("/signalr/connect", async (HttpContext context, string connectionToken, string userPersonKey) =>
{
    var messages = Channel.CreateUnbounded<string>();
    connections[connectionToken] = (userPersonKey, messages);
    context.Response.ContentType = "text/event-stream";
    messages.Writer.TryWrite("{\"S\":1,\"M\":[]}");
    try
    {
        await foreach (var message in messages.Reader.ReadAllAsync(context.RequestAborted))
        {
            await context.Response.WriteAsync("data: " + message + "\n\n");
            await context.Response.Body.FlushAsync();
        }
    }
    catch (OperationCanceledException)
    {
    }
    connections.TryRemove(connectionToken, out _);
});

app.MapGet("/signalr/start", () => Json(new { Response = "started" }));

app.MapPost("/signalr/abort", (string connectionToken) => connections.TryGetValue(connectionToken, out var connection) && connection.Messages.Writer.TryComplete());

app.Lifetime.ApplicationStopping.Register(() =>
{
    foreach (var connection in connections.Values)
    {
        connection.Messages.Writer.TryComplete();
    }
});

_ = Task.Run(() =>
{
    string line;
    while ((line = Console.ReadLine()) != null)
    {
        var parts = line.Split(' ', 3);
        var call = new { H = "RisServices", M = parts[1], A = new[] { JsonDocument.Parse(parts[2]).RootElement } };
        var message = JsonSerializer.Serialize(new { M = new[] { call } });
        foreach (var connection in connections.Values.Where(c => c.User == parts[0]))
        {
            connection.Messages.Writer.TryWrite(message);
        }
    }
    app.Lifetime.StopApplication();
});

app.Run();
