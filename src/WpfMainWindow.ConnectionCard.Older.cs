/*
 * Builds the connection card of the main window as a fresh tree of WPF elements, reading the
 * current connection fields each time it runs. There is no data binding apart from the ring
 * button's template. The connection state string and the connected flag set the colours, the glow,
 * the icons and all the texts. The card also keeps references to the protocol and elapsed-time
 * value blocks in fields. RingButtonTemplate gives the power button a chrome-free round shape, so
 * the layered rings behind it stay visible.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Shapes;
using System.Windows.Threading;

namespace ZentaTra
{
    internal sealed partial class WpfMainWindow : Window
    {
        /// <summary>
        /// Lays out the card as four rows stacked vertically. The first is a 193-high grid with a
        /// 142-wide column for the power control and a second column for the status text and server
        /// picker. Then come a divider, a three-column stats row, another divider and a row of
        /// quick-setting buttons. All of it is wrapped in a rounded gradient box.
        /// </summary>
        private Border ConnectionCard()
        {
            var v = new StackPanel();
            var accent = new Grid { Height = 193, Margin = new Thickness(0, 0, 0, 14) };
            accent.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(142) });
            accent.ColumnDefinitions.Add(new ColumnDefinition());
            var c = new StackPanel { HorizontalAlignment=System.Windows.HorizontalAlignment.Center, VerticalAlignment=System.Windows.VerticalAlignment.Center, RenderTransform=new TranslateTransform(-11,-6) };
            // Five transitional states count as busy: connecting, waiting, switching, reconnecting
            // and disconnecting. Any other value, including "error", is idle.
            bool busyControl = connectionState == "connecting" || connectionState=="waiting" || connectionState=="switching" || connectionState=="reconnecting" || connectionState=="disconnecting";
            // Mint appears only when both the flag is set and the state is exactly "connected".
            // For example, connected=true with state "reconnecting" gives Orange, and "error"
            // gives Muted.
            var stateColor = connected && connectionState == "connected" ? Mint : busyControl ? Orange : Muted;
            // The glow colour has one value for the busy states and another for all the rest, so a
            // connected card and a busy card differ in halo as well as in ring colour.
            var pulseColor = (Color)ColorConverter.ConvertFromString(busyControl ? "#F2A342" : "#4CE1B8");
            var power = new Grid { Width = 130, Height = 130 };
            var idleHalo = new RadialGradientBrush();
            // These three stops are fully transparent at 0.62 and at the edge, with alpha 85 at
            // 0.78. The result is a soft glowing band around the ring rather than a filled disc.
            idleHalo.GradientStops.Add(new GradientStop(Color.FromArgb(0, pulseColor.R, pulseColor.G, pulseColor.B), 0.62));
            idleHalo.GradientStops.Add(new GradientStop(Color.FromArgb(85, pulseColor.R, pulseColor.G, pulseColor.B), 0.78));
            idleHalo.GradientStops.Add(new GradientStop(Color.FromArgb(0, pulseColor.R, pulseColor.G, pulseColor.B), 1.0));
            // The halo is painted only when connected or busy. In the idle and error states it
            // stays transparent.
            power.Children.Add(new Ellipse { Width=130, Height=130, Fill=connected && connectionState=="connected" || busyControl ? idleHalo : Brushes.Transparent, HorizontalAlignment=System.Windows.HorizontalAlignment.Center, VerticalAlignment=System.Windows.VerticalAlignment.Center });
            Border outerRing = new Border { Width=123, Height=123, CornerRadius=new CornerRadius(62), BorderBrush=stateColor, BorderThickness=new Thickness(1), Opacity=0.72 };
            var innerGlow = new RadialGradientBrush { GradientOrigin=new Point(0.34,0.25), Center=new Point(0.44,0.38), RadiusX=0.76, RadiusY=0.76 };
            innerGlow.GradientStops.Add(new GradientStop(C("#26354E"),0));
            innerGlow.GradientStops.Add(new GradientStop(C("#0A1424"),0.72));
            innerGlow.GradientStops.Add(new GradientStop(C("#08111F"),1));
            Border treatment = new Border { Width=108, Height=108, CornerRadius=new CornerRadius(54), Background=innerGlow };
            Ellipse status = new Ellipse { Width=106, Height=106, Stroke=stateColor, StrokeThickness=2.2, Opacity=0.98, HorizontalAlignment=System.Windows.HorizontalAlignment.Center, VerticalAlignment=System.Windows.VerticalAlignment.Center };
            if (connected && connectionState=="connected" || busyControl) status.Effect = new DropShadowEffect { Color=pulseColor, BlurRadius=16, Opacity=0.7, ShadowDepth=0 };
            Border innerHighlight = new Border { Width=100, Height=100, CornerRadius=new CornerRadius(50), BorderBrush=B("#A5B5CE"), BorderThickness=new Thickness(1.25), Opacity=0.95 };
            // Grid children stack in the order they are added. The rings go in first, from the
            // outside in, and the button goes in last, so it sits on top and receives the clicks.
            power.Children.Add(outerRing);
            power.Children.Add(treatment);
            power.Children.Add(status);
            power.Children.Add(innerHighlight);
            // The button starts with empty text, and its content, border and template are replaced
            // on the lines below. Its Width is also set here, alongside the 108 passed in.
            var powerButton = Btn("", Brushes.Transparent, async (s,e)=> await TogglePowerAsync(), 108);
            powerButton.Width = 108;
            powerButton.Content = PowerIcon(34, stateColor);
            powerButton.BorderBrush = Brushes.Transparent;
            powerButton.BorderThickness = new Thickness(0);
            // The custom template drops the default button chrome, so only the transparent round
            // surface and the icon are drawn over the rings.
            powerButton.Template = RingButtonTemplate();
            powerButton.HorizontalAlignment = System.Windows.HorizontalAlignment.Center;
            powerButton.VerticalAlignment = System.Windows.VerticalAlignment.Center;
            power.Children.Add(powerButton);
            c.Children.Add(power);
            // The label depends on the connected flag alone, not on the state. While connecting,
            // the flag is still false, so it reads "Подключиться" in the busy colour.
            var action = T(connected ? "Отключиться" : "Подключиться", 11.5, busyControl ? Orange : B("#70D9BD"), FontWeights.SemiBold);
            action.HorizontalAlignment = System.Windows.HorizontalAlignment.Center;
            Border actionBadge = Box(action, busyControl ? B("#2D2114") : B("#10271F"), new CornerRadius(8), new Thickness(12,5,12,5));
            actionBadge.MinWidth = 108; actionBadge.BorderBrush = busyControl ? Orange : B("#286D60"); actionBadge.BorderThickness = new Thickness(1); actionBadge.HorizontalAlignment = System.Windows.HorizontalAlignment.Center; actionBadge.Margin = new Thickness(0,9,0,0);
            c.Children.Add(actionBadge);
            accent.Children.Add(c);
            // The divider sits in column 0, aligned to its right edge, and is raised to z-index 3.
            // It is nudged up 7 pixels to line up with the power control, which is itself shifted
            // up.
            Border divider = new Border { Width=1, Height=126, Background=B("#344863"), HorizontalAlignment=System.Windows.HorizontalAlignment.Right, VerticalAlignment=System.Windows.VerticalAlignment.Center, RenderTransform=new TranslateTransform(0,-7) };
            Grid.SetColumn(divider,0); Panel.SetZIndex(divider,3);
            accent.Children.Add(divider);
            // The three auto-height rows hold the headline, then the subtitle with the IP, then
            // the server picker.
            var right = new Grid { VerticalAlignment=System.Windows.VerticalAlignment.Top, Margin=new Thickness(8,44,0,0), ClipToBounds = false };
            right.RowDefinitions.Add(new RowDefinition { Height=GridLength.Auto });
            right.RowDefinitions.Add(new RowDefinition { Height=GridLength.Auto });
            right.RowDefinitions.Add(new RowDefinition { Height=GridLength.Auto });
            Grid.SetColumn(right, 1);
            accent.Children.Add(right);
            // Checks run in order, and "error" is tested before the connected flag, so an error
            // shows "Нет соединения" even when connected is true. The subtitle below has no error
            // branch and falls back to the flag.
            string headline = connectionState=="switching" ? "Выбор сервера" : connectionState=="connecting"||connectionState=="waiting" ? "Подключение" : connectionState=="reconnecting" ? "Восстановление" : connectionState=="disconnecting" ? "Отключение" : connectionState=="error" ? "Нет соединения" : connected ? "Подключено" : "Отключено";
            var headlineRow = new Grid { ClipToBounds = true };
            headlineRow.ColumnDefinitions.Add(new ColumnDefinition { Width=new GridLength(35) });
            headlineRow.ColumnDefinitions.Add(new ColumnDefinition { Width=new GridLength(1, GridUnitType.Star) });
            // The busy states show a three-dot path. Every other state shows the check path, drawn
            // in the state colour, which is Muted when disconnected.
            var statusDot = new Border { Width=26, Height=26, CornerRadius=new CornerRadius(13), BorderBrush=stateColor, BorderThickness=new Thickness(1.6), Child=busyControl ? (UIElement)LineIcon("M3,9 L3.2,9 M8,9 L8.2,9 M13,9 L13.2,9",12.5,stateColor) : LineIcon("M4,9 L8,13 L15,5",12.5,stateColor), HorizontalAlignment=System.Windows.HorizontalAlignment.Left };
            // The pulse runs from opacity 0.45 to 1 over 700 ms, reverses and repeats forever.
            // Because it is attached to this element, it lives only as long as the element does.
            if (busyControl) statusDot.BeginAnimation(UIElement.OpacityProperty, new DoubleAnimation(0.45,1,TimeSpan.FromMilliseconds(700)) { AutoReverse=true, RepeatBehavior=RepeatBehavior.Forever });
            headlineRow.Children.Add(statusDot);
            // Busy headlines use 16.5 instead of 19.5, and NoWrap with an ellipsis keeps long
            // texts on one line inside the clipped row.
            var headlineText = T(headline, busyControl ? 16.5 : 19.5, Text, FontWeights.Bold); headlineText.TextWrapping = TextWrapping.NoWrap; headlineText.TextTrimming = TextTrimming.CharacterEllipsis;
            headlineText.VerticalAlignment = System.Windows.VerticalAlignment.Center;
            Grid.SetColumn(headlineText,1); headlineRow.Children.Add(headlineText);
            right.Children.Add(headlineRow);
            string subtitle = connectionState=="switching" ? "Выбираем доступный сервер" : connectionState=="connecting"||connectionState=="waiting" ? "Ожидаем ответ сервера" : connectionState=="reconnecting" ? "Восстанавливаем соединение" : connectionState=="disconnecting" ? "Завершаем соединение" : connected ? "Соединение защищено" : "Соединение не защищено";
            var subtitleText = T(subtitle, 12.5, Muted, FontWeights.Normal); subtitleText.TextWrapping = TextWrapping.NoWrap; subtitleText.TextTrimming = TextTrimming.CharacterEllipsis; subtitleText.Margin=new Thickness(0,5,0,0);
            subtitleText.TextAlignment = TextAlignment.Center;
            var statusStack = new StackPanel(); statusStack.Children.Add(subtitleText);
            // With no selected server the IP is an empty string. Trim makes a whitespace-only
            // value count as empty too, which shows "IP: —" and the unavailable tooltip.
            var serverIpText = selected == null ? "" : V(selected, "server_ip", "").Trim();
            var ipText = T(serverIpText == "" ? "IP: —" : "IP: " + serverIpText, 11.5, Muted, null);
            ipText.TextAlignment = System.Windows.TextAlignment.Center;
            ipText.TextWrapping = TextWrapping.NoWrap;
            ipText.TextTrimming = TextTrimming.CharacterEllipsis;
            ipText.ToolTip = serverIpText == "" ? "IP сервера недоступен" : "IP выбранного сервера: " + serverIpText;
            ipText.Margin = new Thickness(0,4,0,0);
            statusStack.Children.Add(ipText);
            Grid.SetRow(statusStack,1); right.Children.Add(statusStack);
            var picker = (FrameworkElement)ServerPicker();
            picker.Margin = new Thickness(2,16,0,0); Grid.SetRow(picker,2); right.Children.Add(picker);
            v.Children.Add(accent);
            v.Children.Add(Divider());
            var statsGrid = new Grid { Margin=new Thickness(0,19,0,19) };
            // The loop makes five columns. Even indices 0, 2 and 4 share the width equally for the
            // stats, and odd indices 1 and 3 are 1 pixel wide for separators.
            for(int i=0;i<5;i++) statsGrid.ColumnDefinitions.Add(new ColumnDefinition { Width=i%2==0?new GridLength(1,GridUnitType.Star):new GridLength(1) });
            string[] labels = { "Время", "Протокол", "Трафик" };
            // Elapsed time is computed from DateTime.Now at the moment the card is built. It shows
            // "—" unless both connected is set and connectedSince has a value.
            string[] values = { connected && connectedSince.HasValue ? FormatElapsed(DateTime.Now - connectedSince.Value) : "—", SelectedProtocolLabel(), split.Enabled?"Раздельный":"Весь" };
            for(int si=0;si<3;si++)
            {
                var stat = new StackPanel { HorizontalAlignment=System.Windows.HorizontalAlignment.Center };
                var label = T(labels[si], 9.5, Muted, FontWeights.Normal);
                label.HorizontalAlignment=System.Windows.HorizontalAlignment.Center; stat.Children.Add(label);
                var value = T(values[si], 12, Text, FontWeights.SemiBold);
                value.Margin=new Thickness(0,7,0,0);
                value.HorizontalAlignment = System.Windows.HorizontalAlignment.Center;
                // The protocol (index 1) and elapsed (index 0) blocks are stored in fields. Those
                // references point to this build's elements.
                if (si == 1) { protocolValue = value; value.ToolTip = "Версия профиля AWG из конфигурации сервера"; }
                if (si == 0) elapsedValue = value;
                stat.Children.Add(value);
                // A stat at index si lands in column si*2, so 0→0, 1→2 and 2→4. The separators go
                // to si*2+1, which is 1 and 3, only for si 0 and 1.
                Grid.SetColumn(stat, si*2); statsGrid.Children.Add(stat);
                if(si<2) { var sep = new Border { Width=1, Height=42, Background=B("#2A3B58"), VerticalAlignment=System.Windows.VerticalAlignment.Center }; Grid.SetColumn(sep,si*2+1); statsGrid.Children.Add(sep); }
            }
            v.Children.Add(statsGrid);
            v.Children.Add(Divider());
            var quickGrid = new Grid { Height=72, Margin=new Thickness(0,7,0,0) };
            // The columns are 152 for Kill Switch, 1 for the separator line, and the rest for
            // split tunnelling. ksQuick gets no column call, so it stays in column 0.
            quickGrid.ColumnDefinitions.Add(new ColumnDefinition { Width=new GridLength(152) });
            quickGrid.ColumnDefinitions.Add(new ColumnDefinition { Width=new GridLength(1) });
            quickGrid.ColumnDefinitions.Add(new ColumnDefinition());
            // The button shows settings.KillSwitch as it was when the card was built and opens the
            // settings view on click.
            var ksQuick = QuickStatusButton("M9,2 L15,5 L15,10 C15,14 12,17 9,18 C6,17 3,14 3,10 L3,5 Z M6,10 L8,12 L12,7", "Kill Switch", settings.KillSwitch, (s,e)=>OpenSettings());
            var splitLine = new Border { Width=1, Height=52, Background=B("#263751"), VerticalAlignment=System.Windows.VerticalAlignment.Center };
            Grid.SetColumn(splitLine,1);
            // The embedded newline breaks the label onto two lines. The state shown comes from
            // split.Enabled, the same flag that drives the traffic stat.
            var splitQuick = QuickStatusButton("M2,9 L6,9 C9,9 9,4 12,4 L16,4 M12,4 L14,2 M12,4 L14,6 M12,14 L14,12 M12,14 L14,16", "Раздельное\nтуннелирование", split.Enabled, (s,e)=>OpenPrivacy());
            splitQuick.Margin=new Thickness(11,0,3,0); Grid.SetColumn(splitQuick,2);
            quickGrid.Children.Add(ksQuick); quickGrid.Children.Add(splitLine); quickGrid.Children.Add(splitQuick);
            v.Children.Add(quickGrid);
            var cardBorder = new LinearGradientBrush(C("#111D31"), C("#0B1627"), new Point(0,0), new Point(1,1));
            var ib = Box(v, cardBorder, new CornerRadius(22), new Thickness(20,22,10,12));
            ib.MinHeight = 414;
            ib.BorderBrush = B("#29415F");
            ib.BorderThickness = new Thickness(1);
            ib.Effect = new DropShadowEffect { Color=C("#183A60"), BlurRadius=18, Opacity=0.18, ShadowDepth=0 };
            return ib;
        }

        /// <summary>
        /// Builds the template in code with FrameworkElementFactory. The root is a Border whose
        /// background, brush and thickness are bound to the templated button. The content is
        /// centred with a ContentPresenter. The template has no triggers, so it adds no hover or
        /// pressed visuals.
        /// </summary>
        private static ControlTemplate RingButtonTemplate()
        {
            var canvas = new FrameworkElementFactory(typeof(Border));
            // TemplatedParent makes each binding read the property from the button that uses this
            // template. That is why the card's Transparent settings carry through.
            var style = new System.Windows.Data.RelativeSource(System.Windows.Data.RelativeSourceMode.TemplatedParent);
            canvas.SetBinding(Border.BackgroundProperty, new System.Windows.Data.Binding("Background") { RelativeSource=style });
            canvas.SetBinding(Border.BorderBrushProperty, new System.Windows.Data.Binding("BorderBrush") { RelativeSource=style });
            canvas.SetBinding(Border.BorderThicknessProperty, new System.Windows.Data.Binding("BorderThickness") { RelativeSource=style });
            // The radius is fixed at 84, which is more than half the 108 width used on the card,
            // so the outline comes out round.
            canvas.SetValue(Border.CornerRadiusProperty, new CornerRadius(84));
            var presenter = new FrameworkElementFactory(typeof(ContentPresenter));
            presenter.SetValue(FrameworkElement.HorizontalAlignmentProperty, System.Windows.HorizontalAlignment.Center);
            presenter.SetValue(FrameworkElement.VerticalAlignmentProperty, System.Windows.VerticalAlignment.Center);
            canvas.AppendChild(presenter);
            return new ControlTemplate(typeof(Button)) { VisualTree=canvas };
        }
    }
}
