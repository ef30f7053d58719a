// Stand-in for the SukiUI library (not served here): ButtonExtensions, a busy indicator for buttons.
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Layout;

namespace SukiUI.Theme
{
    /// <summary>ShowProgress dims a button's content and lays an indeterminate progress bar over its bottom edge.</summary>
    public static class ButtonExtensions
    {
        public static readonly AttachedProperty<bool> ShowProgressProperty =
            AvaloniaProperty.RegisterAttached<Button, bool>("ShowProgress", typeof(ButtonExtensions));

        static ButtonExtensions()
        {
            ShowProgressProperty.Changed.AddClassHandler<Button>((b, e) =>
            {
                var on = e.GetNewValue<bool>();
                b.Classes.Set("suki-progress", on);
                ProgressBar? bar = null;
                if (on)
                {
                    bar = new ProgressBar
                    {
                        IsIndeterminate = true, MinWidth = 0, MinHeight = 3, Height = 3, IsHitTestVisible = false,
                        VerticalAlignment = VerticalAlignment.Bottom, Margin = new Thickness(8, 0, 8, 3),
                    };
                    bar.Bind(ProgressBar.ForegroundProperty, bar.GetResourceObservable("SukiPrimaryColor"));
                }
                AdornerLayer.SetAdorner(b, bar);
            });
        }

        public static void SetShowProgress(Button button, bool value) => button.SetValue(ShowProgressProperty, value);
        public static bool GetShowProgress(Button button) => button.GetValue(ShowProgressProperty);
        public static void ShowProgress(this Button button) => SetShowProgress(button, true);
        public static void HideProgress(this Button button) => SetShowProgress(button, false);
    }
}
