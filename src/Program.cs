/*
 * Hands the arguments to ClipboardHelper.ParseOriginalUserFromArgs first. It then builds Avalonia
 * with platform detection and trace logging and runs the classic desktop lifetime.
 */
using System;
using Avalonia;

namespace JalsaVio
{
    internal static class Program
    {
        [STAThread]
        public static void Main(string[] args)
        {
            ClipboardHelper.ParseOriginalUserFromArgs(args);
            BuildAvaloniaApp().StartWithClassicDesktopLifetime(args);
        }

        public static AppBuilder BuildAvaloniaApp()
            => AppBuilder.Configure<App>()
                .UsePlatformDetect()
                .LogToTrace();
    }
}
