/*
 * Turns the status labels shown in the UI into fixed colored brushes, with one brush created per
 * color and reused for every conversion.
 */
using System;
using Avalonia.Data.Converters;
using Avalonia.Media;

namespace JalsaVio;

/// <summary>
/// 将状态文本转换为对应的颜色画刷
/// - 完成: 绿色
/// - 失败: 红色
/// - 已取消: 橙色
/// - 处理中: 蓝色
/// - 等待中: 灰色
/// </summary>
public class StatusToColorConverter : IValueConverter
{
    /// <summary>
    /// One shared instance is enough because the converter keeps no per-use state.
    /// </summary>
    public static readonly StatusToColorConverter Instance = new();

    private static readonly SolidColorBrush WaitingBrush = new(Color.Parse("#6B7280"));    // 灰色
    private static readonly SolidColorBrush ProcessingBrush = new(Color.Parse("#3B82F6")); // 蓝色
    private static readonly SolidColorBrush SuccessBrush = new(Color.Parse("#10B981"));   // 绿色
    private static readonly SolidColorBrush FailedBrush = new(Color.Parse("#EF4444"));    // 红色
    private static readonly SolidColorBrush CancelledBrush = new(Color.Parse("#F59E0B")); // 橙色
    private static readonly SolidColorBrush SpeedTestBrush = new(Color.Parse("#8B5CF6"));   // 紫色 - 待测速
    private static readonly SolidColorBrush ReadyToWriteBrush = new(Color.Parse("#06B6D4")); // 青色 - 待写入
    private static readonly SolidColorBrush DefaultBrush = new(Color.Parse("#6B7280"));   // 灰色

    public object? Convert(object? value, Type targetType, object? parameter, System.Globalization.CultureInfo culture)
    {
        // A null value gets the default gray brush instead of being converted to text.
        if (value == null) return DefaultBrush;
        
        var status = value.ToString() ?? "";
        // Matching is exact and case-sensitive on the whole string. Several in-progress labels
        // share the blue brush, and any unlisted text gets the default gray, the same color as
        // waiting.
        return status switch
        {
            "等待中" => WaitingBrush,
            "处理中" => ProcessingBrush,
            "解析中" => ProcessingBrush,      // 与处理中使用相同颜色
            "检测延迟" => ProcessingBrush,    // 与处理中使用相同颜色
            "SSL验证" => ProcessingBrush,     // 与处理中使用相同颜色
            "待测速" => SpeedTestBrush,       // 紫色
            "测速中" => SpeedTestBrush,       // 紫色
            "待写入" => ReadyToWriteBrush,    // 青色
            "完成" => SuccessBrush,
            "失败" => FailedBrush,
            "已取消" => CancelledBrush,
            _ => DefaultBrush
        };
    }

    public object? ConvertBack(object? value, Type targetType, object? parameter, System.Globalization.CultureInfo culture)
    {
        // One-way only: turning a brush back into a status is not supported and throws.
        throw new NotSupportedException();
    }
}
