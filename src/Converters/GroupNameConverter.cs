/*
 * Turns a group section name into display text for bindings, translating only the built-in default
 * group.
 */
using System;
using System.Globalization;
using Avalonia.Data.Converters;

namespace JalsaVio.Converters
{
    /// <summary>
    /// 分组名显示：默认分组按当前语言显示，其他分组原样显示
    /// </summary>
    public class GroupNameConverter : IValueConverter
    {
        public static readonly GroupNameConverter Instance = new();

        public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
        {
            // Null or non-string values become "" and are returned as "". Only the exact,
            // case-sensitive name "Default" is translated, so "default" passes through unchanged.
            string name = value as string ?? "";
            if (name == "Default")
                return language_.language == "ZH" ? "默认分组" : "Default";
            return name;
        }

        public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
