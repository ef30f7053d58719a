/*
 * Sets up the application's styles, icon resources and light/dark theme, and opens the main window
 * on the desktop. Initialize adds the three style sets, registers every icon geometry under its
 * key in Resources, then applies the saved theme. Once the framework is ready, a desktop lifetime
 * gets a MainWindow. Theme changes go through ApplyTheme, which records the choice in CurrentTheme
 * and maps it to a ThemeVariant; SetAndSaveTheme and ToggleLightDarkTheme also persist the choice
 * through AppSettings.
 */
using System;
using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml.Styling;
using Avalonia.Media;
using Avalonia.Styling;
using Avalonia.Themes.Fluent;

namespace JalsaVio
{
    /// <summary>
    /// The user's theme choice; System maps to ThemeVariant.Default, so the operating system
    /// decides.
    /// </summary>
    public enum AppTheme
    {
        System,
        Light,
        Dark
    }

    public class App : Application
    {
        /// <summary>
        /// Holds the last applied choice even when no Application instance exists yet, because
        /// ApplyTheme sets it before its null check.
        /// </summary>
        public static AppTheme CurrentTheme { get; private set; } = AppTheme.System;

        public override void Initialize()
        {
            // Order matters here: styles added later win over earlier ones for the same
            // properties, so the SukiUI theme sits on top of Fluent and the DataGrid styles.
            Styles.Add(new FluentTheme());
            Styles.Add(new StyleInclude(new Uri("avares://TalmeLix Hosts Editor/")) { Source = new Uri("avares://Avalonia.Controls.DataGrid/Themes/Fluent.xaml") });
            Styles.Add(new SukiUI.SukiTheme());
            // Registered before ApplyTheme so windows created afterwards can resolve the keys; a
            // repeated key would replace the earlier geometry.
            foreach (var (key, path) in IconPaths)
            {
                Resources[key] = Geometry.Parse(path);
            }
            ApplyTheme(AppSettings.LoadTheme());
        }

        public override void OnFrameworkInitializationCompleted()
        {
            // Only a classic desktop lifetime gets a main window; other lifetimes start without
            // one.
            if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
            {
                desktop.MainWindow = new MainWindow();
            }
            base.OnFrameworkInitializationCompleted();
        }

        /// <summary>
        /// 切换浅色/深色：跟随系统时按当前实际主题取反，并保存
        /// </summary>
        public static void ToggleLightDarkTheme()
        {
            // Reads the variant actually shown, so in System mode it picks the opposite of what
            // the OS currently gives. With no Current, isDark is false and the result is Dark.
            // After a toggle the choice is Light or Dark, never System.
            bool isDark = Current?.ActualThemeVariant == ThemeVariant.Dark;
            SetAndSaveTheme(isDark ? AppTheme.Light : AppTheme.Dark);
        }

        public static void SetAndSaveTheme(AppTheme theme)
        {
            // Applied before saving, so the window has already changed if saving throws
            // afterwards.
            ApplyTheme(theme);
            AppSettings.SaveTheme(theme);
        }

        private static void ApplyTheme(AppTheme theme)
        {
            CurrentTheme = theme;
            if (Current == null) return;
            // Light and Dark force a variant; System, and any other value, fall back to Default so
            // the platform setting is followed.
            Current.RequestedThemeVariant = theme switch
            {
                AppTheme.Light => ThemeVariant.Light,
                AppTheme.Dark => ThemeVariant.Dark,
                _ => ThemeVariant.Default
            };
        }

        /// <summary>
        /// Icon geometries that the windows look up by key.
        /// </summary>
        private static readonly (string Key, string Path)[] IconPaths =
        {
            ("IconClose", "M19,6.41L17.59,5L12,10.59L6.41,5L5,6.41L10.59,12L5,17.59L6.41,19L12,13.41L17.59,19L19,17.59L13.41,12L19,6.41Z"),
            ("IconDashboard", "M13,3V9H21V3M13,21H21V11H13M3,21H11V15H3M3,13H11V3H3V13Z"),
            ("IconList", "M3,4H21V6H3V4M3,11H21V13H3V11M3,18H21V20H3V18Z"),
            ("IconEdit", "M3,17.25V21H6.75L17.81,9.94L14.06,6.19L3,17.25M20.71,7.04L16.96,3.29L15.13,5.12L18.88,8.87L20.71,7.04Z"),
            ("IconCog", "M12,8A4,4 0 0,1 16,12A4,4 0 0,1 12,16A4,4 0 0,1 8,12A4,4 0 0,1 12,8M10,2H14L14.5,5L17,6.5L20,5.5L22,9L19.5,11V13L22,15L20,18.5L17,17.5L14.5,19L14,22H10L9.5,19L7,17.5L4,18.5L2,15L4.5,13V11L2,9L4,5.5L7,6.5L9.5,5L10,2Z"),
            ("IconInformation", "M11,9H13V7H11M11,17H13V11H11M12,2A10,10 0 0,0 2,12A10,10 0 0,0 12,22A10,10 0 0,0 22,12A10,10 0 0,0 12,2Z"),
            ("IconLogout", "M16,17V14H9V10H16V7L21,12L16,17M14,2A2,2 0 0,1 16,4V6H14V4H5V20H14V18H16V20A2,2 0 0,1 14,22H5A2,2 0 0,1 3,20V4A2,2 0 0,1 5,2H14Z"),
            ("IconPlay", "M8,5.14V19.14L19,12.14L8,5.14Z"),
            ("IconStop", "M18,18H6V6H18V18Z"),
            ("IconCheck", "M21,7L9,19L3.5,13.5L4.91,12.09L9,16.17L19.59,5.59L21,7Z"),
            ("IconTrash", "M19,4H15.5L14.5,3H9.5L8.5,4H5V6H19M6,19A2,2 0 0,0 8,21H16A2,2 0 0,0 18,19V7H6V19Z"),
            ("IconCopy", "M19,21H8V7H19M19,5H8A2,2 0 0,0 6,7V21A2,2 0 0,0 8,23H19A2,2 0 0,0 21,21V7A2,2 0 0,0 19,5M16,1H4A2,2 0 0,0 2,3V17H4V3H16V1Z"),
            ("IconLightning", "M7,2V13H10V22L17,10H13L17,2H7Z"),
            ("IconGlobal", "M12,2A10,10 0 1,0 22,12A10,10 0 0,0 12,2M4,12H20M12,2C9,5 9,19 12,22C15,19 15,5 12,2Z"),
            ("IconEye", "M12,9A3,3 0 1,0 15,12A3,3 0 0,0 12,9M12,4.5C7,4.5 2.73,7.61 1,12C2.73,16.39 7,19.5 12,19.5C17,19.5 21.27,16.39 23,12C21.27,7.61 17,4.5 12,4.5Z"),
            ("IconServer", "M4,1H20V9H4V1M4,11H20V19H4V11M6,4V6H8V4H6M6,14V16H8V14H6Z"),
            ("IconBackupRestore", "M12,3A9,9 0 0,0 3,12H0L4,16L8,12H5A7,7 0 1,1 12,19V21A9,9 0 0,0 12,3M11,8V13L15.25,15.5L16,14.25L12.5,12.17V8H11Z"),
            ("IconFolder", "M10,4H4C2.89,4 2,4.89 2,6V18A2,2 0 0,0 4,20H20A2,2 0 0,0 22,18V8C22,6.89 21.1,6 20,6H12L10,4Z"),
            ("IconReset", "M12,4V1L8,5L12,9V6A6,6 0 1,1 6,12H4A8,8 0 1,0 12,4Z"),
            ("IconRefresh", "M17.65,6.35A8,8 0 1,0 19.73,14H17.65A6,6 0 1,1 12,6C13.66,6 15.14,6.69 16.22,7.78L13,11H20V4L17.65,6.35Z"),
            ("IconSave", "M15,9H5V5H15M12,19A3,3 0 0,1 9,16A3,3 0 0,1 12,13A3,3 0 0,1 15,16A3,3 0 0,1 12,19M17,3H5A2,2 0 0,0 3,5V19A2,2 0 0,0 5,21H19A2,2 0 0,0 21,19V7L17,3Z"),
            ("IconAdd", "M19,13H13V19H11V13H5V11H11V5H13V11H19V13Z"),
        };
    }
}
