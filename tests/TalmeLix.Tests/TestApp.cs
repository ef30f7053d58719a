using System;
using System.IO;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Headless;
using Avalonia.Threading;
using JalsaVio;
using TalmeLix.Tests;

[assembly: AvaloniaTestApplication(typeof(TestApp))]

namespace TalmeLix.Tests;

/// <summary>
/// The program's own App on the headless platform. The settings file goes to a fresh home folder,
/// so a test run never touches the user's own settings.
/// </summary>
public static class TestApp
{
    [ModuleInitializer]
    internal static void UseTestHome()
    {
        string home = Path.Combine(Path.GetTempPath(), "talmelix-tests-" + Environment.ProcessId);
        Directory.CreateDirectory(home);
        Environment.SetEnvironmentVariable("HOME", home);
    }

    public static AppBuilder BuildAvaloniaApp() =>
        AppBuilder.Configure<App>().UseHeadless(new AvaloniaHeadlessPlatformOptions());

    /// <summary>
    /// Runs the UI jobs until the condition holds, failing after the timeout.
    /// </summary>
    public static async Task WaitUntil(Func<bool> condition, int timeoutMs = 20000)
    {
        var deadline = DateTime.Now.AddMilliseconds(timeoutMs);
        while (!condition())
        {
            if (DateTime.Now > deadline) throw new TimeoutException("condition not met");
            Dispatcher.UIThread.RunJobs();
            await Task.Delay(20);
        }
    }
}
