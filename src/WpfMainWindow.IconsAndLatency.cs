/*
 * Builds the WPF visuals for the main window: vector line icons, a picker caption, navigation and
 * quick-status buttons, and small flag tiles for servers. It also measures, caches and displays
 * each server's latency. Measurement goes through MeasureServerLatency, which first checks a
 * 30-second cache, then joins any probe already running for the same key, and otherwise starts a
 * TCP connect timing or a protected ping. All latency state is tagged with latencyGeneration and
 * latencyCancellation. InvalidateLatencies bumps both, so results from older probes are still
 * shown but never cached. Network change events are marshalled onto the dispatcher, which then
 * invalidates everything and re-measures.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Net.NetworkInformation;
using System.ServiceProcess;
using System.Threading;
using System.Threading.Tasks;

using System.Net.Http;
using System.Security.Principal;
using System.Web.Script.Serialization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Interop;
using System.Windows.Media.Effects;






namespace ZentaTra
{
    internal sealed partial class WpfMainWindow : Window
    {
        /// <summary>
        /// Draws a path of two branching strokes stretched to fill the square, plus three dots
        /// placed in an 18-unit design grid and scaled by size/18. For example, size 36 gives scale
        /// 2, so each dot is 6 px wide, and the first dot lands at (1,15).
        /// </summary>
        static Canvas SplitTunnelIcon(double size, System.Windows.Media.Brush color)
        {
          var canvas = new Canvas{Width=size,Height=size,SnapsToDevicePixels=false};
          var scale = size/18d;
          var arrows = new System.Windows.Shapes.Path{Data=System.Windows.Media.Geometry.Parse("M2,9 L6,9 C9,9 9,4 12,4 L15,4 M6,9 C9,9 9,14 12,14 L15,14"),Stroke=color,StrokeThickness=1.7,StrokeStartLineCap=System.Windows.Media.PenLineCap.Round,StrokeEndLineCap=System.Windows.Media.PenLineCap.Round,Stretch=System.Windows.Media.Stretch.Fill,Width=size,Height=size};
          canvas.Children.Add(arrows);
          Action<double,double> add=(x,y)=>{var dot=new System.Windows.Shapes.Ellipse{Width=3*scale,Height=3*scale,Fill=color};Canvas.SetLeft(dot,x*scale);Canvas.SetTop(dot,y*scale);canvas.Children.Add(dot);};
          add(.5,7.5);add(14.5,2.5);add(14.5,12.5);
          return canvas;
        }
        /// <summary>
        /// The paths have no Stretch, so they render at their own coordinates, roughly 3 to 26
        /// across. The size only sizes the canvas, so sizes well under 28 clip or overflow. The
        /// left path is always Muted, and the right path turns Mint only when enabled.
        /// </summary>
        static Canvas SplitQuickIcon(double size,bool enabled)
        {
          var canvas=new Canvas{Width=size,Height=size,SnapsToDevicePixels=false};
          var d="M9,27 C9,22 13,21 13,16 L13,11 C13,7 10,5 6,5 L3,5 M6,2 L3,5 L6,8";
          var first=new System.Windows.Shapes.Path{Data=System.Windows.Media.Geometry.Parse(d),Stroke=Muted,StrokeThickness=2,StrokeStartLineCap=System.Windows.Media.PenLineCap.Round,StrokeEndLineCap=System.Windows.Media.PenLineCap.Round,StrokeLineJoin=System.Windows.Media.PenLineJoin.Round};
          var second=new System.Windows.Shapes.Path{Data=System.Windows.Media.Geometry.Parse("M19,27 C19,22 16,21 16,16 L16,11 C16,7 19,5 23,5 L26,5 M23,2 L26,5 L23,8"),Stroke=enabled?Mint:Muted,StrokeThickness=2,StrokeStartLineCap=System.Windows.Media.PenLineCap.Round,StrokeEndLineCap=System.Windows.Media.PenLineCap.Round,StrokeLineJoin=System.Windows.Media.PenLineJoin.Round};
          canvas.Children.Add(first);canvas.Children.Add(second);return canvas;
        }
        /// <summary>
        /// Stretch.Uniform scales the 12-unit chevron to the requested size while keeping its
        /// proportions.
        /// </summary>
        static Canvas ChevronDownIcon(double size,System.Windows.Media.Brush color)
        {
          var canvas=new Canvas{Width=size,Height=size,SnapsToDevicePixels=false};
          var chevron=new System.Windows.Shapes.Path{Data=System.Windows.Media.Geometry.Parse("M2,4 L6,8 L10,4"),Stroke=color,StrokeThickness=1.8,StrokeStartLineCap=System.Windows.Media.PenLineCap.Round,StrokeEndLineCap=System.Windows.Media.PenLineCap.Round,StrokeLineJoin=System.Windows.Media.PenLineJoin.Round,Width=size,Height=size,Stretch=System.Windows.Media.Stretch.Uniform};
          canvas.Children.Add(chevron);
          return canvas;
        }
        /// <summary>
        /// The label takes the star column, and the chevron sits centred in a fixed 24 px column at
        /// the right.
        /// </summary>
        static Grid PickerContent(string label,double fontSize)
        {
          var grid=new Grid();
          grid.ColumnDefinitions.Add(new ColumnDefinition());
          grid.ColumnDefinitions.Add(new ColumnDefinition{Width=new GridLength(24)});
          var text=T(label,fontSize,Text,FontWeights.SemiBold);
          grid.Children.Add(text);
          var chevron=ChevronDownIcon(12,Muted);
          chevron.HorizontalAlignment=System.Windows.HorizontalAlignment.Center;chevron.VerticalAlignment=System.Windows.VerticalAlignment.Center;
          Grid.SetColumn(chevron,1);grid.Children.Add(chevron);
          return grid;
        }
        /// <summary>
        /// This is the shared stroke-icon helper. Any path-data string is uniformly scaled into a
        /// size×size canvas with round caps and joins, and an invalid geometry string makes
        /// Geometry.Parse throw.
        /// </summary>
        static Canvas LineIcon(string geometry,double size,System.Windows.Media.Brush color)
        {
          var canvas=new Canvas{Width=size,Height=size,SnapsToDevicePixels=false};
          var icon=new System.Windows.Shapes.Path{Data=System.Windows.Media.Geometry.Parse(geometry),Stroke=color,StrokeThickness=1.8,StrokeStartLineCap=System.Windows.Media.PenLineCap.Round,StrokeEndLineCap=System.Windows.Media.PenLineCap.Round,StrokeLineJoin=System.Windows.Media.PenLineJoin.Round,Width=size,Height=size,Stretch=System.Windows.Media.Stretch.Uniform};
          canvas.Children.Add(icon);return canvas;
        }
        /// <summary>
        /// The icon is always drawn at 15 px whatever the button size. Half the size is passed to
        /// ButtonTemplate, and the click handler is optional.
        /// </summary>
        Button IconButton(string geometry,System.Windows.Media.Brush background,System.Windows.Media.Brush iconColor,double size,RoutedEventHandler click=null)
        {
          var button=new Button{Width=size,Height=size,Content=LineIcon(geometry,15,iconColor),Background=background,Foreground=iconColor,BorderThickness=new Thickness(0),HorizontalContentAlignment=System.Windows.HorizontalAlignment.Center,VerticalContentAlignment=System.Windows.VerticalAlignment.Center,Cursor=System.Windows.Input.Cursors.Hand,Template=ButtonTemplate(size/2)};
          if(click!=null) button.Click+=click;return button;
        }
        Button NavButton(string geometry,string label,bool active,RoutedEventHandler click)
        {
          // Each button gets its own SolidColorBrush, so the hover colour animation changes only
          // this button's background and not a shared brush.
          var baseColor=C("#0D1729");var normal=new SolidColorBrush(baseColor);var hover=C("#14243B");
          var stack=new StackPanel{HorizontalAlignment=System.Windows.HorizontalAlignment.Center,VerticalAlignment=System.Windows.VerticalAlignment.Center};
          var icon=LineIcon(geometry,24,active?Mint:Muted);
          icon.HorizontalAlignment=System.Windows.HorizontalAlignment.Center;
          stack.Children.Add(icon);
          var text=T(label,10.5,active?Mint:Muted,FontWeights.SemiBold);text.HorizontalAlignment=System.Windows.HorizontalAlignment.Center;text.Margin=new Thickness(0,6,0,0);
          stack.Children.Add(text);
          var grid=new Grid();
          // The second row is a fixed 4 px strip at the bottom that holds the active indicator.
          // Inactive buttons leave it empty, so all buttons keep the same height.
          grid.RowDefinitions.Add(new RowDefinition());grid.RowDefinitions.Add(new RowDefinition{Height=new GridLength(4)});
          grid.Children.Add(stack);
          if(active){
            var indicator=new Border{Width=38,Height=2,CornerRadius=new CornerRadius(2),Background=Mint,HorizontalAlignment=System.Windows.HorizontalAlignment.Center,VerticalAlignment=System.Windows.VerticalAlignment.Bottom};
            Grid.SetRow(indicator,1);grid.Children.Add(indicator);
          }
          // The content and template set by Btn are replaced here with the icon grid and an
          // 18-radius template.
          var button=Btn("",normal,click,70);button.Content=grid;button.Margin=new Thickness(4);button.Template=ButtonTemplate(18);
          // The hover animation runs 150 ms toward the lighter colour, and leaving runs 170 ms
          // back. Each animation starts from the brush's current colour, so a quick in-and-out
          // reverses smoothly.
          button.MouseEnter+=(s,e)=>normal.BeginAnimation(SolidColorBrush.ColorProperty,new System.Windows.Media.Animation.ColorAnimation(hover,TimeSpan.FromMilliseconds(150)));
          button.MouseLeave+=(s,e)=>normal.BeginAnimation(SolidColorBrush.ColorProperty,new System.Windows.Media.Animation.ColorAnimation(baseColor,TimeSpan.FromMilliseconds(170)));
          return button;
        }
        /// <summary>
        /// Draws an open ring with a vertical bar through its top gap, uniformly scaled to the
        /// size, with a thicker 2.25 stroke than the other icons.
        /// </summary>
        static Canvas PowerIcon(double size, System.Windows.Media.Brush color)
        {
          var canvas=new Canvas{Width=size,Height=size,SnapsToDevicePixels=false};
          var icon=new System.Windows.Shapes.Path{
            Data=System.Windows.Media.Geometry.Parse("M12,2 L12,11 M6.2,6.2 C3.8,8.1 2.8,11.2 3.7,14.2 C4.8,17.8 8.1,20.2 11.8,20.3 C15.5,20.4 18.8,18.1 20,14.6 C21.1,11.3 19.9,7.9 17.3,6"),
            Stroke=color,StrokeThickness=2.25,StrokeStartLineCap=System.Windows.Media.PenLineCap.Round,StrokeEndLineCap=System.Windows.Media.PenLineCap.Round,
            StrokeLineJoin=System.Windows.Media.PenLineJoin.Round,Stretch=System.Windows.Media.Stretch.Uniform,Width=size,Height=size
          };
          canvas.Children.Add(icon); return canvas;
        }
        /// <summary>
        /// A 1 px horizontal rule inset 4 px on each side.
        /// </summary>
        Border Divider()
        {
          return new Border{Height=1,Background=B("#2A3B58"),Margin=new Thickness(4,0,4,0)};
        }
        /// <summary>
        /// Chooses a two-letter colour code and paints stripes or shapes for it inside a 27×19
        /// tile. Codes without a drawing get a muted globe icon.
        /// </summary>
        FrameworkElement CountryFlag(Dictionary<string,object> server)
        {
          string presented,code;var isRoute=RoutePresentation(server,out presented,out code);
          var keyCode=V(server,"key_code","").ToUpperInvariant();
          // Trace for a non-VLESS server with key_code "ge-y-2": uppercased it is "GE-Y-2", which
          // starts with "GE-Y-". The flag is therefore drawn with DE colours, while a VLESS server
          // with the same code keeps its own key code.
          var normalizeDirectGe=!VlessProfile.IsVless(server)&&(keyCode=="GE-Y"||keyCode.StartsWith("GE-Y-",StringComparison.Ordinal));
          var colorCode=isRoute ? code : normalizeDirectGe ? "DE" : keyCode;
          // Codes are cut to two letters before the aliases below are applied, so "RF-2" becomes
          // "RF" and then "RU". Codes shorter than two letters pass through unchanged and end at
          // the globe.
          if(colorCode.Length>=2)colorCode=colorCode.Substring(0,2);
          var grid=new Grid{Width=27,Height=19,Background=B("#203452")};
          if(colorCode=="FL")colorCode="FI";
          else if(colorCode=="RS"||colorCode=="RF"||colorCode=="RL")colorCode="RU";
          // Adds one equal star-sized track per colour: columns when vertical is true, rows
          // otherwise. Each track is filled with a Border of that colour, in order.
          Action<bool,string[]> rows=(vertical,colors)=>{
            for(int i=0;i<colors.Length;i++){
              if(vertical)grid.ColumnDefinitions.Add(new ColumnDefinition());else grid.RowDefinitions.Add(new RowDefinition());
              var r=new Border{Background=B(colors[i])};
              if(vertical)Grid.SetColumn(r,i);else Grid.SetRow(r,i);grid.Children.Add(r);
            }};
          if(colorCode=="FR")rows(true,new[]{"#1A47B8","#FFFFFF","#EF3340"});
          else if(colorCode=="DE")rows(false,new[]{"#151515","#DD1F2D","#F4C542"});
          else if(colorCode=="RU")rows(false,new[]{"#FFFFFF","#2356C4","#E52B36"});
          else if(colorCode=="RO")rows(true,new[]{"#1746A2","#F8D447","#CE2B37"});
          else if(colorCode=="PL")rows(false,new[]{"#FFFFFF","#DC143C"});
          else if(colorCode=="NL")rows(false,new[]{"#AE1C28","#FFFFFF","#21468B"});
          else if(colorCode=="EE")rows(false,new[]{"#4891D9","#151515","#FFFFFF"});
          else if(colorCode=="LV"){
            // The row heights are in 2:1:2 star proportion, so the middle white band is half the
            // height of each outer band.
            grid.RowDefinitions.Add(new RowDefinition{Height=new GridLength(2,GridUnitType.Star)});grid.RowDefinitions.Add(new RowDefinition{Height=new GridLength(1,GridUnitType.Star)});grid.RowDefinitions.Add(new RowDefinition{Height=new GridLength(2,GridUnitType.Star)});
            for(int i=0;i<3;i++){var r=new Border{Background=B(i==1?"#FFFFFF":"#9E3039")};Grid.SetRow(r,i);grid.Children.Add(r);}
          } else if(colorCode=="SE"||colorCode=="FI"){
            // Both flags share the cross layout, with only the background and bar colours
            // differing. The horizontal bar is centred, and the vertical bar is offset 9 px from
            // the left edge rather than centred.
            var sweden=colorCode=="SE";grid.Background=B(sweden?"#1769AA":"#FFFFFF");var yellow=B(sweden?"#F6D447":"#2455A4");
            var h=new Border{Height=4,Background=yellow,VerticalAlignment=System.Windows.VerticalAlignment.Center};
            var v=new Border{Width=4,Background=yellow,HorizontalAlignment=System.Windows.HorizontalAlignment.Left,Margin=new Thickness(9,0,0,0)};
            grid.Children.Add(h);grid.Children.Add(v);
          } else if(colorCode=="CZ"){
            rows(false,new[]{"#FFFFFF","#D7141A"});
            // The triangle geometry is 22 units tall, taller than the 19 px tile, and it is
            // clipped by the tile bounds.
            var blue=new System.Windows.Shapes.Path{Data=System.Windows.Media.Geometry.Parse("M0,0 L16,11 L0,22 Z"),Fill=B("#11457E")};grid.Children.Add(blue);
          } else if(colorCode=="US"){
            rows(false,new[]{"#B22234","#FFFFFF","#B22234","#FFFFFF","#B22234","#FFFFFF","#B22234"});
            // With seven equal rows, spanning four of them makes the canton cover the top four
            // stripes. It is 12 px wide at the left.
            var canton=new Border{Width=12,Background=B("#3C3B6E"),HorizontalAlignment=System.Windows.HorizontalAlignment.Left,VerticalAlignment=System.Windows.VerticalAlignment.Stretch};
            Grid.SetRowSpan(canton,4);grid.Children.Add(canton);
          } else {
            var unknown=LineIcon("M2,10 A8,8 0 1 1 18,10 A8,8 0 1 1 2,10 M2,10 L18,10 M10,2 C5,6 5,14 10,18 C15,14 15,6 10,2",16,Muted);
            unknown.HorizontalAlignment=System.Windows.HorizontalAlignment.Center;unknown.VerticalAlignment=System.Windows.VerticalAlignment.Center;grid.Children.Add(unknown);
          }
          // The same 3 px rounded rectangle is applied to the grid clip and to the border corner,
          // so the stripes do not poke out past the rounded corners.
          grid.Clip=new RectangleGeometry(new Rect(0,0,27,19),3,3);
          return new Border{Width=27,Height=19,CornerRadius=new CornerRadius(3),Child=grid,ClipToBounds=true,VerticalAlignment=System.Windows.VerticalAlignment.Center};
        }
        /// <summary>
        /// Awaits a cached, shared or new measurement and writes it to the label. The captured
        /// generation is used only to log whether an invalidation happened while waiting.
        /// </summary>
        async void RefreshServerLatency(Dictionary<string, object> server, TextBlock target)
        {
          var generation=latencyGeneration;
          var key=LatencyKey(server);
          SetLatencyText(target,await MeasureServerLatency(server),server);
          if(Environment.GetEnvironmentVariable("SYVEVEX_LATENCY_DIAGNOSTICS")=="1")Diagnostics.Write("Latency probe","endpoint="+key+"; label-available generation-current="+(generation==latencyGeneration));
        }
        /// <summary>
        /// The generation is bumped first, so any probe still running fails its generation check
        /// and does not cache its result. Cancelling before replacing the source signals probes
        /// holding the old token.
        /// </summary>
        void InvalidateLatencies()
        {
          latencyGeneration++;
          latencyCancellation.Cancel();
          latencyCancellation.Dispose();latencyCancellation=new CancellationTokenSource();
          latencyCache.Clear();latencyMeasuredAt.Clear();pendingLatency.Clear();
          // Labels are reset to the dash placeholder through the negative-latency path, with no
          // server, so no entry-scope tooltip is chosen.
          if(homePings!=null)foreach(var label in homePings.Values)SetLatencyText(label,-1,null);
        }
        /// <summary>
        /// This handler and LatencyAvailabilityChanged match the two NetworkChange event shapes,
        /// and both go through the same queued refresh.
        /// </summary>
        void LatencyNetworkChanged(object sender, EventArgs args)
        {
          QueueLatencyNetworkRefresh();
        }
        void LatencyAvailabilityChanged(object sender, NetworkAvailabilityEventArgs args)
        {
          QueueLatencyNetworkRefresh();
        }
        void QueueLatencyNetworkRefresh()
        {
          // Work is not queued once the dispatcher has begun shutting down.
          if(Dispatcher.HasShutdownStarted)return;
          // PhysicalUplinks is invalidated on the event's own thread, before the UI work is
          // queued.
          PhysicalUplinks.Invalidate();
          try{
            // The invalidate-then-refresh sequence runs on the UI thread because it touches
            // TextBlocks and the latency dictionaries. If BeginInvoke throws
            // InvalidOperationException, the refresh is silently dropped.
            Dispatcher.BeginInvoke((Action)(() => {
              InvalidateLatencies();RefreshHomeLatencies();RefreshVisibleLatency();
            }));
          }catch(InvalidOperationException){}
        }
        /// <summary>
        /// TCP-measured servers are keyed by their resolved endpoint, and all others by "icmp:"
        /// plus server_ip. If the TCP endpoint cannot be resolved, the key is empty, and
        /// MeasureServerLatency treats that as unmeasurable and returns -1.
        /// </summary>
        static string LatencyKey(Dictionary<string,object> server)
        {
          if(DirectTcpLatency.UsesTcp(server)){
            System.Net.IPAddress address;int port;
            return DirectTcpLatency.Endpoint(server,out address,out port)?"tcp:"+address+":"+port:"";
          }
          return "icmp:"+V(server,"server_ip","");
        }
        /// <summary>
        /// A hit needs both a cached value and a timestamp under 30 seconds old. For example, a
        /// value measured 25 s ago is returned, and one measured 31 s ago is rejected. On a miss
        /// the out value can still hold a stale number, so callers must rely on the bool.
        /// </summary>
        bool TryCachedLatency(Dictionary<string,object> server,out long value)
        {
          var key=LatencyKey(server);value=-1;DateTime at;
          return latencyCache.TryGetValue(key,out value)&&latencyMeasuredAt.TryGetValue(key,out at)&&DateTime.UtcNow-at<TimeSpan.FromSeconds(30);
        }
        /// <summary>
        /// Negative latency shows a dash in Muted, and anything else shows the value with "мс" in a
        /// teal colour. Text and colour are assigned only when the text differs, but the tooltip is
        /// recomputed every call.
        /// </summary>
        static void SetLatencyText(TextBlock target,long latency,Dictionary<string,object> server=null)
        {
          var value=latency<0?"—":latency+" мс";
          if(target.Text!=value){target.Text=value;target.Foreground=latency<0?Muted:B("#8DBEB0");}
          // The failure tooltip says the measurement failed, which does not prove the VPN is
          // unavailable. The success tooltip says this is server latency, and that VPN function is
          // checked separately on connect.
          target.ToolTip=latency<0?"Не удалось измерить задержку. Это не подтверждает недоступность VPN.":"Задержка до сервера. Работоспособность VPN проверяется отдельно при подключении.";
          var probe=DirectTcpLatency.Probe(server);
          object scope;
          // When the probe description has scope "entry", a successful value gets a tooltip
          // explaining it measures only the Russian entry server, not the full route to the
          // foreign exit.
          if(latency>=0&&probe!=null&&probe.TryGetValue("scope",out scope)&&Convert.ToString(scope)=="entry")target.ToolTip="Задержка до российского входного сервера. Полный маршрут до зарубежного выхода этим замером не проверяется.";
        }
        Button QuickStatusButton(string geometry,string label,bool enabled,RoutedEventHandler click)
        {
          var grid=new Grid();
          grid.ColumnDefinitions.Add(new ColumnDefinition{Width=new GridLength(43)});
          grid.ColumnDefinitions.Add(new ColumnDefinition());
          var iconHost=new Grid{Width=32,Height=32,HorizontalAlignment=System.Windows.HorizontalAlignment.Left,VerticalAlignment=System.Windows.VerticalAlignment.Center};
          // Labels starting with "Раздельное" get the two-path split icon, and the geometry
          // argument is ignored for them.
          FrameworkElement icon=label.StartsWith("Раздельное",StringComparison.Ordinal)?SplitQuickIcon(28,enabled):LineIcon(geometry,28,enabled?Mint:Muted);
          icon.HorizontalAlignment=System.Windows.HorizontalAlignment.Left;icon.VerticalAlignment=System.Windows.VerticalAlignment.Center;iconHost.Children.Add(icon);
          if(enabled){
            // Enabled buttons get a small round badge with a check mark at the icon's bottom-right
            // corner.
            var badge=new Border{Width=13,Height=13,CornerRadius=new CornerRadius(7),Background=B("#0E192B"),BorderBrush=Mint,BorderThickness=new Thickness(1.2),HorizontalAlignment=System.Windows.HorizontalAlignment.Right,VerticalAlignment=System.Windows.VerticalAlignment.Bottom,Child=LineIcon("M2,4 L4,6 L8,1.5",7,Mint)};
            iconHost.Children.Add(badge);
          }
          grid.Children.Add(iconHost);
          var text=new StackPanel{VerticalAlignment=System.Windows.VerticalAlignment.Center};
          text.Children.Add(T(label,11.5,Text,FontWeights.SemiBold));
          // The status pill reads "Включено" (on) in Mint when enabled and "Выключено" (off) in
          // Muted otherwise. The pill border colour follows the same state.
          var state=T(enabled?"Включено":"Выключено",9,enabled?Mint:Muted,FontWeights.SemiBold);state.HorizontalAlignment=System.Windows.HorizontalAlignment.Center;
          var pill=Box(state,B("#0D1D23"),new CornerRadius(7),new Thickness(7,2,7,2));pill.BorderBrush=enabled?B("#2B665C"):Muted;pill.BorderThickness=new Thickness(1);pill.HorizontalAlignment=System.Windows.HorizontalAlignment.Left;pill.Margin=new Thickness(0,5,0,0);
          text.Children.Add(pill);
          Grid.SetColumn(text,1);grid.Children.Add(text);
          // The button background is transparent, and content is stretched horizontally so the
          // label column uses the remaining width.
          var button=Btn("",System.Windows.Media.Brushes.Transparent,click,68);button.Content=grid;button.HorizontalContentAlignment=System.Windows.HorizontalAlignment.Stretch;button.Padding=new Thickness(8,0,6,0);button.Margin=new Thickness(3,0,3,0);return button;
        }
    }
}
