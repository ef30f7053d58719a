/*
 * Loads persisted settings into this page's combo boxes and toggle, labels everything in Chinese
 * or English, and writes each user change back through AppSettings. Every time the page enters the
 * visual tree, InitializeSelections and then RefreshLanguageUI run, and both raise _isInitializing
 * so their own selection changes are not saved again. The language, icon-size, clear-hosts and
 * reset actions reach the host through VisualRoot as MainWindow, and most of their work is skipped
 * when the page is not hosted in one. On macOS a tunnelling pointer-release handler keeps an open
 * drop-down from closing unless the release lands on one of its items.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using JalsaVio.Views;

namespace JalsaVio.Views;

public partial class SettingsPage : UserControl
{
    /// <summary>
    /// Starts true, so every SelectionChanged or toggle handler ignores events raised before the
    /// first InitializeSelections has finished, including any raised while InitializeComponent
    /// builds the controls.
    /// </summary>
    private bool _isInitializing = true;

    public SettingsPage()
    {
        InitializeComponent();
        
        // Runs on every attach, not just the first, so returning to the page re-reads saved values
        // and the current language. Selections are set first because RefreshLanguageUI re-selects
        // the theme and icon-size items it has just relabelled.
        AttachedToVisualTree += (s, e) => 
        {
            InitializeSelections();
            RefreshLanguageUI();
        };

        if (System.Runtime.InteropServices.RuntimeInformation.IsOSPlatform(System.Runtime.InteropServices.OSPlatform.OSX))
        {
            // The tunnel strategy lets ComboBox_PointerReleased see the release before the
            // ComboBox and its items do, so it can mark the event handled before they act on it.
            LanguageComboBox.AddHandler(PointerReleasedEvent, ComboBox_PointerReleased, RoutingStrategies.Tunnel);
            ThemeComboBox.AddHandler(PointerReleasedEvent, ComboBox_PointerReleased, RoutingStrategies.Tunnel);
            DelayModeComboBox.AddHandler(PointerReleasedEvent, ComboBox_PointerReleased, RoutingStrategies.Tunnel);
            Phase1ThreadComboBox.AddHandler(PointerReleasedEvent, ComboBox_PointerReleased, RoutingStrategies.Tunnel);
            Phase2ThreadComboBox.AddHandler(PointerReleasedEvent, ComboBox_PointerReleased, RoutingStrategies.Tunnel);
            BackupRetentionComboBox.AddHandler(PointerReleasedEvent, ComboBox_PointerReleased, RoutingStrategies.Tunnel);
            MenuIconSizeComboBox.AddHandler(PointerReleasedEvent, ComboBox_PointerReleased, RoutingStrategies.Tunnel);
        }
    }

    /// <summary>
    /// 从设置加载各控件的选中状态。
    /// </summary>
    public void InitializeSelections()
    {
        // Set even when already true, because ResetSettingsButton_Click calls this after the flag
        // has been cleared.
        _isInitializing = true;
        try
        {
            // 1. 语言
            LanguageComboBox.SelectedIndex = language_.language == "EN" ? 1 : 0;

            // 2. 外观
            ThemeComboBox.SelectedIndex = App.CurrentTheme switch
            {
                AppTheme.Light => 1,
                AppTheme.Dark => 2,
                _ => 0
            };

            // 3. 延迟模式
            string delayMode = AppSettings.LoadDelayMode();
            // Any stored mode other than "ICMP" shows index 0, which the handler saves as "TCP".
            DelayModeComboBox.SelectedIndex = delayMode == "ICMP" ? 1 : 0;

            // 4. 阶段1线程数
            int p1 = AppSettings.LoadBulkPhase1ThreadCount();
            // Inverse of Phase1ThreadComboBox_SelectionChanged, which saves SelectedIndex + 1.
            Phase1ThreadComboBox.SelectedIndex = p1 - 1; // 1->0, 2->1, ..., 10->9

            // 5. 阶段2线程数
            int p2 = AppSettings.LoadBulkPhase2ThreadCount();
            Phase2ThreadComboBox.SelectedIndex = p2 - 1;

            // 6. 自动备份
            AutoBackupToggle.IsChecked = AppSettings.LoadAutoBackupHosts();

            // 7. 备份保留数量
            int count = AppSettings.LoadBackupRetentionCount();
            // Integer division then clamping: 30 gives 2 (the 30 item), 25 gives 1 (shows 20), 5
            // gives -1 clamped to 0 (shows 10), 150 gives 14 clamped to 9 (shows 100). The save
            // handler only writes multiples of 10 from 10 to 100, so only those round-trip
            // exactly.
            int retentionIndex = (count / 10) - 1;
            BackupRetentionComboBox.SelectedIndex = System.Math.Clamp(retentionIndex, 0, 9);

            // 8. 菜单图标尺寸
            int iconSize = AppSettings.LoadMenuIconSize();
            // Only exactly 16 selects the small item; any other stored size shows Large, and
            // saving index 0 writes 32.
            MenuIconSizeComboBox.SelectedIndex = (iconSize == 16) ? 1 : 0;
        }
        finally
        {
            // In a finally block, so a throwing load call still re-enables the handlers and later
            // user changes are saved.
            _isInitializing = false;
        }
    }

    public void RefreshLanguageUI()
    {
        // Every value other than "ZH" gets the English texts.
        bool isZH = language_.language == "ZH";
        
        // 标题
        CategoryUIText.Text = isZH ? "界面设置" : "Interface";
        CategoryPerformanceText.Text = isZH ? "性能设置" : "Performance";
        CategoryBackupText.Text = isZH ? "备份设置" : "Backup";
        CategoryAdvancedText.Text = isZH ? "高级设置" : "Advanced";

        LanguageTitleText.Text = isZH ? "语言 / Language" : "Language";
        ThemeTitleText.Text = isZH ? "外观设置" : "Appearance";
        DelayModeTitleText.Text = isZH ? "延迟检测模式" : "Latency Test Mode";
        Phase1ThreadTitleText.Text = isZH ? "批量处理 阶段1 线程数" : "Bulk Phase 1 Thread Count";
        Phase2ThreadTitleText.Text = isZH ? "批量处理 阶段2 线程数" : "Bulk Phase 2 Thread Count";
        AutoBackupTitleText.Text = isZH ? "自动备份 Hosts" : "Auto Backup Hosts";
        BackupRetentionTitleText.Text = isZH ? "备份保留数量" : "Backup Retention Count";
        OpenBackupDirTitleText.Text = isZH ? "打开备份目录" : "Open Backup Directory";
        ClearHostsTitleText.Text = isZH ? "清除所有 Hosts 规则" : "Clear All Hosts Rules";
        ResetSettingsTitleText.Text = isZH ? "重置所有设置" : "Reset All Settings";

        // 描述
        ThemeHintText.Text = isZH ? "选择应用的外观主题模式" : "Select the application's appearance theme";
        DelayModeHintText.Text = isZH ? "设置延迟检测所使用的网络协议" : "Set the network protocol for latency testing";
        Phase1ThreadHintText.Text = isZH ? "延迟检测 & SSL验证的并发数 (建议值:1-3)" : "Concurrency for delay check & SSL verification (Recommended: 1-3)";
        Phase2ThreadHintText.Text = isZH ? "测速阶段下载并发数 (建议值:1-3)" : "Download concurrency for speed test (Recommended: 1-3)";
        AutoBackupHintText.Text = isZH ? "每次修改前自动创建 hosts 备份" : "Auto create hosts backup before each modification";
        BackupRetentionHintText.Text = isZH ? "保留最近 N 个备份文件" : "Keep the most recent N backup files";
        OpenBackupDirHintText.Text = isZH ? "在文件管理器中查看备份文件 (Hosts目录\\hosts_UHE_Backup)" : "View backup files in file manager (Hosts directory\\hosts_UHE_Backup)";
        ClearHostsHintText.Text = isZH ? "清除 hosts 文件中由本程序添加的所有规则" : "Clear all rules added by this program in hosts file";
        ResetSettingsHintText.Text = isZH ? "删除配置文件，恢复默认设置" : "Delete config file, restore default settings";
        MenuIconSizeTitleText.Text = isZH ? "菜单图标尺寸" : "Menu Icon Size";
        MenuIconSizeHintText.Text = isZH ? "右键菜单和当前规则的图标大小，搜索列表需重启生效" : "Icon size for context menu and current rule, search list requires restart";

        // 菜单图标尺寸 ComboBox
        MenuIconSizeLargeItem.Content = isZH ? "大 (32x32)" : "Large (32x32)";
        MenuIconSizeSmallItem.Content = isZH ? "小 (16x16)" : "Small (16x16)";

        // 主题选项
        ThemeSystemItem.Content = isZH ? "跟随系统 (Auto)" : "Follow System (Auto)";
        ThemeLightItem.Content = isZH ? "浅色 (Light)" : "Light";
        ThemeDarkItem.Content = isZH ? "深色 (Dark)" : "Dark";

        // 按钮文本
        OpenBackupDirButton.Content = isZH ? "打开目录" : "Open Directory";
        ClearHostsButton.Content = isZH ? "清除规则" : "Clear Rules";
        ResetSettingsButton.Content = isZH ? "重置设置" : "Reset Settings";
        
        // 刷新下拉框显示
        bool prevInit = _isInitializing;
        _isInitializing = true;
        try
        {
            int themeIdx = ThemeComboBox.SelectedIndex;
            // Re-assigning the same index would raise no change, so the index is cleared and
            // restored to make the closed ComboBox redraw the selected item with its new Content.
            // The raised flag stops the theme handler from re-saving and the icon-size handler
            // from rebuilding the context menu.
            ThemeComboBox.SelectedIndex = -1;
            ThemeComboBox.SelectedIndex = themeIdx;
            
            int iconSizeIdx = MenuIconSizeComboBox.SelectedIndex;
            MenuIconSizeComboBox.SelectedIndex = -1;
            MenuIconSizeComboBox.SelectedIndex = iconSizeIdx;
        }
        finally
        {
            _isInitializing = prevInit;
        }
    }

    private void LanguageComboBox_SelectionChanged(object? sender, SelectionChangedEventArgs e)
    {
        // Also skips programmatic changes made while the flag is raised.
        if (_isInitializing) return;
        
        int index = LanguageComboBox.SelectedIndex;
        // Index 0 means Chinese; every other index, including -1, means English.
        string lang = (index == 0) ? "ZH" : "EN";
        
        // 切换语言
        var mainWindow = this.VisualRoot as MainWindow;
        // When the page is not hosted in a MainWindow, the new selection stays visible but the
        // language is not switched and the labels are not refreshed.
        if (mainWindow != null)
        {
            mainWindow.SwitchLanguage(lang);
            // Relabels this page only after the main window has switched, since RefreshLanguageUI
            // reads language_.language.
            RefreshLanguageUI();
        }
    }

    private void ThemeComboBox_SelectionChanged(object? sender, SelectionChangedEventArgs e)
    {
        if (_isInitializing) return;
        
        // Index 0, or -1 when nothing is selected, falls back to following the system theme.
        AppTheme theme = ThemeComboBox.SelectedIndex switch
        {
            1 => AppTheme.Light,
            2 => AppTheme.Dark,
            _ => AppTheme.System
        };
        
        App.SetAndSaveTheme(theme);
    }

    private void DelayModeComboBox_SelectionChanged(object? sender, SelectionChangedEventArgs e)
    {
        if (_isInitializing) return;
        // Index 0 saves "TCP"; any other index, including -1, saves "ICMP".
        string mode = (DelayModeComboBox.SelectedIndex == 0) ? "TCP" : "ICMP";
        AppSettings.SaveDelayMode(mode);
    }

    private void Phase1ThreadComboBox_SelectionChanged(object? sender, SelectionChangedEventArgs e)
    {
        if (_isInitializing) return;
        // Maps items 0 to 9 onto 1 to 10 threads; for example, the third item (index 2) saves 3.
        int count = Phase1ThreadComboBox.SelectedIndex + 1;
        AppSettings.SaveBulkPhase1ThreadCount(count);
    }

    private void Phase2ThreadComboBox_SelectionChanged(object? sender, SelectionChangedEventArgs e)
    {
        if (_isInitializing) return;
        int count = Phase2ThreadComboBox.SelectedIndex + 1;
        AppSettings.SaveBulkPhase2ThreadCount(count);
    }

    private void AutoBackupToggle_Changed(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        if (_isInitializing) return;
        // A null (indeterminate) state is saved as enabled.
        bool isChecked = AutoBackupToggle.IsChecked ?? true;
        AppSettings.SaveAutoBackupHosts(isChecked);
    }

    private void BackupRetentionComboBox_SelectionChanged(object? sender, SelectionChangedEventArgs e)
    {
        if (_isInitializing) return;
        // For example, index 2 saves (2 + 1) * 10 = 30; the range 0 to 9 gives 10 to 100.
        int count = (BackupRetentionComboBox.SelectedIndex + 1) * 10;
        AppSettings.SaveBackupRetentionCount(count);
    }

    private async void MenuIconSizeComboBox_SelectionChanged(object? sender, SelectionChangedEventArgs e)
    {
        if (_isInitializing) return;
        int size = (MenuIconSizeComboBox.SelectedIndex == 1) ? 16 : 32;
        // Saved before the context-menu refresh, so the setting persists even when no MainWindow
        // hosts the page.
        AppSettings.SaveMenuIconSize(size);
        
        // 立即更新右键菜单图标
        if (this.VisualRoot is MainWindow mainWindow)
        {
            await mainWindow.RefreshContextMenuAsync();
        }
    }

    private async void OpenBackupDirButton_Click(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        // 获取 hosts 备份目录
        string backupDir = AppSettings.GetHostsBackupDirectory();
        
        // Stays false on platforms other than Windows, macOS and Linux, so those fall through to
        // the copyable-path dialog.
        bool openSuccess = false;
        
        // 确保操作hosts备份目录存在
        if (!System.IO.Directory.Exists(backupDir))
        {
            try
            {
                // A failure here is only logged; opening is still attempted, and if that fails the
                // path is shown for manual copying.
                System.IO.Directory.CreateDirectory(backupDir);
            }
            catch (System.Exception ex)
            {
                System.Diagnostics.Debug.WriteLine($"创建备份目录失败: {ex.Message}");
            }
        }
        
        // 打开目录
        try
        {
            if (System.Runtime.InteropServices.RuntimeInformation.IsOSPlatform(System.Runtime.InteropServices.OSPlatform.Windows))
            {
                // Each platform branch hands the path to its own shell opener and sets openSuccess
                // only if Process.Start returns without throwing.
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
                {
                    FileName = "explorer.exe",
                    Arguments = backupDir,
                    UseShellExecute = true
                });
                openSuccess = true;
            }
            else if (System.Runtime.InteropServices.RuntimeInformation.IsOSPlatform(System.Runtime.InteropServices.OSPlatform.OSX))
            {
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
                {
                    FileName = "open",
                    Arguments = backupDir,
                    UseShellExecute = true
                });
                openSuccess = true;
            }
            else if (System.Runtime.InteropServices.RuntimeInformation.IsOSPlatform(System.Runtime.InteropServices.OSPlatform.Linux))
            {
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
                {
                    FileName = "xdg-open",
                    Arguments = backupDir,
                    UseShellExecute = true
                });
                openSuccess = true;
            }
        }
        catch (System.Exception ex)
        {
            System.Diagnostics.Debug.WriteLine($"打开备份目录失败: {ex.Message}");
            openSuccess = false;
        }
        
        // 如果打开失败，显示可复制的对话框
        if (!openSuccess)
        {
            // Without a MainWindow host the failure is silent apart from the debug log.
            var mainWindow = this.VisualRoot as MainWindow;
            if (mainWindow != null)
            {
                bool isZH = language_.language == "ZH";
                string title = isZH ? "无法打开目录" : "Failed to Open Directory";
                string message = isZH ? "无法自动打开备份目录，请手动复制以下路径到文件管理器中打开：" : "Failed to open backup directory automatically. Please copy the path and open it manually:";
                
                // Passes backupDir as the copyable text so the user can paste it into a file
                // manager.
                await mainWindow.ShowCopyableTextDialogAsync(title, message, backupDir);
            }
        }
    }

    private async void ClearHostsButton_Click(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        var mainWindow = this.VisualRoot as MainWindow;
        if (mainWindow != null)
        {
            bool isZH = language_.language == "ZH";
            // A null or empty localized string falls back to the built-in text below; the same
            // pattern is used for the completion and failure messages.
            string clearTips = LanguageStrings.Get(isZH ? "ZH" : "EN", "Clear_tips");
            if (string.IsNullOrEmpty(clearTips)) clearTips = isZH ? "确定要清除所有由 UHE 添加的 Hosts 规则吗？" : "Are you sure you want to clear all Hosts rules added by UHE?";
            
            // 使用MainWindow的MessageBox
            bool result = await mainWindow.ShowMessageBoxAsync(
                clearTips,
                MessageBoxType.Question);
            
            // Nothing is written unless the user confirms the question box.
            if (result)
            {
                // An empty host, an empty list and the "Clear_all" mode ask Utils.Write_Hosts to
                // remove the rules this tool added.
                bool writeOk = await Utils.Write_Hosts("", new string[0], false, "Clear_all");
                
                // On success the result is a toast; on failure it is an error message box the user
                // must dismiss.
                if (writeOk)
                {
                    string cleanComplete = LanguageStrings.Get(isZH ? "ZH" : "EN", "Clean_ALL_Complete");
                    if (string.IsNullOrEmpty(cleanComplete)) cleanComplete = isZH ? "清除完成" : "Clean Complete";
                    string successTitle = isZH ? "成功" : "Success";
                    
                    mainWindow.ShowToast(successTitle, cleanComplete, false, 3);
                }
                else
                {
                    string writeFailed = LanguageStrings.Get(isZH ? "ZH" : "EN", "Write_Failed");
                    if (string.IsNullOrEmpty(writeFailed)) writeFailed = isZH ? "写入 hosts 文件失败" : "Failed to write hosts file";
                    
                    await mainWindow.ShowMessageBoxAsync(writeFailed, MessageBoxType.Error);
                }
            }
        }
    }

    private async void ResetSettingsButton_Click(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        var mainWindow = this.VisualRoot as MainWindow;
        if (mainWindow != null)
        {
            bool isZH = language_.language == "ZH";
            string message = isZH ? "确定要删除配置文件并重置所有设置吗？\n此操作不可撤销，程序将恢复到默认设置状态。" : "Are you sure you want to delete the config file and reset all settings?\nThis action cannot be undone, the program will restore to default settings.";
            
            bool result = await mainWindow.ShowMessageBoxAsync(
                message,
                MessageBoxType.Question);
            
            if (result)
            {
                // A false result covers both a missing file and a failed delete, which is why the
                // failure text names both.
                bool deleted = AppSettings.DeleteConfigFile();
                
                if (deleted)
                {
                    // 显示成功提示，说明某些设置需要重启生效
                    string successMsg = isZH ? "配置文件已删除。\n部分设置将在程序重启后生效。" : "Config file deleted.\nSome settings will take effect after restarting the program.";
                    
                    // Awaited so the controls are reloaded only after the user dismisses the
                    // notice; InitializeSelections and RefreshLanguageUI then show whatever
                    // AppSettings now returns without a config file.
                    await mainWindow.ShowMessageBoxAsync(successMsg, MessageBoxType.Info);
                    
                    // 刷新当前设置控件的显示
                    InitializeSelections();
                    RefreshLanguageUI();
                }
                else
                {
                    string failMsg = isZH ? "配置文件不存在或删除失败。" : "Config file does not exist or deletion failed.";
                    
                    await mainWindow.ShowMessageBoxAsync(failMsg, MessageBoxType.Error);
                }
            }
        }
    }
    private void ComboBox_PointerPressed(object? sender, Avalonia.Input.PointerPressedEventArgs e)
    {
        // Only macOS takes this path; marking the press handled stops the ComboBox's own press
        // handling there.
        if (sender is ComboBox comboBox)
        {
            if (System.Runtime.InteropServices.RuntimeInformation.IsOSPlatform(System.Runtime.InteropServices.OSPlatform.OSX))
            {
                e.Handled = true;
                // Posting defers the opening until the current pointer event has finished routing,
                // so the drop-down opens after the press is processed rather than during it.
                Avalonia.Threading.Dispatcher.UIThread.Post(() => 
                {
                    comboBox.IsDropDownOpen = true;
                });
            }
            // Elsewhere the ComboBox opens itself when the press is released; opening it here
            // too made that release close it again.
        }
    }

    private void ComboBox_PointerReleased(object? sender, Avalonia.Input.PointerReleasedEventArgs e)
    {
        // Acts only while the drop-down is open; a release on a closed ComboBox passes through
        // untouched.
        if (sender is ComboBox comboBox && comboBox.IsDropDownOpen)
        {
            // 如果按在下拉项上，则允许选中
            var source = e.Source as Control;
            // Walks up the Parent chain from the event source; if any ancestor is a ComboBoxItem
            // the release is let through so the item can be selected. Otherwise the release is
            // marked handled, which keeps the drop-down open.
            while (source != null)
            {
                if (source is ComboBoxItem)
                {
                    return; // 放行
                }
                source = source.Parent as Control;
            }
            
            // 否则拦截，保证下拉框稳定存在
            e.Handled = true; 
        }
    }
}
