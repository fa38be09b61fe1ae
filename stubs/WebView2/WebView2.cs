// Stands in for the WebView2 WinForms control: it paints Chromium's screencast and forwards clicks.
using System.Text.Json;
using Microsoft.Web.WebView2.Core;

namespace Microsoft.Web.WebView2.WinForms;

public class WebView2 : Control
{
    Image? frame;
    CoreWebView2? view;

    /// <summary>
    /// Only the control's BackColor changes, and the page's background stays as Chromium draws it;
    /// in WebView2 this colour shows behind a transparent page.
    /// </summary>
    public Color DefaultBackgroundColor { get => BackColor; set => BackColor = value; }
    public CoreWebView2 CoreWebView2 => view!;

    public async Task EnsureCoreWebView2Async(CoreWebView2Environment? environment = null) {
        view = await CoreWebView2.CreateAsync(environment ?? await CoreWebView2Environment.CreateAsync());
        view.ScreencastFrame += parameters => {
            frame?.Dispose();
            frame = Image.FromStream(new MemoryStream(parameters.GetProperty("data").GetBytesFromBase64()));
            Invalidate();
        };
        await FitAsync();
        await view.SendAsync("Page.startScreencast", new { format = "png" });
    }

    /// <summary>
    /// Chromium's page takes the control's size, so a frame's pixels match the control's. Headless
    /// Chromium still counts a frame of browser chrome around the page into its window's size.
    /// </summary>
    async Task FitAsync() {
        var window = await view!.SendAsync("Browser.getWindowForTarget");
        var chrome = JsonDocument.Parse(await view.ExecuteScriptAsync(
            "[outerWidth - innerWidth, outerHeight - innerHeight]")).RootElement;
        await view.SendAsync("Browser.setWindowBounds", new {
            windowId = window.GetProperty("windowId").GetInt32(),
            bounds = new { width = Width + chrome[0].GetInt32(), height = Height + chrome[1].GetInt32() },
        });
    }

    protected override void OnSizeChanged(EventArgs e) {
        base.OnSizeChanged(e);
        if (view != null) _ = FitAsync();
    }

    protected override void OnPaint(PaintEventArgs e) {
        base.OnPaint(e);
        if (frame != null) e.Graphics.DrawImage(frame, 0, 0, frame.Width, frame.Height);
    }

    /// <summary>
    /// Only a left click reaches the page, as a press and a release at one point; WebView2 passes
    /// on every mouse, wheel and key input.
    /// </summary>
    protected override void OnMouseClick(MouseEventArgs e) {
        base.OnMouseClick(e);
        if (view == null || e.Button != MouseButtons.Left) return;
        foreach (var type in new[] { "mousePressed", "mouseReleased" })
            _ = view.SendAsync("Input.dispatchMouseEvent", new { type, x = e.X, y = e.Y, button = "left", clickCount = 1 });
    }

    protected override void Dispose(bool disposing) {
        if (disposing) {
            view?.Environment.Close();
            frame?.Dispose();
        }
        base.Dispose(disposing);
    }
}
