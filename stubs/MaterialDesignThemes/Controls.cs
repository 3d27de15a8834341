// Stand-in for MaterialDesignThemes' controls (not served here): PackIcon, SplitButton, Snackbar and
// DialogHost, only the members the program uses, drawn with plain WPF.
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Markup;
using System.Windows.Media;

namespace MaterialDesignThemes.Wpf
{
    public enum PackIconKind
    {
        Account, AccountRemoveOutline, AutoFix, AutoFixOff, Autorenew, BookOpen, Check, CheckAll, Close, Download,
        Cog, Eraser, FileDocumentEdit, FormatFont, Home, LoadingSpinner, Magnify, MonitorOff, Palette, Pencil, PlayCircle, Refresh, ReloadAlert, Restore, Selection, Sleep, Stop, StopCircle, StorageDownload, Tools, Translate, Upload, VolumeHigh
    }

    /// <summary>An icon shown as a short glyph of its kind's name.</summary>
    public class PackIcon : Control
    {
        public static readonly DependencyProperty KindProperty = DependencyProperty.Register(
            nameof(Kind), typeof(PackIconKind), typeof(PackIcon), new PropertyMetadata(PackIconKind.Check));

        public PackIconKind Kind
        {
            get => (PackIconKind)GetValue(KindProperty);
            set => SetValue(KindProperty, value);
        }

        static PackIcon()
        {
            var text = new FrameworkElementFactory(typeof(TextBlock));
            text.SetBinding(TextBlock.TextProperty, new System.Windows.Data.Binding(nameof(Kind)) { RelativeSource = System.Windows.Data.RelativeSource.TemplatedParent, Converter = new KindGlyph() });
            text.SetValue(TextBlock.HorizontalAlignmentProperty, HorizontalAlignment.Center);
            text.SetValue(TextBlock.VerticalAlignmentProperty, VerticalAlignment.Center);
            TemplateProperty.OverrideMetadata(typeof(PackIcon), new FrameworkPropertyMetadata(new ControlTemplate(typeof(PackIcon)) { VisualTree = text }));
        }

        private sealed class KindGlyph : System.Windows.Data.IValueConverter
        {
            public object Convert(object value, System.Type t, object p, System.Globalization.CultureInfo c) => value?.ToString()?.Substring(0, 1);
            public object ConvertBack(object value, System.Type t, object p, System.Globalization.CultureInfo c) => null;
        }
    }

    /// <summary>A button with a toggle that opens <see cref="PopupContent"/> below it.</summary>
    public class SplitButton : Button
    {
        public static readonly DependencyProperty PopupContentProperty = DependencyProperty.Register(
            nameof(PopupContent), typeof(object), typeof(SplitButton));

        public object PopupContent
        {
            get => GetValue(PopupContentProperty);
            set => SetValue(PopupContentProperty, value);
        }

        static SplitButton()
        {
            var panel = new FrameworkElementFactory(typeof(DockPanel));
            var toggle = new FrameworkElementFactory(typeof(ToggleButton), "PART_Toggle");
            toggle.SetValue(DockPanel.DockProperty, Dock.Right);
            toggle.SetValue(ContentControl.ContentProperty, "▾");
            var popup = new FrameworkElementFactory(typeof(Popup));
            popup.SetValue(Popup.StaysOpenProperty, false);
            popup.SetBinding(Popup.IsOpenProperty, new System.Windows.Data.Binding("IsChecked") { ElementName = "PART_Toggle", Mode = System.Windows.Data.BindingMode.TwoWay });
            popup.SetBinding(Popup.PlacementTargetProperty, new System.Windows.Data.Binding { ElementName = "PART_Toggle" });
            var popupBorder = new FrameworkElementFactory(typeof(Border));
            popupBorder.SetValue(Border.BackgroundProperty, SystemColors.WindowBrush);
            popupBorder.SetValue(Border.BorderBrushProperty, SystemColors.ActiveBorderBrush);
            popupBorder.SetValue(Border.BorderThicknessProperty, new Thickness(1));
            var popupContent = new FrameworkElementFactory(typeof(ContentPresenter));
            popupContent.SetBinding(ContentPresenter.ContentProperty, new System.Windows.Data.Binding(nameof(PopupContent)) { RelativeSource = System.Windows.Data.RelativeSource.TemplatedParent });
            popupBorder.AppendChild(popupContent);
            popup.AppendChild(popupBorder);
            var main = new FrameworkElementFactory(typeof(Border));
            main.SetValue(Border.BackgroundProperty, Brushes.Transparent);
            main.SetValue(Border.PaddingProperty, new Thickness(6, 2, 6, 2));
            var content = new FrameworkElementFactory(typeof(ContentPresenter));
            content.SetValue(ContentPresenter.HorizontalAlignmentProperty, HorizontalAlignment.Center);
            content.SetValue(ContentPresenter.VerticalAlignmentProperty, VerticalAlignment.Center);
            main.AppendChild(content);
            panel.AppendChild(toggle);
            panel.AppendChild(popup);
            panel.AppendChild(main);
            TemplateProperty.OverrideMetadata(typeof(SplitButton), new FrameworkPropertyMetadata(new ControlTemplate(typeof(SplitButton)) { VisualTree = panel }));
        }
    }

    public class SnackbarMessageQueue
    {
        public event System.Action<object> Enqueued;

        public void Enqueue(object content) => Enqueued?.Invoke(content);
    }

    /// <summary>XAML markup that gives a new message queue.</summary>
    [MarkupExtensionReturnType(typeof(SnackbarMessageQueue))]
    public class MessageQueueExtension : MarkupExtension
    {
        public override object ProvideValue(System.IServiceProvider serviceProvider) => new SnackbarMessageQueue();
    }

    /// <summary>Shows the last message of its queue for a few seconds.</summary>
    public class Snackbar : ContentControl
    {
        public static readonly DependencyProperty MessageQueueProperty = DependencyProperty.Register(
            nameof(MessageQueue), typeof(SnackbarMessageQueue), typeof(Snackbar), new PropertyMetadata(null, OnQueueChanged));

        public SnackbarMessageQueue MessageQueue
        {
            get => (SnackbarMessageQueue)GetValue(MessageQueueProperty);
            set => SetValue(MessageQueueProperty, value);
        }

        private static void OnQueueChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var bar = (Snackbar)d;
            if (e.NewValue is SnackbarMessageQueue queue)
            {
                queue.Enqueued += async content =>
                {
                    await bar.Dispatcher.InvokeAsync(() => bar.Content = content);
                    await System.Threading.Tasks.Task.Delay(3000);
                    await bar.Dispatcher.InvokeAsync(() => { if (ReferenceEquals(bar.Content, content)) bar.Content = null; });
                };
            }
        }
    }

    /// <summary>
    /// Shows dialog content over its own content; <see cref="Show(object, object)"/> finds the host by
    /// <see cref="Identifier"/> and completes with the parameter of <see cref="CloseDialogCommand"/>.
    /// </summary>
    public class DialogHost : ContentControl
    {
        public static readonly RoutedCommand CloseDialogCommand = new RoutedCommand(nameof(CloseDialogCommand), typeof(DialogHost));

        public static readonly DependencyProperty IdentifierProperty = DependencyProperty.Register(
            nameof(Identifier), typeof(object), typeof(DialogHost));

        private static readonly List<System.WeakReference<DialogHost>> Hosts = new List<System.WeakReference<DialogHost>>();

        private readonly Grid _layer = new Grid { Visibility = Visibility.Collapsed, Background = new SolidColorBrush(Color.FromArgb(0x80, 0, 0, 0)) };
        private readonly ContentControl _dialog = new ContentControl { HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
        private TaskCompletionSource<object> _pending;

        public object Identifier
        {
            get => GetValue(IdentifierProperty);
            set => SetValue(IdentifierProperty, value);
        }

        public DialogHost()
        {
            Hosts.Add(new System.WeakReference<DialogHost>(this));
            var border = new Border { Background = SystemColors.WindowBrush, Padding = new Thickness(16), CornerRadius = new CornerRadius(4), Child = _dialog };
            _layer.Children.Add(border);
            CommandBindings.Add(new CommandBinding(CloseDialogCommand, (s, e) => Close(e.Parameter)));
            var grid = new FrameworkElementFactory(typeof(Grid));
            grid.AppendChild(new FrameworkElementFactory(typeof(ContentPresenter)));
            Template = new ControlTemplate(typeof(DialogHost)) { VisualTree = grid };
            Loaded += (s, e) =>
            {
                if (VisualTreeHelper.GetChildrenCount(this) > 0 && VisualTreeHelper.GetChild(this, 0) is Grid g && !g.Children.Contains(_layer))
                {
                    g.Children.Add(_layer);
                }
            };
        }

        public bool IsOpen => _pending != null;

        public static Task<object> Show(object content, object dialogIdentifier)
        {
            foreach (var reference in Hosts)
            {
                if (reference.TryGetTarget(out var host) && Equals(host.Identifier, dialogIdentifier) && host.IsLoaded)
                {
                    return host.Open(content);
                }
            }
            throw new System.InvalidOperationException("No loaded DialogHost has the identifier " + dialogIdentifier);
        }

        private Task<object> Open(object content)
        {
            if (_pending != null)
            {
                throw new System.InvalidOperationException("DialogHost is already open.");
            }
            _pending = new TaskCompletionSource<object>();
            _dialog.Content = content;
            _layer.Visibility = Visibility.Visible;
            return _pending.Task;
        }

        private void Close(object result)
        {
            var pending = _pending;
            _pending = null;
            _dialog.Content = null;
            _layer.Visibility = Visibility.Collapsed;
            pending?.TrySetResult(result);
        }
    }
}
