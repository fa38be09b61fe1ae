namespace NovusMercatura;

internal static class Program
{
    [STAThread]
    static int Main(string[] args)
    {
        ApplicationConfiguration.Initialize();
        string? smokeReport = null;
        // Smoke mode starts only when the arguments are exactly the flag and a report path.
        if (args is ["--smoke-test", var report])
            smokeReport = Path.GetFullPath(report);
        using var window = new MarketplaceWindow(smokeReport);
        Application.Run(window);
        // Nonzero only when startup or the smoke test threw in smoke mode.
        return window.TestExitCode;
    }
}
