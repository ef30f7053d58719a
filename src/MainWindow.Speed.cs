/*
 * Double-tapping the main window starts a speed test, and SpeedTest_Button shows progress until
 * the test ends.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Avalonia;
using Avalonia.Controls.Chrome;
using Avalonia.Layout;
using Avalonia.Media.Imaging;
using System;
using System.Runtime;
using SukiUI.Theme;

namespace JalsaVio
{
    public partial class MainWindow : SukiUI.Controls.SukiWindow
    {
        /// <summary>
        /// 主窗口双击按钮事件 (测速功能)
        /// </summary>
        private async void MainWindow_DoubleTapped(object? sender, RoutedEventArgs e)
        {
            SpeedTest_Button.ShowProgress();
            try
            {
                await DoSpeedTestAsync();
            }
            finally
            {
                // The finally block hides the progress even when DoSpeedTestAsync throws.
                SpeedTest_Button.HideProgress();
            }
        }
    }
}
