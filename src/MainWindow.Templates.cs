/*
 * Builds the Avalonia data templates in code for the window's source list and its table cells. The
 * source list template lays out an icon bound to an item's Icon and a title bound to its Text. The
 * four cell templates each pass a property name and font weight to one shared builder, so every
 * cell is built the same way. That builder also wires each cell's pointer presses to the window's
 * MainWindow_PointerPressed handler.
 */
using System.Net.NetworkInformation;
using System.Resources;
using Avalonia.Threading;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using SukiUI.Controls;

namespace JalsaVio
{
    public partial class MainWindow : SukiWindow
    {
        private IDataTemplate CreateSourceListItemTemplate()
        {
            // The lambda ignores its item argument and builds a fresh control tree per item, so
            // the bindings resolve against that control's DataContext.
            return new FuncDataTemplate<object>((item, scope) =>
            {
                var panel = new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    Spacing = 8
                };

                var icon = new Image
                {
                    Name = "SourceListIcon",
                    Width = 32,
                    Height = 32
                };
                // The scope can be null, hence the conditional call; registering the name lets the
                // icon be found in the template's name scope.
                scope?.Register("SourceListIcon", icon);
                icon[!Image.SourceProperty] = new Binding("Icon");
                panel.Children.Add(icon);

                var title = new TextBlock
                {
                    VerticalAlignment = VerticalAlignment.Center,
                    FontWeight = FontWeight.SemiBold,
                    FontSize = 14
                };
                title[!TextBlock.TextProperty] = new Binding("Text");
                // A dynamic resource keeps the title colour in step when the SukiText resource
                // changes, such as on a theme switch.
                title[!TextBlock.ForegroundProperty] = new DynamicResourceExtension("SukiText");
                panel.Children.Add(title);

                return panel;
            });
        }

        private IDataTemplate CreateDomainCellTemplate()
        {
            return CreateTextCellTemplate("Domain", FontWeight.Medium);
        }

        private IDataTemplate CreateIpCellTemplate()
        {
            return CreateTextCellTemplate("IP", FontWeight.Medium);
        }

        private IDataTemplate CreateLocationCellTemplate()
        {
            return CreateTextCellTemplate("Location", FontWeight.SemiBold);
        }

        private IDataTemplate CreateLatencyCellTemplate()
        {
            return CreateTextCellTemplate("Latency", FontWeight.Medium);
        }

        /// <summary>
        /// The path names the bound property on the row object, for example "Latency".
        /// </summary>
        private IDataTemplate CreateTextCellTemplate(string path, FontWeight weight)
        {
            return new FuncDataTemplate<object>((item, scope) =>
            {
                var cell = new TextBlock
                {
                    FontWeight = weight,
                    FontSize = 13,
                    TextTrimming = TextTrimming.CharacterEllipsis
                };
                cell[!TextBlock.TextProperty] = new Binding(path);
                // Binding the tooltip to the same path shows the full value when ellipsis trimming
                // cuts the visible text.
                cell[!ToolTip.TipProperty] = new Binding(path);
                // Direct and Bubble cover presses on the cell and presses bubbling up from inside
                // it, but not the tunnelling phase.
                cell.AddHandler(InputElement.PointerPressedEvent, MainWindow_PointerPressed,
                    RoutingStrategies.Direct | RoutingStrategies.Bubble);
                return cell;
            });
        }
    }
}
