/*
 * Builds a small modal window in code with a label, a single-line text box and Cancel and OK
 * buttons, then shows it and returns the box's text only when OK closed it with a true dialog
 * result. The OK handler copies the text into a captured local before closing, so the value
 * survives after the window is gone. Every other way of closing, such as the Cancel button, Escape
 * or the title-bar close, yields null. An empty box confirmed with OK returns an empty string, not
 * null.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace TikTokLiveAssistant.Dialogs
{
    /// <summary>单行文本输入弱确认框（白底黑字）。返回输入的文本；取消返回 null。</summary>
    public static class PromptDialog
    {
        private static readonly Brush Bg = new SolidColorBrush(Color.FromRgb(255, 255, 255));
        private static readonly Brush Fg = new SolidColorBrush(Color.FromRgb(33, 33, 33));
        private static readonly Brush Muted = new SolidColorBrush(Color.FromRgb(117, 117, 117));
        private static readonly Brush Line = new SolidColorBrush(Color.FromRgb(221, 221, 221));
        private static readonly Brush Blue = new SolidColorBrush(Color.FromRgb(33, 150, 243));
        private static readonly Brush White = new SolidColorBrush(Color.FromRgb(255, 255, 255));

        /// <summary>
        /// owner may be null, and then the window centres on the screen instead of on its owner.
        /// initial prefills the box and is fully selected once the window loads, so typing replaces
        /// it.
        /// </summary>
        public static string? Show(Window? owner, string title, string label, string initial = "")
        {
            var win = new Window
            {
                Title = title, Width = 400, Height = 200,
                ResizeMode = ResizeMode.NoResize,
                WindowStartupLocation = owner != null ? WindowStartupLocation.CenterOwner : WindowStartupLocation.CenterScreen,
                Background = Bg, Foreground = Fg,
                FontFamily = new FontFamily("Microsoft YaHei UI"), FontSize = 12,
                Owner = owner, ShowInTaskbar = false,
                SizeToContent = SizeToContent.Manual
            };

            var grid = new Grid { Margin = new Thickness(18) };
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            // The star-sized third row takes whatever height the fixed 200-pixel window has left,
            // and the button row's bottom alignment pins the buttons to its lower edge.
            grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });

            var lbl = new TextBlock { Text = label, Foreground = Muted, Margin = new Thickness(0, 0, 0, 8) };
            Grid.SetRow(lbl, 0); grid.Children.Add(lbl);

            var box = new TextBox { Text = initial, Height = 34, Padding = new Thickness(8, 6, 8, 6),
                VerticalContentAlignment = VerticalAlignment.Center,
                Background = Bg, Foreground = Fg, BorderBrush = Line, BorderThickness = new Thickness(1),
                CaretBrush = Blue, FontSize = 13 };
            Grid.SetRow(box, 1); grid.Children.Add(box);

            var row = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = System.Windows.HorizontalAlignment.Right,
                VerticalAlignment = System.Windows.VerticalAlignment.Bottom, Margin = new Thickness(0, 16, 0, 0) };
            Grid.SetRow(row, 2);

            // Stays null unless the OK handler runs, which lets the return below tell a confirmed
            // entry from a dismissal.
            string? result = null;
            var cancel = new Button { Content = "取消", Width = 84, Height = 32, Margin = new Thickness(0, 0, 8, 0),
                Background = Bg, Foreground = Fg, BorderBrush = Line, BorderThickness = new Thickness(1), IsCancel = true };
            var ok = new Button { Content = "确定", Width = 84, Height = 32, Background = Blue, Foreground = White,
                BorderBrush = Blue, BorderThickness = new Thickness(1), IsDefault = true };
            // IsDefault makes Enter fire this handler too, and setting DialogResult closes the
            // modal window so ShowDialog returns true. Cancel needs no handler because IsCancel
            // closes with a false result on click or Escape.
            ok.Click += (_, _) => { result = box.Text; win.DialogResult = true; };
            row.Children.Add(cancel); row.Children.Add(ok);
            grid.Children.Add(row);

            win.Content = grid;
            // Focus is set on Loaded because the text box cannot take keyboard focus before the
            // window is shown.
            win.Loaded += (_, _) => { box.Focus(); box.SelectAll(); };
            return win.ShowDialog() == true ? result : null;
        }
    }
}
