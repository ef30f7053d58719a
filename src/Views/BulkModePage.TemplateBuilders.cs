/*
 * Builds, in code, the Avalonia controls for the bulk-mode page's templates: a search result item,
 * a selection column header and cell, and a rule-name cell. Builders that need page handlers find
 * the hosting BulkModePage through the XAML service provider's root object; if none is found, the
 * controls still build but their handlers are not attached. Selection and delete controls bind
 * IsEnabled to the element named StartBulkButton, so they enable and disable together with it.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using CompiledAvaloniaXaml;

namespace JalsaVio.Views;

public partial class BulkModePage : UserControl
{
	private partial class TemplateBuilders
	{
		public static Control BuildSearchItem(IServiceProvider serviceProvider)
		{
			StackPanel stackPanel = new StackPanel
			{
				Orientation = Orientation.Horizontal,
				Spacing = 8.0
			};

			Image image = new Image
			{
				Width = 32.0,
				Height = 32.0
			};
			// A one-step compiled path reads the item's icon through a property-changed-aware
			// accessor, so the image refreshes when the item raises a change.
			image.Bind(Image.SourceProperty, new CompiledBindingExtension(new CompiledBindingPathBuilder(1).Property(XamlIlHelpers.SearchItemIconProperty(), PropertyInfoAccessorFactory.CreateInpcPropertyAccessor).Build()));
			stackPanel.Children.Add(image);

			TextBlock textBlock = new TextBlock
			{
				VerticalAlignment = VerticalAlignment.Center,
				FontWeight = FontWeight.SemiBold,
				FontSize = 14.0
			};
			textBlock.Bind(TextBlock.TextProperty, new CompiledBindingExtension(new CompiledBindingPathBuilder(1).Property(XamlIlHelpers.SearchItemTextProperty(), PropertyInfoAccessorFactory.CreateInpcPropertyAccessor).Build()));
			// Foreground follows the "SukiText" resource as an observable, so it tracks resource
			// changes instead of keeping a fixed brush.
			textBlock.Bind(TextBlock.ForegroundProperty, textBlock.GetResourceObservable("SukiText"));
			stackPanel.Children.Add(textBlock);

			return stackPanel;
		}

		public static Control BuildSelectHeader(IServiceProvider serviceProvider)
		{
			BulkModePage? page = GetRootPage(serviceProvider);

			CheckBox checkBox = new CheckBox
			{
				Content = "选择"
			};
			// The page is null when the template is built outside a BulkModePage root; the
			// checkbox then renders but its click reaches no page handler.
			if (page != null)
			{
				checkBox.Click += page.HeaderCheckBox_Click;
			}
			checkBox.Bind(InputElement.IsEnabledProperty, StartButtonEnabledBinding(serviceProvider));

			return checkBox;
		}

		public static Control BuildSelectCell(IServiceProvider serviceProvider)
		{
			BulkModePage? page = GetRootPage(serviceProvider);

			StackPanel stackPanel = new StackPanel
			{
				Orientation = Orientation.Horizontal,
				Spacing = 6.0,
				HorizontalAlignment = HorizontalAlignment.Center
			};

			CheckBox checkBox = new CheckBox
			{
				VerticalAlignment = VerticalAlignment.Center
			};
			// Reflection binding against the row item's data context, resolved by name at runtime.
			checkBox.Bind(ToggleButton.IsCheckedProperty, new Binding("IsSelected"));
			checkBox.Bind(InputElement.IsEnabledProperty, StartButtonEnabledBinding(serviceProvider));
			stackPanel.Children.Add(checkBox);

			// The transparent background makes the whole 24×24 area hit-testable for
			// PointerPressed, not only the icon's strokes.
			Border deleteBorder = new Border
			{
				Background = Brushes.Transparent,
				Width = 24.0,
				Height = 24.0,
				Cursor = new Cursor(StandardCursorType.Hand)
			};
			if (page != null)
			{
				deleteBorder.PointerPressed += page.DeleteRow_PointerPressed;
			}
			ToolTip.SetTip(deleteBorder, "移除此任务");
			deleteBorder.Bind(InputElement.IsEnabledProperty, StartButtonEnabledBinding(serviceProvider));

			PathIcon trashIcon = new PathIcon
			{
				Width = 12.0,
				Height = 12.0,
				Foreground = new ImmutableSolidColorBrush(0xFFFF453Au),
				HorizontalAlignment = HorizontalAlignment.Center,
				VerticalAlignment = VerticalAlignment.Center
			};
			// Looks in the page's resources first, then the application's; if neither yields a
			// Geometry, the icon keeps no shape but the clickable area remains.
			object? trashData = page?.FindResource("IconTrash") ?? Application.Current?.FindResource("IconTrash");
			if (trashData is Geometry geometry)
			{
				trashIcon.Data = geometry;
			}
			deleteBorder.Child = trashIcon;
			stackPanel.Children.Add(deleteBorder);

			return stackPanel;
		}

		public static Control BuildRuleNameCell(IServiceProvider serviceProvider)
		{
			StackPanel stackPanel = new StackPanel
			{
				Orientation = Orientation.Horizontal,
				Spacing = 8.0,
				VerticalAlignment = VerticalAlignment.Center,
				Margin = new Thickness(5.0, 0.0, 5.0, 0.0)
			};

			Image image = new Image
			{
				Width = 32.0,
				Height = 32.0
			};
			image.Bind(Image.SourceProperty, new Binding("IconImage"));
			stackPanel.Children.Add(image);

			TextBlock textBlock = new TextBlock
			{
				VerticalAlignment = VerticalAlignment.Center,
				FontWeight = FontWeight.SemiBold,
				FontSize = 14.0
			};
			textBlock.Bind(TextBlock.TextProperty, new Binding("RuleName"));
			stackPanel.Children.Add(textBlock);

			return stackPanel;
		}

		private static BulkModePage? GetRootPage(IServiceProvider? serviceProvider)
		{
			// Returns null when the provider is null, has no root object provider, or its root is
			// not a BulkModePage.
			return serviceProvider?.GetService(typeof(IRootObjectProvider)) is IRootObjectProvider provider
				? provider.RootObject as BulkModePage
				: null;
		}

		private static Binding StartButtonEnabledBinding(IServiceProvider serviceProvider)
		{
			// ElementName is resolved through the name scope reachable from serviceProvider; each
			// call yields a new binding, because each target control needs its own.
			return new ReflectionBindingExtension("IsEnabled")
			{
				ElementName = "StartBulkButton"
			}.ProvideValue(serviceProvider);
		}
	}
}
