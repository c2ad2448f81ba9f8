/*
 * Builds the main connection card as a WPF element tree in code. At the top are a power orb with a
 * toggle button, the status title, the subtitle, the server IP and a server picker; below them are
 * a three-column metrics row and two quick-status tiles. Every colour, text and icon is chosen
 * once from the shared fields connectionState and connected while the tree is built, so the card
 * is a snapshot of that moment. The Time and Protocol text blocks are kept in elapsedValue and
 * protocolValue so they can be changed later without building a new card. RingButtonTemplate gives
 * the toggle a bare template so that only its content shows.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace ZentaTra
{
    internal sealed partial class WpfMainWindow : Window
    {
        /// <summary>
        /// Returns the whole card. It reads connectionState, connected, selected, split, settings
        /// and connectedSince, and it assigns elapsedValue and protocolValue as a side effect.
        /// </summary>
        private Border ConnectionCard()
        {
            var root=new StackPanel();
            // Единый контейнер состояния: фиксированная вертикаль (наполнено/ошибка)
            var cardBody=new Grid{Height=193,Margin=new Thickness(0,0,0,14)};
            // The orb sits in the fixed 142 px left column; the divider line is drawn at the right
            // edge of this column, and the text column takes the remaining width.
            cardBody.ColumnDefinitions.Add(new ColumnDefinition{Width=new GridLength(142)});
            cardBody.ColumnDefinitions.Add(new ColumnDefinition());
            var orb=new StackPanel{
                HorizontalAlignment=System.Windows.HorizontalAlignment.Center,VerticalAlignment=System.Windows.VerticalAlignment.Center,
                RenderTransform=new TranslateTransform(-11,-6)
            };
            // Only these five transitional states count as connecting. "connected", "warning",
            // "error" and any other string fall outside, so "reconnecting", for example, gets the
            // orange ring, the dotted icon, the pulsing mark and the smaller title.
            bool connecting=connectionState=="connecting"||connectionState=="waiting"||connectionState=="switching"||connectionState=="reconnecting"||connectionState=="disconnecting";
            // Mint appears only when the flag and the state agree. With connected true but a state
            // of "warning", the ring falls back to Muted.
            var ringBrush=connected&&connectionState=="connected"?Mint:(connecting?Orange:Muted);
            var glowColor=(Color)ColorConverter.ConvertFromString(connecting?"#F2A342":"#4CE1B8");
            // Единый контейнер: обводка, светящийся круг и кнопка — в одном квадрате 130×130
            var orbWrap=new Grid{Width=130,Height=130};
            // The halo is transparent out to 0.62 of the radius, peaks at alpha 85 at 0.78 and
            // fades out at the edge. On the 130 px ellipse the radius is 65 px, so the peak sits
            // about 51 px from the centre and mostly shows just outside the 108 px orb.
            var glow=new RadialGradientBrush();
            glow.GradientStops.Add(new GradientStop(Color.FromArgb(0,glowColor.R,glowColor.G,glowColor.B),0.62));
            glow.GradientStops.Add(new GradientStop(Color.FromArgb(85,glowColor.R,glowColor.G,glowColor.B),0.78));
            glow.GradientStops.Add(new GradientStop(Color.FromArgb(0,glowColor.R,glowColor.G,glowColor.B),1.0));
            // Grid children added later draw on top. The order is glow, outer ring, orb
            // background, state ring, inner ring and finally the button, which keeps the clickable
            // area uppermost.
            orbWrap.Children.Add(new System.Windows.Shapes.Ellipse{
                Width=130,Height=130,
                Fill=(connected&&connectionState=="connected")||connecting?glow:Brushes.Transparent,
                HorizontalAlignment=System.Windows.HorizontalAlignment.Center,VerticalAlignment=System.Windows.VerticalAlignment.Center
            });
            var ring=new Border{Width=123,Height=123,CornerRadius=new CornerRadius(62),BorderBrush=ringBrush,BorderThickness=new Thickness(1),Opacity=.72};
            var orbFill=new RadialGradientBrush{GradientOrigin=new Point(.34,.25),Center=new Point(.44,.38),RadiusX=.76,RadiusY=.76};
            orbFill.GradientStops.Add(new GradientStop(C("#26354E"),0));
            orbFill.GradientStops.Add(new GradientStop(C("#0A1424"),.72));
            orbFill.GradientStops.Add(new GradientStop(C("#08111F"),1));
            var orbPaper=new Border{Width=108,Height=108,CornerRadius=new CornerRadius(54),Background=orbFill};
            var stateRing=new System.Windows.Shapes.Ellipse{Width=106,Height=106,Stroke=ringBrush,StrokeThickness=2.2,Opacity=.98,HorizontalAlignment=System.Windows.HorizontalAlignment.Center,VerticalAlignment=System.Windows.VerticalAlignment.Center};
            // The shadow is added under the same condition that chooses the glow fill, so the halo
            // and the ring glow always appear together.
            if((connected&&connectionState=="connected")||connecting)
                stateRing.Effect=new System.Windows.Media.Effects.DropShadowEffect{Color=glowColor,BlurRadius=16,Opacity=.7,ShadowDepth=0};
            var innerRing=new Border{Width=100,Height=100,CornerRadius=new CornerRadius(50),BorderBrush=B("#A5B5CE"),BorderThickness=new Thickness(1.25),Opacity=.95};
            orbWrap.Children.Add(ring);
            orbWrap.Children.Add(orbPaper);
            orbWrap.Children.Add(stateRing);
            orbWrap.Children.Add(innerRing);
            // The reconnecting flag blocks a second click while ConnectAsync is still awaited;
            // such a click just returns. The finally clears the flag and calls Home() even when
            // ConnectAsync throws.
            var toggleButton=Btn("",Brushes.Transparent,async(s,e)=>
            {
                if(reconnecting) return;
                reconnecting=true;
                try{
                    // A click disconnects when the flag is set or the state is "connecting" or
                    // "error". In states such as "waiting" or "switching" with the flag clear, a
                    // click calls ConnectAsync(false) instead.
                    if(connected||connectionState=="connecting"||connectionState=="error") Disconnect();
                    else await ConnectAsync(false);
                }finally{reconnecting=false;Home();}
            },108);toggleButton.Width=108;toggleButton.Content=PowerIcon(34,ringBrush);toggleButton.BorderBrush=Brushes.Transparent;toggleButton.BorderThickness=new Thickness(0);toggleButton.Template=RingButtonTemplate();toggleButton.HorizontalAlignment=System.Windows.HorizontalAlignment.Center;toggleButton.VerticalAlignment=System.Windows.VerticalAlignment.Center;
            orbWrap.Children.Add(toggleButton);
            orb.Children.Add(orbWrap);
            // The label depends on the connected flag alone, so during "disconnecting" with the
            // flag still set it reads "Отключиться". Only the colours follow the connecting state.
            var power=T(connected?"Отключиться":"Подключиться",11.5,connecting?Orange:B("#70D9BD"),FontWeights.SemiBold);power.HorizontalAlignment=System.Windows.HorizontalAlignment.Center;
            var powerPill=Box(power,connecting?B("#2D2114"):B("#10271F"),new CornerRadius(8),new Thickness(12,5,12,5));powerPill.MinWidth=108;powerPill.BorderBrush=connecting?Orange:B("#286D60");powerPill.BorderThickness=new Thickness(1);powerPill.HorizontalAlignment=HorizontalAlignment.Center;powerPill.Margin=new Thickness(0,9,0,0);
            orb.Children.Add(powerPill);cardBody.Children.Add(orb);
            var divider = new Border { Width = 1, Height = 126, Background = B("#344863"), HorizontalAlignment = System.Windows.HorizontalAlignment.Right, VerticalAlignment = System.Windows.VerticalAlignment.Center, RenderTransform = new TranslateTransform(0, -7) };
            // The divider is given column 0 explicitly and z-index 3, so it draws above the orb's
            // children where they overlap.
            Grid.SetColumn(divider,0);Panel.SetZIndex(divider,3);cardBody.Children.Add(divider);
            // Правая колонка состояния: сместим её вправо, чтобы была заметная отступ от разделительной линии.
            var textColumn = new Grid { VerticalAlignment = VerticalAlignment.Top, Margin = new Thickness(8,44,0,0), ClipToBounds=false };
            // Three auto rows hold, in order, the status row, the subtitle and IP block, and the
            // server picker.
            textColumn.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            textColumn.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            textColumn.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            Grid.SetColumn(textColumn, 1);cardBody.Children.Add(textColumn);
            // The state strings are checked before the flag, so "error" shows "Нет соединения"
            // even while connected is true. "warning" matches none of them and falls through to
            // "Подключено" or "Отключено", depending on the flag.
            string label = connectionState == "switching" ? "Выбор сервера" : connectionState == "connecting" || connectionState == "waiting" ? "Подключение" : connectionState == "reconnecting" ? "Восстановление" : connectionState == "disconnecting" ? "Отключение" : connectionState == "error" ? "Нет соединения" : connected ? "Подключено" : "Отключено";
            var statusRow = new Grid { ClipToBounds=true };
            statusRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(35) });
            statusRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1,GridUnitType.Star) });
            // The dotted path is used only while connecting. Every other state, including "error"
            // and disconnected, shows the check mark, coloured by the ring brush.
            var statusMark = new Border { Width = 26, Height = 26, CornerRadius = new CornerRadius(13), BorderBrush = ringBrush, BorderThickness = new Thickness(1.6), Child = connecting?LineIcon("M3,9 L3.2,9 M8,9 L8.2,9 M13,9 L13.2,9",12.5,ringBrush):LineIcon("M4,9 L8,13 L15,5",12.5,ringBrush), HorizontalAlignment=HorizontalAlignment.Left };
            // The opacity runs from .45 to 1 over 700 ms and back again, a 1.4 s cycle repeated
            // without end.
            if(connecting)
                statusMark.BeginAnimation(OpacityProperty,new DoubleAnimation(.45,1,TimeSpan.FromMilliseconds(700)){AutoReverse=true,RepeatBehavior=RepeatBehavior.Forever});
            statusRow.Children.Add(statusMark);
            // Because of NoWrap with ellipsis trimming, together with the clipped status row, a
            // long label is cut to the star column's width instead of pushing the layout wider.
            var title = T(label,connecting?16.5:19.5,Text,FontWeights.Bold);title.TextWrapping=TextWrapping.NoWrap;title.TextTrimming=TextTrimming.CharacterEllipsis;title.VerticalAlignment=System.Windows.VerticalAlignment.Center;
            Grid.SetColumn(title,1);statusRow.Children.Add(title);
            textColumn.Children.Add(statusRow);
            // A "warning" shows its reason. There is no "error" branch here, so an error state shows
            // the plain "not protected" subtitle, or "protected" if the connected flag is still set.
            string secondState = connectionState == "warning" && !string.IsNullOrEmpty(awgWarningReason) ? awgWarningReason : connectionState == "switching" ? "Выбираем доступный сервер" : connectionState == "connecting" || connectionState == "waiting" ? "Ожидаем ответ сервера" : connectionState == "reconnecting" ? "Восстанавливаем соединение" : connectionState == "disconnecting" ? "Завершаем соединение" : connected ? "Соединение защищено" : "Соединение не защищено";
            var stateInfo = T(secondState, 12.5, Muted, FontWeights.Normal);stateInfo.TextWrapping=TextWrapping.NoWrap;stateInfo.TextTrimming=TextTrimming.CharacterEllipsis;stateInfo.Margin=new Thickness(0,5,0,0);stateInfo.TextAlignment=TextAlignment.Center;
            // Центрируем точно под заголовком: блок текста растягиваем на фактическую ширину колонки.
            var statusInfoBlock = new StackPanel();
            statusInfoBlock.Children.Add(stateInfo);
            // With no server selected the IP is empty. The value is trimmed, so a whitespace-only
            // value also shows the dash and the "unavailable" tooltip.
            string serverIp=selected==null?"":V(selected,"server_ip","").Trim();
            var serverAddress=T(serverIp==""?"IP: —":"IP: "+serverIp,11.5,Muted);serverAddress.TextAlignment=TextAlignment.Center;serverAddress.TextWrapping=TextWrapping.NoWrap;serverAddress.TextTrimming=TextTrimming.CharacterEllipsis;
            serverAddress.ToolTip=serverIp==""?"IP сервера недоступен":"IP выбранного сервера: "+serverIp;serverAddress.Margin=new Thickness(0,4,0,0);
            statusInfoBlock.Children.Add(serverAddress);
            Grid.SetRow(statusInfoBlock,1);textColumn.Children.Add(statusInfoBlock);
            // The picker is cast to FrameworkElement so that it can take a margin and be placed in
            // row 2.
            var picker = (FrameworkElement)ServerPicker();picker.Margin=new Thickness(2,16,0,0);Grid.SetRow(picker,2);textColumn.Children.Add(picker);
            root.Children.Add(cardBody);root.Children.Add(Divider());
            var metrics = new Grid { Margin = new Thickness(0, 19, 0, 19) };
            // There are five columns: even indexes are equal star columns for the three metrics,
            // and odd indexes are 1 px slots for separators. Metric i goes to column i*2 (0, 2,
            // 4), and the separators go to columns 1 and 3.
            for (int i=0;i<5;i++) metrics.ColumnDefinitions.Add(new ColumnDefinition { Width = i%2==0 ? new GridLength(1, GridUnitType.Star) : new GridLength(1) });
            string[] titles = { "Время", "Протокол", "Трафик" };
            // The elapsed time is computed once from DateTime.Now and shows a dash unless the flag
            // is set and connectedSince has a value. The traffic label follows split.Enabled.
            string[] habits = { connected && connectedSince.HasValue ? FormatElapsed(DateTime.Now - connectedSince.Value) : "—", SelectedProtocolLabel(), split.Enabled ? "Раздельный" : "Весь" };
            for (int i = 0; i < 3; i++) {
                var habit = new StackPanel { HorizontalAlignment=HorizontalAlignment.Center }; var top = T(titles[i], 9.5, Muted, FontWeights.Normal); top.HorizontalAlignment=HorizontalAlignment.Center; habit.Children.Add(top);
                var hValue = T(habits[i], 12, Text, FontWeights.SemiBold); hValue.Margin=new Thickness(0,7,0,0); hValue.HorizontalAlignment=HorizontalAlignment.Center;
                // These references let other code update the protocol and elapsed text in place
                // after the card is built.
                if(i==1) {protocolValue=hValue;hValue.ToolTip="Версия профиля AWG из конфигурации сервера";}
                if(i==0) elapsedValue=hValue;
                habit.Children.Add(hValue); Grid.SetColumn(habit, i*2); metrics.Children.Add(habit);
                // Separators are added only for i equal to 0 or 1, which gives two lines between
                // the three metrics.
                if(i<2){var d=new Border{Width=1,Height=42,Background=B("#2A3B58"),VerticalAlignment=System.Windows.VerticalAlignment.Center}; Grid.SetColumn(d,i*2+1); metrics.Children.Add(d);}                
            }
            root.Children.Add(metrics);root.Children.Add(Divider());
            // Быстрый статус-бар низа карточки: высокая кнопка, равные стороны и равные отступы между ними.
            var tiles=new Grid{Height=72,Margin=new Thickness(0,7,0,0)};
            // The tiles use a fixed 152 px column for the kill switch, a 1 px divider column, and
            // the rest for split tunnelling.
            tiles.ColumnDefinitions.Add(new ColumnDefinition{Width=new GridLength(152)});
            tiles.ColumnDefinitions.Add(new ColumnDefinition{Width=new GridLength(1)});
            tiles.ColumnDefinitions.Add(new ColumnDefinition());
            // killSwitch is given no column, so it stays in column 0. Its state comes from
            // settings.KillSwitch, and a click opens the settings.
            var killSwitch=QuickStatusButton("M9,2 L15,5 L15,10 C15,14 12,17 9,18 C6,17 3,14 3,10 L3,5 Z M6,10 L8,12 L12,7","Kill Switch",settings.KillSwitch,(s,e)=>OpenSettings());
            var tileDivider=new Border{Width=1,Height=52,Background=B("#263751"),VerticalAlignment=VerticalAlignment.Center};Grid.SetColumn(tileDivider,1);
            // The split tile reflects split.Enabled and opens privacy. Its left margin of 11 keeps
            // it clear of the divider.
            var splitButton=QuickStatusButton("M2,9 L6,9 C9,9 9,4 12,4 L16,4 M12,4 L14,2 M12,4 L14,6 M12,14 L14,12 M12,14 L14,16","Раздельное\nтуннелирование",this.split.Enabled,(s,e)=>OpenPrivacy());
            splitButton.Margin=new Thickness(11,0,3,0);Grid.SetColumn(splitButton,2);
            tiles.Children.Add(killSwitch);tiles.Children.Add(tileDivider);tiles.Children.Add(splitButton);
            root.Children.Add(tiles);
            var shell = new LinearGradientBrush(C("#111D31"), C("#0B1627"), new Point(0,0), new Point(1,1));
            // The shell gradient runs diagonally from the top-left to the bottom-right. MinHeight
            // 414 keeps the card's height from dropping below that value even when its content is
            // shorter.
            var card = Box(root, shell, new CornerRadius(22), new Thickness(20,22,10,12)); card.MinHeight = 414; card.BorderBrush=B("#29415F");card.BorderThickness=new Thickness(1);card.Effect=new System.Windows.Media.Effects.DropShadowEffect{Color=C("#183A60"),BlurRadius=18,Opacity=.18,ShadowDepth=0};
            return card;
        }

        // Убирает стандартную кнопочную обводку только в кольце подключения.
        private static System.Windows.Controls.ControlTemplate RingButtonTemplate()
        {
            // Each binding uses TemplatedParent, so the Border takes the button's own Background,
            // BorderBrush and BorderThickness. ConnectionCard sets these to transparent and zero.
            var brush=new System.Windows.Data.RelativeSource(System.Windows.Data.RelativeSourceMode.TemplatedParent);
            var border=new FrameworkElementFactory(typeof(Border));
            border.SetBinding(Border.BackgroundProperty,new System.Windows.Data.Binding("Background"){RelativeSource=brush});
            border.SetBinding(Border.BorderBrushProperty,new System.Windows.Data.Binding("BorderBrush"){RelativeSource=brush});
            border.SetBinding(Border.BorderThicknessProperty,new System.Windows.Data.Binding("BorderThickness"){RelativeSource=brush});
            // A corner radius of 84 is more than half the 108 px button width.
            border.SetValue(Border.CornerRadiusProperty,new CornerRadius(84));
            var presenter=new FrameworkElementFactory(typeof(ContentPresenter));
            presenter.SetValue(FrameworkElement.HorizontalAlignmentProperty,System.Windows.HorizontalAlignment.Center);
            presenter.SetValue(FrameworkElement.VerticalAlignmentProperty,System.Windows.VerticalAlignment.Center);
            border.AppendChild(presenter);
            // The template has no triggers, so hovering over or pressing the button changes none
            // of the visuals this template draws.
            return new System.Windows.Controls.ControlTemplate(typeof(System.Windows.Controls.Button)){VisualTree=border};
        }
}
}
