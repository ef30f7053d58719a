/*
 * Builds the main window's whole visual tree in code: window settings, a custom title bar, and a
 * side menu whose first page holds a search box, a rule list, IP and domain grids, an overlay card
 * and the action buttons, plus a set of invisible controls. InitializeComponent creates one
 * NameScope, and each builder passes it to Register, which names the element and records it in
 * that scope as the matching field is set. The builders only create controls, place them in grid
 * rows and columns, and attach event handlers. Grid rows and the toast and dialog managers come
 * from bindings on the DataContext. Colors use dynamic resources and follow theme changes, while
 * icon geometries are looked up once, when each icon is built.
 */
using System;
using System.IO;
using System.Linq;
using Avalonia;
using Avalonia.Animation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media.Imaging;
using Avalonia.Media.Immutable;
using Avalonia.Platform;
using Avalonia.Styling;
using Avalonia.Threading;
using SukiUI.Controls;
using SukiUI.Dialogs;
using SukiUI.Enums;
using SukiUI.Theme;
using SukiUI.Toasts;
using Avalonia.Media;
using Avalonia.Controls.ApplicationLifetimes;
using JalsaVio.Views;

namespace JalsaVio;

public partial class MainWindow : SukiWindow
{
    /// <summary>
    /// Every field below is assigned through Register with a name equal to its own field name, so a
    /// lookup by name and the field give the same object. All of them stay null until
    /// InitializeComponent has run.
    /// </summary>
    internal PathIcon MaxRestoreIcon;
    internal SukiSideMenu MainSideMenu;
    internal Image AppLogo;
    internal TextBlock SidebarTitle;
    internal SukiSideMenuItem SideMenu_StandardMode;
    internal StackPanel CurrentRulePanel;
    internal Image CurrentRuleIcon;
    internal TextBlock CurrentRuleTitle;
    internal TextBox search_list;
    internal Border CloseSearchButton;
    internal StackPanel Guide_Button;
    internal Grid RuleLibraryContainer;
    internal ListBox SourceList;
    internal DataGrid Listbox_1;
    internal Border AdOverlay;
    internal Button AdCloseButton;
    internal Image MyImage;
    internal ProgressBar AdCountdownProgress;
    internal DataGrid Listbox_2;
    internal TextBlock Tips_Text;
    internal Button Check_Delay_Button;
    internal TextBlock Check_Delay_Text;
    internal Button Apply_hosts_Button;
    internal TextBlock Apply_hosts_Text;
    internal Button Automate_Button;
    internal TextBlock Automate_Text;
    internal Button Clear_Current_Button;
    internal TextBlock Clear_Current_Text;
    internal Button Copy_Hosts_Button;
    internal TextBlock Copy_Hosts_Text;
    internal Button SpeedTest_Button;
    internal TextBlock SpeedTest_Text;
    internal Button DNS_Button;
    internal TextBlock DNS_Text;
    internal SukiSideMenuItem SideMenu_BulkMode;
    internal BulkModePage BulkModePageInstance;
    internal SukiSideMenuItem SideMenu_HostsEditor;
    internal HostsEditorPage HostsEditorPageInstance;
    internal SukiSideMenuItem SideMenu_Settings;
    internal SettingsPage SettingsPageInstance;
    internal SukiSideMenuItem SideMenu_About;
    internal AboutPage AboutPageInstance;
    internal SukiSideMenuItem SideMenu_Exit;
    internal TextBox Hosts_editor_window;
    internal TextBox SearchTextBox;
    internal Button SearchPreviousButton;
    internal Button SearchNextButton;
    internal Button Open_Hosts_Button;
    internal Button SaveButton;
    internal Button CloseButton;
    internal TextBlock Save_hosts;
    internal TextBlock Close_hosts;
    internal TextBlock open_hosts;
    internal Button Edit_Hosts_Button;
    internal TextBlock Edit_hosts_Text;
    internal TextBlock Language_Tips_Text;
    internal Button Language_Chinese;
    internal Button Language_English;
    internal StackPanel Control_Button;
    internal StackPanel Search_Button;
    internal Border Border1;
    internal Border Border2;
    internal Border Border_Tips;
    internal Button Min_;
    internal Button Exit_;

    /// <summary>
    /// Builds the window directly instead of loading markup. The order matters: the name scope is
    /// attached first, the content is built and registered, and the scope is completed last.
    /// </summary>
    private void InitializeComponent()
    {
        var scope = new NameScope();
        NameScope.SetNameScope(this, scope);

        WindowState = WindowState.Normal;
        CanResize = true;
        CanMaximize = true;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        ShowInTaskbar = true;
        Title = "TalmeLix Hosts Editor";
        Height = 720;
        Width = 1200;
        using (var iconStream = OpenAsset("/Assets/UHE_icon.png"))
            Icon = new WindowIcon(iconStream);
        BackgroundStyle = SukiBackgroundStyle.Gradient;

        var toastHost = new SukiToastHost();
        Hosts.Add(toastHost);
        toastHost.Bind(SukiToastHost.ManagerProperty, new Binding("ToastManager"));

        var dialogHost = new SukiDialogHost();
        Hosts.Add(dialogHost);
        dialogHost.Bind(SukiDialogHost.ManagerProperty, new Binding("DialogManager"));

        var rootGrid = new Grid { RowDefinitions = new RowDefinitions("32,*") };
        Content = rootGrid;

        rootGrid.Children.Add(BuildTitleBar(scope));
        rootGrid.Children.Add(BuildSideMenu(scope));
        AddHiddenControls(rootGrid, scope);

        scope.Complete();
    }

    /// <summary>
    /// Builds the custom title strip: the title text and version on the left, and four Border-based
    /// window buttons (theme, minimize, maximize/restore, close) on the right. Styles are attached
    /// to the button panel, so they reach only elements inside it.
    /// </summary>
    private Grid BuildTitleBar(INameScope scope)
    {
        // A transparent brush, unlike a null background, is hit-testable. This lets presses
        // anywhere on the empty strip reach OnTitleBarPointerPressed.
        var titleBar = new Grid
        {
            Background = Brushes.Transparent,
            ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto")
        };
        Grid.SetRow(titleBar, 0);
        titleBar.PointerPressed += OnTitleBarPointerPressed;

        // The title text ignores hit testing, so presses on it fall through to the title bar's
        // handler.
        var titlePanel = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 10,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(15, 0, 0, 0),
            IsHitTestVisible = false
        };
        Grid.SetColumn(titlePanel, 0);
        titlePanel.Children.Add(new TextBlock
        {
            Text = "TalmeLix Hosts Editor",
            FontWeight = FontWeight.Bold,
            FontSize = 12,
            Opacity = 0.8,
            VerticalAlignment = VerticalAlignment.Center
        });
        // Shows the CurrentVersion value as it is when the window is built. Nothing here updates
        // it later.
        titlePanel.Children.Add(new TextBlock
        {
            Text = CurrentVersion,
            FontSize = 10,
            Opacity = 0.5,
            VerticalAlignment = VerticalAlignment.Center
        });
        titleBar.Children.Add(titlePanel);

        var windowButtons = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Right,
            VerticalAlignment = VerticalAlignment.Top,
            Margin = new Thickness(0)
        };
        Grid.SetColumn(windowButtons, 2);

        // Gives the Border buttons a fixed 46×32 size, a resting background, and a 200 ms
        // transition on Background so hover color changes fade instead of jumping.
        var buttonStyle = new Style(x => x.OfType<Border>());
        buttonStyle.Setters.Add(new Setter(Layoutable.WidthProperty, 46d));
        buttonStyle.Setters.Add(new Setter(Layoutable.HeightProperty, 32d));
        buttonStyle.Setters.Add(new Setter(Border.BackgroundProperty, Brushes.Transparent));
        buttonStyle.Setters.Add(new Setter(Animatable.TransitionsProperty, new Transitions
        {
            new BrushTransition { Property = Border.BackgroundProperty, Duration = TimeSpan.FromMilliseconds(200) }
        }));
        windowButtons.Styles.Add(buttonStyle);

        // Hover brush and hand cursor for any of the buttons. Because it is added after
        // buttonStyle, its Background wins while the pointer is over a button.
        var hoverStyle = new Style(x => x.OfType<Border>().Class(":pointerover"));
        hoverStyle.Setters.Add(new Setter(Border.BackgroundProperty, new ImmutableSolidColorBrush(0x40808080)));
        hoverStyle.Setters.Add(new Setter(InputElement.CursorProperty, new Cursor(StandardCursorType.Hand)));
        windowButtons.Styles.Add(hoverStyle);

        // Matches only the Border that carries the "Close" class, giving it its own hover brush.
        // It is added after the general hover style, so it overrides that style for the close
        // button.
        var closeHoverStyle = new Style(x => x.OfType<Border>().Class("Close").Class(":pointerover"));
        closeHoverStyle.Setters.Add(new Setter(Border.BackgroundProperty, new ImmutableSolidColorBrush(0xFFC42B1C)));
        windowButtons.Styles.Add(closeHoverStyle);

        // Targets the PathIcon inside the hovered close Border, so its glyph turns white over the
        // close-button hover brush.
        var closeIconHoverStyle = new Style(x => x.OfType<Border>().Class("Close").Class(":pointerover").Descendant().OfType<PathIcon>());
        closeIconHoverStyle.Setters.Add(new Setter(TemplatedControl.ForegroundProperty, Brushes.White));
        windowButtons.Styles.Add(closeIconHoverStyle);

        // Default glyph color and a 10×10 size for the icons in the window buttons. The color is a
        // dynamic resource, so it follows theme changes.
        var iconStyle = new Style(x => x.OfType<PathIcon>());
        iconStyle.Setters.Add(new Setter(TemplatedControl.ForegroundProperty, new DynamicResourceExtension("SukiText")));
        iconStyle.Setters.Add(new Setter(Layoutable.WidthProperty, 10d));
        iconStyle.Setters.Add(new Setter(Layoutable.HeightProperty, 10d));
        windowButtons.Styles.Add(iconStyle);

        // The window buttons are Borders that react to PointerPressed, not Buttons with Click.
        // Because PointerPressed bubbles, a press on them also reaches the title bar handler
        // unless the button's handler marks it handled.
        var themeButton = new Border
        {
            Child = new PathIcon { Data = Geometry.Parse("M12 22C17.52 22 22 17.52 22 12C22 6.48 17.52 2 12 2C6.48 2 2 6.48 2 12C2 17.52 6.48 22 12 22M12 20V4C16.42 4 20 7.58 20 12C20 16.42 16.42 20 12 20Z") }
        };
        // The same ToggleTheme handler is also attached to the sidebar logo, so both places switch
        // the theme.
        themeButton.PointerPressed += ToggleTheme;
        windowButtons.Children.Add(themeButton);

        var minimizeButton = new Border
        {
            Child = new PathIcon { Data = Geometry.Parse("M19,13H5V11H19V13Z") }
        };
        minimizeButton.PointerPressed += Title_Min;
        windowButtons.Children.Add(minimizeButton);

        // This is the only window-button icon kept in a field and registered by name, so it can be
        // reached after construction.
        MaxRestoreIcon = Register(scope, new PathIcon { Data = Geometry.Parse("M4,4H20V20H4V4M6,6V18H18V6H6Z") }, "MaxRestoreIcon");
        var maximizeButton = new Border { Child = MaxRestoreIcon };
        maximizeButton.PointerPressed += Title_Max;
        windowButtons.Children.Add(maximizeButton);

        var closeButton = new Border
        {
            Child = new PathIcon { Data = IconGeometry("IconClose") }
        };
        // Adding the "Close" class is what makes closeHoverStyle and closeIconHoverStyle match
        // this button alone.
        closeButton.Classes.Add("Close");
        closeButton.PointerPressed += Title_Close;
        windowButtons.Children.Add(closeButton);

        titleBar.Children.Add(windowButtons);
        return titleBar;
    }

    /// <summary>
    /// Builds the side menu in row 1: a header with the logo and title, followed by six items in
    /// order (standard mode, bulk mode, hosts editor, settings, about, exit). Each item except exit
    /// carries the page that SukiSideMenu shows when it is selected.
    /// </summary>
    private SukiSideMenu BuildSideMenu(INameScope scope)
    {
        // The menu starts expanded and without its built-in search box.
        MainSideMenu = Register(scope, new SukiSideMenu { IsSearchEnabled = false, IsMenuExpanded = true }, "MainSideMenu");
        Grid.SetRow(MainSideMenu, 1);

        var header = new StackPanel
        {
            Orientation = Orientation.Vertical,
            Spacing = 6,
            Margin = new Thickness(10),
            HorizontalAlignment = HorizontalAlignment.Center
        };
        // The Bitmap is decoded while the stream is open, and `using var` disposes the stream when
        // this method returns.
        using var logoStream = OpenAsset("/Assets/UHE_icon.png");
        AppLogo = Register(scope, new Image
        {
            Source = new Bitmap(logoStream),
            Width = 64,
            Height = 64,
            Cursor = new Cursor(StandardCursorType.Hand)
        }, "AppLogo");
        AppLogo.PointerPressed += ToggleTheme;
        header.Children.Add(AppLogo);

        SidebarTitle = Register(scope, new TextBlock
        {
            Text = "TalmeLix Hosts Editor",
            FontWeight = FontWeight.Bold,
            FontSize = 16,
            VerticalAlignment = VerticalAlignment.Center,
            HorizontalAlignment = HorizontalAlignment.Center
        }, "SidebarTitle");
        header.Children.Add(SidebarTitle);
        MainSideMenu.HeaderContent = header;

        // IsSelected = true makes this item's page the one shown at startup. Its page is built
        // right here and shares the same name scope.
        SideMenu_StandardMode = Register(scope, new SukiSideMenuItem
        {
            Header = "经典模式",
            IsSelected = true,
            Icon = CreateMenuIcon("IconDashboard")
        }, "SideMenu_StandardMode");
        SideMenu_StandardMode.PageContent = BuildStandardModePage(scope);
        MainSideMenu.Items.Add(SideMenu_StandardMode);

        SideMenu_BulkMode = Register(scope, new SukiSideMenuItem
        {
            Header = "批量处理",
            Icon = CreateMenuIcon("IconList")
        }, "SideMenu_BulkMode");
        BulkModePageInstance = Register(scope, new BulkModePage(), "BulkModePageInstance");
        SideMenu_BulkMode.PageContent = BulkModePageInstance;
        MainSideMenu.Items.Add(SideMenu_BulkMode);

        SideMenu_HostsEditor = Register(scope, new SukiSideMenuItem
        {
            Header = "Hosts编辑",
            Icon = CreateMenuIcon("IconEdit")
        }, "SideMenu_HostsEditor");
        // This item both shows a page and runs its own PointerPressed handler, so selecting it
        // does both.
        SideMenu_HostsEditor.PointerPressed += SideMenu_HostsEditor_PointerPressed;
        HostsEditorPageInstance = Register(scope, new HostsEditorPage(), "HostsEditorPageInstance");
        SideMenu_HostsEditor.PageContent = HostsEditorPageInstance;
        MainSideMenu.Items.Add(SideMenu_HostsEditor);

        SideMenu_Settings = Register(scope, new SukiSideMenuItem
        {
            Header = "设置",
            Icon = CreateMenuIcon("IconCog")
        }, "SideMenu_Settings");
        SettingsPageInstance = Register(scope, new SettingsPage(), "SettingsPageInstance");
        SideMenu_Settings.PageContent = SettingsPageInstance;
        MainSideMenu.Items.Add(SideMenu_Settings);

        SideMenu_About = Register(scope, new SukiSideMenuItem
        {
            Header = "关于",
            Icon = CreateMenuIcon("IconInformation")
        }, "SideMenu_About");
        AboutPageInstance = Register(scope, new AboutPage { IsHitTestVisible = true }, "AboutPageInstance");
        SideMenu_About.PageContent = AboutPageInstance;
        MainSideMenu.Items.Add(SideMenu_About);

        // The exit item has no PageContent. Its only effect comes from the PointerPressed handler
        // attached below.
        SideMenu_Exit = Register(scope, new SukiSideMenuItem
        {
            Header = "退出",
            Icon = CreateMenuIcon("IconLogout")
        }, "SideMenu_Exit");
        SideMenu_Exit.PointerPressed += OnExitMenuItemPointerPressed;
        MainSideMenu.Items.Add(SideMenu_Exit);

        return MainSideMenu;
    }

    /// <summary>
    /// Lays out the standard-mode page in five rows: row 0 is the current-rule header, 1 the search
    /// area, 2 the result grids (the row that stretches), 3 the tips card and 4 the action bar.
    /// Each helper sets its own Grid.Row, so a change to this row layout must be matched inside
    /// those helpers.
    /// </summary>
    private Grid BuildStandardModePage(INameScope scope)
    {
        var page = new Grid
        {
            RowDefinitions = new RowDefinitions("Auto,Auto,*,Auto,Auto"),
            Margin = new Thickness(15)
        };

        // Hidden at start. It holds an icon and a title that can be filled in and revealed later
        // through the named fields.
        CurrentRulePanel = Register(scope, new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 10,
            Margin = new Thickness(0, 0, 0, 10),
            IsVisible = false
        }, "CurrentRulePanel");
        Grid.SetRow(CurrentRulePanel, 0);
        CurrentRuleIcon = Register(scope, new Image
        {
            Width = 32,
            Height = 32,
            VerticalAlignment = VerticalAlignment.Center
        }, "CurrentRuleIcon");
        CurrentRulePanel.Children.Add(CurrentRuleIcon);
        CurrentRuleTitle = Register(scope, new TextBlock
        {
            FontSize = 18,
            FontWeight = FontWeight.Bold,
            TextWrapping = TextWrapping.Wrap,
            VerticalAlignment = VerticalAlignment.Center
        }, "CurrentRuleTitle");
        CurrentRulePanel.Children.Add(CurrentRuleTitle);
        page.Children.Add(CurrentRulePanel);

        // BuildSearchArea places itself in row 1 and BuildResultArea in row 2, and BuildActionBar
        // below goes to row 4.
        page.Children.Add(BuildSearchArea(scope));
        page.Children.Add(BuildResultArea(scope));

        // The tips card is placed in row 3 here, between the result grids and the action bar.
        var tipsCard = new GlassCard
        {
            Margin = new Thickness(0, 10, 0, 0),
            Padding = new Thickness(15, 8, 15, 8)
        };
        Grid.SetRow(tipsCard, 3);
        Tips_Text = Register(scope, new TextBlock
        {
            FontSize = 14,
            FontWeight = FontWeight.Bold,
            Text = "TalmeLix Hosts Editor By.cytevel|Rennodex",
            TextWrapping = TextWrapping.Wrap,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center
        }, "Tips_Text");
        tipsCard.Content = Tips_Text;
        page.Children.Add(tipsCard);

        page.Children.Add(BuildActionBar(scope));
        return page;
    }

    /// <summary>
    /// Builds the search row and, below it, a collapsible rule list. The close button beside the
    /// search box is visible exactly while that list is visible.
    /// </summary>
    private Grid BuildSearchArea(INameScope scope)
    {
        var area = new Grid
        {
            RowDefinitions = new RowDefinitions("Auto,Auto,Auto"),
            Margin = new Thickness(0, 0, 0, 10)
        };
        Grid.SetRow(area, 1);

        // Column 0 stretches for the text box, and the close button and the guide icon sit in the
        // auto-sized columns after it.
        var searchRow = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto,Auto,Auto") };
        Grid.SetRow(searchRow, 0);

        search_list = Register(scope, new TextBox
        {
            MinWidth = 200,
            Watermark = "输入关键词搜索 支持规则名称/域名",
            FontWeight = FontWeight.Medium,
            FontSize = 14
        }, "search_list");
        Grid.SetColumn(search_list, 0);
        // Focus, each text edit and each key press in the search box go to separate handlers.
        search_list.GotFocus += SearchBox_GotFocus;
        search_list.TextChanged += SearchBox_TextChanged;
        search_list.KeyDown += SearchBox_KeyDown;
        searchRow.Children.Add(search_list);

        // A Border used as a clickable icon. Its visibility is not set here because it is bound to
        // the rule list further down.
        CloseSearchButton = Register(scope, new Border
        {
            Width = 32,
            Height = 32,
            CornerRadius = new CornerRadius(4),
            Margin = new Thickness(8, 0, 0, 0),
            Cursor = new Cursor(StandardCursorType.Hand)
        }, "CloseSearchButton");
        Grid.SetColumn(CloseSearchButton, 1);
        CloseSearchButton.PointerPressed += CloseSearchButton_PointerPressed;
        ToolTip.SetTip(CloseSearchButton, "关闭搜索列表");
        // The transparent resting background is a style too, so the hover style can replace it.
        var closeSearchStyle = new Style(x => x.OfType<Border>());
        closeSearchStyle.Setters.Add(new Setter(Border.BackgroundProperty, Brushes.Transparent));
        CloseSearchButton.Styles.Add(closeSearchStyle);
        var closeSearchHover = new Style(x => x.OfType<Border>().Class(":pointerover"));
        closeSearchHover.Setters.Add(new Setter(Border.BackgroundProperty, new ImmutableSolidColorBrush(0x20808080)));
        CloseSearchButton.Styles.Add(closeSearchHover);
        var closeSearchIcon = new PathIcon
        {
            Data = IconGeometry("IconClose"),
            Width = 14,
            Height = 14,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center
        };
        closeSearchIcon.Bind(TemplatedControl.ForegroundProperty, new DynamicResourceExtension("SukiText"));
        CloseSearchButton.Child = closeSearchIcon;
        searchRow.Children.Add(CloseSearchButton);

        // Hidden at start. Only the image inside can take presses, since the panel itself has no
        // background to hit-test.
        Guide_Button = Register(scope, new StackPanel
        {
            Orientation = Orientation.Horizontal,
            IsVisible = false,
            Margin = new Thickness(10, 0, 0, 0)
        }, "Guide_Button");
        Grid.SetColumn(Guide_Button, 2);
        Guide_Button.PointerPressed += Guide_Clicked;
        // The guide bitmap is built while this stream is open, and the stream is disposed when the
        // method returns.
        using var guideStream = OpenAsset("/Assets/Guide.png");
        Guide_Button.Children.Add(new Image
        {
            Source = new Bitmap(guideStream),
            Width = 24,
            Height = 24,
            Cursor = new Cursor(StandardCursorType.Hand)
        });
        searchRow.Children.Add(Guide_Button);
        area.Children.Add(searchRow);

        // Fixed at 400 pixels high and hidden until something sets IsVisible. It holds the
        // SourceList inside a GlassCard.
        RuleLibraryContainer = Register(scope, new Grid
        {
            Height = 400,
            Margin = new Thickness(0, 5, 0, 0),
            IsVisible = false
        }, "RuleLibraryContainer");
        Grid.SetRow(RuleLibraryContainer, 1);
        // Only one rule can be selected at a time. Each selection change goes to
        // SourceList_SelectionChanged.
        SourceList = Register(scope, new ListBox
        {
            SelectionMode = SelectionMode.Single,
            ItemTemplate = CreateSourceListItemTemplate()
        }, "SourceList");
        SourceList.SelectionChanged += SourceList_SelectionChanged;
        RuleLibraryContainer.Children.Add(new GlassCard { Padding = new Thickness(0), Content = SourceList });
        area.Children.Add(RuleLibraryContainer);
        // The binding follows the container's IsVisible observable, so the close button shows and
        // hides with the rule list. Both start hidden.
        CloseSearchButton.Bind(Visual.IsVisibleProperty, RuleLibraryContainer.GetObservable(Visual.IsVisibleProperty));

        // An empty, zero-height element in row 2, so that Auto row adds no height.
        var spacer = new Grid { Height = 0 };
        Grid.SetRow(spacer, 2);
        area.Children.Add(spacer);
        return area;
    }

    /// <summary>
    /// Builds the two result cards side by side. The IP grid, with an overlay card on top of it,
    /// goes on the left, and the domain grid on the right.
    /// </summary>
    private Grid BuildResultArea(INameScope scope)
    {
        // Star widths split the space 1.5 : 1. For example, 1000 pixels of width gives 600 to the
        // IP card and 400 to the domain card, before the IP card's 10-pixel right margin.
        var area = new Grid { ColumnDefinitions = new ColumnDefinitions("1.5*,*") };
        Grid.SetRow(area, 2);

        var ipCard = new GlassCard { Margin = new Thickness(0, 0, 10, 0) };
        Grid.SetColumn(ipCard, 0);
        var ipCardLayout = new Grid { RowDefinitions = new RowDefinitions("*") };
        // The IP grid and AdOverlay are both added to this single-cell grid, so they occupy the
        // same cell. The overlay is added later and draws on top.
        var ipLayout = new Grid();
        Grid.SetRow(ipLayout, 0);

        // Grid rows come from "Items" on the DataContext. The columns are template columns built
        // by the Create*CellTemplate helpers, and their widths are split 3 : 2 : 1.6.
        Listbox_1 = Register(scope, new DataGrid
        {
            GridLinesVisibility = DataGridGridLinesVisibility.None,
            BorderThickness = new Thickness(0),
            CanUserResizeColumns = false,
            CanUserSortColumns = true,
            IsReadOnly = true,
            HeadersVisibility = DataGridHeadersVisibility.Column,
            RowHeight = 32,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Hidden
        }, "Listbox_1");
        Listbox_1.Bind(DataGrid.ItemsSourceProperty, new Binding("Items"));
        Listbox_1.SelectionChanged += Listbox_1_SelectionChanged;
        // Double-tapping a row runs the same MainWindow_DoubleTapped handler that the hidden
        // speed-test button's Click uses. That handler must therefore take an argument type that
        // both events can pass.
        Listbox_1.DoubleTapped += MainWindow_DoubleTapped;
        // Worked example of the 3 : 2 : 1.6 split: the total is 6.6 parts, so 660 pixels of grid
        // width gives 300, 200 and 160 pixels.
        Listbox_1.Columns.Add(new DataGridTemplateColumn
        {
            Header = "IP地址",
            Width = new DataGridLength(3, DataGridLengthUnitType.Star),
            CellTemplate = CreateIpCellTemplate()
        });
        Listbox_1.Columns.Add(new DataGridTemplateColumn
        {
            Header = "地理位置",
            Width = new DataGridLength(2, DataGridLengthUnitType.Star),
            CellTemplate = CreateLocationCellTemplate()
        });
        Listbox_1.Columns.Add(new DataGridTemplateColumn
        {
            Header = "延迟(ms)",
            Width = new DataGridLength(1.6, DataGridLengthUnitType.Star),
            CellTemplate = CreateLatencyCellTemplate()
        });
        ipLayout.Children.Add(Listbox_1);

        // Visible from the start and centred, it sizes to its card instead of stretching, so it
        // covers only the middle of the IP grid. The transparent background keeps the space around
        // the card hit-testable.
        AdOverlay = Register(scope, new Border
        {
            Background = Brushes.Transparent,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            IsVisible = true
        }, "AdOverlay");
        var adFrame = new Grid();
        var adCard = new Border
        {
            CornerRadius = new CornerRadius(8),
            Padding = new Thickness(5),
            BoxShadow = BoxShadows.Parse("0 4 16 0 #40000000")
        };
        // The card and label colors are dynamic resources, so they follow theme switches.
        adCard.Bind(Border.BackgroundProperty, new DynamicResourceExtension("SukiCardBackground"));
        var adLayout = new Grid { RowDefinitions = new RowDefinitions("Auto,*,Auto") };

        var adHeader = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto"),
            Margin = new Thickness(0, 0, 0, 5)
        };
        Grid.SetRow(adHeader, 0);
        var adLabel = new TextBlock
        {
            Text = "广告",
            FontSize = 12,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(5, 0, 0, 0)
        };
        Grid.SetColumn(adLabel, 0);
        adLabel.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension("SukiLowText"));
        adHeader.Children.Add(adLabel);

        AdCloseButton = Register(scope, new Button
        {
            Width = 24,
            Height = 24,
            Padding = new Thickness(0),
            Content = new PathIcon { Data = IconGeometry("IconClose"), Width = 12, Height = 12 }
        }, "AdCloseButton");
        Grid.SetColumn(AdCloseButton, 1);
        AdCloseButton.Classes.Add("Flat");
        // Clicking the close button runs AdCloseButton_Click. Nothing in this file hides the
        // overlay.
        AdCloseButton.Click += AdCloseButton_Click;
        ToolTip.SetTip(AdCloseButton, "关闭广告");
        adHeader.Children.Add(AdCloseButton);
        adLayout.Children.Add(adHeader);

        // The bitmap is built before this stream is disposed at the end of the method.
        // Stretch.None shows the image at its natural pixel size.
        using var adStream = OpenAsset("/Assets/ad_demo_keylol_source.png");
        MyImage = Register(scope, new Image
        {
            Source = new Bitmap(adStream),
            Cursor = new Cursor(StandardCursorType.Hand),
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            Stretch = Stretch.None
        }, "MyImage");
        Grid.SetRow(MyImage, 1);
        MyImage.PointerPressed += Open_AD;
        adLayout.Children.Add(MyImage);

        var adFooter = new Grid { Margin = new Thickness(0, 8, 0, 0) };
        Grid.SetRow(adFooter, 2);
        // The bar runs from 0 to 100 and starts full at 100. Nothing here changes its value.
        AdCountdownProgress = Register(scope, new ProgressBar
        {
            Minimum = 0,
            Maximum = 100,
            Value = 100,
            Height = 4,
            CornerRadius = new CornerRadius(2)
        }, "AdCountdownProgress");
        AdCountdownProgress.Bind(TemplatedControl.ForegroundProperty, new DynamicResourceExtension("SukiPrimaryColor"));
        adFooter.Children.Add(AdCountdownProgress);
        adLayout.Children.Add(adFooter);

        adCard.Child = adLayout;
        adFrame.Children.Add(adCard);
        AdOverlay.Child = adFrame;
        ipLayout.Children.Add(AdOverlay);

        ipCardLayout.Children.Add(ipLayout);
        ipCard.Content = ipCardLayout;
        area.Children.Add(ipCard);

        var domainCard = new GlassCard();
        Grid.SetColumn(domainCard, 1);
        // Unlike the IP grid, this grid limits selection to one row. Its single star column fills
        // the card's width.
        var domainLayout = new Grid { RowDefinitions = new RowDefinitions("*") };
        // The domain grid allows only single selection and takes its rows from "Domains" on
        // the DataContext.
        Listbox_2 = Register(scope, new DataGrid
        {
            SelectionMode = DataGridSelectionMode.Single,
            GridLinesVisibility = DataGridGridLinesVisibility.None,
            BorderThickness = new Thickness(0),
            CanUserResizeColumns = false,
            CanUserSortColumns = true,
            HeadersVisibility = DataGridHeadersVisibility.Column,
            IsReadOnly = true,
            RowHeight = 32,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto
        }, "Listbox_2");
        Grid.SetRow(Listbox_2, 0);
        Listbox_2.Bind(DataGrid.ItemsSourceProperty, new Binding("Domains"));
        Listbox_2.Columns.Add(new DataGridTemplateColumn
        {
            Header = "域名",
            Width = new DataGridLength(1, DataGridLengthUnitType.Star),
            CellTemplate = CreateDomainCellTemplate()
        });
        domainLayout.Children.Add(Listbox_2);
        domainCard.Content = domainLayout;
        area.Children.Add(domainCard);

        return area;
    }

    /// <summary>
    /// Builds row 4: four main actions on the left and three smaller ones on the right. The star
    /// middle column pushes the two groups to opposite edges.
    /// </summary>
    private Grid BuildActionBar(INameScope scope)
    {
        var bar = new Grid
        {
            Margin = new Thickness(0, 15, 0, 0),
            ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto")
        };
        Grid.SetRow(bar, 4);

        var mainActions = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10 };
        Grid.SetColumn(mainActions, 0);

        // Each main button is at least 100 pixels wide with 16 pixels of horizontal padding. The
        // "Primary" and "Accent" classes pick different Flat button looks.
        Check_Delay_Button = Register(scope, CreateActionButton(100, 16), "Check_Delay_Button");
        Check_Delay_Button.Classes.Add("Flat");
        Check_Delay_Button.Classes.Add("Primary");
        Check_Delay_Button.Click += Check_delay;
        // Each label is registered under its own name, separate from its button, so its text can
        // be reached and changed without rebuilding the button content.
        Check_Delay_Text = CreateButtonLabel(scope, "Check_Delay_Text", "检测延迟");
        Check_Delay_Button.Content = CreateButtonContent("IconPlay", Check_Delay_Text, 8);
        mainActions.Children.Add(Check_Delay_Button);

        Apply_hosts_Button = Register(scope, CreateActionButton(100, 16), "Apply_hosts_Button");
        Apply_hosts_Button.Classes.Add("Flat");
        Apply_hosts_Button.Classes.Add("Accent");
        Apply_hosts_Button.Click += Apply_Hosts;
        Apply_hosts_Text = CreateButtonLabel(scope, "Apply_hosts_Text", "应用选中");
        Apply_hosts_Button.Content = CreateButtonContent("IconCheck", Apply_hosts_Text, 8);
        mainActions.Children.Add(Apply_hosts_Button);

        Automate_Button = Register(scope, CreateActionButton(100, 16), "Automate_Button");
        Automate_Button.Classes.Add("Flat");
        Automate_Button.Classes.Add("Primary");
        Automate_Button.Click += Automate_Clicked;
        Automate_Text = CreateButtonLabel(scope, "Automate_Text", "自动优化");
        Automate_Button.Content = CreateButtonContent("IconDashboard", Automate_Text, 8);
        mainActions.Children.Add(Automate_Button);

        Clear_Current_Button = Register(scope, CreateActionButton(100, 16), "Clear_Current_Button");
        Clear_Current_Button.Classes.Add("Flat");
        Clear_Current_Button.Click += Clear_Current_Hosts;
        Clear_Current_Text = CreateButtonLabel(scope, "Clear_Current_Text", "清除当前");
        Clear_Current_Button.Content = CreateButtonContent("IconTrash", Clear_Current_Text, 8);
        mainActions.Children.Add(Clear_Current_Button);

        bar.Children.Add(mainActions);

        var extraActions = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10 };
        Grid.SetColumn(extraActions, 2);

        // The right-hand buttons use the smaller preset: at least 80 pixels wide, 12 pixels of
        // padding and 6 pixels between icon and label.
        Copy_Hosts_Button = Register(scope, CreateActionButton(80, 12), "Copy_Hosts_Button");
        Copy_Hosts_Button.Classes.Add("Flat");
        Copy_Hosts_Button.Click += Copy_Hosts_Button_Clicked;
        Copy_Hosts_Text = CreateButtonLabel(scope, "Copy_Hosts_Text", "复制");
        Copy_Hosts_Button.Content = CreateButtonContent("IconCopy", Copy_Hosts_Text, 6);
        extraActions.Children.Add(Copy_Hosts_Button);

        SpeedTest_Button = Register(scope, CreateActionButton(80, 12), "SpeedTest_Button");
        SpeedTest_Button.Classes.Add("Flat");
        // Hidden, and wired to the same handler as Listbox_1's DoubleTapped.
        SpeedTest_Button.Click += MainWindow_DoubleTapped;
        SpeedTest_Button.IsVisible = false;
        SpeedTest_Text = CreateButtonLabel(scope, "SpeedTest_Text", "测速");
        SpeedTest_Button.Content = CreateButtonContent("IconLightning", SpeedTest_Text, 6);
        extraActions.Children.Add(SpeedTest_Button);

        DNS_Button = Register(scope, CreateActionButton(80, 12), "DNS_Button");
        DNS_Button.Classes.Add("Flat");
        DNS_Button.Click += DNS_Clicked;
        DNS_Text = CreateButtonLabel(scope, "DNS_Text", "DNS");
        DNS_Button.Content = CreateButtonContent("IconGlobal", DNS_Text, 6);
        extraActions.Children.Add(DNS_Button);

        bar.Children.Add(extraActions);
        return bar;
    }

    /// <summary>
    /// Adds named controls that are invisible, and some also zero-sized, to row 0 of the root grid.
    /// Invisible elements take no layout space and get no pointer input, so these only hold texts,
    /// content and handlers that other code in the window can reach through the fields or the
    /// scope.
    /// </summary>
    private void AddHiddenControls(Grid rootGrid, INameScope scope)
    {
        Hosts_editor_window = Register(scope, new TextBox
        {
            Height = 0,
            Width = 0,
            IsVisible = false,
            AcceptsReturn = true
        }, "Hosts_editor_window");
        // AcceptsReturn lets this text box hold multi-line text even though it is never shown.
        rootGrid.Children.Add(Hosts_editor_window);

        SearchTextBox = Register(scope, new TextBox { Width = 0, Height = 0, IsVisible = false }, "SearchTextBox");
        rootGrid.Children.Add(SearchTextBox);

        SearchPreviousButton = CreateHiddenButton(scope, "SearchPreviousButton", "↑");
        SearchPreviousButton.Click += SearchPrevious;
        rootGrid.Children.Add(SearchPreviousButton);

        SearchNextButton = CreateHiddenButton(scope, "SearchNextButton", "↓");
        SearchNextButton.Click += SearchNext;
        rootGrid.Children.Add(SearchNextButton);

        // Passing null leaves the button without content. The "↑" and "↓" buttons above are the
        // only hidden buttons given text.
        Open_Hosts_Button = CreateHiddenButton(scope, "Open_Hosts_Button", null);
        Open_Hosts_Button.Click += Open_Hosts_ext;
        rootGrid.Children.Add(Open_Hosts_Button);

        SaveButton = CreateHiddenButton(scope, "SaveButton", null);
        SaveButton.Click += SaveHosts;
        rootGrid.Children.Add(SaveButton);

        CloseButton = CreateHiddenButton(scope, "CloseButton", null);
        CloseButton.Click += CloseHostsEditor;
        rootGrid.Children.Add(CloseButton);

        Save_hosts = CreateHiddenText(scope, "Save_hosts", "保存");
        rootGrid.Children.Add(Save_hosts);

        Close_hosts = CreateHiddenText(scope, "Close_hosts", "关闭");
        rootGrid.Children.Add(Close_hosts);

        open_hosts = CreateHiddenText(scope, "open_hosts", "外部编辑器打开");
        rootGrid.Children.Add(open_hosts);

        Edit_Hosts_Button = CreateHiddenButton(scope, "Edit_Hosts_Button", null);
        Edit_Hosts_Button.Click += Hosts_Editor_Open_clk;
        rootGrid.Children.Add(Edit_Hosts_Button);

        Edit_hosts_Text = CreateHiddenText(scope, "Edit_hosts_Text", "编辑Hosts");
        rootGrid.Children.Add(Edit_hosts_Text);

        Language_Tips_Text = CreateHiddenText(scope, "Language_Tips_Text", "请选择语言");
        rootGrid.Children.Add(Language_Tips_Text);

        Language_Chinese = CreateHiddenButton(scope, "Language_Chinese", null);
        Language_Chinese.Click += Language_Chinese_;
        rootGrid.Children.Add(Language_Chinese);

        Language_English = CreateHiddenButton(scope, "Language_English", null);
        Language_English.Click += Language_English_;
        rootGrid.Children.Add(Language_English);

        // These hidden panels carry PointerPressed handlers, but an invisible panel receives no
        // pointer input.
        Control_Button = Register(scope, new StackPanel { IsVisible = false }, "Control_Button");
        Control_Button.PointerPressed += Control_Menu_Clicked;
        rootGrid.Children.Add(Control_Button);

        Search_Button = Register(scope, new StackPanel { IsVisible = false }, "Search_Button");
        Search_Button.PointerPressed += Search_Show_Clicked;
        rootGrid.Children.Add(Search_Button);

        Border1 = Register(scope, new Border { IsVisible = false }, "Border1");
        rootGrid.Children.Add(Border1);

        Border2 = Register(scope, new Border { IsVisible = false }, "Border2");
        rootGrid.Children.Add(Border2);

        Border_Tips = Register(scope, new Border { IsVisible = false }, "Border_Tips");
        rootGrid.Children.Add(Border_Tips);

        // Min_ and Exit_ are attached to OnMinimizeButtonClick and OnCloseButtonClick, separate
        // from the Title_Min and Title_Close handlers used by the visible title-bar buttons.
        Min_ = Register(scope, new Button { IsVisible = false }, "Min_");
        Min_.Click += OnMinimizeButtonClick;
        rootGrid.Children.Add(Min_);

        Exit_ = Register(scope, new Button { IsVisible = false }, "Exit_");
        Exit_.Click += OnCloseButtonClick;
        rootGrid.Children.Add(Exit_);
    }

    /// <summary>
    /// Shared sizing for the action buttons: a fixed height of 40, the given minimum width, and
    /// symmetric horizontal padding with 8 pixels top and bottom.
    /// </summary>
    private static Button CreateActionButton(double minWidth, double horizontalPadding)
    {
        var button = new Button
        {
            MinWidth = minWidth,
            Height = 40,
            Padding = new Thickness(horizontalPadding, 8, horizontalPadding, 8)
        };
        // Sets SukiUI's ShowProgress attached property to false, so the button starts without its
        // busy indicator.
        ButtonExtensions.SetShowProgress(button, false);
        return button;
    }

    /// <summary>
    /// An instance method because IconGeometry looks up resources through this window. It places a
    /// 16×16 icon before the label, with the given spacing between them.
    /// </summary>
    private StackPanel CreateButtonContent(string iconKey, TextBlock label, double spacing)
    {
        var content = new StackPanel { Orientation = Orientation.Horizontal, Spacing = spacing };
        content.Children.Add(new PathIcon { Data = IconGeometry(iconKey), Width = 16, Height = 16 });
        content.Children.Add(label);
        return content;
    }

    /// <summary>
    /// The label is created at font size 14, centred vertically, and registered under the given
    /// name.
    /// </summary>
    private static TextBlock CreateButtonLabel(INameScope scope, string name, string text)
    {
        return Register(scope, new TextBlock
        {
            Text = text,
            FontSize = 14,
            VerticalAlignment = VerticalAlignment.Center
        }, name);
    }

    /// <summary>
    /// Content is nullable, and null leaves the button without content. The button has zero size
    /// and is invisible.
    /// </summary>
    private static Button CreateHiddenButton(INameScope scope, string name, string? content)
    {
        return Register(scope, new Button
        {
            Content = content,
            Width = 0,
            Height = 0,
            IsVisible = false
        }, name);
    }

    /// <summary>
    /// The text is stored even though it is never shown.
    /// </summary>
    private static TextBlock CreateHiddenText(INameScope scope, string name, string text)
    {
        return Register(scope, new TextBlock { Text = text, IsVisible = false }, name);
    }

    /// <summary>
    /// A 20×20 menu icon whose color comes from the dynamic "SukiText" resource, so it follows
    /// theme changes.
    /// </summary>
    private PathIcon CreateMenuIcon(string iconKey)
    {
        var icon = new PathIcon { Data = IconGeometry(iconKey), Width = 20, Height = 20 };
        icon.Bind(TemplatedControl.ForegroundProperty, new DynamicResourceExtension("SukiText"));
        return icon;
    }

    /// <summary>
    /// Looks up the key through this window's resource lookup chain. A missing key or a resource
    /// that is not a Geometry gives null, which leaves the PathIcon empty instead of throwing. The
    /// lookup happens once, when the icon is created.
    /// </summary>
    private Geometry? IconGeometry(string key)
    {
        return this.FindResource(key) as Geometry;
    }

    /// <summary>
    /// Builds an avares URI from the assembly name in the string followed by the path, so the path
    /// must begin with "/". For example, "/Assets/Guide.png" is appended straight after the
    /// assembly name. The caller owns the returned stream and must dispose it.
    /// </summary>
    private static Stream OpenAsset(string path)
    {
        return AssetLoader.Open(new Uri("avares://TalmeLix Hosts Editor" + path));
    }

    /// <summary>
    /// Sets Name and registers the element under the same string, then returns it so the caller can
    /// assign the field in one expression. Each name must be unique within the scope, and every
    /// call must come before scope.Complete().
    /// </summary>
    private static T Register<T>(INameScope scope, T element, string name) where T : StyledElement
    {
        element.Name = name;
        scope.Register(name, element);
        return element;
    }
}
