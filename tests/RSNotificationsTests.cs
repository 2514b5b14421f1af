/*
 * Checks the notification events in two ways. The first calls the fire methods directly. The
 * second runs the stub hub as a child process on a free loopback port, writes hub calls to its
 * standard input and waits for them to reach subscribers. All tests share the static events, the
 * access-token variable and one captured standard-error log, so parallel runs are turned off. Each
 * instance removes its handlers in Dispose. Logged searches that log, which receives whatever the
 * logger stub writes to standard error.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using AuthServer.Proxy;
using RisServices.Client;
using RisServices.Models;
using RisServices.Proxy;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class RSNotificationsTests : IDisposable
{
    private static readonly StringWriter Log = new StringWriter();
    /// <summary>
    /// Records what the handlers receive, in arrival order; the tests poll it while notifications
    /// can arrive from other threads.
    /// </summary>
    private readonly ConcurrentQueue<object> received = new ConcurrentQueue<object>();

    static RSNotificationsTests()
    {
        // Set before any test, so the sign-in stub's first read and the hub child process, which
        // inherits the environment, see the same token.
        Environment.SetEnvironmentVariable("RIS_ACCESS_TOKEN", "test-token");
        Console.SetError(Log);
    }

    public RSNotificationsTests()
    {
        // xUnit creates a new instance for each test, so these subscriptions exist for one test
        // only; OnLookup drops the "Throw" value by throwing.
        RSNotifications.LookupTableChanged += OnLookup;
        RSNotifications.OverrideStudyLocksNotification += received.Enqueue;
    }

    public void Dispose()
    {
        RSNotifications.LookupTableChanged -= OnLookup;
        RSNotifications.OverrideStudyLocksNotification -= received.Enqueue;
    }

    [Fact]
    public void FireMethodsReachEverySubscriberAndDoNothingWithoutOne()
    {
        var details = new OverrideStudyLocks();
        // With the constructor's handlers, each event now has two subscribers. Firing "Modalities"
        // enqueues it twice (OnLookup and Enqueue), and details is enqueued twice.
        RSNotifications.LookupTableChanged += received.Enqueue;
        RSNotifications.OverrideStudyLocksNotification += received.Enqueue;
        RSNotifications.FireLookupTableChanged("Modalities");
        RSNotifications.FireOverrideStudyLocksNotification(details);
        RSNotifications.LookupTableChanged -= received.Enqueue;
        RSNotifications.OverrideStudyLocksNotification -= received.Enqueue;
        // Removes the constructor's subscriptions and leaves none, so the next two fires must add
        // nothing and must not throw.
        Dispose();
        RSNotifications.FireLookupTableChanged("Other");
        RSNotifications.FireOverrideStudyLocksNotification(details);
        // Expected: "Modalities", "Modalities", details, details; nothing from the fires made with
        // no subscriber.
        Assert.Equal(new object[] { "Modalities", "Modalities", details, details }, received);
    }

    [Fact]
    public async Task HubCallsReachOnlyThatUsersSubscribersPastOneThatThrows()
    {
        // The client registers as user 7.
        var hub = await StartHubAndRegister(FreePort());
        // OnLookup throws for "Throw". User 8's call must not arrive, yet the later calls must.
        // This leaves exactly "Modalities" and then the lock details.
        hub.StandardInput.WriteLine("7 LookupUpdate \"Throw\"");
        hub.StandardInput.WriteLine("8 LookupUpdate \"Other\"");
        hub.StandardInput.WriteLine("7 LookupUpdate \"Modalities\"");
        hub.StandardInput.WriteLine("7 OverrideLockNotification {\"StudyKeys\":[42,43]}");
        Assert.True(SpinWait.SpinUntil(() => received.Count == 2, 10000));
        Assert.Equal("Modalities", received.First());
        Assert.Equal(new long[] { 42, 43 }, ((OverrideStudyLocks)received.Last()).StudyKeys);
        // The handler's exception is expected in the log rather than stopping delivery.
        Assert.True(Logged("LookupUpdate Notification error"));
        // Ending standard input ends the hub's read loop, which stops the hub.
        hub.StandardInput.Close();
    }

    [Fact]
    public async Task RegisteringWithNoHubLogsTheFailureAndCompletes()
    {
        // Nothing listens on a freshly freed port, so registration fails; the test expects the
        // failure logged and the await to return normally.
        await Register(FreePort());
        Assert.True(Logged("RegisterRSNotifications failed"));
    }

    [Fact]
    public async Task ReconnectsAfterTheHubComesBackAndRenewsARefusedToken()
    {
        var port = FreePort();
        var hub = await StartHubAndRegister(port);
        // A wrong token makes the restarted hub answer 401. The sign-in stub's RefreshAccessToken
        // rereads RIS_ACCESS_TOKEN and restores "test-token".
        AuthServerProxy.Instance.Token._AccessToken = "stale";
        hub.StandardInput.Close();
        // Waits for the old hub to exit so that the new one can bind the same port.
        hub.WaitForExit();
        hub = StartHub(port);
        // Allows up to 30 seconds for the client to reconnect without being asked.
        Assert.True(SpinWait.SpinUntil(() => Logged("Register to EM Notifications succeeded."), 30000));
        hub.StandardInput.WriteLine("7 LookupUpdate \"Modalities\"");
        Assert.True(SpinWait.SpinUntil(() => received.Contains("Modalities"), 10000));
        // The refused stale token must have been logged on the way to the successful registration.
        Assert.True(Logged("Unauthorized"));
        hub.StandardInput.Close();
    }

    private void OnLookup(string lookup)
    {
        if (lookup == "Throw")
        {
            throw new InvalidOperationException(lookup);
        }
        received.Enqueue(lookup);
    }

    private static bool Logged(string text)
    {
        // Console.SetError wraps Log in a synchronized writer whose methods lock on that wrapper.
        // Locking Console.Error therefore keeps ToString from running during a write.
        lock (Console.Error)
        {
            return Log.ToString().Contains(text);
        }
    }

    private static async Task<Process> StartHubAndRegister(int port)
    {
        var hub = StartHub(port);
        await Register(port);
        return hub;
    }

    private static async Task Register(int port)
    {
        // Set on every registration because each test uses its own port.
        RisServicesHttpClientProxy.BaseURL = "http://127.0.0.1:" + port + "/";
        await RSNotifications.RegisterRSNotifications(7);
    }

    /// <summary>
    /// Binding port 0 makes the OS choose a free loopback port, which is released for the hub to
    /// bind.
    /// </summary>
    private static int FreePort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    private static Process StartHub(int port)
    {
        var hub = Process.Start(new ProcessStartInfo("dotnet", Path.Combine(AppContext.BaseDirectory, "RisServicesHub.dll") + " --urls http://127.0.0.1:" + port) { RedirectStandardInput = true, RedirectStandardOutput = true });
        // Waits for ASP.NET Core's "Now listening" line so registration does not race the server
        // start. If the hub exits first, ReadLine returns null and Contains throws.
        while (!hub.StandardOutput.ReadLine().Contains("Now listening"))
        {
        }
        return hub;
    }
}
