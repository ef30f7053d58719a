using Avalonia.Controls;

namespace JalsaVio.Views;

public partial class SettingsPage : UserControl
{
    public SettingsPage()
    {
        InitializeComponent();
        // Runs on every attach, so selections and language refresh each time the page is shown.
        this.AttachedToVisualTree += (s, e) =>
        {
            InitializeSelections();
            RefreshLanguageUI();
        };
    }
}
