// Stand-in for the SukiUI library (not served here): SukiTheme, the light/dark resources and the styles of the stand-in controls.
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Documents;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Avalonia.Styling;
using SukiUI.Controls;

namespace SukiUI
{
    /// <summary>Add after FluentTheme: <c>Styles.Add(new FluentTheme()); Styles.Add(new SukiUI.SukiTheme());</c></summary>
    public class SukiTheme : Styles
    {
        public SukiTheme()
        {
            // This stub fixes the primary colour of each theme variant, while SukiUI's SukiTheme
            // takes the primary colour from its ThemeColor property.
            Resources.ThemeDictionaries[ThemeVariant.Light] = Palette("#1E1E22", "#6B6E76", "#2F6FEB", "#B8FFFFFF", "#F2F4F8", "#1F000000", "#0F000000");
            Resources.ThemeDictionaries[ThemeVariant.Dark] = Palette("#F0F0F2", "#A0A3AB", "#4C8DFF", "#B82C2E35", "#1A1B20", "#26FFFFFF", "#14FFFFFF");

            Add<SukiWindow>(x => x.Is<SukiWindow>(),
                (TemplatedControl.TemplateProperty, SukiWindow.Template_),
                (TemplatedControl.BackgroundProperty, Res("SukiBackground")),
                (TemplatedControl.ForegroundProperty, Res("SukiText")),
                (TemplatedControl.FontSizeProperty, 14.0));
            Add<SukiSideMenu>(x => x.Is<SukiSideMenu>(),
                (TemplatedControl.TemplateProperty, SukiSideMenu.Template_),
                (TemplatedControl.BackgroundProperty, Brushes.Transparent));
            Add<SukiSideMenuItem>(x => x.Is<SukiSideMenuItem>(),
                (TemplatedControl.TemplateProperty, SukiSideMenuItem.Template_),
                (TemplatedControl.ForegroundProperty, Res("SukiText")),
                (TemplatedControl.PaddingProperty, new Thickness(12, 10)),
                (Layoutable.MarginProperty, new Thickness(8, 2)),
                (InputElement.CursorProperty, new Cursor(StandardCursorType.Hand)));
            Add<SukiSideMenuItem>(x => x.Is<SukiSideMenuItem>().Template().Name("PART_Highlight"), (Visual.OpacityProperty, 0.0));
            Add<SukiSideMenuItem>(x => x.Is<SukiSideMenuItem>().Class(":pointerover").Template().Name("PART_Highlight"), (Visual.OpacityProperty, 0.08));
            Add<SukiSideMenuItem>(x => x.Is<SukiSideMenuItem>().Class(":selected").Template().Name("PART_Highlight"), (Visual.OpacityProperty, 0.18));
            Add<SukiSideMenuItem>(x => x.Is<SukiSideMenuItem>().Class(":selected").Template().Name("PART_Header"), (TextElement.FontWeightProperty, FontWeight.SemiBold));
            Add<SukiSideMenuItem>(x => x.Is<SukiSideMenuItem>().Class(":disabled"), (Visual.OpacityProperty, 0.45));
            Add<GlassCard>(x => x.Is<GlassCard>(),
                (TemplatedControl.TemplateProperty, GlassCard.Template_),
                (TemplatedControl.BackgroundProperty, Res("SukiCardBackground")),
                (TemplatedControl.BorderBrushProperty, Res("SukiBorderBrush")),
                (TemplatedControl.BorderThicknessProperty, new Thickness(1)),
                (TemplatedControl.CornerRadiusProperty, new CornerRadius(12)),
                (TemplatedControl.PaddingProperty, new Thickness(15)),
                (Visual.ClipToBoundsProperty, true));
            Add<ListBox>(x => x.Is<GlassCard>().Descendant().OfType<ListBox>(), (TemplatedControl.BackgroundProperty, Brushes.Transparent));

            // Button classes: the setters target Fluent's PART_ContentPresenter so they win over its hover/pressed brushes.
            ButtonClass("Flat", (ContentPresenter.BackgroundProperty, Res("SukiFlatBackground")), (ContentPresenter.ForegroundProperty, Res("SukiText")),
                (ContentPresenter.BorderThicknessProperty, new Thickness(0)));
            ButtonClass("Accent", (ContentPresenter.BackgroundProperty, Res("SukiPrimaryColor")), (ContentPresenter.ForegroundProperty, Brushes.White),
                (ContentPresenter.BorderThicknessProperty, new Thickness(0)));
            ButtonClass("Primary", (ContentPresenter.BackgroundProperty, Brushes.Transparent), (ContentPresenter.ForegroundProperty, Res("SukiPrimaryColor")),
                (ContentPresenter.BorderBrushProperty, Res("SukiPrimaryColor")), (ContentPresenter.BorderThicknessProperty, new Thickness(1)));
            Add<Button>(x => x.OfType<Button>().Class("suki-progress").Template().OfType<ContentPresenter>().Name("PART_ContentPresenter"),
                (Visual.OpacityProperty, 0.5));
        }

        private static ResourceDictionary Palette(string text, string low, string primary, string card, string bg, string border, string flat)
        {
            IBrush B(string c) => new SolidColorBrush(Color.Parse(c));
            return new ResourceDictionary
            {
                ["SukiText"] = B(text), ["SukiLowText"] = B(low), ["SukiPrimaryColor"] = B(primary), ["SukiCardBackground"] = B(card),
                ["SukiBackground"] = B(bg), ["SukiBorderBrush"] = B(border), ["SukiFlatBackground"] = B(flat),
            };
        }

        private static DynamicResourceExtension Res(string key) => new(key);

        private void ButtonClass(string cls, params (AvaloniaProperty, object)[] setters)
        {
            Add<Button>(x => x.OfType<Button>().Class(cls).Template().OfType<ContentPresenter>().Name("PART_ContentPresenter"), setters);
            Add<Button>(x => x.OfType<Button>().Class(cls).Class(":pointerover").Template().OfType<ContentPresenter>().Name("PART_ContentPresenter"), (Visual.OpacityProperty, 0.85));
            Add<Button>(x => x.OfType<Button>().Class(cls).Class(":pressed").Template().OfType<ContentPresenter>().Name("PART_ContentPresenter"), (Visual.OpacityProperty, 0.7));
            Add<Button>(x => x.OfType<Button>().Class(cls).Class(":disabled").Template().OfType<ContentPresenter>().Name("PART_ContentPresenter"), (Visual.OpacityProperty, 0.45));
        }

        private void Add<T>(Func<Selector?, Selector> selector, params (AvaloniaProperty Property, object Value)[] setters)
        {
            var style = new Style(selector);
            foreach (var (p, v) in setters) style.Setters.Add(new Setter(p, v));
            Add(style);
        }
    }
}
