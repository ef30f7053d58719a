/*
 * Moves hosts editor controls that MainWindow already owns out of its root panel into this page's
 * layout: a search row, the editor in the stretching middle row, a button row, and the Edit Hosts
 * button centred across all three rows. The same control objects are re-parented rather than
 * rebuilt, so their event handlers still apply. Attach expects these controls still to sit
 * directly in the window's root Panel.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;

namespace JalsaVio.Views;

/// <summary>
/// Hosts 编辑页：侧边菜单 Hosts 编辑项显示的页面。It lays out the main window's hosts editor
/// controls (search row, text, Save / Close / external editor buttons, and the Edit Hosts button),
/// whose visibility Hosts_editor_mode switches.
/// </summary>
public class HostsEditorPage : UserControl
{
    public void Attach(MainWindow window)
    {
        // The cast throws if the window's content is not a Panel.
        var root = (Panel)window.Content!;
        Control[] moved =
        {
            window.Hosts_editor_window, window.SearchTextBox, window.SearchPreviousButton, window.SearchNextButton,
            window.SaveButton, window.CloseButton, window.Open_Hosts_Button, window.Edit_Hosts_Button,
            window.Save_hosts, window.Close_hosts, window.open_hosts, window.Edit_hosts_Text
        };
        foreach (var control in moved)
        {
            // An Avalonia control can have only one parent, so each one leaves the root panel
            // before it joins a panel below; clearing Width and Height lets the new layout size
            // it.
            root.Children.Remove(control);
            control.ClearValue(WidthProperty);
            control.ClearValue(HeightProperty);
        }
        // Each label becomes its button's content and is made visible, so the text shows inside
        // the button.
        foreach (var (button, label) in new[] { (window.SaveButton, window.Save_hosts), (window.CloseButton, window.Close_hosts), (window.Open_Hosts_Button, window.open_hosts), (window.Edit_Hosts_Button, window.Edit_hosts_Text) })
        {
            label.IsVisible = true;
            button.Content = label;
        }
        window.SaveButton.Classes.Add("Accent");
        window.Edit_Hosts_Button.HorizontalAlignment = HorizontalAlignment.Center;
        window.Edit_Hosts_Button.VerticalAlignment = VerticalAlignment.Center;
        window.SearchTextBox.Width = 240;

        var searchRow = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, Margin = new Thickness(0, 0, 0, 10) };
        searchRow.Children.AddRange(new Control[] { window.SearchTextBox, window.SearchPreviousButton, window.SearchNextButton });
        var buttonRow = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10, Margin = new Thickness(0, 10, 0, 0) };
        buttonRow.Children.AddRange(new Control[] { window.SaveButton, window.CloseButton, window.Open_Hosts_Button });
        var editor = new Grid { RowDefinitions = new RowDefinitions("Auto,*,Auto"), Margin = new Thickness(15) };
        Grid.SetRow(window.Hosts_editor_window, 1);
        Grid.SetRow(buttonRow, 2);
        editor.Children.AddRange(new Control[] { searchRow, window.Hosts_editor_window, buttonRow, window.Edit_Hosts_Button });
        Grid.SetRowSpan(window.Edit_Hosts_Button, 3);
        Content = editor;
    }
}
