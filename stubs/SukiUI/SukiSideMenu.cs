// Stand-in for the SukiUI library (not served here): SukiSideMenu and SukiSideMenuItem (a left menu column that shows the selected item's page).
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.LogicalTree;
using Avalonia.Media;

namespace SukiUI.Controls
{
    /// <summary>A single-selection list drawn as a side menu; the selected item's PageContent fills the right side.</summary>
    public class SukiSideMenu : ListBox
    {
        public static readonly StyledProperty<object?> HeaderContentProperty =
            AvaloniaProperty.Register<SukiSideMenu, object?>(nameof(HeaderContent));
        public static readonly StyledProperty<bool> IsSearchEnabledProperty =
            AvaloniaProperty.Register<SukiSideMenu, bool>(nameof(IsSearchEnabled));
        public static readonly StyledProperty<bool> IsMenuExpandedProperty =
            AvaloniaProperty.Register<SukiSideMenu, bool>(nameof(IsMenuExpanded), true);

        private ContentPresenter? _page;

        public object? HeaderContent { get => GetValue(HeaderContentProperty); set => SetValue(HeaderContentProperty, value); }
        /// <summary>Kept for compatibility; this stand-in has no search box.</summary>
        public bool IsSearchEnabled { get => GetValue(IsSearchEnabledProperty); set => SetValue(IsSearchEnabledProperty, value); }
        public bool IsMenuExpanded { get => GetValue(IsMenuExpandedProperty); set => SetValue(IsMenuExpandedProperty, value); }

        public SukiSideMenu()
        {
            SelectionMode = SelectionMode.Single;
            Items.CollectionChanged += (_, e) =>
            {
                // An item added with IsSelected = true becomes the selection (when none is selected yet). Its local
                // IsSelected is cleared: ListBox would otherwise toggle the selection when the item is realized.
                foreach (var i in e.NewItems ?? Array.Empty<object>())
                    if (i is SukiSideMenuItem { IsSelected: true } item)
                    {
                        item.ClearValue(ListBoxItem.IsSelectedProperty);
                        if (SelectedItem == null && item.IsEnabled) SelectedItem = item;
                    }
            };
        }

        protected override Type StyleKeyOverride => typeof(SukiSideMenu);

        protected override void OnApplyTemplate(TemplateAppliedEventArgs e)
        {
            base.OnApplyTemplate(e);
            _page = e.NameScope.Find<ContentPresenter>("PART_Page");
            UpdatePage();
        }

        protected override void OnPropertyChanged(AvaloniaPropertyChangedEventArgs change)
        {
            base.OnPropertyChanged(change);
            if (change.Property == SelectedItemProperty) UpdatePage();
        }

        internal void UpdatePage()
        {
            // An item without a page (e.g. an "Exit" action) leaves the current page in place.
            if (_page != null && SelectedItem is SukiSideMenuItem { PageContent: { } page })
                _page.Content = page;
        }

        internal static readonly FuncControlTemplate<SukiSideMenu> Template_ = new((m, scope) =>
        {
            var items = new ItemsPresenter { Name = "PART_ItemsPresenter", [!ItemsPresenter.ItemsPanelProperty] = new TemplateBinding(ItemsPanelProperty) };
            items.RegisterInNameScope(scope);
            var scroll = new ScrollViewer { Name = "PART_ScrollViewer", Content = items, HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled };
            scroll.RegisterInNameScope(scope);
            var header = new ContentPresenter
            {
                [!ContentPresenter.ContentProperty] = new TemplateBinding(HeaderContentProperty),
                [!Visual.IsVisibleProperty] = new TemplateBinding(IsMenuExpandedProperty),
            };
            DockPanel.SetDock(header, Dock.Top);
            var column = new Border
            {
                [!Layoutable.WidthProperty] = m.GetObservable(IsMenuExpandedProperty, x => x ? 220.0 : 64.0).ToBinding(),
                Child = new DockPanel { Children = { header, scroll } },
            };
            var page = new ContentPresenter { Name = "PART_Page", Margin = new Thickness(6, 0, 0, 0) };
            page.RegisterInNameScope(scope);
            Grid.SetColumn(page, 1);
            return new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*"), Children = { column, page } };
        });
    }

    /// <summary>An entry of a <see cref="SukiSideMenu"/>: icon, header text and the page shown when selected.</summary>
    public class SukiSideMenuItem : ListBoxItem
    {
        public static readonly StyledProperty<object?> HeaderProperty =
            AvaloniaProperty.Register<SukiSideMenuItem, object?>(nameof(Header));
        public static readonly StyledProperty<object?> IconProperty =
            AvaloniaProperty.Register<SukiSideMenuItem, object?>(nameof(Icon));
        public static readonly StyledProperty<object?> PageContentProperty =
            AvaloniaProperty.Register<SukiSideMenuItem, object?>(nameof(PageContent));

        public object? Header { get => GetValue(HeaderProperty); set => SetValue(HeaderProperty, value); }
        public object? Icon { get => GetValue(IconProperty); set => SetValue(IconProperty, value); }
        public object? PageContent { get => GetValue(PageContentProperty); set => SetValue(PageContentProperty, value); }

        protected override Type StyleKeyOverride => typeof(SukiSideMenuItem);

        protected override void OnPointerPressed(PointerPressedEventArgs e)
        {
            // ListBoxItem's own handler is skipped on purpose: it marks the press handled, which would stop
            // PointerPressed handlers attached to this item from running.
            if (e.GetCurrentPoint(this).Properties.IsLeftButtonPressed && PageContent != null
                && this.FindLogicalAncestorOfType<SukiSideMenu>() is { } menu)
                menu.SelectedItem = this;
        }

        protected override void OnPropertyChanged(AvaloniaPropertyChangedEventArgs change)
        {
            base.OnPropertyChanged(change);
            if (change.Property == PageContentProperty && IsSelected)
                this.FindLogicalAncestorOfType<SukiSideMenu>()?.UpdatePage();
        }

        internal static readonly FuncControlTemplate<SukiSideMenuItem> Template_ = new((item, scope) =>
        {
            var highlight = new Border { Name = "PART_Highlight", CornerRadius = new CornerRadius(8) };
            highlight.RegisterInNameScope(scope);
            highlight.Bind(Border.BackgroundProperty, highlight.GetResourceObservable("SukiPrimaryColor"));
            var icon = new ContentPresenter
            {
                Width = 22, Height = 22, VerticalAlignment = VerticalAlignment.Center, HorizontalContentAlignment = HorizontalAlignment.Center,
                VerticalContentAlignment = VerticalAlignment.Center,
                [!ContentPresenter.ContentProperty] = new TemplateBinding(IconProperty),
            };
            DockPanel.SetDock(icon, Dock.Left);
            var header = new ContentPresenter
            {
                Name = "PART_Header", Margin = new Thickness(12, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center,
                [!ContentPresenter.ContentProperty] = new TemplateBinding(HeaderProperty),
                [!Visual.IsVisibleProperty] = new Binding(nameof(SukiSideMenu.IsMenuExpanded))
                    { RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(SukiSideMenu) }, FallbackValue = true },
            };
            header.RegisterInNameScope(scope);
            var dock = new DockPanel { Children = { icon, header }, [!Layoutable.MarginProperty] = new TemplateBinding(PaddingProperty) };
            return new Panel { Background = Brushes.Transparent, Children = { highlight, dock } };
        });
    }
}
