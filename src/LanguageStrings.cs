/*
 * Holds the Chinese and English texts of messages and returns one of them for a given key and
 * language.
 */
using System.Collections.Generic;

namespace JalsaVio
{
    /// <summary>
    /// 中英文提示文本
    /// </summary>
    public static class LanguageStrings
    {
        /// <summary>
        /// Each key maps to a (Chinese, English) pair, and keys are matched exactly.
        /// Automate_Complete and DNS_Added hold numbered placeholders that callers fill with
        /// string.Format, so both language versions of a text must use the same placeholders.
        /// </summary>
        private static readonly Dictionary<string, (string ZH, string EN)> Texts = new()
        {
            ["NoSelectIP"] = ("请先选择一个IP", "Please select an IP first"),
            ["NoSelectHosts"] = ("请先加载规则", "Please load a rule first"),
            ["SSL_Check_Faield"] = ("该IP的SSL证书检测未通过，可能无法正常访问，是否继续？", "The SSL certificate check of this IP failed and it may not work. Continue?"),
            ["Copy_Failed"] = ("复制失败", "Copy failed"),
            ["Write_Complete"] = ("hosts写入完成", "Hosts written"),
            ["Write_Failed"] = ("写入hosts文件失败，请检查权限", "Failed to write the hosts file, please check the permissions"),
            ["Clear_tips"] = ("确定要清除所有由本程序添加的hosts规则吗？", "Are you sure you want to clear all hosts rules added by this program?"),
            ["Clean_Complete"] = ("清除完成", "Cleared"),
            ["Clean_ALL_Complete"] = ("已清除所有规则", "All rules cleared"),
            ["Delay_Timeout"] = ("超时", "Timeout"),
            ["Delay_Failed"] = ("失败", "Failed"),
            ["SpeedTest_Failed"] = ("测速失败", "speed test failed"),
            ["Automate_Failed"] = ("没有可用的IP", "No usable IP"),
            ["Automate_Complete"] = ("已写入最优IP {0} ({1})", "Wrote the best IP {0} ({1})"),
            ["DNS_Failed"] = ("DNS服务器没有返回结果", "The DNS servers gave no answer"),
            ["DNS_Added"] = ("新增 {0} 个IP", "Added {0} IPs"),
        };

        /// <summary>
        /// lang "EN" gives the English text, any other the Chinese; an unknown key gives "".
        /// </summary>
        public static string Get(string lang, string key)
        {
            if (!Texts.TryGetValue(key, out var text)) return "";
            // The comparison is exact: "en" or "EN " gets the Chinese text, just as "ZH" does.
            return lang == "EN" ? text.EN : text.ZH;
        }
    }
}
