/*
 * Creates the main window and provides its startup steps, title bar handling, toasts and dialogs.
 * The constructor binds the view model, wires page and window events, and defers the rest to
 * OnLoaded. The helpers here check the IP region database, load the ad and count it down, and
 * connect the search list. Toasts and the copyable text dialog both go through managers on the
 * same view model, and CreateImageFromHex turns hex-encoded PNG text into bitmaps for the ad and
 * the menu icons.
 */
using System;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using IP2Region.Net.XDB;
using SukiUI.Controls;

namespace JalsaVio
{
    public enum MessageBoxType
    {
        Info,
        Error,
        Question
    }

    public partial class MainWindow : SukiWindow
    {
        private readonly MainWindowViewModel _viewModel = new();
        private ObservableCollection<NetworkData> Items = new();
        private ObservableCollection<Domain_> Domains = new();
        /// <summary>
        /// One collection shared by the search list, the bulk page and the menu builder, which
        /// clears and refills it.
        /// </summary>
        private readonly ObservableCollection<SearchItem> AllSearchItems = new();
        private ContextMenu? contextMenu;
        private bool _isReturningFromContextMenu;
        private int searchStartIndex;

        public MainWindow()
        {
            InitializeComponent();
            DataContext = _viewModel;
            HostsEditorPageInstance.Attach(this);
            AboutPageInstance.AboutButton.Click += About_;
            MainSideMenu.SelectionChanged += MainSideMenu_SelectionChanged;
            TextInput += OnMainWindowTextInput;
            // Work that needs the loaded window is deferred to OnLoaded.
            Loaded += (_, _) => OnLoaded();
        }

        /// <summary>
        /// 检查 IP 归属地数据库：缺失或无法打开时提示并退出
        /// </summary>
        private async Task check_ip2region()
        {
            string xdb_path = Path.Combine(AppContext.BaseDirectory, "ip2region.xdb");
            try
            {
                // A test lookup forces the database to be opened and read. Any exception shows the
                // path and message, then the process exits with code 0.
                new IpLocationService(xdb_path, CachePolicy.Content).GetLocationByIp("127.0.0.1");
            }
            catch (Exception ex)
            {
                string ip2region_error = $"IP归属地数据库读取失败,请重新安装!\nFailed to load the IP region database, please reinstall!\n{xdb_path}\n{ex.Message}";
                await ShowMessageBoxAsync(ip2region_error, MessageBoxType.Error);
                Environment.Exit(0);
            }
        }

        /// <summary>
        /// 广告：规则库 [talmelix] 的 ad_img（十六进制 PNG）和 ad_url，没有时保留内置图片
        /// </summary>
        private Task Load_AD()
        {
            // With no ad_img, or hex that doesn't decode to an image, the built-in image stays and
            // ad_url is left unchanged.
            Bitmap? ad_image = CreateImageFromHex(IniParser.ini_load("talmelix", "ad_img"));
            if (ad_image != null)
            {
                MyImage.Source = ad_image;
                rules_.ad_url = IniParser.ini_load("talmelix", "ad_url");
            }
            return Task.CompletedTask;
        }

        /// <summary>
        /// 广告倒计时：进度条从 100 走到 0 后隐藏广告
        /// </summary>
        private async void StartAdCountdownAsync()
        {
            const int steps = 100;
            const int totalMs = 8000;
            // Counting 100 down to 0 takes 101 steps of 8000 / 100 = 80 ms, about 8.1 seconds. The
            // loop stops early once the close button hides the overlay.
            for (int i = steps; i >= 0 && AdOverlay.IsVisible; i--)
            {
                AdCountdownProgress.Value = i;
                await Task.Delay(totalMs / steps);
            }
            AdOverlay.IsVisible = false;
        }

        private void AdCloseButton_Click(object? sender, RoutedEventArgs e)
        {
            AdOverlay.IsVisible = false;
        }

        private Task AfterMenuInitAsync()
        {
            // The list starts with every rule; filtering later replaces ItemsSource with a new
            // list.
            SourceList.ItemsSource = AllSearchItems;
            BulkModePageInstance.LoadSearchItems(AllSearchItems);
            return Task.CompletedTask;
        }

        private Task AfterLoadedAsync()
        {
            // This toggles visibility, so it opens the search list only if the list is hidden at
            // that point.
            Search_Show_Clicked(null, null);
            return Task.CompletedTask;
        }

        // ==================== 窗口标题栏 ====================
        private void OnTitleBarPointerPressed(object? sender, PointerPressedEventArgs e)
        {
            // Only the left button acts: a double click maximizes or restores, and a single press
            // starts a window drag.
            if (!e.GetCurrentPoint(this).Properties.IsLeftButtonPressed) return;
            if (e.ClickCount == 2)
            {
                Title_Max(sender, e);
                return;
            }
            BeginMoveDrag(e);
        }

        private void Title_Min(object? sender, PointerPressedEventArgs e)
        {
            WindowState = WindowState.Minimized;
            // Marked handled so the press doesn't bubble on to parent handlers.
            e.Handled = true;
        }

        private void Title_Max(object? sender, PointerPressedEventArgs e)
        {
            bool maximize = WindowState != WindowState.Maximized;
            WindowState = maximize ? WindowState.Maximized : WindowState.Normal;
            // The button geometry is swapped to match the new state.
            MaxRestoreIcon.Data = Geometry.Parse(maximize
                ? "M4,8H8V4H20V16H16V20H4V8M16,8V14H18V6H10V8H16M6,12V18H14V12H6Z"
                : "M4,4H20V20H4V4M6,6V18H18V6H6Z");
            e.Handled = true;
        }

        private void Title_Close(object? sender, PointerPressedEventArgs e)
        {
            e.Handled = true;
            Close();
        }

        private void OnMinimizeButtonClick(object? sender, RoutedEventArgs e)
        {
            WindowState = WindowState.Minimized;
        }

        private void OnCloseButtonClick(object? sender, RoutedEventArgs e)
        {
            Close();
        }

        // ==================== 提示与对话框 ====================
        public Task<bool> ShowMessageBoxAsync(string message, MessageBoxType type)
        {
            return CustomMessageBox.Show(message, type);
        }

        public void ShowToast(string title, string content, bool isError = false, int seconds = 3)
        {
            _viewModel.ToastManager.Show(title, content, isError, TimeSpan.FromSeconds(seconds));
        }

        /// <summary>
        /// 显示可选择复制的文本（链接、路径、hosts 行），带复制和关闭按钮
        /// </summary>
        public Task ShowCopyableTextDialogAsync(string title, string message, string text)
        {
            // The returned task completes only when Close is pressed; copying leaves the dialog
            // open.
            var closed = new TaskCompletionSource();
            bool isZH = language_.language == "ZH";
            var copyButton = new Button { Content = isZH ? "复制" : "Copy", Classes = { "Accent" } };
            var closeButton = new Button { Content = isZH ? "关闭" : "Close" };
            var panel = new StackPanel { Spacing = 12, MaxWidth = 560 };
            panel.Children.Add(new TextBlock { Text = title, FontSize = 16, FontWeight = FontWeight.Bold });
            panel.Children.Add(new TextBlock { Text = message, TextWrapping = TextWrapping.Wrap });
            panel.Children.Add(new TextBox { Text = text, IsReadOnly = true, TextWrapping = TextWrapping.Wrap, AcceptsReturn = true });
            panel.Children.Add(new StackPanel
            {
                Orientation = Orientation.Horizontal,
                HorizontalAlignment = HorizontalAlignment.Right,
                Spacing = 10,
                Children = { copyButton, closeButton }
            });
            copyButton.Click += async (_, _) =>
            {
                // Only a successful copy shows a toast; a failed copy shows nothing.
                if (await ClipboardHelper.SetTextAsync(GetTopLevel(this), text))
                    ShowToast(isZH ? "成功" : "Success", isZH ? "已复制到剪贴板" : "Copied to the clipboard");
            };
            closeButton.Click += (_, _) =>
            {
                _viewModel.DialogManager.Dismiss();
                // TrySetResult tolerates a second click on Close after the task has already
                // completed.
                closed.TrySetResult();
            };
            // Posting queues the show on the UI thread, so the method returns its task before the
            // dialog appears.
            Dispatcher.UIThread.Post(() => _viewModel.DialogManager.Show(panel));
            return closed.Task;
        }

        /// <summary>
        /// 写入失败时显示本应写入的 hosts 行，便于手动复制
        /// </summary>
        private Task ShowWriteFailedDialogAsync(string title, string message, string ip, string[] domains)
        {
            // Blank domains are skipped. For domains ["a", " ", "b"] the text has two lines, "IP a
            // #UHE" and "IP b #UHE", with IP replaced by the given address.
            string lines = string.Join(Environment.NewLine, domains.Where(d => !string.IsNullOrWhiteSpace(d)).Select(d => $"{ip} {d} #UHE"));
            return ShowCopyableTextDialogAsync(title, message, lines);
        }

        /// <summary>
        /// 十六进制 PNG 转图片，空或无效时返回 null
        /// </summary>
        private static Bitmap? CreateImageFromHex(string hex)
        {
            try
            {
                // Empty text gives null without parsing. Odd-length or non-hex text makes
                // FromHexString throw, and non-image bytes make Bitmap throw; both end in the
                // catch below.
                return string.IsNullOrEmpty(hex) ? null : new Bitmap(new MemoryStream(Convert.FromHexString(hex.Trim())));
            }
            catch (Exception)
            {
                return null;
            }
        }
    }
}
