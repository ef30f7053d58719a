using System;

namespace JalsaVio
{
    /// <summary>
    /// 规则库解析：ini_profile 保存整个规则文本，ini_load 按节和键读取
    /// </summary>
    public static class IniParser
    {
        public static string ini_profile = "";

        /// <summary>
        /// Returns the value of the first matching key in the first matching section, or "" when
        /// either is missing. Names match case-insensitively; the value is everything after the
        /// first '=', trimmed.
        /// </summary>
        public static string ini_load(string section, string key)
        {
            bool inSection = false;
            foreach (var rawLine in ini_profile.Split('\n'))
            {
                string line = rawLine.Trim();
                if (line.Length == 0 || line.StartsWith(";") || line.StartsWith("#"))
                    continue;
                if (line.StartsWith("[") && line.EndsWith("]"))
                {
                    if (inSection) return "";
                    inSection = string.Equals(line[1..^1].Trim(), section, StringComparison.OrdinalIgnoreCase);
                    continue;
                }
                int separator = line.IndexOf('=');
                if (inSection && separator > 0 &&
                    string.Equals(line[..separator].Trim(), key, StringComparison.OrdinalIgnoreCase))
                {
                    return line[(separator + 1)..].Trim();
                }
            }
            return "";
        }
    }
}
