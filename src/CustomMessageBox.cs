/*
 * Shows a draggable dialog with an icon, a message and either an OK button or Yes/No buttons, and
 * reports the user's choice as a Task<bool>. The constructor builds the buttons for the chosen
 * type and queues keyboard focus. Every way of ending the dialog (button click, Alt+F4, window
 * close) completes one shared TaskCompletionSource. The static Show methods run the dialog on the
 * UI thread, show it modally when an owner window exists, and then await that source.
 */
using System;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Avalonia.Threading;
using Avalonia.Markup.Xaml;
using Avalonia.Interactivity;
using Avalonia;
using SukiUI.Controls;
using Avalonia.Input;
using Avalonia.LogicalTree;

namespace JalsaVio
{
    public partial class CustomMessageBox : SukiWindow
    {
        private MessageBoxType _type;
        /// <summary>
        /// Completed with the user's answer. Every completion uses TrySetResult, so the first one
        /// wins and later ones are ignored, such as OnClosing running after a button click.
        /// </summary>
        private TaskCompletionSource<bool> _tcs;
        private Button? _okButton;
        private Button? _yesButton;
        private Button? _noButton;

        public CustomMessageBox(string message, MessageBoxType type)
        {
            _tcs = new TaskCompletionSource<bool>();
            InitializeComponent();
            InitializeMessageBox(message, type);

            // Focus is queued at Render priority so it runs after the window content exists;
            // questions focus YES and other types focus OK.
            Dispatcher.UIThread.InvokeAsync(() =>
            {
                if (_type == MessageBoxType.Question && _yesButton != null)
                {
                    _yesButton.Focus();
                }
                else if (_okButton != null)
                {
                    _okButton.Focus();
                }
            }, DispatcherPriority.Render);
        }

        protected override void OnKeyDown(KeyEventArgs e)
        {
            // Alt+F4 always records false, even for Info or Error. Setting it before Close means
            // OnClosing finds the task completed and skips its per-type default of true.
            if (e.Key == Key.F4 && e.KeyModifiers == KeyModifiers.Alt)
            {
                _tcs.TrySetResult(false);
                this.Close();
                e.Handled = true;
            }
            else
                base.OnKeyDown(e);
        }

        /// <summary>
        /// Lets the window be dragged from any point except a button. It walks from the event
        /// source up the Parent chain and starts a move drag only when no Button ancestor is found,
        /// so button clicks still reach their handlers.
        /// </summary>
        private void OnPointerPressed(object? sender, PointerPressedEventArgs e)
        {
            var properties = e.GetCurrentPoint(this).Properties;
            if (properties.IsLeftButtonPressed)
            {
                Control? source = e.Source as Control;
                bool isButton = false;
                while (source != null)
                {
                    if (source is Button)
                    {
                        isButton = true;
                        break;
                    }

                    source = source.Parent as Control;
                }

                if (!isButton)
                {
                    BeginMoveDrag(e);
                    e.Handled = true;
                }
            }
        }

        private void InitializeMessageBox(string message, MessageBoxType type)
        {
            _type = type;
            // Turns the literal two-character sequence backslash-n into real line breaks, so
            // "Line1\\nLine2" displays as two lines.
            message = message.Replace("\\n", Environment.NewLine);
            // The base ends in a slash, so combining it with a file name below appends that name
            // to the folder path.
            Uri iconUri = new Uri("avares://TalmeLix Hosts Editor/Assets/");

            // Each case picks the icon file and the button set for that dialog type.
            switch (type)
            {
                case MessageBoxType.Info:
                    iconUri = new Uri(iconUri, "info.png");
                    AddOkButton();
                    break;
                case MessageBoxType.Error:
                    iconUri = new Uri(iconUri, "Error.png");
                    AddOkButton();
                    break;
                case MessageBoxType.Question:
                    iconUri = new Uri(iconUri, "Question.png");
                    AddYesNoButtons();
                    break;
            }

            var iconImage = this.FindControl<Image>("IconImage");
            iconImage.Source = new Bitmap(AssetLoader.Open(iconUri));
            var messageTextBlock = this.FindControl<TextBlock>("TxtMessage");
            messageTextBlock.Text = message;
        }

        private void AddOkButton()
        {
            // OK is both default and cancel, so Enter and Escape both press it and return true.
            _okButton = new Button { Content = "OK", Classes = { "Accent" }, IsDefault = true, IsCancel = true };
            _okButton.Click += (sender, e) =>
            {
                _tcs.TrySetResult(true);
                this.Close();
            };
            this.FindControl<StackPanel>("ButtonPanel").Children.Add(_okButton);
        }

        private void AddYesNoButtons()
        {
            // Enter presses YES, which returns true.
            _yesButton = new Button { Content = "YES", Classes = { "Accent" }, IsDefault = true };
            _yesButton.Click += (sender, e) =>
            {
                _tcs.TrySetResult(true);
                this.Close();
            };

            // Escape presses NO, which returns false.
            _noButton = new Button { Content = "NO", IsCancel = true };
            _noButton.Click += (sender, e) =>
            {
                _tcs.TrySetResult(false);
                this.Close();
            };

            var panel = this.FindControl<StackPanel>("ButtonPanel");
            panel.Children.Add(_yesButton);
            panel.Children.Add(_noButton);
        }

        /// <summary>
        /// Repeats the constructor's focus choice, but focuses OK only for the Info and Error
        /// types.
        /// </summary>
        private void OnAttachedToVisualTree(object? sender, VisualTreeAttachmentEventArgs e)
        {
            if (_type == MessageBoxType.Question && _yesButton != null)
            {
                _yesButton.Focus();
            }
            else if ((_type == MessageBoxType.Info || _type == MessageBoxType.Error) && _okButton != null)
            {
                _okButton.Focus();
            }
        }

        /// <summary>
        /// Supplies an answer when the window is closed without a button, for example from the
        /// title bar: true for Info and Error, false for Question.
        /// </summary>
        protected override void OnClosing(WindowClosingEventArgs e)
        {
            base.OnClosing(e);
            if (!_tcs.Task.IsCompleted)
            {
                switch (_type)
                {
                    case MessageBoxType.Info:
                    case MessageBoxType.Error:
                        _tcs.TrySetResult(true);
                        break;
                    case MessageBoxType.Question:
                        _tcs.TrySetResult(false);
                        break;
                }
            }
        }

        // Static helper methods to get the main window and display the message
        public static Window? GetMainWindow()
        {
            return (Avalonia.Application.Current?.ApplicationLifetime as Avalonia.Controls.ApplicationLifetimes.IClassicDesktopStyleApplicationLifetime)?.MainWindow;
        }

        public static async Task<bool> Show(string message, MessageBoxType type)
        {
            bool result = false;

            // The whole dialog lifetime runs on the UI thread, and the async lambda is awaited, so
            // result is assigned before it is returned. With a main window, ShowDialog waits until
            // the dialog closes. Without one, Show returns at once, and awaiting the task below
            // waits for the user's choice instead.
            await Dispatcher.UIThread.InvokeAsync(async () =>
            {
                var dialog = new CustomMessageBox(message, type);
                var mainWindow = GetMainWindow();
                if (mainWindow != null)
                {
                    await dialog.ShowDialog(mainWindow);
                }
                else
                {
                    dialog.Show();
                }
                result = await dialog._tcs.Task;
            });

            return result;
        }

        // Overloaded method to specify parent window
        public static async Task<bool> Show(Window parent, string message, MessageBoxType type)
        {
            bool result = false;

            // Same flow as the overload above, but the dialog is always modal to the given parent
            // window.
            await Dispatcher.UIThread.InvokeAsync(async () =>
            {
                var dialog = new CustomMessageBox(message, type);
                await dialog.ShowDialog(parent);
                result = await dialog._tcs.Task;
            });

            return result;
        }
    }
}
