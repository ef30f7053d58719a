using System;
using System.IO;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Linq;
using System.Reflection;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Input;
using Avalonia.Input.Raw;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using Avalonia.Headless;
using Avalonia.Threading;
using JalsaVio;
using TalmeLix.Tests;
using Xunit;

[assembly: AvaloniaTestApplication(typeof(TestApp))]
[assembly: CollectionBehavior(DisableTestParallelization = true)]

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

    /// <summary>The desktop lifetime whose MainWindow owns the program's message boxes.</summary>
    public static readonly ClassicDesktopStyleApplicationLifetime Lifetime = new();

    public static AppBuilder BuildAvaloniaApp() =>
        AppBuilder.Configure<DesktopApp>().UseHeadless(new AvaloniaHeadlessPlatformOptions());

    /// <summary>The program's App under a desktop lifetime, as the program runs it.</summary>
    private class DesktopApp : App
    {
        public DesktopApp() => ApplicationLifetime = Lifetime;
    }

    public static async Task<T> WaitFor<T>(Func<T?> value) where T : class
    {
        T? found = null;
        await WaitUntil(() => (found = value()) != null);
        return found!;
    }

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

/// <summary>
/// Drives the program's real MainWindow: start, clicks on its buttons, its handlers as the window
/// registers them, and its message boxes.
/// </summary>
public static class Ui
{
    private const BindingFlags Any = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static;

    /// <summary>
    /// A fresh settings file in English, then the window started as the program starts it, until
    /// the rules have loaded and the standard page shows.
    /// </summary>
    public static async Task<MainWindow> Start()
    {
        RequireStubs();
        foreach (var box in OpenBoxes.ToList()) box.Close();
        AppSettings.DeleteConfigFile();
        AppSettings.SaveLanguage("EN");
        var window = new MainWindow();
        TestApp.Lifetime.MainWindow = window;
        window.Show();
        await TestApp.WaitUntil(() => window.ContextMenu != null && window.RuleLibraryContainer.IsVisible);
        return window;
    }

    /// <summary>A left-button press on the window, for the handlers of PointerPressed.</summary>
    public static PointerPressedEventArgs Press(Window window) =>
        new(window, new Avalonia.Input.Pointer(Avalonia.Input.Pointer.GetNextFreeId(), PointerType.Mouse, true), window, default, 0,
            new PointerPointProperties(RawInputModifiers.LeftMouseButton, PointerUpdateKind.LeftButtonPressed), KeyModifiers.None);

    /// <summary>Hosts writes and the rules server are only safe and there inside stubs/with-stubs.sh.</summary>
    public static void RequireStubs() =>
        Assert.True(File.Exists("/etc/ssl/certs/talmelix-ruleserver-ca.pem"), "run the tests inside stubs/with-stubs.sh");

    public static void Click(Button button) => button.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));

    public static object? Call(object target, string method, params object?[] args) =>
        target.GetType().GetMethod(method, Any)!.Invoke(target, args);

    public static T Field<T>(object target, string name) => (T)target.GetType().GetField(name, Any)!.GetValue(target)!;

    public static MainWindowViewModel Model(MainWindow window) => Field<MainWindowViewModel>(window, "_viewModel");

    /// <summary>Loads a rule as a pick in the rule library does.</summary>
    public static void LoadRule(MainWindow window, int id) => Call(window, "Menu_Execute_Click", id);

    public static void SelectIp(MainWindow window, string ip) =>
        window.Listbox_1.SelectedItem = Model(window).Items.First(item => item.IP == ip);

    private static readonly System.Collections.Generic.List<CustomMessageBox> OpenBoxes = new();

    static Ui()
    {
        Window.WindowOpenedEvent.AddClassHandler<CustomMessageBox>((box, _) => OpenBoxes.Add(box));
        Window.WindowClosedEvent.AddClassHandler<CustomMessageBox>((box, _) => OpenBoxes.Remove(box));
    }

    /// <summary>An open message box that fits, or null.</summary>
    public static CustomMessageBox? OpenBox(Func<CustomMessageBox, bool> fits) => OpenBoxes.FirstOrDefault(fits);

    public static string Text(this CustomMessageBox box) => box.FindControl<TextBlock>("TxtMessage")!.Text!;

    /// <summary>The program's message box once it shows.</summary>
    public static async Task<CustomMessageBox> MessageBox(Window owner)
    {
        await TestApp.WaitUntil(() => OpenBoxes.Any());
        return OpenBoxes.First();
    }


    public static void Answer(CustomMessageBox box, string button) =>
        Click(box.FindControl<StackPanel>("ButtonPanel")!.Children.OfType<Button>().First(b => (string?)b.Content == button));

    public static async Task<string> Toast(MainWindow window)
    {
        await TestApp.WaitUntil(() => Model(window).ToastManager.Toasts.Any());
        return Model(window).ToastManager.Toasts.Last().Content;
    }

    /// <summary>The text of the copyable dialog now shown.</summary>
    public static async Task<string> DialogText(MainWindow window)
    {
        await TestApp.WaitUntil(() => Model(window).DialogManager.IsDialogOpen);
        return Model(window).DialogManager.CurrentContent!.GetLogicalDescendants().OfType<TextBox>().First().Text!;
    }

    public static string Hosts() => File.ReadAllText("/etc/hosts");
}

/// <summary>/etc/hosts bind-mounted read-only until disposed (root ignores file modes).</summary>
public sealed class ReadOnlyHosts : IDisposable
{
    public ReadOnlyHosts() => Run("mount --bind /etc/hosts /etc/hosts && mount -o remount,ro,bind /etc/hosts");
    public void Dispose() => Run("umount /etc/hosts");
    private static void Run(string command) => System.Diagnostics.Process.Start("bash", new[] { "-c", command })!.WaitForExit();
}
