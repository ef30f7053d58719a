/*
 * Builds, in code, the controls for the page's list items, and each call returns new controls, so
 * items share no state. A result row shows a colored status badge, detail text, latency and a thin
 * progress bar, each bound by property name to whatever item becomes the DataContext. A plain
 * empty panel serves as a blank item, and a group header shows a name converted from the whole
 * bound item and passes pointer presses to GroupItem_PointerPressed.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using JalsaVio.Converters;
namespace JalsaVio.Views;

public partial class BulkModePage : UserControl
{
    private Control BuildResultItem()
    {
        var root = new Grid
        {
            RowDefinitions = new RowDefinitions("Auto,Auto"),
            Margin = new Thickness(5, 2, 5, 2)
        };

        var header = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto")
        };
        Grid.SetRow(header, 0);
        root.Children.Add(header);

        var statusBorder = new Border
        {
            CornerRadius = new CornerRadius(3, 3, 3, 3),
            Padding = new Thickness(4, 1, 4, 1),
            VerticalAlignment = VerticalAlignment.Center
        };
        Grid.SetColumn(statusBorder, 0);
        // Status drives both the badge color, through the converter, and the badge text below.
        statusBorder.Bind(Border.BackgroundProperty, new Binding("Status") { Converter = StatusToColorConverter.Instance });
        header.Children.Add(statusBorder);

        var statusText = new TextBlock
        {
            FontSize = 12,
            Foreground = Brushes.White
        };
        statusText.Bind(TextBlock.TextProperty, new Binding("Status"));
        statusBorder.Child = statusText;

        var detailsText = new TextBlock
        {
            FontSize = 11,
            Foreground = Brushes.Gray,
            Margin = new Thickness(6, 0, 0, 0),
            VerticalAlignment = VerticalAlignment.Center,
            TextTrimming = TextTrimming.CharacterEllipsis
        };
        Grid.SetColumn(detailsText, 1);
        detailsText.Bind(TextBlock.TextProperty, new Binding("StatusDetails"));
        header.Children.Add(detailsText);

        var latencyText = new TextBlock
        {
            FontSize = 11,
            FontWeight = FontWeight.SemiBold,
            VerticalAlignment = VerticalAlignment.Center
        };
        Grid.SetColumn(latencyText, 2);
        latencyText.Bind(TextBlock.TextProperty, new Binding("LatencyV"));
        // A dynamic resource reference keeps the latency color in step with theme changes at
        // runtime.
        latencyText.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension("SukiPrimaryColor"));
        header.Children.Add(latencyText);

        // With the default minimum of 0, Progress is read as a percentage, so 50 fills half the
        // bar.
        var progressBar = new ProgressBar
        {
            Maximum = 100,
            Height = 3,
            Margin = new Thickness(0, 3, 0, 0),
            VerticalAlignment = VerticalAlignment.Center
        };
        Grid.SetRow(progressBar, 1);
        progressBar.Bind(ProgressBar.ValueProperty, new Binding("Progress"));
        root.Children.Add(progressBar);

        return root;
    }

    private Control BuildEmptyPanel()
    {
        return new Panel();
    }

    private Control BuildGroupHeader()
    {
        // A transparent background, unlike none, makes the whole panel hit-testable, so presses
        // register outside the text too.
        var panel = new Panel
        {
            Background = Brushes.Transparent
        };
        panel.PointerPressed += GroupItem_PointerPressed;

        var nameText = new TextBlock
        {
            VerticalAlignment = VerticalAlignment.Center,
            FontWeight = FontWeight.Medium,
            FontSize = 13,
            Margin = new Thickness(5, 0, 5, 0)
        };
        // A path-less binding hands the converter the entire DataContext object rather than one
        // property.
        nameText.Bind(TextBlock.TextProperty, new Binding { Converter = GroupNameConverter.Instance });
        nameText.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension("SukiText"));
        panel.Children.Add(nameText);

        return panel;
    }
}
