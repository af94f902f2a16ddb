/*
 * Shows a modal dialog where the user types a licence key, sees this computer's machine code from
 * LicenseService.Instance.DeviceId, and sends both through UnbindAsync. The whole window is built
 * in code: FlatButton and InputStyle produce rounded templates for the buttons and the key box,
 * and Hex yields frozen brushes shared by all instances. OnUnbind checks the key and disables the
 * submit button while the request runs. It reports progress and errors in a single tip line
 * through ShowTip. It closes with a true dialog result only after a successful reply and a short
 * pause, and a failure leaves the dialog open for another try.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using TikTokLiveAssistant.Services.Licensing;

namespace TikTokLiveAssistant.Dialogs
{
    /// <summary>换电脑解绑：填卡密 + 本机机器码，提交后清空本机授权并退出程序。</summary>
    public sealed class UnbindWindow : Window
    {
        /// <summary>
        /// Hex freezes each brush, so these static brushes are read-only and can be shared by every
        /// window instance and thread.
        /// </summary>
        private static readonly Brush Ink = Hex("#101828"), Muted = Hex("#667085"), Line = Hex("#D5DCE8");
        private static readonly Brush Blue = Hex("#1E63F5"), BlueHover = Hex("#1A56D8");
        private static readonly Brush Red = Hex("#D92D20"), Green = Hex("#039855"), GhostHover = Hex("#F2F5FA");
        /// <summary>
        /// _card, _tip and _ok are kept as fields because OnUnbind uses them after construction;
        /// every other element stays local to the constructor.
        /// </summary>
        private readonly TextBox _card;
        private readonly TextBlock _tip;
        private readonly Button _ok;

        public UnbindWindow()
        {
            Title = "解绑本机授权";
            Width = 580;
            SizeToContent = SizeToContent.Height;
            ResizeMode = ResizeMode.NoResize;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
            Background = Brushes.White; Foreground = Ink;
            FontFamily = new System.Windows.Media.FontFamily("Microsoft YaHei UI"); FontSize = 13;
            ShowInTaskbar = false;

            var grid = new StackPanel { Margin = new Thickness(28, 24, 28, 24) };
            grid.Children.Add(new TextBlock { Text = "解绑本机授权", FontSize = 20, FontWeight = FontWeights.Bold, Foreground = Ink });
            grid.Children.Add(new TextBlock { Text = "换电脑时用：解绑后本机的授权会被清除，程序随即退出，然后到新电脑上用同一张卡密激活。",
                FontSize = 12.5, Foreground = Muted, TextWrapping = TextWrapping.Wrap, LineHeight = 20, Margin = new Thickness(0, 8, 0, 0) });

            grid.Children.Add(new TextBlock { Text = "卡密", FontSize = 12, Foreground = Muted, Margin = new Thickness(2, 20, 0, 8) });
            var cardBox = new Border { Background = Hex("#F7F9FC"), BorderBrush = Hex("#E6EBF4"), BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(12), Padding = new Thickness(16, 14, 16, 14) };
            var innerCard = new StackPanel();
            // Typed characters are forced to upper case, and InputStyle supplies the rounded
            // border and the blue outline while the box has focus.
            _card = new TextBox { Height = 44, FontSize = 15, FontFamily = new System.Windows.Media.FontFamily("Consolas"),
                CharacterCasing = CharacterCasing.Upper, VerticalContentAlignment = VerticalAlignment.Center, Style = InputStyle() };
            innerCard.Children.Add(_card);
            innerCard.Children.Add(new TextBlock { Text = "就是购买时发给你的那串 TK- 开头的卡密。", FontSize = 11.5, Foreground = Muted, Margin = new Thickness(2, 8, 0, 0) });
            cardBox.Child = innerCard;
            grid.Children.Add(cardBox);

            var devRow = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(2, 14, 0, 0) };
            devRow.Children.Add(new TextBlock { Text = "本机机器码", FontSize = 12, Foreground = Muted, VerticalAlignment = VerticalAlignment.Center });
            // The machine code is read once when the window is built and shown as plain text; the
            // copy button reads the property again instead of this text.
            devRow.Children.Add(new TextBlock { Text = LicenseService.Instance.DeviceId, FontFamily = new System.Windows.Media.FontFamily("Consolas"),
                FontSize = 12.5, Foreground = Ink, Margin = new Thickness(10, 0, 10, 0), VerticalAlignment = VerticalAlignment.Center });
            var copy = new Button { Content = "复制", Height = 26, Padding = new Thickness(12, 0, 12, 0), FontSize = 11.5, FontWeight = FontWeights.Normal,
                Style = FlatButton(Brushes.White, Muted, Line, GhostHover, 7) };
            // Clipboard access can throw when another process holds the clipboard, and the empty
            // catch turns such a failed copy into a no-op instead of an unhandled exception.
            copy.Click += (_, _) => { try { Clipboard.SetText(LicenseService.Instance.DeviceId); } catch { } };
            devRow.Children.Add(copy);
            grid.Children.Add(devRow);

            // Starts collapsed with empty text; ShowTip makes it visible and recolours it: red for
            // errors, muted for progress, green for success.
            _tip = new TextBlock { Text = "", FontSize = 12.5, Foreground = Red, TextWrapping = TextWrapping.Wrap, LineHeight = 20, Visibility = Visibility.Collapsed, Margin = new Thickness(2, 14, 0, 0) };
            grid.Children.Add(_tip);

            var btnRow = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = System.Windows.HorizontalAlignment.Right, Margin = new Thickness(0, 18, 0, 0) };
            var cancel = new Button { Content = "取消", Width = 96, Height = 40, Margin = new Thickness(0, 0, 10, 0), Style = FlatButton(Brushes.White, Ink, Line, GhostHover, 9), IsCancel = true };
            // Setting DialogResult to false closes the modal dialog, and IsCancel also routes
            // Escape to this button.
            cancel.Click += (_, _) => DialogResult = false;
            // This is the default button, so pressing Enter in the key box submits the unbind.
            _ok = new Button { Content = "解绑本机", Width = 132, Height = 40, Style = FlatButton(Red, Brushes.White, Red, Hex("#B42318"), 9), IsDefault = true };
            _ok.Click += OnUnbind;
            btnRow.Children.Add(cancel); btnRow.Children.Add(_ok);
            grid.Children.Add(btnRow);

            Content = grid;
            Loaded += (_, _) => _card.Focus();
        }

        /// <summary>
        /// async void because it is an event handler. Exceptions from UnbindAsync are caught below
        /// and turned into a failed result, so the request cannot throw out of this handler.
        /// </summary>
        private async void OnUnbind(object sender, RoutedEventArgs e)
        {
            // Text is trimmed before the length check, so "  TK-1  " becomes "TK-1", which has
            // length 4 and is rejected without any request. Only keys of six or more characters
            // reach the server call, and the check covers length only.
            var card = (_card.Text ?? "").Trim();
            if (card.Length < 6) { ShowTip("卡密格式不对，应该是 TK- 开头的一串。", Red); _card.Focus(); return; }

            // Disabling the button also disables Enter as its default action, which blocks a
            // second submission while the request is pending; FlatButton's disabled trigger fades
            // the button to 0.55 opacity.
            _ok.IsEnabled = false;
            _ok.Content = "解绑中…";
            ShowTip("正在向授权服务器提交…", Muted);

            (bool ok, string msg) r;
            // The same DeviceId shown above is sent with the key. A thrown exception becomes
            // (false, message), so the failure path below treats server refusals and exceptions
            // alike.
            try { r = await LicenseService.Instance.UnbindAsync(card, LicenseService.Instance.DeviceId); }
            catch (Exception ex) { r = (false, "解绑失败：" + ex.Message); }

            if (r.ok)
            {
                ShowTip("已解绑。本机授权马上清除，程序即将退出。", Green);
                // The 1400 ms pause keeps the green confirmation visible before DialogResult =
                // true closes the window and ShowDialog returns true.
                await System.Threading.Tasks.Task.Delay(1400);
                DialogResult = true;
                return;
            }

            // On failure the button gets back its enabled state and original label, and the
            // returned message replaces the progress text.
            _ok.IsEnabled = true;
            _ok.Content = "解绑本机";
            ShowTip(r.msg, Red);
        }

        private void ShowTip(string text, Brush color)
        {
            _tip.Text = text; _tip.Foreground = color;
            // Blank or whitespace-only text collapses the tip, so it takes no space in a window
            // whose height follows its content.
            _tip.Visibility = string.IsNullOrWhiteSpace(text) ? Visibility.Collapsed : Visibility.Visible;
        }

        /// <summary>
        /// Returns a style whose template replaces the default button chrome with one rounded
        /// Border. Background, BorderBrush and BorderThickness reach that Border through template
        /// bindings, so each caller's colours pass in through the setters above.
        /// </summary>
        private static Style FlatButton(Brush bg, Brush fg, Brush border, Brush hover, double radius = 9)
        {
            var s = new Style(typeof(Button));
            s.Setters.Add(new Setter(BackgroundProperty, bg));
            s.Setters.Add(new Setter(ForegroundProperty, fg));
            s.Setters.Add(new Setter(BorderBrushProperty, border));
            s.Setters.Add(new Setter(BorderThicknessProperty, new Thickness(1)));
            s.Setters.Add(new Setter(FontSizeProperty, 13.0));
            s.Setters.Add(new Setter(FontWeightProperty, FontWeights.Bold));
            s.Setters.Add(new Setter(CursorProperty, Cursors.Hand));
            s.Setters.Add(new Setter(PaddingProperty, new Thickness(0)));
            s.Setters.Add(new Setter(SnapsToDevicePixelsProperty, true));
            var t = new ControlTemplate(typeof(Button));
            var bd = new FrameworkElementFactory(typeof(Border)); bd.Name = "bd";
            bd.SetValue(Border.CornerRadiusProperty, new CornerRadius(radius));
            bd.SetValue(Border.BackgroundProperty, new TemplateBindingExtension(BackgroundProperty));
            bd.SetValue(Border.BorderBrushProperty, new TemplateBindingExtension(BorderBrushProperty));
            bd.SetValue(Border.BorderThicknessProperty, new TemplateBindingExtension(BorderThicknessProperty));
            var cp = new FrameworkElementFactory(typeof(ContentPresenter));
            cp.SetValue(FrameworkElement.HorizontalAlignmentProperty, System.Windows.HorizontalAlignment.Center);
            cp.SetValue(FrameworkElement.VerticalAlignmentProperty, System.Windows.VerticalAlignment.Center);
            bd.AppendChild(cp); t.VisualTree = bd;
            var tr = new Trigger { Property = IsMouseOverProperty, Value = true };
            // This setter targets the Border named bd directly and overrides its template-bound
            // background while the pointer is over the button; the bound colour returns when the
            // pointer leaves.
            tr.Setters.Add(new Setter(Border.BackgroundProperty, hover, "bd"));
            t.Triggers.Add(tr);
            var dis = new Trigger { Property = IsEnabledProperty, Value = false };
            dis.Setters.Add(new Setter(OpacityProperty, 0.55));
            t.Triggers.Add(dis);
            s.Setters.Add(new Setter(TemplateProperty, t));
            return s;
        }

        /// <summary>
        /// Replaces the text box template with a rounded Border around a ScrollViewer. TextBox
        /// looks for the name PART_ContentHost to host its editable text, so renaming that part
        /// would leave the box without visible text.
        /// </summary>
        private static Style InputStyle()
        {
            var s = new Style(typeof(TextBox));
            s.Setters.Add(new Setter(BackgroundProperty, Brushes.White));
            s.Setters.Add(new Setter(ForegroundProperty, Ink));
            s.Setters.Add(new Setter(BorderBrushProperty, Line));
            s.Setters.Add(new Setter(BorderThicknessProperty, new Thickness(1)));
            s.Setters.Add(new Setter(PaddingProperty, new Thickness(0)));
            s.Setters.Add(new Setter(TextBoxBase.CaretBrushProperty, Blue));
            var t = new ControlTemplate(typeof(TextBox));
            var bd = new FrameworkElementFactory(typeof(Border)); bd.Name = "bd";
            bd.SetValue(Border.CornerRadiusProperty, new CornerRadius(9));
            bd.SetValue(Border.BackgroundProperty, new TemplateBindingExtension(BackgroundProperty));
            bd.SetValue(Border.BorderBrushProperty, new TemplateBindingExtension(BorderBrushProperty));
            bd.SetValue(Border.BorderThicknessProperty, new TemplateBindingExtension(BorderThicknessProperty));
            bd.SetValue(SnapsToDevicePixelsProperty, true);
            var sv = new FrameworkElementFactory(typeof(ScrollViewer));
            sv.Name = "PART_ContentHost";
            sv.SetValue(FrameworkElement.MarginProperty, new Thickness(12, 0, 12, 0));
            sv.SetValue(FrameworkElement.VerticalAlignmentProperty, System.Windows.VerticalAlignment.Center);
            bd.AppendChild(sv); t.VisualTree = bd;
            // IsKeyboardFocusWithin turns the border blue while the caret is in the box and
            // restores the bound border colour afterwards.
            var focus = new Trigger { Property = IsKeyboardFocusWithinProperty, Value = true };
            focus.Setters.Add(new Setter(Border.BorderBrushProperty, Blue, "bd"));
            t.Triggers.Add(focus);
            s.Setters.Add(new Setter(TemplateProperty, t));
            return s;
        }

        /// <summary>
        /// Parses a string such as "#D92D20" with ColorConverter and freezes the result. An
        /// unparsable string throws, and because the static fields call this method, that exception
        /// would surface as a failure to initialise the type.
        /// </summary>
        private static Brush Hex(string hex) { var b = new SolidColorBrush((Color)ColorConverter.ConvertFromString(hex)); b.Freeze(); return b; }
    }
}
