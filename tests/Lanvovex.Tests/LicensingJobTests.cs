using Lanvovex.Core;
using Lanvovex.Licensing;
using Microsoft.AspNetCore.Builder;

namespace Lanvovex.Tests;

/// <summary>The licence stand-in (stubs/LicenseServer) on a free port, with stubs/ first on PATH for the browser.</summary>
public sealed class StubServer : IAsyncLifetime
{
    private WebApplication? _app;
    public string Url { get; private set; } = "";

    public async Task InitializeAsync()
    {
        // Walks up from the test output folder until a parent holds stubs/xdg-open, which marks
        // the repository root.
        var dir = new DirectoryInfo(AppContext.BaseDirectory);
        while (!File.Exists(Path.Combine(dir.FullName, "stubs", "xdg-open"))) dir = dir.Parent!;
        // The stubs folder goes ahead of the existing PATH, joined with ':', so a browser launch
        // during sign-in finds the xdg-open there first.
        Environment.SetEnvironmentVariable("PATH", Path.Combine(dir.FullName, "stubs") + ":" + Environment.GetEnvironmentVariable("PATH"));
        // Port 0 lets the OS pick a free port; the address it chose can only be read from Urls
        // after StartAsync.
        _app = LicenseServer.Build("--urls", "http://127.0.0.1:0");
        await _app.StartAsync();
        Url = _app.Urls.First();
    }

    public async Task DisposeAsync() => await _app!.DisposeAsync();
}

public class LicensingJobTests(StubServer server) : IClassFixture<StubServer>
{
    /// <summary>
    /// xUnit makes a new class instance for each test, so every test starts with an empty store
    /// directory.
    /// </summary>
    private readonly string _dir = Directory.CreateTempSubdirectory("lanvovex").FullName;

    private LicenseManager Manager() => new(new LicenseStore(_dir), new LicenseApi(server.Url));

    [Fact]
    public void Startup_check_without_a_token_is_free()
    {
        var m = Manager();
        Assert.Equal(ProStatus.Free, m.Status);
        Assert.Equal("free", m.PlanLabel);
        Assert.False(m.IsPro);
    }

    [Fact]
    public async Task Activate_key_is_refused_and_stays_free()
    {
        var m = Manager();
        var ex = await Assert.ThrowsAsync<LicenseApiException>(() => m.ActivateKeyAsync(" LNVX-0000-0000 "));
        Assert.Equal("unknown_key", ex.Code);
        Assert.Equal(ProStatus.Free, m.Status);
    }

    [Fact]
    public async Task Sign_in_by_pairing_code()
    {
        var m = Manager();
        string? code = null, url = null;
        await m.SignInWithDiscordAsync(true, (c, u) => (code, url) = (c, u));
        Assert.NotEmpty(code!);
        Assert.StartsWith(server.Url, url);
        AssertSignedInWithoutPlan(m);
    }

    [Fact]
    public async Task Sign_in_by_browser_redirect()
    {
        var m = Manager();
        await m.SignInWithDiscordAsync(false, null);
        AssertSignedInWithoutPlan(m);
    }

    [Fact]
    public async Task Devices_of_a_signed_in_account_without_licences_are_none()
    {
        var m = Manager();
        await m.SignInWithDiscordAsync(false, null);
        Assert.Empty(await m.DevicesAsync());
    }

    [Fact]
    public async Task Remove_device_is_refused()
        => await Assert.ThrowsAsync<LicenseApiException>(() => Manager().RemoveDeviceAsync("another-pc"));

    [Fact]
    public async Task Sign_out_clears_the_session()
    {
        var m = Manager();
        await m.SignInWithDiscordAsync(false, null);
        await m.SignOutAsync();
        Assert.False(m.SignedIn);
        Assert.Null(m.AccountName);
    }

    [Fact]
    public async Task Pro_module_needs_a_pro_plan()
        => Assert.Equal("No Pro plan.", (await new ModuleLoader(_dir).LoadAsync(Manager())).Error);

    [Fact]
    public void Device_id_is_stable()
    {
        var id = DeviceId.Get();
        Assert.Equal(24, id.Length);
        Assert.Equal(id, DeviceId.Get());
    }

    private static void AssertSignedInWithoutPlan(LicenseManager m)
    {
        Assert.True(m.SignedIn);
        Assert.False(string.IsNullOrEmpty(m.AccountName));
        Assert.Equal("This Discord account has no Pro plan yet.", m.Message);
        Assert.Equal(ProStatus.Free, m.Status);
    }
}
