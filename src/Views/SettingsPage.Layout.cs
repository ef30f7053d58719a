/*
 * Builds the settings page's whole visual tree in code: a scrolling vertical stack of category
 * headings and glass cards, each card pairing an icon, a title with an optional hint, and one
 * control. Every named element is registered in a shared NameScope and kept in an internal field.
 * That scope is attached to the page and completed only after the tree is built. Text and icon
 * colours are bound to dynamic theme resources, so they follow theme changes at runtime.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using SukiUI.Dialogs;
using GlassCard = SukiUI.Controls.GlassCard;

namespace JalsaVio.Views;

public partial class SettingsPage : UserControl
{
    /// <summary>
    /// Handlers get events raised on the control itself and events bubbling up from its children,
    /// but not the tunnel phase.
    /// </summary>
    private const RoutingStrategies HandlerRoutes = RoutingStrategies.Direct | RoutingStrategies.Bubble;

    internal TextBlock CategoryUIText;
    internal TextBlock LanguageTitleText;
    internal ComboBox LanguageComboBox;
    internal TextBlock ThemeTitleText;
    internal TextBlock ThemeHintText;
    internal ComboBox ThemeComboBox;
    internal ComboBoxItem ThemeSystemItem;
    internal ComboBoxItem ThemeLightItem;
    internal ComboBoxItem ThemeDarkItem;
    internal TextBlock MenuIconSizeTitleText;
    internal TextBlock MenuIconSizeHintText;
    internal ComboBox MenuIconSizeComboBox;
    internal ComboBoxItem MenuIconSizeLargeItem;
    internal ComboBoxItem MenuIconSizeSmallItem;
    internal TextBlock CategoryPerformanceText;
    internal TextBlock DelayModeTitleText;
    internal TextBlock DelayModeHintText;
    internal ComboBox DelayModeComboBox;
    internal TextBlock Phase1ThreadTitleText;
    internal TextBlock Phase1ThreadHintText;
    internal ComboBox Phase1ThreadComboBox;
    internal TextBlock Phase2ThreadTitleText;
    internal TextBlock Phase2ThreadHintText;
    internal ComboBox Phase2ThreadComboBox;
    internal TextBlock CategoryBackupText;
    internal TextBlock AutoBackupTitleText;
    internal TextBlock AutoBackupHintText;
    internal ToggleSwitch AutoBackupToggle;
    internal TextBlock BackupRetentionTitleText;
    internal TextBlock BackupRetentionHintText;
    internal ComboBox BackupRetentionComboBox;
    internal TextBlock OpenBackupDirTitleText;
    internal TextBlock OpenBackupDirHintText;
    internal Button OpenBackupDirButton;
    internal TextBlock CategoryAdvancedText;
    internal TextBlock ClearHostsTitleText;
    internal TextBlock ClearHostsHintText;
    internal Button ClearHostsButton;
    internal TextBlock ResetSettingsTitleText;
    internal TextBlock ResetSettingsHintText;
    internal Button ResetSettingsButton;

    /// <summary>
    /// Cards are added to the panel in the order they appear here, which is their order on screen.
    /// Each selection handler is attached before its initial index is set, so it runs during this
    /// method while fields assigned later are still null.
    /// </summary>
    private void InitializeComponent()
    {
        var nameScope = new NameScope();

        var panel = new StackPanel { Margin = new Thickness(30), Spacing = 20 };
        Content = new ScrollViewer { Content = panel };

        // Interface
        CategoryUIText = CreateCategoryText(nameScope, "CategoryUIText", "界面设置", new Thickness(0, 0, 0, 5));
        panel.Children.Add(CategoryUIText);

        LanguageTitleText = CreateTitleText(nameScope, "LanguageTitleText", "语言 / Language");
        LanguageComboBox = CreateComboBox(nameScope, "LanguageComboBox", 0, LanguageComboBox_SelectionChanged,
            new ComboBoxItem { Content = "简体中文" },
            new ComboBoxItem { Content = "English" });
        panel.Children.Add(CreateSettingCard("IconGlobal", LanguageComboBox, LanguageTitleText));

        ThemeTitleText = CreateTitleText(nameScope, "ThemeTitleText", "外观设置");
        ThemeHintText = CreateHintText(nameScope, "ThemeHintText", "点击Logo图标也可切换主题");
        ThemeSystemItem = Register(nameScope, "ThemeSystemItem", new ComboBoxItem { Content = "跟随系统 (Auto)" });
        ThemeLightItem = Register(nameScope, "ThemeLightItem", new ComboBoxItem { Content = "浅色 (Light)" });
        ThemeDarkItem = Register(nameScope, "ThemeDarkItem", new ComboBoxItem { Content = "深色 (Dark)" });
        ThemeComboBox = CreateComboBox(nameScope, "ThemeComboBox", 0, ThemeComboBox_SelectionChanged,
            ThemeSystemItem, ThemeLightItem, ThemeDarkItem);
        panel.Children.Add(CreateSettingCard("IconEye", ThemeComboBox, ThemeTitleText, ThemeHintText));

        MenuIconSizeTitleText = CreateTitleText(nameScope, "MenuIconSizeTitleText", "菜单图标尺寸");
        MenuIconSizeHintText = CreateHintText(nameScope, "MenuIconSizeHintText", "右键菜单和当前规则的图标大小，搜索列表需重启生效");
        MenuIconSizeLargeItem = Register(nameScope, "MenuIconSizeLargeItem", new ComboBoxItem { Content = "大 (32x32)" });
        MenuIconSizeSmallItem = Register(nameScope, "MenuIconSizeSmallItem", new ComboBoxItem { Content = "小 (16x16)" });
        MenuIconSizeComboBox = CreateComboBox(nameScope, "MenuIconSizeComboBox", 0, MenuIconSizeComboBox_SelectionChanged,
            MenuIconSizeLargeItem, MenuIconSizeSmallItem);
        panel.Children.Add(CreateSettingCard("IconEye", MenuIconSizeComboBox, MenuIconSizeTitleText, MenuIconSizeHintText));

        // Performance
        CategoryPerformanceText = CreateCategoryText(nameScope, "CategoryPerformanceText", "性能设置", new Thickness(0, 15, 0, 5));
        panel.Children.Add(CategoryPerformanceText);

        DelayModeTitleText = CreateTitleText(nameScope, "DelayModeTitleText", "延迟检测模式");
        DelayModeHintText = CreateHintText(nameScope, "DelayModeHintText", "默认使用 TCP 模式");
        DelayModeComboBox = CreateComboBox(nameScope, "DelayModeComboBox", 0, DelayModeComboBox_SelectionChanged,
            new ComboBoxItem { Content = "TCP" },
            new ComboBoxItem { Content = "ICMP" });
        panel.Children.Add(CreateSettingCard("IconServer", DelayModeComboBox, DelayModeTitleText, DelayModeHintText));

        Phase1ThreadTitleText = CreateTitleText(nameScope, "Phase1ThreadTitleText", "批量处理阶段1线程数");
        Phase1ThreadHintText = CreateHintText(nameScope, "Phase1ThreadHintText", "延迟检测 & SSL验证的并发数");
        Phase1ThreadComboBox = CreateComboBox(nameScope, "Phase1ThreadComboBox", 2, Phase1ThreadComboBox_SelectionChanged,
            CreateNumberItems(1, 1, 10));
        panel.Children.Add(CreateSettingCard("IconServer", Phase1ThreadComboBox, Phase1ThreadTitleText, Phase1ThreadHintText));

        Phase2ThreadTitleText = CreateTitleText(nameScope, "Phase2ThreadTitleText", "批量处理阶段2线程数");
        Phase2ThreadHintText = CreateHintText(nameScope, "Phase2ThreadHintText", "测速阶段的并发数");
        Phase2ThreadComboBox = CreateComboBox(nameScope, "Phase2ThreadComboBox", 0, Phase2ThreadComboBox_SelectionChanged,
            CreateNumberItems(1, 1, 10));
        panel.Children.Add(CreateSettingCard("IconServer", Phase2ThreadComboBox, Phase2ThreadTitleText, Phase2ThreadHintText));

        // Backup
        CategoryBackupText = CreateCategoryText(nameScope, "CategoryBackupText", "备份设置", new Thickness(0, 15, 0, 5));
        panel.Children.Add(CategoryBackupText);

        AutoBackupTitleText = CreateTitleText(nameScope, "AutoBackupTitleText", "自动备份 Hosts");
        AutoBackupHintText = CreateHintText(nameScope, "AutoBackupHintText", "每次修改前自动创建 hosts 备份");
        AutoBackupToggle = Register(nameScope, "AutoBackupToggle", new ToggleSwitch { IsChecked = true });
        AutoBackupToggle.AddHandler(ToggleButton.IsCheckedChangedEvent, AutoBackupToggle_Changed, HandlerRoutes);
        panel.Children.Add(CreateSettingCard("IconBackupRestore", AutoBackupToggle, AutoBackupTitleText, AutoBackupHintText));

        BackupRetentionTitleText = CreateTitleText(nameScope, "BackupRetentionTitleText", "备份保留数量");
        BackupRetentionHintText = CreateHintText(nameScope, "BackupRetentionHintText", "保留最近 N 个备份文件");
        BackupRetentionComboBox = CreateComboBox(nameScope, "BackupRetentionComboBox", 9, BackupRetentionComboBox_SelectionChanged,
            CreateNumberItems(10, 10, 10));
        panel.Children.Add(CreateSettingCard("IconBackupRestore", BackupRetentionComboBox, BackupRetentionTitleText, BackupRetentionHintText));

        OpenBackupDirTitleText = CreateTitleText(nameScope, "OpenBackupDirTitleText", "打开备份目录");
        OpenBackupDirHintText = CreateHintText(nameScope, "OpenBackupDirHintText", "在文件管理器中查看备份文件");
        OpenBackupDirButton = CreateActionButton(nameScope, "OpenBackupDirButton", "打开目录", OpenBackupDirButton_Click, false);
        panel.Children.Add(CreateSettingCard("IconFolder", OpenBackupDirButton, OpenBackupDirTitleText, OpenBackupDirHintText));

        // Advanced
        CategoryAdvancedText = CreateCategoryText(nameScope, "CategoryAdvancedText", "高级设置", new Thickness(0, 15, 0, 5));
        panel.Children.Add(CategoryAdvancedText);

        ClearHostsTitleText = CreateTitleText(nameScope, "ClearHostsTitleText", "清除所有 Hosts 规则");
        ClearHostsHintText = CreateHintText(nameScope, "ClearHostsHintText", "清除 hosts 文件中由本程序添加的所有规则");
        ClearHostsButton = CreateActionButton(nameScope, "ClearHostsButton", "清除规则", ClearHostsButton_Click, true);
        panel.Children.Add(CreateSettingCard("IconTrash", ClearHostsButton, ClearHostsTitleText, ClearHostsHintText));

        ResetSettingsTitleText = CreateTitleText(nameScope, "ResetSettingsTitleText", "重置所有设置");
        ResetSettingsHintText = CreateHintText(nameScope, "ResetSettingsHintText", "删除配置文件，恢复默认设置");
        ResetSettingsButton = CreateActionButton(nameScope, "ResetSettingsButton", "重置设置", ResetSettingsButton_Click, true);
        panel.Children.Add(CreateSettingCard("IconReset", ResetSettingsButton, ResetSettingsTitleText, ResetSettingsHintText));

        NameScope.SetNameScope(this, nameScope);
        nameScope.Complete();
    }

    /// <summary>
    /// Lays out a three-column grid: the icon sits in an auto-sized column 0, the stacked texts
    /// fill the star column 1, and the action control sits in auto-sized column 2.
    /// </summary>
    private GlassCard CreateSettingCard(string iconKey, Control action, params Control[] texts)
    {
        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto"),
            Margin = new Thickness(20)
        };

        var icon = new PathIcon
        {
            Data = FindStaticResource(iconKey) as Geometry,
            Width = 24,
            Height = 24,
            VerticalAlignment = VerticalAlignment.Center
        };
        icon.Bind(TemplatedControl.ForegroundProperty, new DynamicResourceExtension("SukiLowText"));
        grid.Children.Add(icon);

        var textPanel = new StackPanel
        {
            Margin = new Thickness(15, 0, 15, 0),
            VerticalAlignment = VerticalAlignment.Center
        };
        Grid.SetColumn(textPanel, 1);
        textPanel.Children.AddRange(texts);
        grid.Children.Add(textPanel);

        Grid.SetColumn(action, 2);
        grid.Children.Add(action);

        return new GlassCard { Padding = new Thickness(0), Content = grid };
    }

    /// <summary>
    /// Registers the box under its name, fills it with the given items and wires both its selection
    /// handler and the shared pointer-press handler.
    /// </summary>
    private ComboBox CreateComboBox(NameScope nameScope, string name, int selectedIndex,
        EventHandler<SelectionChangedEventArgs> selectionChanged, params ComboBoxItem[] items)
    {
        var comboBox = Register(nameScope, name, new ComboBox { Width = 230 });
        foreach (var item in items)
            comboBox.Items.Add(item);
        comboBox.AddHandler(SelectingItemsControl.SelectionChangedEvent, selectionChanged, HandlerRoutes);
        comboBox.AddHandler(InputElement.PointerPressedEvent, ComboBox_PointerPressed, HandlerRoutes);
        // Selecting an index here raises SelectionChanged through the handler added above.
        comboBox.SelectedIndex = selectedIndex;
        return comboBox;
    }

    private static Button CreateActionButton(NameScope nameScope, string name, string content,
        EventHandler<RoutedEventArgs> click, bool accent)
    {
        var button = Register(nameScope, name, new Button { Content = content });
        button.AddHandler(Button.ClickEvent, click, HandlerRoutes);
        button.Padding = new Thickness(20, 8, 20, 8);
        // Accent buttons get both the "Flat" and "Accent" style classes; other buttons keep the
        // default look.
        if (accent)
        {
            button.Classes.Add("Flat");
            button.Classes.Add("Accent");
        }
        return button;
    }

    /// <summary>
    /// Produces count items whose text is first + i × step; for example (1, 1, 10) gives "1"
    /// through "10".
    /// </summary>
    private static ComboBoxItem[] CreateNumberItems(int first, int step, int count) =>
        Enumerable.Range(0, count)
            .Select(i => new ComboBoxItem { Content = (first + i * step).ToString() })
            .ToArray();

    private static TextBlock CreateCategoryText(NameScope nameScope, string name, string text, Thickness margin)
    {
        var textBlock = CreateText(nameScope, name, text, 18, "SukiPrimaryColor");
        textBlock.FontWeight = FontWeight.Bold;
        textBlock.Margin = margin;
        return textBlock;
    }

    private static TextBlock CreateTitleText(NameScope nameScope, string name, string text)
    {
        var textBlock = CreateText(nameScope, name, text, 16, "SukiText");
        textBlock.FontWeight = FontWeight.SemiBold;
        return textBlock;
    }

    private static TextBlock CreateHintText(NameScope nameScope, string name, string text)
    {
        var textBlock = CreateText(nameScope, name, text, 14, "SukiLowText");
        textBlock.Classes.Add("Caption");
        textBlock.Margin = new Thickness(0, 4, 0, 0);
        return textBlock;
    }

    /// <summary>
    /// All text helpers go through here, so every text block is named and registered and has its
    /// foreground bound to the given theme key.
    /// </summary>
    private static TextBlock CreateText(NameScope nameScope, string name, string text, double fontSize, string foregroundKey)
    {
        var textBlock = Register(nameScope, name, new TextBlock { Text = text, FontSize = fontSize });
        textBlock.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension(foregroundKey));
        return textBlock;
    }

    /// <summary>
    /// Sets Name on the element and records it in the scope, then returns the same element so calls
    /// can be chained into assignments.
    /// </summary>
    private static T Register<T>(NameScope nameScope, string name, T element) where T : StyledElement
    {
        element.Name = name;
        nameScope.Register(name, element);
        return element;
    }

    /// <summary>
    /// Searches the page's own resource lookup first, then the application's resources, and returns
    /// null if neither has the key or no application exists.
    /// </summary>
    private object? FindStaticResource(string key)
    {
        if (this.TryFindResource(key, out var value))
            return value;
        return Application.Current != null && Application.Current.TryFindResource(key, out value) ? value : null;
    }
}
