/*
 * Holds the window's bound state: IP and domain rows whose replacement raises change notification,
 * plus a toast manager and a dialog manager, each created with the view model.
 */
using System.Collections.ObjectModel;
using SukiUI.Dialogs;
using SukiUI.Toasts;

namespace JalsaVio
{
    /// <summary>
    /// 主窗口数据：IP 列表、域名列表、提示和对话框
    /// </summary>
    public class MainWindowViewModel : NotifyBase
    {
        private ObservableCollection<NetworkData> _items = new();
        private ObservableCollection<Domain_> _domains = new();

        public ObservableCollection<NetworkData> Items { get => _items; set => Set(ref _items, value); }
        public ObservableCollection<Domain_> Domains { get => _domains; set => Set(ref _domains, value); }
        public ISukiToastManager ToastManager { get; } = new SukiToastManager();
        /// <summary>
        /// NewGroup_Click on the bulk page reaches this manager through the window's DataContext.
        /// </summary>
        public ISukiDialogManager DialogManager { get; } = new SukiDialogManager();
    }
}
