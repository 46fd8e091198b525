/*
 * Runs the server from StubServer.Build inside the test process as an xUnit fixture; BaseUrl and
 * Http are null until InitializeAsync has started it.
 */
using Microsoft.AspNetCore.Builder;
using Xunit;

namespace CalleLio.Tests;

/// <summary>The stand-in server (stubs/Server), started in the test process on a free loopback port.</summary>
public sealed class StubServerFixture : IAsyncLifetime
{
    /// <summary>
    /// Port 0 lets the OS choose a free port, so the real address is known only after start.
    /// </summary>
    private readonly WebApplication _app = StubServer.Build(["--urls", "http://127.0.0.1:0", "--key", "pk_test_local", "--Logging:LogLevel:Default=Warning"]);
    public Uri BaseUrl { get; private set; } = null!;
    public HttpClient Http { get; private set; } = null!;

    public async Task InitializeAsync()
    {
        await _app.StartAsync();
        // The trailing slash makes relative paths such as api/v1/sdk/sessions append to the base
        // rather than replace its last segment.
        BaseUrl = new Uri(_app.Urls.First() + "/");
        Http = new HttpClient { BaseAddress = BaseUrl };
    }

    public async Task DisposeAsync() => await _app.DisposeAsync();
}
