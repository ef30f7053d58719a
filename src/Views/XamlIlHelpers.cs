using Avalonia.Data.Core;
using Avalonia.Media.Imaging;
using JalsaVio;

namespace CompiledAvaloniaXaml
{
    /// <summary>
    /// Property infos for the compiled bindings of BulkModePage's search result template
    /// (BulkModePage.TemplateBuilders.BuildSearchItem): the search item's icon and text.
    /// </summary>
    internal static class XamlIlHelpers
    {
        private static IPropertyInfo? _icon;
        private static IPropertyInfo? _text;

        public static IPropertyInfo SearchItemIconProperty() => _icon ??= new ClrPropertyInfo(nameof(SearchItem.Icon), o => ((SearchItem)o).Icon, null, typeof(Bitmap));

        public static IPropertyInfo SearchItemTextProperty() => _text ??= new ClrPropertyInfo(nameof(SearchItem.Text), o => ((SearchItem)o).Text, null, typeof(string));
    }
}
