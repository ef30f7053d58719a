/*
 * Makes the version, the loaded rule's settings and the interface language usable without
 * qualification in every file of the project, so rules_ and language_ act as shared state.
 */
global using static JalsaVio.Global_Definition;

namespace JalsaVio
{
    /// <summary>
    /// 全局定义：当前规则、界面语言和版本号
    /// </summary>
    public static class Global_Definition
    {
        public const string CurrentVersion = "v4.0";

        /// <summary>
        /// Load_AD sets ad_url, and the standard page reads port and dltest from here.
        /// </summary>
        public static readonly Rules rules_ = new();

        public static readonly LanguageSetting language_ = new();

        public class Rules
        {
            public string port = "";
            public string ssl = "";
            public string guide = "";
            public string dltest = "";
            public string ad_url = "";
            public bool backup_source = false;
        }

        public class LanguageSetting
        {
            // "ZH" or "EN"
            public string language = "ZH";
        }
    }
}
