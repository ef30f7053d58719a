/*
 * Builds the about view in code. It shows an icon, the name and version, a loading line with a
 * 0–100 progress bar for the rule library, and an About button. RefreshLanguageUI switches the
 * texts between Chinese and English.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Avalonia.Threading;

namespace JalsaVio.Views;

/// <summary>
/// 关于页：程序名称和版本、规则库加载进度、关于按钮
/// </summary>
public class AboutPage : UserControl
{
    /// <summary>
    /// Internal and given no Click handler in this class, so the owner decides what pressing it
    /// does.
    /// </summary>
    internal readonly Button AboutButton;
    private readonly TextBlock _loadingText;
    private readonly ProgressBar _loadingProgress;

    public AboutPage()
    {
        _loadingText = new TextBlock { HorizontalAlignment = HorizontalAlignment.Center };
        // A dynamic resource binding, so the text colour follows theme changes.
        _loadingText.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension("SukiLowText"));
        _loadingProgress = new ProgressBar { Minimum = 0, Maximum = 100, Width = 300, Height = 6 };
        AboutButton = new Button { HorizontalAlignment = HorizontalAlignment.Center, Padding = new Thickness(20, 8, 20, 8) };
        AboutButton.Classes.Add("Flat");
        AboutButton.Classes.Add("Accent");

        var panel = new StackPanel { Spacing = 14, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
        using var iconStream = AssetLoader.Open(new Uri("avares://TalmeLix Hosts Editor/Assets/UHE_icon.png"));
        panel.Children.Add(new Image
        {
            Source = new Bitmap(iconStream),
            Width = 96,
            Height = 96
        });
        panel.Children.Add(new TextBlock { Text = "TalmeLix Hosts Editor", FontSize = 24, FontWeight = FontWeight.Bold, HorizontalAlignment = HorizontalAlignment.Center });
        panel.Children.Add(new TextBlock { Text = CurrentVersion, HorizontalAlignment = HorizontalAlignment.Center });
        panel.Children.Add(_loadingText);
        panel.Children.Add(_loadingProgress);
        panel.Children.Add(AboutButton);
        Content = panel;
        // Called last because the loading text and the button have no content until this sets it
        // for the current language.
        RefreshLanguageUI();
    }

    /// <summary>
    /// 规则库下载进度（0-100）
    /// </summary>
    public void UpdateProgress(double percent)
    {
        // Posted to the UI thread, so the rule download can report progress from any thread.
        Dispatcher.UIThread.Post(() => _loadingProgress.Value = percent);
    }

    public void HideLoading()
    {
        // Unlike UpdateProgress this sets the controls directly, so it must be called on the UI
        // thread.
        _loadingText.IsVisible = false;
        _loadingProgress.IsVisible = false;
    }

    public void RefreshLanguageUI()
    {
        // Any language other than "ZH" gets English.
        bool isZH = language_.language == "ZH";
        _loadingText.Text = isZH ? "正在加载规则库..." : "Loading rules...";
        AboutButton.Content = isZH ? "关于" : "About";
    }
}
