// Stand-in for the SukiUI library (not served here): SukiBackgroundStyle and SukiWindow (a window with a themed background and overlay hosts).
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;

namespace SukiUI.Enums
{
    public enum SukiBackgroundStyle { Gradient, Flat }
}

namespace SukiUI.Controls
{
    using SukiUI.Enums;

    /// <summary>A window drawing a theme background (optionally a faint primary-colour gradient) with overlay hosts above its content.</summary>
    public class SukiWindow : Window
    {
        public static readonly StyledProperty<SukiBackgroundStyle> BackgroundStyleProperty =
            AvaloniaProperty.Register<SukiWindow, SukiBackgroundStyle>(nameof(BackgroundStyle), SukiBackgroundStyle.Gradient);

        public static readonly StyledProperty<bool> IsTitleBarVisibleProperty =
            AvaloniaProperty.Register<SukiWindow, bool>(nameof(IsTitleBarVisible), true);

        private readonly Panel _hostsPanel = new();

        public SukiBackgroundStyle BackgroundStyle
        {
            get => GetValue(BackgroundStyleProperty);
            set => SetValue(BackgroundStyleProperty, value);
        }

        public bool IsTitleBarVisible
        {
            get => GetValue(IsTitleBarVisibleProperty);
            set => SetValue(IsTitleBarVisibleProperty, value);
        }

        /// <summary>Controls drawn over the window content, filling the window (toast and dialog hosts).</summary>
        public Avalonia.Controls.Controls Hosts => _hostsPanel.Children;

        protected override Type StyleKeyOverride => typeof(SukiWindow);

        protected override void OnPropertyChanged(AvaloniaPropertyChangedEventArgs change)
        {
            base.OnPropertyChanged(change);
            // This stub only switches the system window decorations on or off, while SukiUI's
            // SukiWindow draws its own title bar, and IsTitleBarVisible shows or hides that bar.
            if (change.Property == IsTitleBarVisibleProperty)
                SystemDecorations = change.GetNewValue<bool>() ? SystemDecorations.Full : SystemDecorations.None;
        }

        internal static readonly FuncControlTemplate<SukiWindow> Template_ = new((w, scope) =>
        {
            // Opaque theme background (also under a window whose Background is Transparent), with a faint outline when undecorated.
            var baseLayer = new Border { [!Border.BorderThicknessProperty] = w.GetObservable(IsTitleBarVisibleProperty, v => new Thickness(v ? 0 : 1)).ToBinding() };
            baseLayer.Bind(Border.BackgroundProperty, baseLayer.GetResourceObservable("SukiBackground"));
            baseLayer.Bind(Border.BorderBrushProperty, baseLayer.GetResourceObservable("SukiBorderBrush"));

            var gradient = new Border
            {
                Opacity = 0.22,
                OpacityMask = new LinearGradientBrush
                {
                    StartPoint = new RelativePoint(0, 0, RelativeUnit.Relative),
                    EndPoint = new RelativePoint(1, 1, RelativeUnit.Relative),
                    GradientStops = { new GradientStop(Colors.Black, 0), new GradientStop(Color.FromArgb(60, 0, 0, 0), 0.5), new GradientStop(Colors.Transparent, 1) },
                },
                [!Visual.IsVisibleProperty] = w.GetObservable(BackgroundStyleProperty, s => s == SukiBackgroundStyle.Gradient).ToBinding(),
            };
            gradient.Bind(Border.BackgroundProperty, gradient.GetResourceObservable("SukiPrimaryColor"));

            var presenter = new ContentPresenter
            {
                Name = "PART_ContentPresenter",
                [!ContentPresenter.ContentProperty] = new TemplateBinding(ContentProperty),
                [!ContentPresenter.ContentTemplateProperty] = new TemplateBinding(ContentTemplateProperty),
                [!Layoutable.MarginProperty] = new TemplateBinding(PaddingProperty),
            };
            presenter.RegisterInNameScope(scope);
            (w._hostsPanel.Parent as Panel)?.Children.Remove(w._hostsPanel);

            return new Panel
            {
                Children =
                {
                    baseLayer,
                    new Border { [!Border.BackgroundProperty] = new TemplateBinding(BackgroundProperty) },
                    gradient,
                    new VisualLayerManager { Child = new Panel { Children = { presenter, w._hostsPanel } } },
                },
            };
        });
    }
}
