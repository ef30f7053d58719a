/*
 * Builds the bulk-mode page's whole visual tree in code: a search row, a rule-library list that
 * starts hidden, a task grid with selection tools, and a footer with group and bulk-run controls.
 * BuildLayout creates each control, wires its events to the page's handlers and registers the
 * controls other code needs under a name in one shared NameScope. The small static helpers build
 * flat buttons, icon-plus-label button content and icon geometry looked up from application
 * resources. The scope is attached to the page and completed only after every control is
 * registered, so lookups by name work only after BuildLayout has run to the end.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Styling;
using SukiUI.Controls;
using SukiUI.Theme;

namespace JalsaVio.Views
{
    public partial class BulkModePage : UserControl
    {
        private void BuildLayout()
        {
            // One scope collects every name registered below. It is attached to this control only
            // at the end, after the whole tree exists.
            var nameScope = new NameScope();

            // There are four rows: the search bar (Auto), the rule library (Auto, collapsed while
            // hidden), the task area (star, so it takes all remaining height) and the footer
            // (Auto).
            var rootGrid = new Grid
            {
                RowDefinitions = new RowDefinitions("Auto,Auto,*,Auto"),
                Margin = new Thickness(15)
            };
            // Setting Content replaces anything the control held before, so the page shows only
            // this tree.
            Content = rootGrid;

            // Search bar
            var searchBar = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("*,Auto"),
                Margin = new Thickness(0, 0, 0, 5)
            };
            Grid.SetRow(searchBar, 0);
            rootGrid.Children.Add(searchBar);

            var searchBox = new TextBox
            {
                Watermark = "输入关键词搜索 支持规则名称/域名",
                FontWeight = FontWeight.Medium,
                FontSize = 14
            };
            // RegisterName sets the element's Name and adds it to the scope, so the handlers can
            // find this box by the same string.
            RegisterName(nameScope, searchBox, "SearchBox");
            Grid.SetColumn(searchBox, 0);
            searchBox.GotFocus += SearchBox_GotFocus;
            searchBox.TextChanged += SearchBox_TextChanged;
            searchBox.KeyDown += SearchBox_KeyDown;
            searchBar.Children.Add(searchBox);

            var closeIcon = new PathIcon
            {
                Data = FindIcon("IconClose"),
                Width = 14,
                Height = 14,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            };
            // Binding to the resource observable keeps the icon color in step with the current
            // SukiText resource, so it follows theme changes instead of keeping the value found at
            // build time.
            closeIcon.Bind(TemplatedControl.ForegroundProperty, closeIcon.GetResourceObservable("SukiText"));

            // This is a Border rather than a Button, so clicks arrive through PointerPressed, and
            // the background and hover look come only from the two local styles below.
            var closeSearchButton = new Border
            {
                Width = 32,
                Height = 32,
                CornerRadius = new CornerRadius(4),
                Margin = new Thickness(8, 0, 0, 0),
                Cursor = new Cursor(StandardCursorType.Hand),
                Child = closeIcon
            };
            RegisterName(nameScope, closeSearchButton, "CloseSearchButton");
            Grid.SetColumn(closeSearchButton, 1);
            closeSearchButton.PointerPressed += CloseSearchButton_PointerPressed;
            ToolTip.SetTip(closeSearchButton, "关闭搜索列表");
            // The transparent resting background is a style too, so the hover style can replace it.
            closeSearchButton.Styles.Add(new Style(x => x.OfType<Border>())
            {
                Setters = { new Setter(Border.BackgroundProperty, Brushes.Transparent) }
            });
            // On hover the background turns to a faint gray. The literal is read as ARGB, so 0x20
            // is a low alpha over a mid-gray.
            closeSearchButton.Styles.Add(new Style(x => x.OfType<Border>().Class(":pointerover"))
            {
                Setters = { new Setter(Border.BackgroundProperty, new ImmutableSolidColorBrush(0x20808080u)) }
            });
            searchBar.Children.Add(closeSearchButton);

            // Rule library
            var ruleLibraryContainer = new Grid
            {
                Height = 400,
                Margin = new Thickness(0, 0, 0, 10),
                IsVisible = false
            };
            RegisterName(nameScope, ruleLibraryContainer, "RuleLibraryContainer");
            Grid.SetRow(ruleLibraryContainer, 1);
            rootGrid.Children.Add(ruleLibraryContainer);
            // The close button's visibility follows the library container, so it is shown only
            // while the rule library is open.
            closeSearchButton.Bind(Visual.IsVisibleProperty, ruleLibraryContainer.GetObservable(Visual.IsVisibleProperty));

            // Only one rule can be selected at a time. Each change of selection goes to
            // SourceList_SelectionChanged.
            var sourceList = new ListBox
            {
                SelectionMode = SelectionMode.Single,
                ItemTemplate = CreateSearchItemTemplate()
            };
            RegisterName(nameScope, sourceList, "SourceList");
            sourceList.SelectionChanged += SourceList_SelectionChanged;
            ruleLibraryContainer.Children.Add(new GlassCard
            {
                Padding = new Thickness(0),
                Content = sourceList
            });

            // Task area
            var taskArea = new Grid
            {
                RowDefinitions = new RowDefinitions("Auto,*"),
                Background = Brushes.Transparent
            };
            Grid.SetRow(taskArea, 2);
            // The Transparent background set above makes the empty parts of this grid
            // hit-testable. Without it, presses between the children would not reach this handler.
            taskArea.PointerPressed += TaskArea_PointerPressed;
            rootGrid.Children.Add(taskArea);

            var taskHeader = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("*,Auto"),
                Margin = new Thickness(0, 0, 0, 10)
            };
            Grid.SetRow(taskHeader, 0);
            taskArea.Children.Add(taskHeader);

            var pendingTasksTitle = new TextBlock
            {
                Text = "待处理任务",
                FontWeight = FontWeight.Bold,
                FontSize = 16,
                VerticalAlignment = VerticalAlignment.Center
            };
            RegisterName(nameScope, pendingTasksTitle, "PendingTasksTitle");
            Grid.SetColumn(pendingTasksTitle, 0);
            taskHeader.Children.Add(pendingTasksTitle);

            var taskTools = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 10
            };
            Grid.SetColumn(taskTools, 1);
            taskHeader.Children.Add(taskTools);

            // The button and its label text block are registered under separate names, so other
            // code can reach the label by itself.
            var selectAllButton = CreateFlatButton(nameScope, "SelectAllButton", 32,
                CreateButtonContent(nameScope, "IconCheck", 14, "SelectAllText", "全选", 6));
            selectAllButton.Click += SelectAll_Click;
            ToolTip.SetTip(selectAllButton, "全选");
            taskTools.Children.Add(selectAllButton);

            var invertSelectButton = CreateFlatButton(nameScope, "InvertSelectButton", 32,
                CreateButtonContent(nameScope, "IconRefresh", 14, "InvertSelectText", "反选", 6));
            invertSelectButton.Click += InvertSelect_Click;
            ToolTip.SetTip(invertSelectButton, "反向选择");
            taskTools.Children.Add(invertSelectButton);

            var removeSelectedButton = CreateFlatButton(nameScope, "RemoveSelectedButton", 32,
                CreateButtonContent(nameScope, "IconTrash", 14, "RemoveSelectedText", "移除勾选", 6));
            removeSelectedButton.Click += RemoveSelected_Click;
            ToolTip.SetTip(removeSelectedButton, "移除勾选");
            taskTools.Children.Add(removeSelectedButton);

            var clearAllButton = CreateFlatButton(nameScope, "ClearAllButton", 32,
                CreateButtonContent(nameScope, "IconTrash", 14, "ClearAllText", "清空列表", 6));
            clearAllButton.Click += ClearAll_Click;
            ToolTip.SetTip(clearAllButton, "清空列表");
            taskTools.Children.Add(clearAllButton);

            // The grid is left editable as a whole. The name and status columns opt out one by one
            // through their own IsReadOnly.
            var taskListGrid = new DataGrid
            {
                AutoGenerateColumns = false,
                CanUserResizeColumns = true,
                IsReadOnly = false,
                GridLinesVisibility = DataGridGridLinesVisibility.All,
                BorderThickness = new Thickness(0),
                RowHeight = 32
            };
            RegisterName(nameScope, taskListGrid, "TaskListGrid");
            taskListGrid.DoubleTapped += TaskList_DoubleTapped;
            // The selection column has a fixed width of 80 and a custom header template.
            taskListGrid.Columns.Add(new DataGridTemplateColumn
            {
                Width = new DataGridLength(80),
                HeaderTemplate = CreateSelectHeaderTemplate(),
                CellTemplate = CreateSelectCellTemplate()
            });
            // Star widths split what the fixed columns leave in the ratio 3 : 2.5. For example,
            // with 550 px left after the 80 px and 20 px columns, the name column gets 300 and the
            // status column gets 250.
            taskListGrid.Columns.Add(new DataGridTemplateColumn
            {
                Header = "规则名称",
                Width = new DataGridLength(3, DataGridLengthUnitType.Star),
                IsReadOnly = true,
                CellTemplate = CreateRuleNameCellTemplate()
            });
            taskListGrid.Columns.Add(new DataGridTemplateColumn
            {
                Header = "状态 / 进度",
                Width = new DataGridLength(2.5, DataGridLengthUnitType.Star),
                IsReadOnly = true,
                CellTemplate = CreateStatusCellTemplate()
            });
            // The action column is a narrow fixed 20 px column with no header.
            taskListGrid.Columns.Add(new DataGridTemplateColumn
            {
                Width = new DataGridLength(20),
                CellTemplate = CreateActionCellTemplate()
            });

            var taskCard = new GlassCard { Content = taskListGrid };
            Grid.SetRow(taskCard, 1);
            taskArea.Children.Add(taskCard);

            // Footer: groups, status and bulk actions
            var footer = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto"),
                Margin = new Thickness(0, 15, 0, 0)
            };
            Grid.SetRow(footer, 3);
            // The footer uses the same press handler as the task area, so a press on the footer is
            // treated like a press on empty task space.
            footer.PointerPressed += TaskArea_PointerPressed;
            rootGrid.Children.Add(footer);

            var groupTools = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 10,
                VerticalAlignment = VerticalAlignment.Center
            };
            Grid.SetColumn(groupTools, 0);
            footer.Children.Add(groupTools);

            var groupComboBox = new ComboBox
            {
                Width = 150,
                Height = 32,
                HorizontalContentAlignment = HorizontalAlignment.Stretch,
                ItemTemplate = CreateGroupItemTemplate()
            };
            RegisterName(nameScope, groupComboBox, "GroupComboBox");
            groupComboBox.SelectionChanged += GroupComboBox_SelectionChanged;
            // Besides selection changes, presses on the combo box itself go to a separate handler.
            groupComboBox.PointerPressed += GroupComboBox_Header_PointerPressed;
            groupTools.Children.Add(groupComboBox);

            var saveGroupButton = CreateFlatButton(nameScope, "SaveGroupButton", 32,
                CreateButtonContent(nameScope, "IconSave", 14, "SaveGroupText", "保存", 5));
            saveGroupButton.Click += SaveGroup_Click;
            ToolTip.SetTip(saveGroupButton, "保存当前任务列表到选中分组");
            groupTools.Children.Add(saveGroupButton);

            var newGroupButton = CreateFlatButton(nameScope, "NewGroupButton", 32,
                CreateButtonContent(nameScope, "IconAdd", 14, "NewGroupText", "新建", 5));
            newGroupButton.Click += NewGroup_Click;
            ToolTip.SetTip(newGroupButton, "新建分组");
            groupTools.Children.Add(newGroupButton);

            var deleteGroupButton = CreateFlatButton(nameScope, "DeleteGroupButton", 32,
                CreateButtonContent(nameScope, "IconTrash", 14, "DeleteGroupText", "删除", 5));
            deleteGroupButton.Click += DeleteGroup_Click;
            ToolTip.SetTip(deleteGroupButton, "删除选中分组（默认分组不可删除）");
            groupTools.Children.Add(deleteGroupButton);

            // The status line starts empty and is centered in the star column between the group
            // tools and the bulk buttons.
            var statusText = new TextBlock
            {
                Text = "",
                VerticalAlignment = VerticalAlignment.Center,
                HorizontalAlignment = HorizontalAlignment.Center,
                Foreground = Brushes.Gray
            };
            RegisterName(nameScope, statusText, "StatusText");
            Grid.SetColumn(statusText, 1);
            footer.Children.Add(statusText);

            var bulkTools = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                HorizontalAlignment = HorizontalAlignment.Right,
                Spacing = 15
            };
            Grid.SetColumn(bulkTools, 2);
            footer.Children.Add(bulkTools);

            var startBulkButton = CreateFlatButton(nameScope, "StartBulkButton", 40,
                CreateButtonContent(nameScope, "IconPlay", 16, "StartBulkText", "开始批量优化", 8, 14));
            // Both bulk buttons keep the Flat class from CreateFlatButton and add a color class on
            // top of it.
            startBulkButton.Classes.Add("Accent");
            startBulkButton.Click += StartBulk_Click;
            // The start button begins with its progress indicator turned off.
            ButtonExtensions.SetShowProgress(startBulkButton, false);
            bulkTools.Children.Add(startBulkButton);

            var stopBulkButton = CreateFlatButton(nameScope, "StopBulkButton", 40,
                CreateButtonContent(nameScope, "IconStop", 16, "StopBulkText", "停止", 8, 14));
            stopBulkButton.Classes.Add("Primary");
            // The stop button has a fixed width of 100 and starts disabled, while the start button
            // sizes to its content.
            stopBulkButton.Width = 100;
            stopBulkButton.IsEnabled = false;
            stopBulkButton.Click += StopBulk_Click;
            bulkTools.Children.Add(stopBulkButton);

            // The scope is attached first and then completed. Completing it seals the scope
            // against further registrations, so it has to come after every RegisterName call.
            NameScope.SetNameScope(this, nameScope);
            nameScope.Complete();
        }

        /// <summary>
        /// Every name must be unique within the page: registering a second element under a name
        /// already in the scope throws.
        /// </summary>
        private static void RegisterName(NameScope nameScope, StyledElement element, string name)
        {
            element.Name = name;
            nameScope.Register(name, element);
        }

        /// <summary>
        /// Returns null when there is no current application, when the key is missing, or when the
        /// resource is not a Geometry. In each of these cases the PathIcon is left without a shape.
        /// </summary>
        private static Geometry? FindIcon(string key)
        {
            return Application.Current?.FindResource(key) as Geometry;
        }

        /// <summary>
        /// Only the height is fixed. The width follows the content unless the caller sets it, as it
        /// does for the stop button.
        /// </summary>
        private static Button CreateFlatButton(NameScope nameScope, string name, double height, object content)
        {
            var button = new Button
            {
                Height = height,
                Content = content
            };
            RegisterName(nameScope, button, name);
            button.Classes.Add("Flat");
            return button;
        }

        /// <summary>
        /// Builds a horizontal row with the icon first and the label second. The spacing is the gap
        /// between them, for example 6 in the task tools and 8 in the bulk buttons.
        /// </summary>
        private static StackPanel CreateButtonContent(NameScope nameScope, string iconKey, double iconSize,
            string textName, string text, double spacing, double? fontSize = null)
        {
            var panel = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = spacing
            };

            panel.Children.Add(new PathIcon
            {
                Data = FindIcon(iconKey),
                Width = iconSize,
                Height = iconSize
            });

            var label = new TextBlock
            {
                Text = text,
                VerticalAlignment = VerticalAlignment.Center
            };
            // The font size is set only when given, so a null value leaves the label with the
            // inherited size. Only the two bulk buttons pass 14.
            if (fontSize.HasValue)
            {
                label.FontSize = fontSize.Value;
            }
            // The label is registered under its own name, separate from the button, so its text
            // can be found and changed directly.
            RegisterName(nameScope, label, textName);
            panel.Children.Add(label);

            return panel;
        }
    }
}
