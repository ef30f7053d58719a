/*
 * Drives the bulk page. Rules picked from a searchable library become BatchTaskItem rows through
 * AddTask, which skips rules already listed, and rows can be saved to and loaded from named groups
 * in AppSettings. A run takes the ticked rows through BulkProcessService: first
 * ProcessRuleWithoutSpeedTestAsync, then ExecuteSpeedTestAsync when the first phase asks for it,
 * each phase throttled. Finally the row's best IP is written to hosts under a lock that allows one
 * write at a time. Row status strings drive both the grid and the final count.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Threading;
using JalsaVio.Models;
using JalsaVio.Services;
using SukiUI.Dialogs;

namespace JalsaVio.Views;

public partial class BulkModePage : UserControl
{
    /// <summary>
    /// The rows shown in TaskListGrid; every add, remove and clear goes through this one
    /// collection.
    /// </summary>
    private readonly ObservableCollection<BatchTaskItem> _tasks = new();
    /// <summary>
    /// Empty until LoadSearchItems runs, so a group loaded before then yields no rows.
    /// </summary>
    private IEnumerable<SearchItem> _searchItems = Array.Empty<SearchItem>();
    private readonly IServiceProvider _templateServices;
    /// <summary>
    /// Replaced at each run start; StopBulk_Click cancels whichever run created it last.
    /// </summary>
    private CancellationTokenSource? _cts;
    /// <summary>
    /// True while RefreshGroups refills the combo box, so the selection changes that causes neither
    /// reload rows nor change the saved current group.
    /// </summary>
    private bool _loadingGroups;

    /// <summary>
    /// These look controls up by name on every access, so the names must exist once BuildLayout has
    /// run.
    /// </summary>
    private TextBox SearchBox => this.FindControl<TextBox>("SearchBox")!;
    private Grid RuleLibraryContainer => this.FindControl<Grid>("RuleLibraryContainer")!;
    private ListBox SourceList => this.FindControl<ListBox>("SourceList")!;
    private DataGrid TaskListGrid => this.FindControl<DataGrid>("TaskListGrid")!;
    private ComboBox GroupComboBox => this.FindControl<ComboBox>("GroupComboBox")!;
    private TextBlock StatusText => this.FindControl<TextBlock>("StatusText")!;
    private Button StartBulkButton => this.FindControl<Button>("StartBulkButton")!;
    private Button StopBulkButton => this.FindControl<Button>("StopBulkButton")!;

    public BulkModePage()
    {
        _templateServices = new TemplateServices(this);
        BuildLayout();
        // The grid exists only after BuildLayout, so binding the rows has to follow it.
        TaskListGrid.ItemsSource = _tasks;
        // Selects the saved group without loading its rows; those arrive when LoadSearchItems
        // supplies rules.
        RefreshGroups(AppSettings.GetCurrentRuleGroup());
    }

    /// <summary>
    /// The rules the page's search offers, and the current group's tasks loaded from them.
    /// </summary>
    public void LoadSearchItems(IEnumerable<SearchItem> searchItems)
    {
        _searchItems = searchItems;
        // Saved IDs missing from the new rules are dropped from the list.
        LoadGroupTasks(AppSettings.GetCurrentRuleGroup());
    }

    /// <summary>
    /// 添加任务（同一规则不重复添加）
    /// </summary>
    public void AddTask(SearchItem item, bool showStatus)
    {
        // Duplicates are found by RuleID only; adding the same rule again changes just the status
        // text.
        bool exists = _tasks.Any(t => t.RuleID == item.ID);
        if (!exists)
        {
            _tasks.Add(new BatchTaskItem { RuleID = item.ID, RuleName = item.Text, RuleRawContent = item.RawContent, IconImage = item.Icon });
        }
        if (showStatus)
        {
            bool isZH = language_.language == "ZH";
            StatusText.Text = exists ? (isZH ? $"已在列表中: {item.Text}" : $"Already listed: {item.Text}") : (isZH ? $"已添加: {item.Text}" : $"Added: {item.Text}");
        }
    }

    /// <summary>
    /// 主窗口在批量模式下收到键盘输入时打开搜索
    /// </summary>
    public void TriggerSearch(string? text)
    {
        RuleLibraryContainer.IsVisible = true;
        // Setting the text raises TextChanged, which refills the list for it.
        SearchBox.Text = text;
        // Posted so focus and caret are set after the current UI work, once the container is
        // shown; the caret goes to the end, e.g. text "a" gives index 1 so typing continues after
        // it.
        Dispatcher.UIThread.Post(() =>
        {
            SearchBox.Focus();
            SearchBox.CaretIndex = SearchBox.Text?.Length ?? 0;
        });
    }

    public void RefreshLanguageUI()
    {
        bool isZH = language_.language == "ZH";
        SearchBox.Watermark = isZH ? "输入关键词搜索 支持规则名称/域名" : "Search by rule name or domain";
        this.FindControl<TextBlock>("PendingTasksTitle")!.Text = isZH ? "待处理任务" : "Pending Tasks";
        this.FindControl<TextBlock>("SelectAllText")!.Text = isZH ? "全选" : "Select All";
        this.FindControl<TextBlock>("InvertSelectText")!.Text = isZH ? "反选" : "Invert";
        this.FindControl<TextBlock>("RemoveSelectedText")!.Text = isZH ? "移除勾选" : "Remove Selected";
        this.FindControl<TextBlock>("ClearAllText")!.Text = isZH ? "清空列表" : "Clear List";
        this.FindControl<TextBlock>("SaveGroupText")!.Text = isZH ? "保存" : "Save";
        this.FindControl<TextBlock>("NewGroupText")!.Text = isZH ? "新建" : "New";
        this.FindControl<TextBlock>("DeleteGroupText")!.Text = isZH ? "删除" : "Delete";
        this.FindControl<TextBlock>("StartBulkText")!.Text = isZH ? "开始批量优化" : "Start Bulk";
        this.FindControl<TextBlock>("StopBulkText")!.Text = isZH ? "停止" : "Stop";
        // Headers are found by position, so reordering the grid's columns changes which ones get
        // these texts.
        TaskListGrid.Columns[1].Header = isZH ? "规则名称" : "Rule";
        TaskListGrid.Columns[2].Header = isZH ? "状态 / 进度" : "Status / Progress";
        // Rebuilds the group list and keeps the current choice, using "Default" when nothing is
        // selected.
        RefreshGroups(GroupComboBox.SelectedItem as string ?? "Default");
    }

    // ==================== 模板 ====================
    private IDataTemplate CreateSearchItemTemplate() => new FuncDataTemplate<object>((_, _) => TemplateBuilders.BuildSearchItem(_templateServices));
    private IDataTemplate CreateSelectHeaderTemplate() => new FuncDataTemplate<object>((_, _) => TemplateBuilders.BuildSelectHeader(_templateServices));
    private IDataTemplate CreateSelectCellTemplate() => new FuncDataTemplate<object>((_, _) => TemplateBuilders.BuildSelectCell(_templateServices));
    private IDataTemplate CreateRuleNameCellTemplate() => new FuncDataTemplate<object>((_, _) => TemplateBuilders.BuildRuleNameCell(_templateServices));
    private IDataTemplate CreateStatusCellTemplate() => new FuncDataTemplate<object>((_, _) => BuildResultItem());
    private IDataTemplate CreateActionCellTemplate() => new FuncDataTemplate<object>((_, _) => BuildEmptyPanel());
    private IDataTemplate CreateGroupItemTemplate() => new FuncDataTemplate<object>((_, _) => BuildGroupHeader());

    /// <summary>
    /// The service provider the TemplateBuilders read: the page is the root object, and its
    /// name scope resolves ElementName bindings such as "StartBulkButton".
    /// </summary>
    private sealed class TemplateServices : IServiceProvider, IRootObjectProvider
    {
        private readonly BulkModePage _page;
        public TemplateServices(BulkModePage page) => _page = page;
        public object RootObject => _page;
        public object IntermediateRootObject => _page;
        /// <summary>
        /// Answers only the two services asked for here: itself as root provider and the page's
        /// name scope; anything else gets null.
        /// </summary>
        public object? GetService(Type serviceType) =>
            serviceType == typeof(IRootObjectProvider) ? this
            : serviceType == typeof(INameScope) ? NameScope.GetNameScope(_page) : null;
    }

    // ==================== 任务列表 ====================
    private void HeaderCheckBox_Click(object? sender, RoutedEventArgs e)
    {
        bool check = (sender as CheckBox)?.IsChecked == true;
        foreach (var task in _tasks) task.IsSelected = check;
    }

    private void DeleteRow_PointerPressed(object? sender, PointerPressedEventArgs e)
    {
        if ((sender as Control)?.DataContext is BatchTaskItem task) _tasks.Remove(task);
        e.Handled = true;
    }

    private void TaskArea_PointerPressed(object? sender, PointerPressedEventArgs e)
    {
        RuleLibraryContainer.IsVisible = false;
    }

    private void TaskList_DoubleTapped(object? sender, TappedEventArgs e)
    {
        TriggerSearch("");
    }

    private void SelectAll_Click(object? sender, RoutedEventArgs e)
    {
        foreach (var task in _tasks) task.IsSelected = true;
    }

    private void InvertSelect_Click(object? sender, RoutedEventArgs e)
    {
        foreach (var task in _tasks) task.IsSelected = !task.IsSelected;
    }

    private void RemoveSelected_Click(object? sender, RoutedEventArgs e)
    {
        // ToList takes a snapshot first, because removing from _tasks while enumerating it would
        // throw.
        foreach (var task in _tasks.Where(t => t.IsSelected).ToList()) _tasks.Remove(task);
    }

    private void ClearAll_Click(object? sender, RoutedEventArgs e)
    {
        _tasks.Clear();
    }

    // ==================== 分组 ====================
    private void RefreshGroups(string selected)
    {
        _loadingGroups = true;
        var groups = AppSettings.GetAllRuleGroups();
        GroupComboBox.ItemsSource = groups;
        // Falls back to the first group when the wanted name is gone, which needs GetAllRuleGroups
        // to return at least one group.
        GroupComboBox.SelectedItem = groups.Contains(selected) ? selected : groups[0];
        _loadingGroups = false;
    }

    private void LoadGroupTasks(string group)
    {
        // Switching groups replaces the rows, so unsaved changes to the previous list are lost.
        _tasks.Clear();
        foreach (string ruleId in AppSettings.LoadRulesFromGroup(group))
        {
            var item = _searchItems.FirstOrDefault(s => s.ID == ruleId);
            if (item != null) AddTask(item, false);
        }
    }

    private void GroupComboBox_SelectionChanged(object? sender, SelectionChangedEventArgs e)
    {
        // Ignored while RefreshGroups runs and when nothing is selected.
        if (_loadingGroups || GroupComboBox.SelectedItem is not string group) return;
        AppSettings.SetCurrentRuleGroup(group);
        LoadGroupTasks(group);
    }

    /// <summary>
    /// Before the list opens, picks up group names saved since it was filled.
    /// </summary>
    private void GroupComboBox_Header_PointerPressed(object? sender, PointerPressedEventArgs e)
    {
        // Refreshes only when the saved list differs, so the open list isn't rebuilt needlessly;
        // the cast assumes RefreshGroups set ItemsSource.
        if (!AppSettings.GetAllRuleGroups().SequenceEqual((IEnumerable<string>)GroupComboBox.ItemsSource!))
            RefreshGroups(GroupComboBox.SelectedItem as string ?? "Default");
    }

    private void GroupItem_PointerPressed(object? sender, PointerPressedEventArgs e)
    {
        // Acts only while the drop-down is open, then closes it and marks the press handled.
        if (GroupComboBox.IsDropDownOpen && (sender as Control)?.DataContext is string group)
        {
            GroupComboBox.SelectedItem = group;
            GroupComboBox.IsDropDownOpen = false;
            e.Handled = true;
        }
    }

    private void SaveGroup_Click(object? sender, RoutedEventArgs e)
    {
        string group = GroupComboBox.SelectedItem as string ?? "Default";
        // Every row is saved in list order, ticked or not.
        AppSettings.SaveRulesToGroup(group, _tasks.Select(t => t.RuleID).ToList());
        StatusText.Text = language_.language == "ZH" ? $"已保存到分组: {group}" : $"Saved to group: {group}";
    }

    /// <summary>
    /// 新建分组：输入名称，保存当前任务列表到新分组并切换过去
    /// </summary>
    private void NewGroup_Click(object? sender, RoutedEventArgs e)
    {
        // Without the main view model as the window's DataContext there is no dialog manager, and
        // nothing happens.
        if ((VisualRoot as Control)?.DataContext is not MainWindowViewModel { DialogManager: var dialogs }) return;
        bool isZH = language_.language == "ZH";
        var nameBox = new TextBox { Watermark = isZH ? "分组名称" : "Group name", Width = 260 };
        var okButton = new Button { Content = isZH ? "确定" : "OK", Classes = { "Accent" }, IsDefault = true };
        var cancelButton = new Button { Content = isZH ? "取消" : "Cancel" };
        okButton.Click += (_, _) =>
        {
            string name = nameBox.Text?.Trim() ?? "";
            // A name that AddRuleGroup rejects leaves the dialog open with nothing saved.
            if (!AppSettings.AddRuleGroup(name)) return;
            AppSettings.SaveRulesToGroup(name, _tasks.Select(t => t.RuleID).ToList());
            AppSettings.SetCurrentRuleGroup(name);
            // Rows are not reloaded: the new group holds exactly the current list, and
            // RefreshGroups suppresses the selection handler.
            RefreshGroups(name);
            dialogs.Dismiss();
        };
        cancelButton.Click += (_, _) => dialogs.Dismiss();
        Dispatcher.UIThread.Post(() => nameBox.Focus());
        dialogs.Show(new StackPanel
        {
            Spacing = 12,
            Children =
            {
                new TextBlock { Text = isZH ? "新建分组" : "New group" },
                nameBox,
                new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10, HorizontalAlignment = HorizontalAlignment.Right, Children = { okButton, cancelButton } }
            }
        });
    }

    private void DeleteGroup_Click(object? sender, RoutedEventArgs e)
    {
        if (GroupComboBox.SelectedItem is string group && AppSettings.DeleteRuleGroup(group))
        {
            AppSettings.SetCurrentRuleGroup("Default");
            RefreshGroups("Default");
            // Loaded explicitly because RefreshGroups suppresses the selection handler that would
            // otherwise load it.
            LoadGroupTasks("Default");
        }
    }

    // ==================== 批量运行 ====================
    /// <summary>
    /// 两阶段运行：阶段1 延迟检测 + SSL 校验，阶段2 为有 dltest 的规则测速，各自按设置的线程数并发；
    /// 每个任务的最佳 IP 写入 hosts
    /// </summary>
    private async void StartBulk_Click(object? sender, RoutedEventArgs e)
    {
        // Only ticked rows run, and this list is fixed here, so rows ticked mid-run are not added.
        var selected = _tasks.Where(t => t.IsSelected).ToList();
        bool isZH = language_.language == "ZH";
        if (selected.Count == 0)
        {
            StatusText.Text = isZH ? "请先勾选要处理的任务" : "Please select tasks first";
            return;
        }

        _cts = new CancellationTokenSource();
        var token = _cts.Token;
        StartBulkButton.IsEnabled = false;
        StopBulkButton.IsEnabled = true;
        StatusText.Text = isZH ? "批量处理中..." : "Processing...";
        // Clears earlier results; otherwise a row still showing "完成" from a previous run would
        // make the progress callback drop every new report.
        foreach (var task in selected)
        {
            task.Status = "等待中";
            task.StatusDetails = "";
            task.LatencyV = "";
            task.Progress = 0;
        }

        var service = new BulkProcessService();
        string delayMode = AppSettings.LoadDelayMode();
        // Each phase has its own limit from settings, so at most that many rows are inside a phase
        // at once while the rest wait.
        var phase1 = new SemaphoreSlim(AppSettings.LoadBulkPhase1ThreadCount());
        var phase2 = new SemaphoreSlim(AppSettings.LoadBulkPhase2ThreadCount());
        // Each hosts write reads and rewrites the whole file, so writes go one at a time to keep
        // one row's lines from overwriting another's.
        var writeLock = new SemaphoreSlim(1);

        async Task RunTask(BatchTaskItem task)
        {
            var progress = new Progress<BulkProcessService.ProgressInfo>(info =>
            {
                // Reports can arrive after the task ended; they must not hide its result.
                if (task.Status is "完成" or "失败" or "已取消") return;
                task.Progress = info.Progress;
                task.StatusDetails = info.StatusDetails;
            });
            // Keeps continuations on the UI thread, where the row statuses are set; a stop while
            // waiting throws here and the row becomes "已取消".
            await phase1.WaitAsync(token).ConfigureAwait(true);
            BulkProcessService.BulkProcessResult result;
            try
            {
                task.Status = "检测延迟";
                result = await service.ProcessRuleWithoutSpeedTestAsync(task, delayMode, progress, token);
            }
            finally
            {
                phase1.Release();
            }

            // A successful first phase asks for a speed test with a message of the form
            // NEED_SPEED_TEST|||a|||b|||ip|latency,…; the two middle fields go straight to
            // ExecuteSpeedTestAsync.
            if (result.Success && result.Message.StartsWith("NEED_SPEED_TEST|||"))
            {
                task.Status = "待测速";
                string[] parts = result.Message.Split("|||");
                var candidates = parts[3].Split(',').Select(c => c.Split('|'))
                    .Where(p => p.Length == 2).Select(p => (ip: p[0], latency: p[1])).ToList();
                await phase2.WaitAsync(token);
                try
                {
                    task.Status = "测速中";
                    result = await service.ExecuteSpeedTestAsync(task, parts[1], parts[2], candidates, result.Domains, progress, token);
                }
                finally
                {
                    phase2.Release();
                }
            }

            // A missing best IP counts as a failure even when Success is true; the status tells a
            // stop apart from a real failure.
            if (!result.Success || result.BestIP == null)
            {
                task.Status = token.IsCancellationRequested ? "已取消" : "失败";
                task.StatusDetails = result.Message;
                return;
            }

            task.Status = "待写入";
            await writeLock.WaitAsync();
            try
            {
                // Add with an empty mode replaces any earlier #UHE lines for these domains with
                // the new IP.
                bool written = await Utils.Write_Hosts(result.BestIP, result.Domains, true, "");
                task.Status = written ? "完成" : "失败";
                task.StatusDetails = written ? result.BestIP : LanguageStrings.Get(language_.language, "Write_Failed");
                task.LatencyV = result.Latency;
                task.Progress = 100;
            }
            finally
            {
                writeLock.Release();
            }
        }

        // All selected rows start at once and the semaphores do the throttling; catching
        // cancellation per row lets WhenAll finish so the buttons are restored.
        await Task.WhenAll(selected.Select(async task =>
        {
            try
            {
                await RunTask(task);
            }
            catch (OperationCanceledException)
            {
                task.Status = "已取消";
            }
        }));

        StartBulkButton.IsEnabled = true;
        StopBulkButton.IsEnabled = false;
        // Counts the rows that reached "完成"; after a stop the text says only that the run stopped.
        int done = selected.Count(t => t.Status == "完成");
        StatusText.Text = token.IsCancellationRequested
            ? (isZH ? "已停止" : "Stopped")
            : (isZH ? $"完成 {done}/{selected.Count}" : $"Done {done}/{selected.Count}");
    }

    private void StopBulk_Click(object? sender, RoutedEventArgs e)
    {
        // Does nothing before the first run, while _cts is still null.
        _cts?.Cancel();
    }

    // ==================== 搜索 ====================
    private void SearchBox_GotFocus(object? sender, GotFocusEventArgs e)
    {
        // Focus given back by the program (a closing menu or dialog) leaves the list as it is.
        if (e.NavigationMethod == NavigationMethod.Unspecified) return;
        RuleLibraryContainer.IsVisible = true;
        SourceList.ItemsSource = _searchItems.Where(s => s.Matches(SearchBox.Text)).ToList();
    }

    private void SearchBox_TextChanged(object? sender, TextChangedEventArgs e)
    {
        RuleLibraryContainer.IsVisible = true;
        // Matches treats blank text as matching every rule, so an empty box lists the whole
        // library.
        SourceList.ItemsSource = _searchItems.Where(s => s.Matches(SearchBox.Text)).ToList();
    }

    private void SearchBox_KeyDown(object? sender, KeyEventArgs e)
    {
        // Enter adds the top match; the cast works because both search handlers set a
        // List<SearchItem>.
        if (e.Key == Key.Enter && (SourceList.ItemsSource as List<SearchItem>)?.FirstOrDefault() is SearchItem first)
        {
            AddTask(first, true);
            e.Handled = true;
        }
        else if (e.Key == Key.Escape)
        {
            RuleLibraryContainer.IsVisible = false;
            e.Handled = true;
        }
    }

    private void CloseSearchButton_PointerPressed(object? sender, PointerPressedEventArgs e)
    {
        // Clearing comes first because the text change reopens the container, and the next line
        // hides it again.
        SearchBox.Text = "";
        RuleLibraryContainer.IsVisible = false;
    }

    private void SourceList_SelectionChanged(object? sender, SelectionChangedEventArgs e)
    {
        if (SourceList.SelectedItem is not SearchItem item) return;
        AddTask(item, true);
        // Clearing the selection lets the same rule be picked again; the re-entrant call returns
        // at the type check.
        SourceList.SelectedItem = null;
    }
}
