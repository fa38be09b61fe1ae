using System.Text.Json;
using Microsoft.Web.WebView2.WinForms;

namespace NovusMercatura.Tests;

/// <summary>
/// One MarketplaceWindow, reached through its WebView2 control. An endpoint replaces backend.json's
/// while the window starts.
/// </summary>
public sealed class AppWindow : IDisposable
{
    /// <summary>
    /// Every window runs on this one UI thread: under Mono's WinForms, awaits on a second one never resumed.
    /// </summary>
    static readonly Control ui = StartUiThread();
    readonly MarketplaceWindow window;
    readonly WebView2 web;

    public AppWindow() : this(null) { }

    internal AppWindow(string? endpoint) {
        var backend = Path.Combine(AppContext.BaseDirectory, "backend.json");
        var shipped = File.ReadAllText(backend);
        if (endpoint != null) File.WriteAllText(backend, JsonSerializer.Serialize(new { endpoint }));
        try {
            window = (MarketplaceWindow)ui.Invoke(() => {
                var window = new MarketplaceWindow(null);
                window.Show();
                return window;
            });
            web = window.Controls.OfType<WebView2>().Single();
            Until("location.pathname === '/app/index.html' && document.readyState === 'complete'");
        } finally {
            File.WriteAllText(backend, shipped);
        }
    }

    static Control StartUiThread() {
        var created = new TaskCompletionSource<Control>();
        var thread = new Thread(() => {
            var control = new Control();
            _ = control.Handle;
            created.SetResult(control);
            Application.Run();
        }) { IsBackground = true };
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        return created.Task.Result;
    }

    /// <summary>
    /// The script's value as JSON once it is neither null nor false, within about 20 s.
    /// </summary>
    public string Until(string script) {
        for (var attempt = 0; attempt < 80; attempt++) {
            var result = web.CoreWebView2 == null ? "null" : web.CoreWebView2.ExecuteScriptAsync(script).Result;
            if (result is not ("null" or "false")) return result;
            Thread.Sleep(250);
        }
        throw new TimeoutException(script);
    }

    /// <summary>
    /// What a script, or the promise that it returns, settles to, as JSON.
    /// </summary>
    public string Run(string script) {
        web.CoreWebView2.ExecuteScriptAsync("window.testResult = null; Promise.resolve().then(() => " + script +
            ").then(value => window.testResult = value, error => window.testResult = String(error))").Wait();
        return Until("window.testResult");
    }

    /// <summary>
    /// The page's fetch with these arguments, as "status content-type body".
    /// </summary>
    public string Fetch(string arguments) => JsonSerializer.Deserialize<string>(Run("fetch(" + arguments +
        ").then(async r => r.status + ' ' + r.headers.get('content-type') + ' ' + await r.text())"))!;

    /// <summary>
    /// Returns once the window has closed its browser, whose profile the next window's takes.
    /// </summary>
    public void Dispose() => ui.Invoke(window.Dispose);
}

public class WindowTests(AppWindow app) : IClassFixture<AppWindow>
{
    [Fact]
    public void ServesBundledFilesOnly() {
        Assert.StartsWith("200 text/html; charset=utf-8 <!doctype html>", app.Fetch("'/app/index.html'"));
        foreach (var request in new[] { "'/app/..%2f..%2fbackend.json'", "'/app/missing.html'",
                "'/app/index.html', {method: 'POST'}", "'/app/index.php'" })
            Assert.StartsWith("404 application/json {\"error\":", app.Fetch(request));
    }

    [Fact]
    public void RelayForwardsTheQueryAndRefusesOtherMethodsAndLargeBodies() {
        Assert.StartsWith("200 application/json {\"providers\":[",
            app.Fetch("'/novus.php?route=/auth/providers'"));
        Assert.StartsWith("405 application/json", app.Fetch("'/novus.php?route=/x', {method: 'PATCH'}"));
        Assert.StartsWith("413 application/json",
            app.Fetch("'/novus.php?route=/x', {method: 'POST', body: new Uint8Array(8 * 1024 * 1024 + 1)}"));
    }

    [Fact]
    public void NavigationStaysOnLocalPages() {
        // A page that goes takes its script state with it, so moves run through Until, not Run.
        app.Until("location.href = 'https://example.org/'");
        Thread.Sleep(1000);
        Assert.Equal("\"/app/index.html\"", app.Run("location.pathname"));
        app.Until("location.href = '/app/?demo=1'");
        app.Until("location.pathname + location.search === '/app/index.html?demo=1'");
        app.Until("location.href = '/demo/index.html'");
        app.Until("location.pathname === '/demo/index.html'");
        Assert.Equal("true", app.Run(
            "new Promise(done => { const w = window.open('/app/index.html'); setTimeout(() => done(!w || w.closed), 2000); })"));
        Assert.Equal("\"/demo/index.html\"", app.Run("location.pathname"));
    }
}

/// <summary>
/// Windows with an endpoint of their own, started one at a time since they share one profile.
/// </summary>
public class EndpointTests
{
    [Fact]
    public void RelayAnswers503ForAnUnreachableEndpoint() {
        using var closed = new AppWindow("https://localhost:1/novus.php");
        Assert.StartsWith("503 application/json", closed.Fetch("'/novus.php?route=/auth/providers'"));
    }

    [Fact]
    public void RelayAnswers502ForAnAnswerWithoutJson() {
        using var missing = new AppWindow("https://localhost:8443/missing.php");
        Assert.StartsWith("502 application/json", missing.Fetch("'/novus.php?route=/auth/providers'"));
    }
}
