using System.Diagnostics;
using Xunit;

namespace Agent.Core.Tests;

/// <summary>Connection against the central server's stand-in, started on a free loopback port.</summary>
public sealed class ConnectionTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory().FullName;
    private readonly Process _server;
    private readonly string _url;
    private readonly LocalStore _store;
    private readonly Connection _connection;

    public ConnectionTests()
    {
        // The test host sets DOTNET_HOST_PATH; otherwise dotnet is taken from the path. Port 0
        // lets the system pick a free port.
        _server = Process.Start(new ProcessStartInfo(Environment.GetEnvironmentVariable("DOTNET_HOST_PATH") ?? "dotnet",
            [Path.Combine(AppContext.BaseDirectory, "CentralServer.dll"), "--urls", "http://127.0.0.1:0"])
            { RedirectStandardOutput = true })!;
        var listening = new TaskCompletionSource<string>();
        _server.OutputDataReceived += (_, e) =>
        {
            // The announced address gets a trailing slash so relative paths join below it.
            if (e.Data?.Split("Now listening on: ") is [_, var url]) listening.TrySetResult(url.Trim() + "/");
        };
        _server.BeginOutputReadLine();
        // Throws a TimeoutException when the server has not announced an address within 30
        // seconds.
        _url = listening.Task.WaitAsync(TimeSpan.FromSeconds(30)).GetAwaiter().GetResult();
        _store = new LocalStore(Path.Combine(_dir, "store.db"), "key");
        _connection = new Connection(_dir, _store, new FileLog(Path.Combine(_dir, "log")), new PassThrough());
    }

    [Fact]
    public async Task Enrolment_gives_the_exit_code_of_its_outcome()
    {
        Assert.Equal(EnrollOutcome.UnknownCode, await EnrollAsync("--koppel", _url, "NO-SUCH-CODE"));
        Assert.Equal(EnrollOutcome.NoSeats, await EnrollAsync("--koppel", _url, "FULL-0000"));
        // Nothing listens on loopback port 1, so the server cannot be reached.
        Assert.Equal(EnrollOutcome.Unreachable, await EnrollAsync("--koppel", "http://127.0.0.1:1/", "DEMO-1234"));
        // Failed attempts before it do not stop a later enrolment.
        Assert.Equal(EnrollOutcome.Ok, await EnrollAsync("--koppel", _url, "DEMO-1234"));
        Assert.Equal("Example Ltd", _connection.Enrollment?.Tenant);
    }

    [Fact]
    public async Task Sync_pushes_approved_days_and_comes_back_unlicensed()
    {
        await EnrollAsync("--koppel", _url, "DEMO-1234");
        // central.json lists 6 January 2025 as already in the company's package.
        DateOnly locked = new(2025, 1, 6), open = new(2025, 1, 7);
        foreach (var day in new[] { locked, open })
            _store.Approve(day, [new ApprovedEntry(day, "2024-001", "Harbour extension", "Design", 90, "Drawings")], DateTimeOffset.Now);

        await _connection.SyncAsync(new AgentSettings());

        Assert.Empty(_store.PendingDays());
        // A day the package already holds is locked; a newly accepted one stays open.
        Assert.True(_store.IsLocked(locked));
        Assert.False(_store.IsLocked(open));
        Assert.False(_connection.MayMeasure);
    }

    [Fact]
    public async Task The_first_sync_locks_the_days_the_policy_names()
    {
        await EnrollAsync("--koppel", _url, "DEMO-1234");

        await _connection.SyncAsync(new AgentSettings());

        // Nothing was uploaded, so no 409 could lock it: only the policy did.
        Assert.True(_store.IsLocked(new DateOnly(2025, 1, 6)));
    }

    private async Task<int> EnrollAsync(params string[] args)
    {
        // ParseArgs gives null for arguments it cannot read.
        var (server, code) = EnrollOutcome.ParseArgs(args)!.Value;
        try
        {
            await _connection.EnrollAsync(server, code, "1.0");
            return EnrollOutcome.Success(_connection.Enrollment!.Tenant, _connection.Enrollment.User).ExitCode;
        }
        catch (Exception e)
        {
            // Any exception from enrolling is turned into its outcome's exit code.
            return EnrollOutcome.From(e).ExitCode;
        }
    }

    public void Dispose()
    {
        // The server and store are closed before the folder holding the store is deleted.
        _server.Kill();
        _server.Dispose();
        _store.Dispose();
        Directory.Delete(_dir, true);
    }

    private sealed class PassThrough : IProtector
    {
        public byte[] Protect(byte[] data) => data;
        public byte[] Unprotect(byte[] data) => data;
    }
}
