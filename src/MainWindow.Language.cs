/*
 * Decides the interface language, keeps it in language_.language and AppSettings, and rewrites the
 * visible texts when it changes. At startup the saved value is read, or derived from the system
 * when no valid value is saved. A switch stores the new value first and then refreshes the window,
 * its pages and the context menu, because each of these reads language_ while building its text.
 */
using System.Globalization;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Media;
using SukiUI.Controls;

namespace JalsaVio
{
    public partial class MainWindow : SukiWindow
    {
        /// <summary>
        /// 读取保存的语言；首次运行时按系统语言选择并保存
        /// </summary>
        private Task WaitForLanguageAsync()
        {
            // A saved value other than exactly "ZH" or "EN", such as an empty one on first run, is
            // replaced. Any Chinese UI culture ("zh") gives ZH and anything else gives EN, and the
            // result is saved so the next start reuses it.
            string saved = AppSettings.LoadLanguage();
            if (saved != "ZH" && saved != "EN")
            {
                saved = CultureInfo.CurrentUICulture.TwoLetterISOLanguageName == "zh" ? "ZH" : "EN";
                AppSettings.SaveLanguage(saved);
            }
            language_.language = saved;
            return Task.CompletedTask;
        }

        public async void SwitchLanguage(string lang)
        {
            language_.language = lang;
            AppSettings.SaveLanguage(lang);
            RefreshLanguageUI();
            // The menu is rebuilt because rule titles are chosen by language when the menu is
            // built.
            await RefreshContextMenuAsync();
        }

        private void Language_Chinese_(object? sender, RoutedEventArgs e) => SwitchLanguage("ZH");

        private void Language_English_(object? sender, RoutedEventArgs e) => SwitchLanguage("EN");

        /// <summary>
        /// 按当前语言刷新主窗口、各页面和当前规则的文字
        /// </summary>
        private void RefreshLanguageUI()
        {
            bool isZH = language_.language == "ZH";
            SideMenu_StandardMode.Header = isZH ? "经典模式" : "Standard Mode";
            SideMenu_BulkMode.Header = isZH ? "批量处理" : "Bulk Mode";
            SideMenu_HostsEditor.Header = isZH ? "Hosts编辑" : "Hosts Editor";
            SideMenu_Settings.Header = isZH ? "设置" : "Settings";
            SideMenu_About.Header = isZH ? "关于" : "About";
            SideMenu_Exit.Header = isZH ? "退出" : "Exit";

            Check_Delay_Text.Text = isZH ? "检测延迟" : "Check Delay";
            Apply_hosts_Text.Text = isZH ? "应用选中" : "Apply";
            Automate_Text.Text = isZH ? "自动优化" : "Automate";
            Clear_Current_Text.Text = isZH ? "清除当前" : "Clear Current";
            Copy_Hosts_Text.Text = isZH ? "复制" : "Copy";
            SpeedTest_Text.Text = isZH ? "测速" : "Speed Test";
            Save_hosts.Text = isZH ? "保存" : "Save";
            Close_hosts.Text = isZH ? "关闭" : "Close";
            open_hosts.Text = isZH ? "外部编辑器打开" : "Open in external editor";
            Edit_hosts_Text.Text = isZH ? "编辑Hosts" : "Edit Hosts";
            Language_Tips_Text.Text = isZH ? "请选择语言" : "Please select a language";
            search_list.Watermark = isZH ? "输入关键词搜索 支持规则名称/域名" : "Search by rule name or domain";
            ToolTip.SetTip(CloseSearchButton, isZH ? "关闭搜索列表" : "Close the search list");
            ToolTip.SetTip(AdCloseButton, isZH ? "关闭广告" : "Close ad");
            // Columns are addressed by position, so these indexes follow the column order of the
            // grids.
            Listbox_1.Columns[0].Header = isZH ? "IP地址" : "IP Address";
            Listbox_1.Columns[1].Header = isZH ? "地理位置" : "Location";
            Listbox_1.Columns[2].Header = isZH ? "延迟(ms)" : "Latency(ms)";
            Listbox_2.Columns[0].Header = isZH ? "域名" : "Domain";

            if (_currentRuleRaw != "")
            {
                // Indexes follow RuleFields: 0 name, 1 name_zh, 4 desc, 5 desc_zh.
                string[] parts = _currentRuleRaw.Split('|');
                CurrentRuleTitle.Text = _currentRuleGroup + " - " + (isZH ? parts[1] : parts[0]);
                Tips_Text.Text = isZH ? parts[5] : parts[4];
            }

            // Each page updates its own texts after the main window has.
            SettingsPageInstance.RefreshLanguageUI();
            BulkModePageInstance.RefreshLanguageUI();
            AboutPageInstance.RefreshLanguageUI();
        }
    }
}
