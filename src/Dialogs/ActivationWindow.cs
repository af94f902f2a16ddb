/*
 * Builds the licence activation dialog entirely in code. The constructor lays out a header, the
 * key box with a purchase link, this computer's device code with a copy button, a collapsible
 * section for releasing a key from another computer, a tip line, and the exit and activate
 * buttons. Activating and unbinding both go through the shared LicenseService.Instance. Each
 * awaits its call on the UI thread while its button is disabled, then reports back through the
 * _tip or _unbindMsg text blocks. Success sets DialogResult to true, which closes the window and
 * tells the caller it worked, and exit sets it to false. The static helpers at the end supply the
 * shared brushes, styles and control factories the constructor uses.
 */
using System;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using TikTokLiveAssistant.Services;
using TikTokLiveAssistant.Services.Licensing;
using MediaBrush = System.Windows.Media.Brush;
using MessageBox = System.Windows.MessageBox;

namespace TikTokLiveAssistant.Dialogs;

/// <summary>
/// 卡密授权窗口 —— 永久授权、一卡一机，连公网。
///
///   · 输的就是个 TK- 卡密，随后做设备指纹绑定；
///     换电脑用“解绑旧电脑”：填旧电脑的机器码跟解绑。
/// </summary>
public sealed class ActivationWindow : Window
{
    /// <summary>
    /// Parses a "#RRGGBB" string into a solid brush and freezes it. A frozen brush is immutable, so
    /// the static fields below can be shared by every window and every control that uses them. A
    /// malformed string would throw from ColorConverter while the class is being initialised.
    /// </summary>
    private static MediaBrush Hex(string hex)
    {
        var b = new SolidColorBrush((Color)ColorConverter.ConvertFromString(hex));
        b.Freeze(); return b;
    }

    /// <summary>
    /// Palette shared by the static factory helpers further down, such as PanelBox, FlatButton and
    /// InputStyle, which is why these fields are static rather than per window.
    /// </summary>
    private static readonly MediaBrush Bg         = Hex("#FFFFFF");
    private static readonly MediaBrush Panel      = Hex("#F7F9FC");
    private static readonly MediaBrush PanelLine  = Hex("#E6EBF4");
    private static readonly MediaBrush Ink        = Hex("#101828");
    private static readonly MediaBrush Muted      = Hex("#667085");
    private static readonly MediaBrush Line       = Hex("#D5DCE8");
    private static readonly MediaBrush Blue       = Hex("#1E63F5");
    private static readonly MediaBrush BlueHover  = Hex("#1A56D8");
    private static readonly MediaBrush Red        = Hex("#D92D20");
    private static readonly MediaBrush Green      = Hex("#039855");
    private static readonly MediaBrush GhostHover = Hex("#F2F5FA");
    private static readonly MediaBrush AmberPanel = Hex("#FFFBF2");
    private static readonly MediaBrush AmberLine  = Hex("#F5E1B8");

    /// <summary>
    /// Radius is used as the corner radius, as the 12-unit gap between panels, as the text box's
    /// inner side margin and as the font size of labels and small text. Changing it changes all of
    /// these together.
    /// </summary>
    private const double Radius = 12;

    /// <summary>
    /// Controls kept as fields because the activate, unbind and toggle handlers read or update them
    /// after the constructor has finished.
    /// </summary>
    private readonly TextBox _card;
    private readonly TextBox _oldDev;
    private readonly TextBlock _tip;
    private readonly TextBlock _unbindMsg;
    private readonly TextBlock _toggle;
    private readonly StackPanel _unbindBody;
    private readonly Button _ok;
    private readonly Button _unbindBtn;

    /// <summary>
    /// A non-blank reason is shown in the red tip line under the panels when the window opens. An
    /// empty or whitespace reason leaves the tip collapsed until ShowTip sets it.
    /// </summary>
    public ActivationWindow(string reason = "")
    {
        Title = "激活 TikTok无人直播助手";
        // Width is fixed, while SizeToContent.Height lets the window grow when the unbind section
        // expands or a long tip wraps. MinHeight stops it shrinking below 460.
        Width = 620; SizeToContent = SizeToContent.Height; MinHeight = 460;
        ResizeMode = ResizeMode.NoResize;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        Background = Bg; Foreground = Ink;
        FontFamily = new FontFamily("Microsoft YaHei UI");
        FontSize = 13;
        ShowInTaskbar = true;

        var root = new StackPanel { Margin = new Thickness(28, 26, 28, 24) };

        // 标题。
        var head = new Grid();
        head.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        head.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        var badge = new Border
        {
            Width = 56, Height = 56, CornerRadius = new CornerRadius(15),
            Background = new LinearGradientBrush(
                (Color)ColorConverter.ConvertFromString("#1E63F5"),
                (Color)ColorConverter.ConvertFromString("#7C3AED"), 45),
            Child = new TextBlock
            {
                Text = "TK", Foreground = Brushes.White, FontSize = 20,
                FontWeight = FontWeights.Bold,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
            },
        };
        Grid.SetColumn(badge, 0);
        head.Children.Add(badge);

        var titleCol = new StackPanel { Margin = new Thickness(16, 2, 0, 0), VerticalAlignment = VerticalAlignment.Center };
        titleCol.Children.Add(new TextBlock
        {
            Text = "激活 TikTok无人直播助手", FontSize = 22, FontWeight = FontWeights.Bold, Foreground = Ink,
        });
        // The channel part, with its leading space, is added only when BuildInfo.Channel is
        // non-empty, so an empty channel leaves no stray space before the separator.
        titleCol.Children.Add(new TextBlock
        {
            Text = "V" + BuildInfo.Version + (string.IsNullOrEmpty(BuildInfo.Channel) ? "" : " " + BuildInfo.Channel) + "｜永久授权 · 一卡一机",
            FontSize = 12.5, Foreground = Muted, Margin = new Thickness(0, 6, 0, 0),
        });
        Grid.SetColumn(titleCol, 1);
        head.Children.Add(titleCol);
        root.Children.Add(head);

        // ── 卡密 ──
        var cardPanel = PanelBox();
        cardPanel.Margin = new Thickness(0, 20, 0, 0);
        var cardStack = new StackPanel();
        cardStack.Children.Add(Label("卡密（TK- 开头）"));
        // Input applies upper-case character casing, so the key is entered in capitals whatever
        // the keyboard state.
        _card = Input("TK-", mono: true);
        cardStack.Children.Add(_card);
        cardStack.Children.Add(BuyRow());
        cardPanel.Child = cardStack;
        root.Children.Add(cardPanel);

        // ── 本机机器码 ──
        var devPanel = PanelBox();
        devPanel.Margin = new Thickness(0, Radius, 0, 0);
        var devStack = new StackPanel();
        var devHead = new Grid();
        devHead.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        devHead.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        var lbl = Label("本机机器码（换电脑时用得上）");
        Grid.SetColumn(lbl, 0); devHead.Children.Add(lbl);
        var copy = SmallButton("复制");
        // Any exception from the clipboard is swallowed, so a copy that fails does nothing instead
        // of bringing down the dialog.
        copy.Click += (_, _) => { try { Clipboard.SetText(LicenseService.Instance.DeviceId); } catch { } };
        Grid.SetColumn(copy, 1); devHead.Children.Add(copy);
        devStack.Children.Add(devHead);
        // The device code is read once, at construction. It is the same property the copy button
        // puts on the clipboard.
        devStack.Children.Add(new TextBlock
        {
            Text = LicenseService.Instance.DeviceId, FontFamily = new FontFamily("Consolas"),
            FontSize = 14, Foreground = Ink, Margin = new Thickness(0, 8, 0, 0),
        });
        devPanel.Child = devStack;
        root.Children.Add(devPanel);

        // ── 换电脑：解绑旧电脑 ──
        var unbindPanel = new Border
        {
            Background = AmberPanel, BorderBrush = AmberLine, BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(Radius), Padding = new Thickness(18, 14, 18, 14),
            Margin = new Thickness(0, Radius, 0, 0),
        };
        var unbindStack = new StackPanel();
        var toggleRow = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
        toggleRow.Children.Add(new TextBlock
        {
            Text = "换电脑了？", FontSize = 12.5, Foreground = Muted, VerticalAlignment = VerticalAlignment.Center,
        });
        _toggle = new TextBlock
        {
            Text = "解绑旧电脑", FontSize = 12.5, FontWeight = FontWeights.Bold, Foreground = Blue,
            TextDecorations = TextDecorations.Underline, Cursor = Cursors.Hand,
            Margin = new Thickness(4, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center,
        };
        // The handler reads _unbindBody, which is only assigned further down. This works because
        // the lambda runs on a click, after construction is complete. Each click flips visibility
        // based on the current state and swaps the link text to match.
        _toggle.MouseLeftButtonUp += (_, _) =>
        {
            bool nowOpen = _unbindBody.Visibility != Visibility.Visible;
            _unbindBody.Visibility = nowOpen ? Visibility.Visible : Visibility.Collapsed;
            _toggle.Text = nowOpen ? "收起" : "解绑旧电脑";
        };
        toggleRow.Children.Add(_toggle);
        unbindStack.Children.Add(toggleRow);

        // Starts collapsed. It is opened either by the link above or automatically by OnActivate
        // when the result is a device mismatch.
        _unbindBody = new StackPanel { Visibility = Visibility.Collapsed, Margin = new Thickness(0, 10, 0, 0) };
        _unbindBody.Children.Add(new TextBlock
        {
            Text = "在旧电脑的激活窗里点「复制」拿到机器码，粘到下面；卡密用上面那一栏的。",
            FontSize = Radius, Foreground = Muted, TextWrapping = TextWrapping.Wrap, LineHeight = 19,
        });
        var unbindRow = new Grid { Margin = new Thickness(0, 10, 0, 0) };
        unbindRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        unbindRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        // The old device code uses the same factory as the key box. The lower-case casing set two
        // lines later overrides the upper-case casing Input applies, so typed codes come out in
        // lower case.
        _oldDev = Input("旧电脑的机器码（32 位）", mono: true);
        _oldDev.Margin = new Thickness(0);
        _oldDev.CharacterCasing = CharacterCasing.Lower;
        Grid.SetColumn(_oldDev, 0); unbindRow.Children.Add(_oldDev);
        _unbindBtn = new Button
        {
            Content = "解绑", Width = 92, Height = 44, Margin = new Thickness(10, 0, 0, 0),
            Style = FlatButton(Hex("#FFFFFF"), Blue, Line, GhostHover),
        };
        _unbindBtn.Click += OnUnbind;
        Grid.SetColumn(_unbindBtn, 1); unbindRow.Children.Add(_unbindBtn);
        _unbindBody.Children.Add(unbindRow);
        // Hidden until an unbind attempt or a device-mismatch result gives it something to show.
        _unbindMsg = new TextBlock
        {
            Text = "", FontSize = Radius, Foreground = Muted, TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 8, 0, 0), Visibility = Visibility.Collapsed,
        };
        _unbindBody.Children.Add(_unbindMsg);
        unbindStack.Children.Add(_unbindBody);
        unbindPanel.Child = unbindStack;
        root.Children.Add(unbindPanel);

        // 提示（出错时显示）。
        _tip = new TextBlock
        {
            Text = reason, Foreground = Red, FontSize = 12.5, TextWrapping = TextWrapping.Wrap,
            LineHeight = 20, Margin = new Thickness(2, 14, 0, 0),
            Visibility = string.IsNullOrWhiteSpace(reason) ? Visibility.Collapsed : Visibility.Visible,
        };
        root.Children.Add(_tip);

        // 底部按钮：「退出」「激活」。
        var actions = new StackPanel
        {
            Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right,
            Margin = new Thickness(0, 18, 0, 0),
        };
        // IsCancel makes Escape press this button. Setting DialogResult to false then closes the
        // window with a negative result.
        var exit = new Button
        {
            Content = "退出", Width = 104, Height = 44, Margin = new Thickness(0, 0, 10, 0),
            Style = FlatButton(Hex("#FFFFFF"), Ink, Line, GhostHover),
            IsCancel = true,
        };
        exit.Click += (_, _) => { DialogResult = false; };
        // IsDefault makes Enter trigger OnActivate from anywhere in the window, including while
        // typing in the key box.
        _ok = new Button
        {
            Content = "激活", Width = 148, Height = 44,
            Style = FlatButton(Blue, Brushes.White, Blue, BlueHover),
            IsDefault = true,
        };
        _ok.Click += OnActivate;
        actions.Children.Add(exit);
        actions.Children.Add(_ok);
        root.Children.Add(actions);

        Content = root;
        // Focus is moved in Loaded so the key box receives it once the window is actually shown.
        Loaded += (_, _) => _card.Focus();
    }

    // ── 激活 ──
    private async void OnActivate(object sender, RoutedEventArgs e)
    {
        // Only a length check happens locally. For example, "TK-12" (5 characters) is rejected
        // here without any request, while "TK-ABC" (6 characters) is sent on to the service. A
        // null Text is treated as empty.
        string key = (_card.Text ?? "").Trim();
        if (key.Length < 6)
        {
            ShowTip("卡密格式不对，应该是 TK- 开头的一串。", Red);
            _card.Focus();
            return;
        }

        // Disabling the button for the await stops a second click or Enter press from starting a
        // parallel activation. It is re-enabled before either outcome is handled.
        _ok.IsEnabled = false;
        _ok.Content = "正在验证…";
        ShowTip("正在向授权服务器验证…", Muted);
        LicenseResult result;
        try
        {
            result = await LicenseService.Instance.ActivateAsync(key);
        }
        catch (Exception ex)
        {
            // An exception from ActivateAsync becomes a Network failure result. The failure branch
            // below then shows its message in the tip, and the exception does not escape the async
            // void handler.
            result = LicenseResult.Fail(LicenseCheck.Network, "激活失败：" + ex.Message);
        }
        _ok.IsEnabled = true;
        _ok.Content = "激活";

        // Setting DialogResult to true closes the dialog, so the green success tip is visible only
        // briefly, if at all.
        if (result.Ok)
        {
            ShowTip("激活成功，" + LicenseService.Instance.ExpireLabel, Green);
            DialogResult = true;
        }
        else
        {
            // 设备不符：自动帮用户把「解绑」一侧展开并提示，省得用户自己找入口。
            if (result.Check == LicenseCheck.DeviceMismatch)
            {
                // This sets the same state the toggle link would, with the body visible and the
                // link text showing the collapse label. A later click on the link therefore
                // collapses the section correctly.
                _unbindBody.Visibility = Visibility.Visible;
                _toggle.Text = "收起";
                _unbindMsg.Visibility = Visibility.Visible;
                _unbindMsg.Foreground = Muted;
                _unbindMsg.Text = "这张卡已绑定另一台电脑：填上那台电脑的机器码，点「解绑」后再激活。";
            }
            // The failure message comes from the result. The key is selected so the user can
            // retype it straight away.
            ShowTip(result.Message, Red);
            _card.Focus();
            _card.SelectAll();
        }
    }

    // ── 解绑 ──
    private async void OnUnbind(object sender, RoutedEventArgs e)
    {
        // No local check is made here. The key is taken from the key box above and passed with the
        // old device code as typed, with null becoming empty, so validation is left to
        // UnbindAsync. The button stays disabled while the call runs.
        _unbindBtn.IsEnabled = false;
        _unbindBtn.Content = "解绑中…";
        _unbindMsg.Visibility = Visibility.Visible;
        _unbindMsg.Foreground = Muted;
        _unbindMsg.Text = "正在向授权服务器提交…";
        // The returned message replaces the progress text, in green when ok is true and red
        // otherwise. This handler does not activate anything, so the user still has to press the
        // activate button afterwards.
        var (ok, msg) = await LicenseService.Instance.UnbindAsync(_card.Text ?? "", _oldDev.Text ?? "");
        _unbindBtn.IsEnabled = true;
        _unbindBtn.Content = "解绑";
        _unbindMsg.Foreground = ok ? Green : Red;
        _unbindMsg.Text = msg;
    }

    /// <summary>
    /// The single place that updates the tip line's text and colour. Blank or whitespace text
    /// collapses the line so it takes no vertical space.
    /// </summary>
    private void ShowTip(string text, MediaBrush color)
    {
        _tip.Text = text;
        _tip.Foreground = color;
        _tip.Visibility = string.IsNullOrWhiteSpace(text) ? Visibility.Collapsed : Visibility.Visible;
    }

    // ──────────── 买码入口 ────────────
    // 官网地址只此一处：对外口径一律「一卡一机·永久授权」，不写试用、更不写天数。
    private const string BuyUrl = "https://www.shop.example/product/337";

    /// <summary>
    /// UseShellExecute must be true on .NET Core and later for Process.Start to open a URL in the
    /// default browser. Any failure to launch is ignored.
    /// </summary>
    private static void OpenBuyPage()
    {
        try { Process.Start(new ProcessStartInfo(BuyUrl) { UseShellExecute = true }); }
        catch { /* 浏览器打不开就静默。 */ }
    }

    /// <summary>
    /// Builds the purchase prompt shown under the key box. Only the middle underlined text reacts
    /// to clicks, and it opens the shop page through OpenBuyPage.
    /// </summary>
    private StackPanel BuyRow()
    {
        var row = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Margin = new Thickness(2, 10, 0, 0),
        };
        row.Children.Add(new TextBlock
        {
            Text = "还没有卡密？", Foreground = Muted, FontSize = Radius,
            VerticalAlignment = VerticalAlignment.Center,
        });
        var link = new TextBlock
        {
            Text = "去官网购买", Foreground = Blue, FontSize = Radius,
            FontWeight = FontWeights.Bold, TextDecorations = TextDecorations.Underline,
            Cursor = Cursors.Hand, Margin = new Thickness(2, 0, 0, 0),
            VerticalAlignment = VerticalAlignment.Center,
        };
        link.MouseLeftButtonUp += (_, _) => OpenBuyPage();
        row.Children.Add(link);
        row.Children.Add(new TextBlock
        {
            Text = "（付款后自动发卡，一卡一机）", Foreground = Muted, FontSize = Radius,
            Margin = new Thickness(6, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center,
        });
        return row;
    }

    // ──────────── 控件 ────────────
    private static Border PanelBox() => new()
    {
        Background = Panel, BorderBrush = PanelLine, BorderThickness = new Thickness(1),
        CornerRadius = new CornerRadius(Radius), Padding = new Thickness(18, 16, 18, 16),
    };

    /// <summary>
    /// The 8-unit bottom margin separates the caption from the control beneath it.
    /// </summary>
    private static TextBlock Label(string text) => new()
    {
        Text = text, FontSize = Radius, Foreground = Muted, Margin = new Thickness(2, 0, 0, 8),
    };

    /// <summary>
    /// The hint is stored in Tag. On focus, the box is cleared only when its text exactly equals
    /// that hint. The upper-case casing set here can be overridden afterwards by the caller, as the
    /// old device code box does.
    /// </summary>
    private static TextBox Input(string hint, bool mono)
    {
        var box = new TextBox
        {
            Height = 46, FontSize = mono ? 15 : 14,
            FontFamily = new FontFamily(mono ? "Consolas" : "Microsoft YaHei UI"),
            CharacterCasing = CharacterCasing.Upper,
            VerticalContentAlignment = VerticalAlignment.Center,
            Style = InputStyle(),
            Tag = hint,
        };
        // The foreground switches to a lighter brush while the box is empty and back to Ink once
        // it has text. A new frozen brush is created on each change.
        box.TextChanged += (s, _) =>
        {
            var t = (TextBox)s;
            t.Foreground = string.IsNullOrEmpty(t.Text) ? Hex("#98A2B3") : Ink;
        };
        box.GotFocus += (s, _) =>
        {
            var t = (TextBox)s;
            if (t.Text == (string)t.Tag) t.Text = "";
        };
        return box;
    }

    /// <summary>
    /// The compact variant of FlatButton, 30 high with a corner radius of 8 instead of the default
    /// 10. It is used for the copy button.
    /// </summary>
    private static Button SmallButton(string text) => new()
    {
        Content = text, Height = 30, Padding = new Thickness(14, 0, 14, 0),
        FontSize = Radius, FontWeight = FontWeights.Normal,
        Style = FlatButton(Hex("#FFFFFF"), Muted, Line, GhostHover, 8),
    };

    /// <summary>主按钮样式（圆角 + 悬浮 + 禁用）。</summary>
    private static Style FlatButton(MediaBrush bg, MediaBrush fg, MediaBrush border, MediaBrush hover,
                                    double radius = 10)
    {
        // The setters give defaults that the template below reads through TemplateBinding, so a
        // button using this style can still override Background, BorderBrush or BorderThickness
        // locally. The template replaces the standard button chrome with a single Border named
        // "bd" around a centred ContentPresenter.
        var style = new Style(typeof(Button));
        style.Setters.Add(new Setter(Control.BackgroundProperty, bg));
        style.Setters.Add(new Setter(Control.ForegroundProperty, fg));
        style.Setters.Add(new Setter(Control.BorderBrushProperty, border));
        style.Setters.Add(new Setter(Control.BorderThicknessProperty, new Thickness(1)));
        style.Setters.Add(new Setter(Control.FontSizeProperty, 13.0));
        style.Setters.Add(new Setter(Control.FontWeightProperty, FontWeights.Bold));
        style.Setters.Add(new Setter(FrameworkElement.CursorProperty, Cursors.Hand));
        style.Setters.Add(new Setter(Control.PaddingProperty, new Thickness(0)));
        style.Setters.Add(new Setter(UIElement.SnapsToDevicePixelsProperty, true));
        var tmpl = new ControlTemplate(typeof(Button));
        var border_f = new FrameworkElementFactory(typeof(Border));
        border_f.Name = "bd";
        border_f.SetValue(Border.CornerRadiusProperty, new CornerRadius(radius));
        border_f.SetValue(Border.BackgroundProperty, new TemplateBindingExtension(Control.BackgroundProperty));
        border_f.SetValue(Border.BorderBrushProperty, new TemplateBindingExtension(Control.BorderBrushProperty));
        border_f.SetValue(Border.BorderThicknessProperty, new TemplateBindingExtension(Control.BorderThicknessProperty));
        var content = new FrameworkElementFactory(typeof(ContentPresenter));
        content.SetValue(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Center);
        content.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
        border_f.AppendChild(content);
        tmpl.VisualTree = border_f;
        // The hover trigger targets "bd" by name and replaces its bound background only while the
        // mouse is over the button. When the mouse leaves, the template-bound Background shows
        // again.
        var hoverTrigger = new Trigger { Property = UIElement.IsMouseOverProperty, Value = true };
        hoverTrigger.Setters.Add(new Setter(Border.BackgroundProperty, hover, "bd"));
        tmpl.Triggers.Add(hoverTrigger);
        // Dimming the whole button to 0.55 opacity is what shows the activate and unbind buttons
        // as busy while their handlers await.
        var disabled = new Trigger { Property = UIElement.IsEnabledProperty, Value = false };
        disabled.Setters.Add(new Setter(UIElement.OpacityProperty, 0.55));
        tmpl.Triggers.Add(disabled);
        style.Setters.Add(new Setter(Control.TemplateProperty, tmpl));
        return style;
    }

    /// <summary>输入框样式（圆角 + 聚焦高亮）。</summary>
    private static Style InputStyle()
    {
        // Each call builds a new Style and template, so every text box created by Input gets its
        // own instance.
        var style = new Style(typeof(TextBox));
        style.Setters.Add(new Setter(Control.BackgroundProperty, Brushes.White));
        style.Setters.Add(new Setter(Control.ForegroundProperty, Ink));
        style.Setters.Add(new Setter(Control.BorderBrushProperty, Line));
        style.Setters.Add(new Setter(Control.BorderThicknessProperty, new Thickness(1)));
        style.Setters.Add(new Setter(Control.PaddingProperty, new Thickness(0)));
        style.Setters.Add(new Setter(System.Windows.Controls.Primitives.TextBoxBase.CaretBrushProperty, Blue));
        var tmpl = new ControlTemplate(typeof(TextBox));
        var border_f = new FrameworkElementFactory(typeof(Border));
        border_f.Name = "bd";
        border_f.SetValue(Border.CornerRadiusProperty, new CornerRadius(10));
        border_f.SetValue(Border.BackgroundProperty, new TemplateBindingExtension(Control.BackgroundProperty));
        border_f.SetValue(Border.BorderBrushProperty, new TemplateBindingExtension(Control.BorderBrushProperty));
        border_f.SetValue(Border.BorderThicknessProperty, new TemplateBindingExtension(Control.BorderThicknessProperty));
        border_f.SetValue(UIElement.SnapsToDevicePixelsProperty, true);
        var scroll = new FrameworkElementFactory(typeof(ScrollViewer));
        // TextBox places its editable text inside the template element named PART_ContentHost.
        // Without this name the box would show and accept no text.
        scroll.Name = "PART_ContentHost";
        scroll.SetValue(FrameworkElement.MarginProperty, new Thickness(Radius, 0, Radius, 0));
        scroll.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
        border_f.AppendChild(scroll);
        tmpl.VisualTree = border_f;
        // The border switches to the accent brush while the text box or anything inside it has
        // keyboard focus, and reverts when focus leaves.
        var focus = new Trigger { Property = UIElement.IsKeyboardFocusWithinProperty, Value = true };
        focus.Setters.Add(new Setter(Border.BorderBrushProperty, Blue, "bd"));
        tmpl.Triggers.Add(focus);
        style.Setters.Add(new Setter(Control.TemplateProperty, tmpl));
        return style;
    }
}
