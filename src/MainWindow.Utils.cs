/*
 * Shared helpers for the main window. It covers localized text lookup, switching controls on and
 * off during long work, swapping between the main layout and the hosts editor layout, and
 * case-insensitive search in the editor. SearchNext and SearchPrevious share the searchStartIndex
 * field, so the two directions continue from each other's last match. Typing outside a text box is
 * sent to the search of the current mode. Exiting and theme toggling are also here.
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
using System.Diagnostics;
using System.Linq;
using System.Runtime;

namespace JalsaVio
{
    public partial class MainWindow : SukiUI.Controls.SukiWindow
    {
        // 读取语言文本
        private string Load_language_text(string text)
        {
            // Looks up the key in LanguageStrings for the current language code.
            return LanguageStrings.Get(language_.language, text);
        }

        /// <summary>
        /// 窗口禁用/启用控件方法
        /// </summary>
        private void Disable_Window(bool turnonoff)
        {
            // True disables the working controls and hides RuleLibraryContainer. False enables
            // them again but does not show RuleLibraryContainer, which typing in standard mode
            // shows again.
            if (turnonoff)
            {
                Automate_Button.IsEnabled = false;
                Listbox_1.IsEnabled = false;
                Listbox_2.IsEnabled = false;
                Check_Delay_Button.IsEnabled = false;
                Apply_hosts_Button.IsEnabled = false;
                Clear_Current_Button.IsEnabled = false;
                Edit_Hosts_Button.IsEnabled = false;
                Search_Button.IsEnabled = false;
                DNS_Button.IsEnabled = false;
                Copy_Hosts_Button.IsEnabled = false;
                Guide_Button.IsEnabled = false;
                SpeedTest_Button.IsEnabled = false;
                search_list.IsEnabled = false;
                RuleLibraryContainer.IsVisible = false;
            }
            else
            {
                Automate_Button.IsEnabled = true;
                Listbox_1.IsEnabled = true;
                Listbox_2.IsEnabled = true;
                Check_Delay_Button.IsEnabled = true;
                Apply_hosts_Button.IsEnabled = true;
                Clear_Current_Button.IsEnabled = true;
                Edit_Hosts_Button.IsEnabled = true;
                Search_Button.IsEnabled = true;
                DNS_Button.IsEnabled = true;
                Copy_Hosts_Button.IsEnabled = true;
                Guide_Button.IsEnabled = true;
                SpeedTest_Button.IsEnabled = true;
                search_list.IsEnabled = true;
            }

            // OSX =>  Min_.IsVisible = false
            if (System.Runtime.InteropServices.RuntimeInformation.IsOSPlatform(System.Runtime.InteropServices.OSPlatform.OSX)){
                Min_.IsVisible = false;
            }
        }

        /// <summary>
        /// hosts编辑器界面模式方法
        /// </summary>
        private void Hosts_editor_mode(bool turnonoff)
        {
            // True hides the main controls, AdOverlay included, and shows the editor with its
            // search controls. False reverses this, but does not show AdOverlay again.
            if (turnonoff)
            {
                Listbox_1.IsVisible = false;
                Listbox_2.IsVisible = false;
                Automate_Button.IsVisible = false;
                Check_Delay_Button.IsVisible = false;
                Apply_hosts_Button.IsVisible = false;
                Clear_Current_Button.IsVisible = false;
                Edit_Hosts_Button.IsVisible = false;
                Search_Button.IsVisible = false;
                DNS_Button.IsVisible = false;
                Guide_Button.IsVisible = false;
                SpeedTest_Button.IsVisible = false;
                AdOverlay.IsVisible = false;
                Border1.IsVisible = false;
                Border2.IsVisible = false;
                Border_Tips.IsVisible = false;

                Hosts_editor_window.IsVisible = true;
                SaveButton.IsVisible = true;
                CloseButton.IsVisible = true;
                Open_Hosts_Button.IsVisible = true;
                SearchTextBox.IsVisible = true;
                SearchPreviousButton.IsVisible = true;
                SearchNextButton.IsVisible = true;
            }
            else
            {
                Listbox_1.IsVisible = true;
                Listbox_2.IsVisible = true;
                Automate_Button.IsVisible = true;
                Check_Delay_Button.IsVisible = true;
                Apply_hosts_Button.IsVisible = true;
                Clear_Current_Button.IsVisible = true;
                Edit_Hosts_Button.IsVisible = true;
                Search_Button.IsVisible = true;
                DNS_Button.IsVisible = true;
                // Guide_Button and SpeedTest_Button come back only when the rules give a guide or
                // a speed-test value.
                if (rules_.guide != "")
                {
                    Guide_Button.IsVisible = true;
                }
                if (rules_.dltest != "")
                {
                    SpeedTest_Button.IsVisible = true;
                }

                Border1.IsVisible = true;
                Border2.IsVisible = true;
                Border_Tips.IsVisible = true;

                Hosts_editor_window.IsVisible = false;
                SaveButton.IsVisible = false;
                CloseButton.IsVisible = false;
                Open_Hosts_Button.IsVisible = false;
                SearchTextBox.IsVisible = false;
                SearchPreviousButton.IsVisible = false;
                SearchNextButton.IsVisible = false;
            }

            // OSX =>  Min_.IsVisible = false
            if (System.Runtime.InteropServices.RuntimeInformation.IsOSPlatform(System.Runtime.InteropServices.OSPlatform.OSX)){
                Min_.IsVisible = false;
            }
        }

        // ==================== Hosts 编辑器搜索 ====================
        private void SearchNext(object? sender, RoutedEventArgs e)
        {
            // Both texts are lowercased, so the search ignores case. After a match,
            // searchStartIndex moves to the match's end, and a miss resets it to 0 so the next
            // press starts from the top. For example, searching "a" in "a b a" finds 0, then 4,
            // then misses and wraps.
            if (SearchTextBox.Text == null)
                return;
            string searchText = SearchTextBox.Text.ToLower();
            string editorText = Hosts_editor_window.Text;
            string lowerEditorText = editorText.ToLower();

            if (string.IsNullOrWhiteSpace(searchText)) return;
            // The text can get shorter between searches, and IndexOf throws when the start index
            // is past the end.
            if (searchStartIndex > lowerEditorText.Length)
                searchStartIndex = 0;
            int matchIndex = lowerEditorText.IndexOf(searchText, searchStartIndex);
            if (matchIndex != -1)
            {
                Hosts_editor_window.SelectionStart = matchIndex;
                Hosts_editor_window.SelectionEnd = matchIndex + searchText.Length;
                // ScrollToSelection then widens the selection to the whole line and moves the
                // caret to the start of the match.
                Hosts_editor_window.CaretIndex = matchIndex + searchText.Length;
                ScrollToSelection(matchIndex);
                searchStartIndex = matchIndex + searchText.Length;
            }
            else
            {
                searchStartIndex = 0;
                Debug.WriteLine("没有更多的匹配项！");
            }
        }
        private void SearchPrevious(object? sender, RoutedEventArgs e)
        {
            if (SearchTextBox.Text == null)
                return;
            string searchText = SearchTextBox.Text.ToLower();
            string editorText = Hosts_editor_window.Text;
            string lowerEditorText = editorText.ToLower();

            if (string.IsNullOrWhiteSpace(searchText)) return;
            if (searchStartIndex > lowerEditorText.Length)
                searchStartIndex = lowerEditorText.Length;
            // Searches backward and finds only matches that end at or before searchStartIndex - 1.
            // For example, from 5 in "a b a" it finds 4, then 0.
            int matchIndex = lowerEditorText.LastIndexOf(searchText, Math.Max(0, searchStartIndex - 1));
            if (matchIndex != -1)
            {
                Hosts_editor_window.SelectionStart = matchIndex;
                Hosts_editor_window.SelectionEnd = matchIndex + searchText.Length;
                Hosts_editor_window.CaretIndex = matchIndex;
                ScrollToSelection(matchIndex);
                searchStartIndex = matchIndex;
            }
            else
            {
                // A miss puts the start at the end of the text, so the next press searches back
                // from the end.
                searchStartIndex = editorText.Length;
                Debug.WriteLine("没有更多的匹配项！");
            }
        }
        /// <summary>
        /// Selects the whole line that holds the match and scrolls to it, assuming every line is 15
        /// pixels high. For example, a match on the third line has 2 newlines before it, which
        /// gives a vertical offset of 30. The horizontal offset is kept.
        /// </summary>
        private void ScrollToSelection(int matchIndex)
        {
            Hosts_editor_window.Focus();
            Hosts_editor_window.CaretIndex = matchIndex;
            int lineStart = Hosts_editor_window.Text.LastIndexOf('\n', matchIndex);
            if (lineStart < 0)
            {
                lineStart = 0;
            }
            else
            {
                // Steps past the newline, so the line starts on its first character.
                lineStart++;
            }
            int lineEnd = Hosts_editor_window.Text.IndexOf('\n', matchIndex);
            if (lineEnd < 0)
            {
                // A match on the last line runs to the end of the text.
                lineEnd = Hosts_editor_window.Text.Length;
            }

            Hosts_editor_window.SelectionStart = lineStart;
            Hosts_editor_window.SelectionEnd = lineEnd;

            // 通过 ScrollViewer 滚动到匹配所在行
            var scrollViewer = Hosts_editor_window.FindDescendantOfType<ScrollViewer>();
            if (scrollViewer != null)
            {
                // Counts only the newlines before the line start, which gives the zero-based line
                // number.
                int lineNumber = Hosts_editor_window.Text.Substring(0, lineStart).Count(c => c == '\n');

                double lineHeight = 15;
                double offset = lineNumber * lineHeight;

                scrollViewer.Offset = new Vector(scrollViewer.Offset.X, offset);
            }
        }
        private void OnMainWindowTextInput(object? sender, TextInputEventArgs e)
        {
            // Typing inside any TextBox is left alone, so normal input is not redirected.
            if (e.Source is TextBox)
            {
                return;
            }

            if (MainSideMenu.SelectedItem == SideMenu_BulkMode)
            {
                // In bulk mode the typed text goes to that page's search.
                BulkModePageInstance.TriggerSearch(e.Text);
            }
            else if (MainSideMenu.SelectedItem == SideMenu_StandardMode)
            {
                RuleLibraryContainer.IsVisible = true;
                // Replaces whatever was in search_list with just the typed text.
                search_list.Text = e.Text;

                // Posted to the dispatcher so focus and caret changes happen after the current
                // input event. With the caret at the end, further typing appends to the text.
                Dispatcher.UIThread.Post(() =>
                {
                    search_list.Focus();

                    if (search_list.Text != null)
                    {
                        search_list.SelectionStart = search_list.Text.Length;
                        search_list.SelectionEnd = search_list.Text.Length;
                        search_list.CaretIndex = search_list.Text.Length;
                    }
                }, DispatcherPriority.Normal);
            }
        }
        //关闭软件
        private void OnExitMenuItemPointerPressed(object sender, PointerPressedEventArgs e) => Environment.Exit(0);
        private void ToggleTheme(object? sender, PointerPressedEventArgs e)
        {
            // After the theme toggle, the settings page re-reads its selections. The call is
            // skipped if the page has not been created.
            App.ToggleLightDarkTheme();
            SettingsPageInstance?.InitializeSelections();
        }
    }
}
