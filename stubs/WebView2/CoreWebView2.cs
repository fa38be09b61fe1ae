// Stands in for the WebView2 runtime's core types: Debian's Chromium renders, driven over DevTools.
using System.ComponentModel;
using System.Diagnostics;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace Microsoft.Web.WebView2.Core;

/// <summary>
/// Only All is defined, so a filter cannot name a narrower context; WebView2's enum also has values
/// such as Document, Image and Script.
/// </summary>
public enum CoreWebView2WebResourceContext { All }

/// <summary>
/// Only Document is defined; WebView2's enum also has None, SharedWorker, ServiceWorker and All.
/// </summary>
public enum CoreWebView2WebResourceRequestSourceKinds { Document = 1 }

public class WebView2RuntimeNotFoundException(string message, Exception? inner) : Exception(message, inner);

/// <summary>
/// One headless Chromium with its own profile; the connection reaches the browser itself.
/// </summary>
public sealed class CoreWebView2Environment
{
    readonly Process browser;
    internal DevTools DevTools { get; }

    CoreWebView2Environment(Process browser, DevTools devTools) => (this.browser, DevTools) = (browser, devTools);

    /// <summary>
    /// Starts chromium from the folder, or from PATH for null. These machines run as root and
    /// reach no network, hence the sandbox and background flags.
    /// </summary>
    public static async Task<CoreWebView2Environment> CreateAsync(string? browserExecutableFolder = null,
            string? userDataFolder = null) {
        Process browser;
        try {
            browser = Process.Start(new ProcessStartInfo(Path.Combine(browserExecutableFolder ?? "", "chromium"),
                $"--headless --remote-debugging-port=0 --user-data-dir=\"{userDataFolder}\" --no-sandbox " +
                "--disable-gpu --no-first-run --disable-background-networking --disable-component-update " +
                "--disable-sync about:blank") { UseShellExecute = false, RedirectStandardError = true })!;
        } catch (Win32Exception error) {
            throw new WebView2RuntimeNotFoundException("Chromium, which renders here, is not installed.", error);
        }
        const string listening = "DevTools listening on ";
        string? line;
        while ((line = await browser.StandardError.ReadLineAsync()) is { } && !line.StartsWith(listening)) { }
        if (line == null) throw new WebView2RuntimeNotFoundException("Chromium did not start.", null);
        // Drained so that Chromium never blocks on a full pipe.
        _ = browser.StandardError.ReadToEndAsync();
        return new(browser, await DevTools.ConnectAsync(new(line.Substring(listening.Length))));
    }

    public CoreWebView2WebResourceResponse CreateWebResourceResponse(Stream content, int statusCode,
            string reasonPhrase, string headers) => new(content, statusCode, reasonPhrase, headers);

    /// <summary>
    /// The next start uses the same profile, which a running Chromium still locks.
    /// </summary>
    internal void Close() {
        _ = DevTools.SendAsync("Browser.close", "{}");
        if (!browser.WaitForExit(10_000)) browser.Kill();
    }
}

/// <summary>
/// Headless Chromium shows none of these parts, so the flags only hold what the app sets.
/// </summary>
public sealed class CoreWebView2Settings
{
    public bool AreHostObjectsAllowed { get; set; } = true;
    public bool IsWebMessageEnabled { get; set; } = true;
    public bool AreDefaultScriptDialogsEnabled { get; set; } = true;
    public bool AreDevToolsEnabled { get; set; } = true;
    public bool IsStatusBarEnabled { get; set; } = true;
}

/// <summary>
/// The page target of Chromium, attached in flat mode. Events are raised on the UI thread.
/// </summary>
public sealed class CoreWebView2
{
    readonly string target, session;
    /// <summary>
    /// The first pattern pauses every document request, for NavigationStarting.
    /// </summary>
    readonly List<object> patterns = [new { resourceType = "Document" }];
    readonly List<Regex> filters = [];
    readonly Dictionary<string, bool> gestures = [];
    internal event Action<JsonElement>? ScreencastFrame;

    public event EventHandler<CoreWebView2WebResourceRequestedEventArgs>? WebResourceRequested;
    public event EventHandler<CoreWebView2NavigationStartingEventArgs>? NavigationStarting;
    public event EventHandler<CoreWebView2NewWindowRequestedEventArgs>? NewWindowRequested;
    public CoreWebView2Settings Settings { get; } = new();
    public CoreWebView2Environment Environment { get; }

    CoreWebView2(CoreWebView2Environment environment, string target, string session, SynchronizationContext ui) {
        (Environment, this.target, this.session) = (environment, target, session);
        environment.DevTools.Event += (method, from, parameters) => {
            if (from == session || method == "Target.targetCreated")
                ui.Post(_ => Handle(method, parameters), null);
        };
    }

    internal static async Task<CoreWebView2> CreateAsync(CoreWebView2Environment environment) {
        var devTools = environment.DevTools;
        var targets = await devTools.SendAsync("Target.getTargets", "{}");
        var target = targets.GetProperty("targetInfos").EnumerateArray()
            .First(info => info.GetProperty("type").GetString() == "page").GetProperty("targetId").GetString()!;
        var attached = await devTools.SendAsync("Target.attachToTarget",
            JsonSerializer.Serialize(new { targetId = target, flatten = true }));
        var view = new CoreWebView2(environment, target, attached.GetProperty("sessionId").GetString()!,
            SynchronizationContext.Current!);
        await devTools.SendAsync("Target.setDiscoverTargets", "{\"discover\":true}");
        foreach (var domain in new[] { "Page", "Network" }) await view.SendAsync(domain + ".enable");
        await view.SendAsync("Fetch.enable", new { view.patterns });
        return view;
    }

    internal Task<JsonElement> SendAsync(string method, object? parameters = null) =>
        Environment.DevTools.SendAsync(method, JsonSerializer.Serialize(parameters ?? new { }), session);

    public void Navigate(string uri) => _ = SendAsync("Page.navigate", new { url = uri });

    /// <summary>
    /// The result as JSON, and null for undefined or a script that throws, as WebView2 answers.
    /// </summary>
    public async Task<string> ExecuteScriptAsync(string javaScript) {
        var answer = await SendAsync("Runtime.evaluate", new { expression = javaScript, returnByValue = true });
        return answer.TryGetProperty("exceptionDetails", out _) ||
            !answer.GetProperty("result").TryGetProperty("value", out var value) ? "null" : value.GetRawText();
    }

    public async Task<string> CallDevToolsProtocolMethodAsync(string methodName, string parametersAsJson) =>
        (await Environment.DevTools.SendAsync(methodName, parametersAsJson, session)).GetRawText();

    /// <summary>
    /// WebView2's wildcards '*' and '?' mean the same in a Fetch pattern.
    /// </summary>
    public void AddWebResourceRequestedFilter(string uri, CoreWebView2WebResourceContext resourceContext,
            CoreWebView2WebResourceRequestSourceKinds requestSourceKinds) {
        // The context and source kinds are ignored, so every request whose URI matches raises
        // WebResourceRequested; WebView2 raises it only for requests of the given context and
        // source kinds.
        filters.Add(new("^" + Regex.Escape(uri).Replace(@"\*", ".*").Replace(@"\?", ".") + "$"));
        patterns.Add(new { urlPattern = uri });
        _ = SendAsync("Fetch.enable", new { patterns });
    }

    void Handle(string method, JsonElement parameters) {
        string Text(string name) => parameters.GetProperty(name).GetString()!;
        switch (method) {
        case "Network.requestWillBeSent" when parameters.TryGetProperty("type", out var type) &&
                type.GetString() == "Document":
            gestures[Text("requestId")] = parameters.TryGetProperty("hasUserGesture", out var gesture) &&
                gesture.GetBoolean();
            break;
        case "Fetch.requestPaused":
            PausedAsync(parameters);
            break;
        case "Page.windowOpen":
            NewWindowRequested?.Invoke(this, new(Text("url"), parameters.GetProperty("userGesture").GetBoolean()));
            break;
        case "Target.targetCreated":
            // This stand-in has one view, so a window that Chromium opens anyway is closed.
            var info = parameters.GetProperty("targetInfo");
            var id = info.GetProperty("targetId").GetString();
            if (info.GetProperty("type").GetString() == "page" && id != target)
                _ = Environment.DevTools.SendAsync("Target.closeTarget", JsonSerializer.Serialize(new { targetId = id }));
            break;
        case "Page.screencastFrame":
            _ = SendAsync("Page.screencastFrameAck", new { sessionId = parameters.GetProperty("sessionId").GetInt32() });
            ScreencastFrame?.Invoke(parameters);
            break;
        }
    }

    /// <summary>
    /// A main-frame document raises NavigationStarting first; a request that a filter matches then
    /// raises WebResourceRequested and waits for its deferral.
    /// </summary>
    async void PausedAsync(JsonElement parameters) {
        var id = parameters.GetProperty("requestId").GetString();
        var request = new CoreWebView2WebResourceRequest(parameters.GetProperty("request"));
        if (parameters.GetProperty("resourceType").GetString() == "Document" &&
            parameters.GetProperty("frameId").GetString() == target) {
            var network = parameters.TryGetProperty("networkId", out var value) ? value.GetString()! : "";
            gestures.TryGetValue(network, out var gesture);
            gestures.Remove(network);
            var navigation = new CoreWebView2NavigationStartingEventArgs(request.Uri, gesture);
            NavigationStarting?.Invoke(this, navigation);
            if (navigation.Cancel) {
                _ = SendAsync("Fetch.failRequest", new { requestId = id, errorReason = "Aborted" });
                return;
            }
        }
        if (filters.Any(filter => filter.IsMatch(request.Uri))) {
            var args = new CoreWebView2WebResourceRequestedEventArgs(request);
            WebResourceRequested?.Invoke(this, args);
            await args.Completed;
            if (args.Response != null) {
                _ = SendAsync("Fetch.fulfillRequest", args.Response.Fulfill(id));
                return;
            }
        }
        _ = SendAsync("Fetch.continueRequest", new { requestId = id });
    }
}

public sealed class CoreWebView2WebResourceRequest(JsonElement request)
{
    /// <summary>
    /// Uri and Method can only be read here; in WebView2 a handler may also set them, and Content,
    /// to change the request.
    /// </summary>
    public string Uri => request.GetProperty("url").GetString()!;
    public string Method => request.GetProperty("method").GetString()!;
    public CoreWebView2HttpRequestHeaders Headers { get; } = new(request.GetProperty("headers"));
    /// <summary>
    /// Fetch hands the whole body over as base64 entries.
    /// </summary>
    public Stream? Content { get; } = request.TryGetProperty("postDataEntries", out var entries)
        ? new MemoryStream(entries.EnumerateArray().SelectMany(entry =>
            entry.TryGetProperty("bytes", out var bytes) ? bytes.GetBytesFromBase64() : []).ToArray())
        : null;
}

/// <summary>
/// Only lookups are offered; WebView2's header collection also has SetHeader and RemoveHeader.
/// </summary>
public sealed class CoreWebView2HttpRequestHeaders(JsonElement headers)
{
    public bool Contains(string name) => Find(name) != null;
    public string GetHeader(string name) => Find(name) ?? throw new ArgumentException(name);
    string? Find(string name) => headers.EnumerateObject()
        .Where(header => header.Name.Equals(name, StringComparison.OrdinalIgnoreCase))
        .Select(header => header.Value.GetString()).FirstOrDefault();
}

public sealed class CoreWebView2WebResourceResponse(Stream content, int statusCode, string reasonPhrase,
        string headers)
{
    /// <summary>
    /// Fetch.fulfillRequest's parameters; the stream is read to its end and closed, as WebView2 does.
    /// </summary>
    internal object Fulfill(string? requestId) {
        using var body = new MemoryStream();
        using (content) content.CopyTo(body);
        return new {
            requestId, responseCode = statusCode, responsePhrase = reasonPhrase,
            responseHeaders = headers.Split(["\r\n"], StringSplitOptions.RemoveEmptyEntries)
                .Select(line => line.Split([':'], 2))
                .Select(pair => new { name = pair[0].Trim(), value = pair[1].Trim() }),
            body = Convert.ToBase64String(body.ToArray()),
        };
    }
}

/// <summary>
/// Only Dispose ends the wait; WebView2's deferral also has a Complete method that ends it.
/// </summary>
public sealed class CoreWebView2Deferral : IDisposable
{
    internal readonly TaskCompletionSource<bool> Completed = new();
    public void Dispose() => Completed.TrySetResult(true);
}

public sealed class CoreWebView2WebResourceRequestedEventArgs(CoreWebView2WebResourceRequest request) : EventArgs
{
    CoreWebView2Deferral? deferral;
    public CoreWebView2WebResourceRequest Request => request;
    public CoreWebView2WebResourceResponse? Response { get; set; }
    public CoreWebView2Deferral GetDeferral() => deferral = new();
    internal Task Completed => deferral?.Completed.Task ?? Task.CompletedTask;
}

public sealed class CoreWebView2NavigationStartingEventArgs(string uri, bool isUserInitiated) : EventArgs
{
    public string Uri => uri;
    public bool IsUserInitiated => isUserInitiated;
    public bool Cancel { get; set; }
}

/// <summary>
/// There is no NewWindow, Name or GetDeferral here, so a handler cannot place the popup in a view
/// of its own as it can in WebView2.
/// </summary>
public sealed class CoreWebView2NewWindowRequestedEventArgs(string uri, bool isUserInitiated) : EventArgs
{
    public string Uri => uri;
    public bool IsUserInitiated => isUserInitiated;
    /// <summary>
    /// Handled is never read, and every extra page target is closed; WebView2 opens the popup in a
    /// window of its own unless a handler sets Handled.
    /// </summary>
    public bool Handled { get; set; }
}
