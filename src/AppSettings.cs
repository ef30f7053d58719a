/*
 * Stores the app's preferences and rule-group data in one INI-style text file in the user's config
 * folder. Nothing is cached: every call reads the whole file again, and every change rewrites it.
 * Each public Load/Save pair goes through ReadValue or WriteValue, which find a [section] and a
 * key=value line. Loads check the stored text and fall back to a fixed default, while saves adjust
 * the value into range before writing. Rule groups live in [RuleGroups], which holds a '|'-joined
 * name list and the current group; each group's rules sit in their own RuleGroup_<name> section as
 * Count plus Rule0..RuleN.
 */
using System;
using System.Runtime.InteropServices;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Diagnostics;
using System.Security.AccessControl;

namespace JalsaVio;

/// <summary>
/// 应用程序配置管理
/// </summary>
public static class AppSettings
{
    private const string ConfigFileName = "TalmeLix_Hosts_Editor.ini";
    private const string SettingsSection = "Settings";
    
    // 配置键名常量
    private const string LanguageKey = "Language";
    private const string DelayModeKey = "DelayMode";
    private const string ThemeKey = "Theme";
    private const string BulkPhase1ThreadCountKey = "BulkPhase1ThreadCount";
    private const string BulkPhase2ThreadCountKey = "BulkPhase2ThreadCount";
    private const string AutoBackupHostsKey = "AutoBackupHosts";
    private const string BackupRetentionCountKey = "BackupRetentionCount";
    private const string MenuIconSizeKey = "MenuIconSize";
    
    // 规则组相关常量
    private const string RuleGroupsSection = "RuleGroups";
    private const string RuleGroupsListKey = "GroupList";
    private const string CurrentGroupKey = "CurrentGroup";
    /// <summary>
    /// Name of the built-in group: GetAllRuleGroups always lists it first, SaveGroupList never
    /// writes it to GroupList, and DeleteRuleGroup refuses to remove it.
    /// </summary>
    private const string DefaultGroupName = "Default";
    
    // 获取配置文件路径（保存在用户目录，避免 brew 安装后权限问题）
    public static string ConfigFilePath
    {
        // Recomputed on every access, and ReadValue, WriteValue, DeleteSection and
        // DeleteConfigFile all go through it, so the folder is created the first time any setting
        // is touched.
        get
        {
            string projectDir;
            // The macOS and Linux branches resolve to the same ~/.config folder; only Windows
            // differs, using the roaming AppData folder.
            if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            {
                // Windows: 用户 AppData\Roaming 目录
                projectDir = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
            }
            else if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
            {
                // macOS: ~/.config
                projectDir = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
                    ".config"
                );
            }
            else
            {
                // Linux: ~/.config
                projectDir = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
                    ".config"
                );
            }
            
            // 确保目录存在
            if (!Directory.Exists(projectDir))
            {
                // The folder must exist before the first WriteValue, because File.WriteAllLines
                // does not create missing directories and would throw.
                Directory.CreateDirectory(projectDir);
            }
            
            return Path.Combine(projectDir, ConfigFileName);
        }
    }
    
    /// <summary>
    /// 读取配置文件中的语言设置
    /// </summary>
    /// <returns>语言代码（如 "zh-CN"），如果读取失败或配置文件不存在则返回空字符串</returns>
    public static string LoadLanguage()
    {
        // No check is done here: whatever text follows "Language=" in the Settings section is
        // returned, trimmed.
        return ReadValue(SettingsSection, LanguageKey);
    }
    
    /// <summary>
    /// 保存语言设置到配置文件
    /// </summary>
    public static void SaveLanguage(string language)
    {
        WriteValue(SettingsSection, LanguageKey, language);
    }

    /// <summary>
    /// 读取测速模式（TCPing/Ping）
    /// </summary>
    public static string LoadDelayMode()
    {
        var mode = ReadValue(SettingsSection, DelayModeKey);
        // Empty covers both a missing key and a read failure. Any other stored text, even an
        // unknown mode, is returned unchanged, so only absence yields "TCP".
        return string.IsNullOrEmpty(mode) ? "TCP" : mode;
    }

    /// <summary>
    /// 保存测速模式
    /// </summary>
    public static void SaveDelayMode(string mode)
    {
        WriteValue(SettingsSection, DelayModeKey, mode);
    }
    
    /// <summary>
    /// 读取主题设置
    /// </summary>
    public static AppTheme LoadTheme()
    {
        var theme = ReadValue(SettingsSection, ThemeKey);
        if (string.IsNullOrEmpty(theme))
            return AppTheme.System;

        // Parsing ignores case, so "dark" and "DARK" both match the enum member; text that does
        // not parse falls through to System, like a missing value.
        if (Enum.TryParse<AppTheme>(theme, true, out var result))
            return result;

        return AppTheme.System;
    }

    /// <summary>
    /// 保存主题设置
    /// </summary>
    public static void SaveTheme(AppTheme theme)
    {
        // Stored as the enum member name, which LoadTheme parses back.
        WriteValue(SettingsSection, ThemeKey, theme.ToString());
    }

    /// <summary>
    /// 读取 Phase 1并发数量（1-10，默认3）
    /// </summary>
    public static int LoadBulkPhase1ThreadCount()
    {
        var value = ReadValue(SettingsSection, BulkPhase1ThreadCountKey);
        // Out-of-range text falls back to the default rather than being clamped: a stored "15" or
        // "0" loads as 3, while SaveBulkPhase1ThreadCount(15) would have written 10.
        if (int.TryParse(value, out var count) && count >= 1 && count <= 10)
            return count;
        return 3; // 默认值
    }

    /// <summary>
    /// 保存 Phase 1并发数量
    /// </summary>
    public static void SaveBulkPhase1ThreadCount(int count)
    {
        // Clamping before the write keeps the stored value inside the range the loader accepts: 0
        // becomes 1 and 25 becomes 10.
        count = Math.Clamp(count, 1, 10);
        WriteValue(SettingsSection, BulkPhase1ThreadCountKey, count.ToString());
    }

    /// <summary>
    /// 读取 Phase 2并发数量（1-10，默认1）
    /// </summary>
    public static int LoadBulkPhase2ThreadCount()
    {
        var value = ReadValue(SettingsSection, BulkPhase2ThreadCountKey);
        // Same rule as phase 1 but with default 1: "abc", "0" and "11" all load as 1.
        if (int.TryParse(value, out var count) && count >= 1 && count <= 10)
            return count;
        return 1; // 默认值
    }

    /// <summary>
    /// 保存 Phase 2并发数量
    /// </summary>
    public static void SaveBulkPhase2ThreadCount(int count)
    {
        // Clamped to the same 1 to 10 range that LoadBulkPhase2ThreadCount accepts.
        count = Math.Clamp(count, 1, 10);
        WriteValue(SettingsSection, BulkPhase2ThreadCountKey, count.ToString());
    }

    /// <summary>
    /// 读取是否自动备份 Hosts（默认 true）
    /// </summary>
    public static bool LoadAutoBackupHosts()
    {
        var value = ReadValue(SettingsSection, AutoBackupHostsKey);
        // bool.TryParse ignores case and surrounding whitespace, so "True", "false" and " TRUE "
        // all parse. Anything else, including a missing key, means enabled.
        if (bool.TryParse(value, out var enabled))
            return enabled;
        return true; // 默认启用
    }

    /// <summary>
    /// 保存是否自动备份 Hosts
    /// </summary>
    public static void SaveAutoBackupHosts(bool enabled)
    {
        // bool.ToString writes "True" or "False", which LoadAutoBackupHosts parses back.
        WriteValue(SettingsSection, AutoBackupHostsKey, enabled.ToString());
    }

    /// <summary>
    /// 读取 Hosts 备份保留数量（10-100，默认100）
    /// </summary>
    public static int LoadBackupRetentionCount()
    {
        var value = ReadValue(SettingsSection, BackupRetentionCountKey);
        // The lower bound is 10, not 1: a stored "5" loads as the default 100, whereas saving 5
        // clamps it to 10.
        if (int.TryParse(value, out var count) && count >= 10 && count <= 100)
            return count;
        return 100; // 默认值
    }

    /// <summary>
    /// 保存 Hosts 备份保留数量（10-100）
    /// </summary>
    public static void SaveBackupRetentionCount(int count)
    {
        count = Math.Clamp(count, 10, 100);
        WriteValue(SettingsSection, BackupRetentionCountKey, count.ToString());
    }
    
    /// <summary>
    /// 读取菜单图标尺寸（16 或 32）
    /// </summary>
    public static int LoadMenuIconSize()
    {
        var value = ReadValue(SettingsSection, MenuIconSizeKey);
        // Only the exact values 16 and 32 are accepted; "24", text that is not a number and a
        // missing key all give 32.
        if (int.TryParse(value, out var size) && (size == 16 || size == 32))
            return size;
        return 32; // 默认值：macOS 风格
    }

    /// <summary>
    /// 保存菜单图标尺寸
    /// </summary>
    public static void SaveMenuIconSize(int size)
    {
        // Any size other than 16 is stored as 32 (24 becomes 32), so the file only ever holds a
        // value the loader accepts.
        size = size == 16 ? 16 : 32;
        WriteValue(SettingsSection, MenuIconSizeKey, size.ToString());
    }

    /// <summary>
    /// 检查是否存在菜单图标尺寸配置项
    /// </summary>
    public static bool IsMenuIconSizeSet()
    {
        var value = ReadValue(SettingsSection, MenuIconSizeKey);
        // Lets callers tell a stored size apart from the 32 that LoadMenuIconSize returns when
        // nothing is stored; a key present with an empty value counts as unset.
        return !string.IsNullOrEmpty(value);
    }
    
    /// <summary>
    /// 获取 Hosts 备份目录的完整路径（公开供查看日志使用）
    /// </summary>
    public static string GetHostsBackupDirectory()
    {
        string hostsDir;
        if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
        {
            // Falls back to the usual Windows folder when the windir environment variable is
            // absent.
            var systemRoot = Environment.GetEnvironmentVariable("windir") ?? @"C:\Windows";
            hostsDir = Path.Combine(systemRoot, "System32", "drivers", "etc");
        }
        else if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
        {
            hostsDir = "/private/etc";
        }
        else
        {
            hostsDir = "/etc";
        }

        // The backup folder sits beside the system hosts file, giving /etc/hosts_UHE_Backup on
        // Linux.
        return Path.Combine(hostsDir, "hosts_UHE_Backup");
    }
    
    /// <summary>
    /// 删除配置文件（恢复默认语言）
    /// </summary>
    /// <returns>是否成功删除清理文件</returns>
    public static bool DeleteConfigFile()
    {
        try
        {
            string configPath = ConfigFilePath;
            // False is returned both when no file exists and, through the catch, when File.Delete
            // throws, so the result does not tell the two apart.
            if (File.Exists(configPath))
            {
                File.Delete(configPath);
                return true;
            }
            return false;
        }
        catch (Exception ex)
        {
            System.Diagnostics.Debug.WriteLine($"删除配置文件失败: {ex.Message}");
            return false;
        }
    }

    #region 规则组管理

    /// <summary>
    /// 获取所有规则组名称列表
    /// </summary>
    public static List<string> GetAllRuleGroups()
    {
        // Default always comes first, whether or not anything is stored. It is filtered out of the
        // stored names so it never appears twice: "A||Default|B" yields Default, A, B, with empty
        // and whitespace-only entries dropped.
        var groups = new List<string> { DefaultGroupName }; // 默认包含"默认"组
        var groupListStr = ReadValue(RuleGroupsSection, RuleGroupsListKey);

        if (!string.IsNullOrEmpty(groupListStr))
        {
            // 按 | 分割，过滤空字符串
            var customGroups = groupListStr.Split('|')
                .Where(g => !string.IsNullOrWhiteSpace(g) && g != DefaultGroupName)
                .ToList();
            groups.AddRange(customGroups);
        }

        return groups;
    }

    /// <summary>
    /// 添加新规则组
    /// </summary>
    public static bool AddRuleGroup(string groupName)
    {
        if (string.IsNullOrWhiteSpace(groupName))
            return false;

        // List.Contains compares case-sensitively, so "work" can be added next to "Work". Adding
        // "Default" always fails because that name is always in the list.
        var groups = GetAllRuleGroups();
        if (groups.Contains(groupName))
            return false; // 已存在

        groups.Add(groupName);
        // The whole list is rewritten rather than appended to, so GroupList ends up as the names
        // just read plus the new one.
        SaveGroupList(groups);
        return true;
    }

    /// <summary>
    /// 删除规则组
    /// </summary>
    public static bool DeleteRuleGroup(string groupName)
    {
        // Blank names and the built-in group are rejected before the file is read.
        if (string.IsNullOrWhiteSpace(groupName) || groupName == DefaultGroupName)
            return false; // 不能删除默认组

        var groups = GetAllRuleGroups();
        if (!groups.Contains(groupName))
            return false; // 不存在

        groups.Remove(groupName);
        // The name list is saved first and the group's rule section deleted second; each step
        // rewrites the file on its own.
        SaveGroupList(groups);

        // 删除该组下的所有规则段
        DeleteSection($"RuleGroup_{groupName}");
        return true;
    }

    /// <summary>
    /// 保存规则组列表
    /// </summary>
    private static void SaveGroupList(List<string> groups)
    {
        // 不保存 Default 组（它始终存在）
        var customGroups = groups.Where(g => g != DefaultGroupName).ToList();
        // Custom names are joined with '|'. An empty list writes "GroupList=" with no value, which
        // GetAllRuleGroups reads back as just Default.
        var groupListStr = string.Join("|", customGroups);
        WriteValue(RuleGroupsSection, RuleGroupsListKey, groupListStr);
    }

    /// <summary>
    /// 获取当前选中的规则组
    /// </summary>
    public static string GetCurrentRuleGroup()
    {
        var current = ReadValue(RuleGroupsSection, CurrentGroupKey);
        // The stored name is not checked against GetAllRuleGroups, so the name of a deleted group
        // is still returned as is.
        return string.IsNullOrEmpty(current) ? DefaultGroupName : current;
    }

    /// <summary>
    /// 设置当前选中的规则组
    /// </summary>
    public static void SetCurrentRuleGroup(string groupName)
    {
        // A null name is stored as Default; an empty string is written as is, and
        // GetCurrentRuleGroup reads it back as Default.
        WriteValue(RuleGroupsSection, CurrentGroupKey, groupName ?? DefaultGroupName);
    }

    /// <summary>
    /// 保存规则组内的规则列表
    /// </summary>
    public static void SaveRulesToGroup(string groupName, List<string> ruleKeys)
    {
        // A blank name falls back to Default, the same rule LoadRulesFromGroup uses, so both
        // always address the same section.
        if (string.IsNullOrWhiteSpace(groupName))
            groupName = DefaultGroupName;

        var groups = GetAllRuleGroups();
        // AddRuleGroup is only reached for a name not yet listed, so here it appends the group to
        // GroupList before its rules are written.
        if (!groups.Contains(groupName))
        {
            // 自动创建组
            AddRuleGroup(groupName);
        }

        // Deleting the section first removes every old RuleN line, so saving 2 rules over 5 leaves
        // no stale Rule2 to Rule4 behind.
        var section = $"RuleGroup_{groupName}";

        // 先删除旧的规则
        DeleteSection(section);

        // 保存新的规则（按顺序）
        WriteValue(section, "Count", ruleKeys.Count.ToString());
        // Each WriteValue rereads and rewrites the whole file, so saving n rules costs n + 1
        // rewrites (Count plus each rule) after the delete.
        for (int i = 0; i < ruleKeys.Count; i++)
        {
            WriteValue(section, $"Rule{i}", ruleKeys[i]);
        }
    }

    /// <summary>
    /// 从规则组加载规则列表
    /// </summary>
    public static List<string> LoadRulesFromGroup(string groupName)
    {
        // A blank name maps to Default here too, so rules saved under a blank name load back from
        // the same section.
        if (string.IsNullOrWhiteSpace(groupName))
            groupName = DefaultGroupName;

        var section = $"RuleGroup_{groupName}";
        var ruleKeys = new List<string>();

        var countStr = ReadValue(section, "Count");
        // A missing or non-numeric Count gives an empty list, and a negative Count skips the loop.
        // Missing or empty RuleN entries are skipped rather than ending the read, so Count=3 with
        // Rule1 absent returns two entries.
        if (int.TryParse(countStr, out int count))
        {
            for (int i = 0; i < count; i++)
            {
                var ruleKey = ReadValue(section, $"Rule{i}");
                if (!string.IsNullOrEmpty(ruleKey))
                {
                    ruleKeys.Add(ruleKey);
                }
            }
        }

        return ruleKeys;
    }

    /// <summary>
    /// 删除整个配置节
    /// </summary>
    private static void DeleteSection(string section)
    {
        try
        {
            string configPath = ConfigFilePath;
            if (!File.Exists(configPath))
                return;

            var lines = File.ReadAllLines(configPath).ToList();
            var newLines = new List<string>();
            // Lines before the first header are kept because the flag starts false. Every line
            // under the target header, including blank and comment lines, is dropped until the
            // next header.
            bool inTargetSection = false;

            // The flag is recomputed at every header, so a section that appears more than once is
            // removed at each place it occurs.
            foreach (var line in lines)
            {
                var trimmedLine = line.Trim();

                // 检测节开始
                if (trimmedLine.StartsWith("[") && trimmedLine.EndsWith("]"))
                {
                    var currentSection = trimmedLine.Substring(1, trimmedLine.Length - 2);
                    // Section names match case-sensitively, as group names do, so deleting
                    // "RuleGroup_a" leaves "[RuleGroup_A]" in place.
                    inTargetSection = string.Equals(currentSection, section, StringComparison.Ordinal);

                    // 不是目标节才保留
                    if (!inTargetSection)
                    {
                        newLines.Add(line);
                    }
                }
                else if (!inTargetSection)
                {
                    newLines.Add(line);
                }
            }

            // When no header matched, the same lines are written back unchanged.
            File.WriteAllLines(configPath, newLines);
        }
        catch (Exception ex)
        {
            // Failures are only logged; DeleteRuleGroup still returns true even if its section was
            // not removed.
            System.Diagnostics.Debug.WriteLine($"删除配置节失败: {ex.Message}");
        }
    }

    #endregion

    #region 内部辅助方法
    
    /// <summary>
    /// 读取配置文件中的值（未找到时返回空字符串）
    /// </summary>
    private static string ReadValue(string section, string key)
    {
        try
        {
            string configPath = ConfigFilePath;
            if (!File.Exists(configPath))
            {
                return string.Empty;
            }
            
            // The file is read again on every call, so a value written by WriteValue is seen by
            // the next read.
            string[] lines = File.ReadAllLines(configPath);
            bool inTargetSection = false;
            
            foreach (var line in lines)
            {
                var trimmedLine = line.Trim();
                
                // 跳过空行和注释
                if (string.IsNullOrEmpty(trimmedLine) || trimmedLine.StartsWith(";") || trimmedLine.StartsWith("#"))
                {
                    // Lines starting with ';' or '#' are comments and are skipped before header
                    // detection.
                    continue;
                }
                
                // 检测节开始
                if (trimmedLine.StartsWith("[") && trimmedLine.EndsWith("]"))
                {
                    var currentSection = trimmedLine.Substring(1, trimmedLine.Length - 2);
                    // Sections match ordinally and case-sensitively, while keys below match
                    // ignoring case: "[settings]" is not the Settings section, but "language=" is
                    // the Language key.
                    inTargetSection = string.Equals(currentSection, section, StringComparison.Ordinal);
                    continue;
                }
                
                // 在目标节中查找键值对
                if (inTargetSection)
                {
                    // Splits at the first '=', so a value may itself contain '=': "Rule0=a=b"
                    // gives key Rule0 and value "a=b". A line starting with '=' (index 0) or with
                    // no '=' at all is ignored.
                    var separatorIndex = trimmedLine.IndexOf('=');
                    if (separatorIndex > 0)
                    {
                        var currentKey = trimmedLine.Substring(0, separatorIndex).Trim();
                        if (string.Equals(currentKey, key, StringComparison.OrdinalIgnoreCase))
                        {
                            // Returns the first match in scan order; if the section appears twice,
                            // a key in the earlier block wins.
                            return trimmedLine.Substring(separatorIndex + 1).Trim();
                        }
                    }
                }
            }
            
            return string.Empty;
        }
        catch (Exception ex)
        {
            System.Diagnostics.Debug.WriteLine($"读取配置文件失败: {ex.Message}");
            // A read error returns the same empty string as a missing key, so every loader falls
            // back to its default.
            return string.Empty;
        }
    }
    
    /// <summary>
    /// 写入配置文件中的值（自动创建节和键，保留已有配置）
    /// </summary>
    private static void WriteValue(string section, string key, string value)
    {
        try
        {
            var configPath = ConfigFilePath;
            
            // 读取现有内容
            var lines = File.Exists(configPath) 
                ? File.ReadAllLines(configPath) 
                : Array.Empty<string>();
            
            bool foundSection = false;
            bool foundKey = false;
            // Holds the index of the last line seen in the target section, whether header, key,
            // blank or comment line. A missing key is inserted right after it.
            int lastKeyInSection = -1;  // 记录目标节中最后一行的位置
            // The lines are edited in a list so one can be replaced or inserted before the file is
            // rewritten in a single call.
            var modifiedLines = new List<string>(lines);
            
            // 遍历查找目标节和键
            for (int i = 0; i < modifiedLines.Count; i++)
            {
                var trimmedLine = modifiedLines[i].Trim();
                
                // 检测节开始
                if (trimmedLine.StartsWith("[") && trimmedLine.EndsWith("]"))
                {
                    // 如果已经在目标节中且还没找到键，在节末尾插入
                    if (foundSection && !foundKey)
                    {
                        // The next header closes the target section without the key, so the key
                        // goes after the section's last line. The break is needed because the
                        // insert shifts every later index. With "[Settings]", "Theme=Dark",
                        // "[RuleGroups]", writing Language inserts at index 2, just before
                        // "[RuleGroups]".
                        modifiedLines.Insert(lastKeyInSection + 1, $"{key}={value}");
                        foundKey = true;
                        break;
                    }
                    
                    // 检查是否是目标节
                    var currentSection = trimmedLine.Substring(1, trimmedLine.Length - 2);
                    // Ordinal, case-sensitive comparison, the same as ReadValue, so a section
                    // written here is the one ReadValue finds.
                    foundSection = string.Equals(currentSection, section, StringComparison.Ordinal);
                    lastKeyInSection = i;  // 记录节的起始位置
                    continue;
                }
                
                // 在目标节中查找键
                if (foundSection)
                {
                    // Updated before the blank and comment skip, so trailing blank lines count as
                    // part of the section and a new key is placed after them.
                    lastKeyInSection = i;  // 记录当前行的位置
                    
                    // 跳过空行和注释
                    if (string.IsNullOrEmpty(trimmedLine) || trimmedLine.StartsWith(";") || trimmedLine.StartsWith("#"))
                    {
                        continue;
                    }
                    
                    var separatorIndex = trimmedLine.IndexOf('=');
                    if (separatorIndex > 0)
                    {
                        var currentKey = trimmedLine.Substring(0, separatorIndex).Trim();
                        // Keys match ignoring case, but the line is rewritten with the caller's
                        // casing: "language=en" becomes "Language=zh-CN".
                        if (string.Equals(currentKey, key, StringComparison.OrdinalIgnoreCase))
                        {
                            // 找到键，更新值
                            modifiedLines[i] = $"{key}={value}";
                            foundKey = true;
                            break;
                        }
                    }
                }
            }
            
            // 如果找到节但文件末尾没有键，在节末尾添加
            if (foundSection && !foundKey)
            {
                // Reached when the target section runs to the end of the file, so the loop never
                // met a closing header.
                modifiedLines.Insert(lastKeyInSection + 1, $"{key}={value}");
            }
            // 如果没有找到节，在文件末尾创建新节
            else if (!foundSection)
            {
                // 确保文件末尾有空行
                if (modifiedLines.Count > 0 && !string.IsNullOrEmpty(modifiedLines[^1]))
                {
                    // A blank line separates the new section from existing content; it is not
                    // added to an empty file or to one whose last line is already empty.
                    modifiedLines.Add("");
                }
                
                modifiedLines.Add($"[{section}]");
                modifiedLines.Add($"{key}={value}");
            }
            
            // Every write replaces the whole file with the edited lines.
            File.WriteAllLines(configPath, modifiedLines);
            System.Diagnostics.Debug.WriteLine($"配置已保存: [{section}] {key}={value} -> {configPath}");
        }
        catch (Exception ex)
        {
            // An I/O failure is only logged, so the caller's Save method returns normally with
            // nothing stored.
            System.Diagnostics.Debug.WriteLine($"写入配置文件失败: {ex.Message}");
        }
    }
    
    #endregion
}
