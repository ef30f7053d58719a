// Stand-in for the SukiUI library (not served here): toast manager (ISukiToastManager, SukiToastManager, SukiToast) and SukiToastHost.
using System;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using SukiUI.Toasts;

namespace SukiUI.Toasts
{
    /// <summary>One toast on screen.</summary>
    public sealed record SukiToast(string Title, string Content, bool IsError);

    public interface ISukiToastManager
    {
        /// <summary>Queues a toast that stays for <paramref name="duration"/>. May be called from any thread.</summary>
        void Show(string title, string content, bool isError, TimeSpan duration);
        /// <summary>The toasts now shown (changed on the UI thread only).</summary>
        ReadOnlyObservableCollection<SukiToast> Toasts { get; }
    }

    public class SukiToastManager : ISukiToastManager
    {
        private readonly ObservableCollection<SukiToast> _toasts = new();

        public SukiToastManager() => Toasts = new ReadOnlyObservableCollection<SukiToast>(_toasts);

        public ReadOnlyObservableCollection<SukiToast> Toasts { get; }

        public void Show(string title, string content, bool isError, TimeSpan duration)
        {
            var toast = new SukiToast(title, content, isError);
            Dispatcher.UIThread.Post(() =>
            {
                _toasts.Add(toast);
                DispatcherTimer.RunOnce(() => _toasts.Remove(toast), duration > TimeSpan.Zero ? duration : TimeSpan.FromMilliseconds(1));
            });
        }
    }
}

namespace SukiUI.Controls
{
    /// <summary>Shows the toasts of <see cref="Manager"/> stacked at the bottom-right; put it in SukiWindow.Hosts.</summary>
    public class SukiToastHost : Decorator
    {
        public static readonly StyledProperty<ISukiToastManager?> ManagerProperty =
            AvaloniaProperty.Register<SukiToastHost, ISukiToastManager?>(nameof(Manager));

        private readonly StackPanel _stack = new()
        {
            Spacing = 8, Margin = new Thickness(20), Width = 320,
            HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Bottom,
        };

        public SukiToastHost() => Child = _stack;

        public ISukiToastManager? Manager { get => GetValue(ManagerProperty); set => SetValue(ManagerProperty, value); }

        protected override void OnPropertyChanged(AvaloniaPropertyChangedEventArgs change)
        {
            base.OnPropertyChanged(change);
            if (change.Property != ManagerProperty) return;
            if (change.OldValue is ISukiToastManager old) ((INotifyCollectionChanged)old.Toasts).CollectionChanged -= OnToastsChanged;
            if (change.NewValue is ISukiToastManager m) ((INotifyCollectionChanged)m.Toasts).CollectionChanged += OnToastsChanged;
            Rebuild();
        }

        private void OnToastsChanged(object? sender, NotifyCollectionChangedEventArgs e) => Rebuild();

        private void Rebuild()
        {
            _stack.Children.Clear();
            if (Manager == null) return;
            foreach (var t in Manager.Toasts) _stack.Children.Add(CreateCard(t));
        }

        private static Control CreateCard(SukiToast t)
        {
            var title = new TextBlock { Text = t.Title, FontWeight = FontWeight.Bold, FontSize = 15 };
            var text = new TextBlock { Text = t.Content, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 4, 0, 0) };
            text.Bind(TextBlock.ForegroundProperty, text.GetResourceObservable("SukiLowText"));
            var bar = new Border { Width = 4, CornerRadius = new CornerRadius(2), Margin = new Thickness(0, 0, 12, 0) };
            DockPanel.SetDock(bar, Dock.Left);
            if (t.IsError)
            {
                bar.Background = title.Foreground = new SolidColorBrush(Color.Parse("#E5484D"));
            }
            else
            {
                bar.Bind(Border.BackgroundProperty, bar.GetResourceObservable("SukiPrimaryColor"));
                title.Bind(TextBlock.ForegroundProperty, title.GetResourceObservable("SukiText"));
            }
            var card = new Border
            {
                CornerRadius = new CornerRadius(10), Padding = new Thickness(12), BorderThickness = new Thickness(1),
                BoxShadow = BoxShadows.Parse("0 4 16 0 #30000000"),
                Child = new DockPanel { Children = { bar, new StackPanel { Children = { title, text } } } },
            };
            card.Bind(Border.BackgroundProperty, card.GetResourceObservable("SukiBackground"));
            card.Bind(Border.BorderBrushProperty, card.GetResourceObservable("SukiBorderBrush"));
            return card;
        }
    }
}
