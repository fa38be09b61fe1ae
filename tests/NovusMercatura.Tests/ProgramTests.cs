/*
 * Each test copies the build folder to a fresh temporary folder and may write a backend.json
 * there. It then runs NovusMercatura.exe under mono with --smoke-test and a report path. Finally
 * it checks the exit code, the report's text and the captured screenshots. The assembly attribute
 * makes the tests run one after another.
 */
using System.Diagnostics;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace NovusMercatura.Tests;

/// <summary>
/// Runs NovusMercatura.exe as users start it, from a copy of its folder with the given backend.json.
/// </summary>
public class ProgramTests
{
    internal static (int Code, string Report, string Folder) RunSmokeTest(string? backend = null) {
        var folder = Path.Combine(Path.GetTempPath(), "novus-" + Guid.NewGuid().ToString("N"));
        // Each run gets its own copy, so its backend.json and its outputs leave the build folder
        // as it was.
        Process.Start("cp", $"-r \"{AppContext.BaseDirectory}\" \"{folder}\"").WaitForExit();
        if (backend != null) File.WriteAllText(Path.Combine(folder, "backend.json"), backend);
        var report = Path.Combine(folder, "report.txt");
        using var app = Process.Start(new ProcessStartInfo("mono",
            $"\"{Path.Combine(folder, "NovusMercatura.exe")}\" --smoke-test \"{report}\"") {
            UseShellExecute = false,
            EnvironmentVariables = { ["NOVUS_CAPTURE_SCREENSHOTS"] = "1" },
        })!;
        // A run longer than two minutes fails the test instead of hanging it; the report is read
        // only after the app has exited.
        Assert.True(app.WaitForExit(120_000), "the app did not exit");
        return (app.ExitCode, File.ReadAllText(report), folder);
    }

    [Fact]
    public void SmokeTestWalksTheScreensAndCapturesThem() {
        var (code, report, folder) = RunSmokeTest();
        Assert.Equal(0, code);
        Assert.StartsWith("PASS:", report);
        Assert.True(File.Exists(Path.Combine(folder, "windows-prelaunch.png")));
        Assert.True(File.Exists(Path.Combine(folder, "windows-market.png")));
    }

    [Fact]
    public void SmokeTestReportsAnInvalidEndpoint() {
        var (code, report, _) = RunSmokeTest("{\"endpoint\": \"http://localhost:8443/novus.php\"}");
        Assert.Equal(1, code);
        Assert.Contains("InvalidDataException", report);
    }
}
