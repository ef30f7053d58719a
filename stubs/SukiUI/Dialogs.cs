// Stand-in for the SukiUI library (not served here): dialog manager (ISukiDialogManager, SukiDialogManager) and SukiDialogHost.
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using SukiUI.Dialogs;

namespace SukiUI.Dialogs
{
    public interface ISukiDialogManager
    {
        /// <summary>Shows <paramref name="content"/> in a centred card over a dim overlay (replacing any open dialog).</summary>
        void Show(Control content);
        /// <summary>Closes the open dialog, if any.</summary>
        void Dismiss();
        bool IsDialogOpen { get; }
        /// <summary>The content now shown, or null.</summary>
        Control? CurrentContent { get; }
        /// <summary>Raised on the UI thread when a dialog is shown or dismissed.</summary>
        event EventHandler? DialogChanged;
    }

    public class SukiDialogManager : ISukiDialogManager
    {
        public Control? CurrentContent { get; private set; }
        public bool IsDialogOpen => CurrentContent != null;
        public event EventHandler? DialogChanged;

        public void Show(Control content) => OnUi(() => CurrentContent = content);
        public void Dismiss() => OnUi(() => CurrentContent = null);

        private void OnUi(Action change)
        {
            void Run() { change(); DialogChanged?.Invoke(this, EventArgs.Empty); }
            if (Dispatcher.UIThread.CheckAccess()) Run(); else Dispatcher.UIThread.Post(Run);
        }
    }
}

namespace SukiUI.Controls
{
    /// <summary>Shows the dialog of <see cref="Manager"/> over a dim, input-blocking overlay; hidden when none is open.</summary>
    public class SukiDialogHost : Decorator
    {
        public static readonly StyledProperty<ISukiDialogManager?> ManagerProperty =
            AvaloniaProperty.Register<SukiDialogHost, ISukiDialogManager?>(nameof(Manager));

        private readonly Border _card = new()
        {
            CornerRadius = new CornerRadius(12), Padding = new Thickness(24), BorderThickness = new Thickness(1),
            HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center,
            BoxShadow = BoxShadows.Parse("0 8 32 0 #50000000"), Margin = new Thickness(40),
        };

        public SukiDialogHost()
        {
            IsVisible = false;
            _card.Bind(Border.BackgroundProperty, _card.GetResourceObservable("SukiBackground"));
            _card.Bind(Border.BorderBrushProperty, _card.GetResourceObservable("SukiBorderBrush"));
            Child = new Panel { Background = new SolidColorBrush(Color.FromArgb(0x66, 0, 0, 0)), Children = { _card } };
        }

        public ISukiDialogManager? Manager { get => GetValue(ManagerProperty); set => SetValue(ManagerProperty, value); }

        protected override void OnPropertyChanged(AvaloniaPropertyChangedEventArgs change)
        {
            base.OnPropertyChanged(change);
            if (change.Property != ManagerProperty) return;
            if (change.OldValue is ISukiDialogManager old) old.DialogChanged -= OnDialogChanged;
            if (change.NewValue is ISukiDialogManager m) m.DialogChanged += OnDialogChanged;
            OnDialogChanged(null, EventArgs.Empty);
        }

        private void OnDialogChanged(object? sender, EventArgs e)
        {
            var content = Manager?.CurrentContent;
            if (content != null && content.Parent is Decorator d && d != _card) d.Child = null;
            _card.Child = content;
            IsVisible = content != null;
        }
    }
}
