/*
 * Builds two settings overlays for the main window and a set of helpers that turn server
 * dictionaries into display text. The address overlay edits a working copy of the split settings
 * and writes it back only when Save is pressed; Save checks the rules and reconnects a live tunnel.
 * The program overlay persists its list after every add or remove. Most controls are first created
 * with basic styling and then restyled further down the same method, so later assignments win. The
 * server helpers all read values through V, so a missing or empty key falls back to a default
 * instead of failing.
 */
using System; using System.Collections.Generic; using System.Collections.ObjectModel; using System.Diagnostics; using System.IO; using System.Linq; using System.Net.Http; using System.Runtime.InteropServices; using System.Text; using System.Text.RegularExpressions; using System.Threading; using System.Threading.Tasks; using System.Windows; using System.Windows.Controls; using System.Windows.Controls.Primitives; using System.Windows.Data; using System.Windows.Input; using System.Windows.Markup; using System.Windows.Media; using System.Web.Script.Serialization;
namespace ZentaTra {
    internal sealed partial class WpfMainWindow : Window {
        /// <summary>
        /// Builds the address overlay from the current split object. Toggle, mode and list edits
        /// stay in local controls until the save handler copies them back, so closing the overlay
        /// without saving leaves split unchanged for the enabled flag, mode and entries. The body
        /// is a StackPanel the code takes from the overlay's Tag.
        /// </summary>
        void OpenPrivacy(){var o=Overlay("Раздельное туннелирование",690,true);var b=(StackPanel)o.Tag;var row=new Grid();row.ColumnDefinitions.Add(new ColumnDefinition{Width=new GridLength(46)});row.ColumnDefinitions.Add(new ColumnDefinition());row.ColumnDefinitions.Add(new ColumnDefinition{Width=new GridLength(52)});
            var icon=Box(SplitQuickIcon(28,split.Enabled),B("#183458"),new CornerRadius(11),new Thickness(3));icon.Width=34;icon.Height=34;row.Children.Add(icon);
            // The label under the title follows the toggle live through Checked and Unchecked. It
            // does not touch split.Enabled; only Save reads enabled.IsChecked.
            var text=new StackPanel{VerticalAlignment=VerticalAlignment.Center};text.Children.Add(T("Раздельное туннелирование",13,Text,FontWeights.SemiBold));var enabledLabel=T(split.Enabled?"Включено":"Выключено",10.5,Muted);enabledLabel.Margin=new Thickness(0,3,0,0);text.Children.Add(enabledLabel);Grid.SetColumn(text,1);row.Children.Add(text);var enabled=Toggle(split.Enabled);enabled.Checked+=delegate{enabledLabel.Text="Включено";};enabled.Unchecked+=delegate{enabledLabel.Text="Выключено";};Grid.SetColumn(enabled,2);row.Children.Add(enabled);var mainCard=Box(row,Card2,new CornerRadius(18),new Thickness(12,11,8,11));mainCard.Margin=new Thickness(0,14,0,12);b.Children.Add(mainCard);
            // The chosen mode is kept in modeButton.Tag as "bypass" or "only". Any stored mode
            // other than "bypass" is shown and saved as "only".
            string onlyMode="Только адреса из списка открываются через VPN";string bypassMode="Адреса из списка открываются в обход VPN";var modeButton=Btn("",Card2,null,48);modeButton.Content=PickerContent(split.Mode=="bypass"?bypassMode:onlyMode,12);modeButton.Tag=split.Mode=="bypass"?"bypass":"only";modeButton.HorizontalContentAlignment=HorizontalAlignment.Stretch;modeButton.Padding=new Thickness(14,0,10,0);modeButton.FontWeight=FontWeights.Normal;modeButton.FontSize=12;
            // The popup lists the two modes. Picking one sets the button content and Tag and
            // closes the popup. Its width is copied from the button once, on Loaded, so it does
            // not follow later resizes. StaysOpen=false closes it on an outside click, and Save
            // also closes it explicitly.
            var modePopup=new Popup{Placement=PlacementMode.Bottom,PlacementTarget=modeButton,VerticalOffset=6,StaysOpen=false,AllowsTransparency=true,PopupAnimation=PopupAnimation.Fade};var modeItems=new StackPanel();Action<string,string> addMode=delegate(string value,string label){var item=Btn(label,Card2,null,42);item.Padding=new Thickness(13,0,12,0);item.FontSize=12;item.HorizontalContentAlignment=HorizontalAlignment.Left;item.Click+=delegate{modeButton.Content=PickerContent(label,12);modeButton.Tag=value;modePopup.IsOpen=false;};modeItems.Children.Add(item);};addMode("only",onlyMode);addMode("bypass",bypassMode);var modeCard=Box(modeItems,B("#0C1628"),new CornerRadius(14),new Thickness(5));modeCard.BorderBrush=B("#304363");modeCard.BorderThickness=new Thickness(1);modeCard.Effect=new System.Windows.Media.Effects.DropShadowEffect{Color=Colors.Black,BlurRadius=20,ShadowDepth=6,Opacity=0.5};modePopup.Child=modeCard;modeButton.Loaded+=delegate{modePopup.Width=modeButton.ActualWidth;};modeButton.Click+=delegate{modePopup.IsOpen=!modePopup.IsOpen;};var modeStack=new Grid();modeStack.Children.Add(modeButton);modeStack.Children.Add(modePopup);b.Children.Add(modeStack);
            // Entries are stored as one string separated by line breaks. Example: "a.com\r\n\r\n
            // A.com \nb.net" gives ["a.com", "b.net"]. Blank lines are dropped, each entry is
            // trimmed, and duplicates that differ only in case keep their first spelling. A null
            // Entries gives an empty list.
            var values=new ObservableCollection<string>((split.Entries??"").Split(new[]{'\r','\n'},StringSplitOptions.RemoveEmptyEntries).Select(x=>x.Trim()).Distinct(StringComparer.OrdinalIgnoreCase));
            // First item style. It is replaced by listItemStyle further down, so only the later
            // style takes effect.
            var itemStyle=new Style(typeof(ListBoxItem));itemStyle.Setters.Add(new Setter(Control.PaddingProperty,new Thickness(12,9,12,9)));itemStyle.Setters.Add(new Setter(Control.HorizontalContentAlignmentProperty,HorizontalAlignment.Stretch));itemStyle.Setters.Add(new Setter(Control.BackgroundProperty,Brushes.Transparent));itemStyle.Setters.Add(new Setter(Control.BorderThicknessProperty,new Thickness(0)));
            var hot=new Trigger{Property=ListBoxItem.IsSelectedProperty,Value=true};hot.Setters.Add(new Setter(Control.BackgroundProperty,Card2));itemStyle.Triggers.Add(hot);
            var list=new ListBox{Height=250,Background=B("#0C1628"),Foreground=Text,BorderThickness=new Thickness(0),ItemsSource=values,FontSize=14,Margin=new Thickness(0,12,0,10),Padding=new Thickness(6),ItemContainerStyle=itemStyle};
            list.Resources[typeof(ScrollBar)]=DarkScrollBarStyle();
            // Virtualization keeps long address lists cheap to scroll. Horizontal scrolling is
            // off, so long entries are clipped rather than widening the list.
            list.SetValue(ScrollViewer.VerticalScrollBarVisibilityProperty,ScrollBarVisibility.Auto);list.SetValue(ScrollViewer.HorizontalScrollBarVisibilityProperty,ScrollBarVisibility.Disabled);VirtualizingPanel.SetIsVirtualizing(list,true);b.Children.Add(Box(list,B("#0C1628"),new CornerRadius(14),new Thickness(0)));
            // The list actions and Save are the handlers of SplitTunnelPage; the address list
            // itself is only written on Save.
            var actions=new UniformGrid{Columns=4,Margin=new Thickness(-3,0,-3,10)};var page=new SplitTunnelPage{owner=this,enabled=enabled,modeButton=modeButton,modePopup=modePopup,values=values,list=list};var remove=Btn("Удалить",Card2,page.RemoveSelected,38);var import=Btn("Импорт",Card2,page.ImportEntries,38);var export=Btn("Экспорт",Card2,page.ExportEntries,38);var clear=Btn("Очистить",Card2,page.ClearEntries,38);page.remove=remove;page.clear=clear;
            foreach(var x in new[]{remove,import,export,clear}){x.Margin=new Thickness(3,0,3,0);actions.Children.Add(x);}b.Children.Add(actions);var addRow=new Grid();addRow.ColumnDefinitions.Add(new ColumnDefinition());addRow.ColumnDefinitions.Add(new ColumnDefinition{Width=new GridLength(54)});var input=new TextBox{Height=44,Background=Brushes.Transparent,Foreground=Text,BorderThickness=new Thickness(0),Padding=new Thickness(13,10,13,8),FontSize=14};var inputBox=Box(input,Card2,new CornerRadius(13),new Thickness(0));inputBox.Margin=new Thickness(0,0,10,0);var add=IconButton("M7.5,2 L7.5,13 M2,7.5 L13,7.5",Mint,Bg,44,delegate{string v=(input.Text??"").Trim();if(Regex.IsMatch(v,"^https?://",RegexOptions.IgnoreCase))v=new Uri(v).Host;if(Regex.IsMatch(v,@"^\d{1,3}\.\d{1,3}\.\d{1,3}\.\d{1,3}$",RegexOptions.IgnoreCase))v+="/32";if(v.Length>0&&!values.Contains(v))values.Add(v);input.Clear();input.Focus();});Grid.SetColumn(add,1);addRow.Children.Add(inputBox);addRow.Children.Add(add);b.Children.Add(addRow);var save=Btn("Сохранить настройки",Mint,delegate(object s,RoutedEventArgs e){modePopup.IsOpen=false;page.Save(s,e);},46);save.Margin=new Thickness(0,14,0,0);b.Children.Add(save);var apps=Btn("Обход VPN для приложений",Card2,delegate{OpenApplicationSplit();},40);apps.Margin=new Thickness(0,10,0,0);b.Children.Add(apps);
            // The second styling pass. The cast assumes Box made a Border the list's parent; any
            // other parent type makes the cast throw.
            mainCard.CornerRadius=new CornerRadius(12);mainCard.Background=B("#152238");icon.Background=B("#1B3047");icon.CornerRadius=new CornerRadius(9);modeButton.Height=42;modeButton.Template=ButtonTemplate(10);modeButton.Background=B("#111E32");modeButton.BorderBrush=B("#2A3C55");modeButton.BorderThickness=new Thickness(1);var listHost=(Border)list.Parent;listHost.Background=B("#091322");listHost.BorderBrush=B("#283A52");listHost.BorderThickness=new Thickness(1);listHost.CornerRadius=new CornerRadius(12);listHost.Margin=new Thickness(0,12,0,8);
            list.Background=Brushes.Transparent;list.Height=242;list.Margin=new Thickness(0);list.Padding=new Thickness(3,2,3,2);list.FontSize=13;list.Resources[SystemParameters.VerticalScrollBarButtonHeightKey]=60d;
            // This template draws items as rounded borders and ignores the default selection
            // chrome. That is why the background triggers show hover and selection. The scrollbar
            // XAML keeps a SCROLL_COLOR placeholder that is replaced with a theme-dependent colour
            // before parsing. IsDirectionReversed puts the minimum at the top of the vertical
            // track. The transparent repeat buttons still page up and down when clicked.
            var listItemStyle=new Style(typeof(ListBoxItem));listItemStyle.Setters.Add(new Setter(FrameworkElement.HeightProperty,34.0));listItemStyle.Setters.Add(new Setter(Control.PaddingProperty,new Thickness(10,0,10,0)));listItemStyle.Setters.Add(new Setter(Control.HorizontalContentAlignmentProperty,HorizontalAlignment.Stretch));listItemStyle.Setters.Add(new Setter(Control.VerticalContentAlignmentProperty,VerticalAlignment.Center));listItemStyle.Setters.Add(new Setter(Control.BackgroundProperty,Brushes.Transparent));listItemStyle.Setters.Add(new Setter(Control.TemplateProperty,XamlReader.Parse("<ControlTemplate xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation' TargetType='ListBoxItem'><Border Background='{TemplateBinding Background}' CornerRadius='6' Padding='{TemplateBinding Padding}'><ContentPresenter VerticalAlignment='Center'/></Border></ControlTemplate>")));listItemStyle.Triggers.Add(new Trigger{Property=UIElement.IsMouseOverProperty,Value=true,Setters={new Setter(Control.BackgroundProperty,B("#14233A"))}});var listSelected=new Trigger{Property=ListBoxItem.IsSelectedProperty,Value=true};listSelected.Setters.Add(new Setter(Control.BackgroundProperty,B("#1C3C46")));listSelected.Setters.Add(new Setter(Control.ForegroundProperty,Mint));listItemStyle.Triggers.Add(listSelected);list.ItemContainerStyle=listItemStyle;list.Resources[typeof(ScrollBar)]=XamlReader.Parse("<Style xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation' xmlns:x='http://schemas.microsoft.com/winfx/2006/xaml' TargetType='{x:Type ScrollBar}'><Setter Property='MinWidth' Value='0'/><Setter Property='Template'><Setter.Value><ControlTemplate TargetType='{x:Type ScrollBar}'><Grid Background='Transparent' Margin='0,3'><Track x:Name='PART_Track' IsDirectionReversed='True'><Track.DecreaseRepeatButton><RepeatButton Command='{x:Static ScrollBar.PageUpCommand}' Opacity='0'/></Track.DecreaseRepeatButton><Track.Thumb><Thumb MinHeight='30'><Thumb.Template><ControlTemplate TargetType='{x:Type Thumb}'><Border Width='6' Background='SCROLL_COLOR' CornerRadius='3' HorizontalAlignment='Center'/></ControlTemplate></Thumb.Template></Thumb></Track.Thumb><Track.IncreaseRepeatButton><RepeatButton Command='{x:Static ScrollBar.PageDownCommand}' Opacity='0'/></Track.IncreaseRepeatButton></Track></Grid></ControlTemplate></Setter.Value></Setter></Style>".Replace("SCROLL_COLOR",lightTheme?"#75867A":"#668476"));
            // Remove and Clear get a different hover palette from Import and Export. Any change to
            // values or to the selection updates Remove and Clear; it runs once here too so the
            // initial state matches the list.
            foreach(var x in new[]{remove,import,export,clear}){x.Height=32;x.FontSize=12;x.FontWeight=FontWeights.Normal;x.Padding=new Thickness(3,0,3,0);x.Template=ButtonTemplate(8);x.Background=B("#17263B");}foreach(var x in new[]{remove,import,export,clear}){bool warn=x==remove||x==clear;AnimatePrivacyButton(x,"#17263B",warn?"#382631":"#193C38","#C4CFDF",warn?"#F095A0":"#89D4BB");}page.updateActions=page.UpdateActions;list.SelectionChanged+=page.SelectionChanged;values.CollectionChanged+=page.ValuesChanged;page.updateActions();
            // The placeholder sits in the same grid cell as the TextBox. It is not hit-testable,
            // so clicks reach the input. It hides on focus and comes back on blur only when the
            // text is empty. Add starts disabled and dimmed, and InputChanged runs on each keystroke.
            // Enter raises Click only while Add is enabled, so Enter and the button follow the
            // same rule.
            input.Height=38;input.FontSize=12;input.Padding=new Thickness(10,9,8,7);inputBox.Background=B("#091322");inputBox.CornerRadius=new CornerRadius(9);inputBox.BorderBrush=B("#30445D");inputBox.BorderThickness=new Thickness(1);var inputStack=new Grid();inputBox.Child=inputStack;inputStack.Children.Add(input);var placeholder=T("Домен, IP или подсеть",12,Muted);placeholder.IsHitTestVisible=false;placeholder.Margin=new Thickness(10,0,0,0);placeholder.VerticalAlignment=VerticalAlignment.Center;inputStack.Children.Add(placeholder);page.input=input;page.add=add;page.placeholder=placeholder;input.TextChanged+=page.InputChanged;add.IsEnabled=false;add.Opacity=.45;input.GotKeyboardFocus+=delegate{placeholder.Visibility=Visibility.Collapsed;};input.LostKeyboardFocus+=delegate{placeholder.Visibility=string.IsNullOrEmpty(input.Text)?Visibility.Visible:Visibility.Collapsed;};input.KeyDown+=delegate(object s,KeyEventArgs e){if(e.Key==Key.Enter&&add.IsEnabled)add.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));};
            // The column shrinks to match the smaller 38-pixel button. The content is swapped for
            // a line icon of the same plus path.
            addRow.ColumnDefinitions[1].Width=new GridLength(38);add.Width=add.Height=38;add.Template=ButtonTemplate(9);add.Background=B("#1A3B40");add.Content=LineIcon("M7.5,2 L7.5,13 M2,7.5 L13,7.5",14,Mint);add.ToolTip="Добавить адрес";
            save.Height=40;save.FontSize=13;save.Template=ButtonTemplate(10);save.Margin=new Thickness(0,12,0,0);enabled.Template=ToggleTemplate(true);save.BorderThickness=new Thickness(1);save.BorderBrush=B("#376F60");AnimatePrivacyButton(save,"#254D43","#306353","#C4E5DA","#E0F4EB");}
        /// <summary>
        /// Builds the program bypass overlay from freshly loaded ApplicationSplitStore settings.
        /// Unlike the address overlay, list changes are persisted at once through
        /// PersistApplicationSplitSettings; Save validates them through SplitSave.
        /// </summary>
        void OpenApplicationSplit(){var settings=ApplicationSplitStore.Load();var o=Overlay("Обход VPN для приложений",570,false);var b=(StackPanel)o.Tag;var hint=T("Выбранные программы подключаются напрямую. Остальные продолжают работать по правилам адресов и IP.",12,Muted);hint.TextWrapping=TextWrapping.Wrap;hint.Margin=new Thickness(0,2,0,15);b.Children.Add(hint);var enabled=Toggle(settings.Enabled);
            var toggle=new Grid{Margin=new Thickness(0,0,0,12)};toggle.ColumnDefinitions.Add(new ColumnDefinition());toggle.ColumnDefinitions.Add(new ColumnDefinition{Width=new GridLength(58)});toggle.Children.Add(T("Обходить VPN для выбранных программ",12,Text,FontWeights.SemiBold));Grid.SetColumn(enabled,1);toggle.Children.Add(enabled);b.Children.Add(Box(toggle,Card2,new CornerRadius(12),new Thickness(12)));
            // Stored programs are split on line breaks and de-duplicated without regard to case.
            // Entries are not trimmed here.
            var values=new ObservableCollection<string>((settings.Applications??"").Split(new[]{'\r','\n'},StringSplitOptions.RemoveEmptyEntries).Distinct(StringComparer.OrdinalIgnoreCase));
            var list=new ListBox{Height=165,ItemsSource=values,Background=Card2,Foreground=Text,BorderThickness=new Thickness(0),FontSize=12,Padding=new Thickness(6),Margin=new Thickness(0,4,0,10)};list.Resources[typeof(ScrollBar)]=DarkScrollBarStyle();list.SetValue(ScrollViewer.VerticalScrollBarVisibilityProperty,ScrollBarVisibility.Auto);b.Children.Add(Box(list,Card2,new CornerRadius(12),new Thickness(0)));
            // Each picked file is reduced to an identity by ApplicationSplitStore.Identity. Empty
            // identities and exact duplicates are skipped. Settings are persisted only if the
            // dialog returns true, so cancelling changes nothing.
            var actions=new Grid();actions.ColumnDefinitions.Add(new ColumnDefinition());actions.ColumnDefinitions.Add(new ColumnDefinition());var add=Btn("Добавить .exe",Card2,delegate{var dialog=new Microsoft.Win32.OpenFileDialog{Filter="Программа Windows|*.exe|Все файлы|*.*",Multiselect=true,Title="Добавить приложения в обход VPN"};if(dialog.ShowDialog()==true){foreach(var path in dialog.FileNames){string id=ApplicationSplitStore.Identity(path);if(id.Length>0&&!values.Contains(id))values.Add(id);}PersistApplicationSplitSettings(enabled,values);SyncPrivacyChoice();}},40);var remove=Btn("Удалить",Card2,delegate{list.SelectedItems.Cast<string>().ToList().ForEach(value=>values.Remove(value));PersistApplicationSplitSettings(enabled,values);SyncPrivacyChoice();},40);add.Margin=new Thickness(0,0,5,0);remove.Margin=new Thickness(5,0,0,0);Grid.SetColumn(remove,1);actions.Children.Add(add);actions.Children.Add(remove);b.Children.Add(actions);var save=Btn("Сохранить настройки",Mint,delegate{SplitSave(enabled,values);},42);save.Margin=new Thickness(0,14,0,0);b.Children.Add(save);}
        void PersistApplicationSplitSettings(CheckBox enabled,IEnumerable<string> values){ApplicationSplitStore.Save(new ApplicationSplitSettings{Enabled=enabled.IsChecked==true,Applications=string.Join(Environment.NewLine,values)});}
        /// <summary>
        /// Gives the button its own two brushes and animates their Color over 160 ms on hover. The
        /// values from C are held as the normal and hover states. A disabled button never animates
        /// into hover, and disabling a button returns it to normal colours. A new animation on the
        /// same property replaces the one running, so fast mouse movement does not stack effects.
        /// </summary>
        static void AnimatePrivacyButton(Button button,string background,string hoverBackground,string foreground,string hoverForeground){var normal=C(background);var active=C(hoverBackground);var text=C(foreground);var activeText=C(hoverForeground);var fill=new SolidColorBrush(normal);var ink=new SolidColorBrush(text);button.Background=fill;button.Foreground=ink;Action<bool> animate=delegate(bool hovered){var duration=TimeSpan.FromMilliseconds(160);fill.BeginAnimation(SolidColorBrush.ColorProperty,new System.Windows.Media.Animation.ColorAnimation(hovered?active:normal,duration));ink.BeginAnimation(SolidColorBrush.ColorProperty,new System.Windows.Media.Animation.ColorAnimation(hovered?activeText:text,duration));};button.MouseEnter+=delegate{if(button.IsEnabled)animate(true);};button.MouseLeave+=delegate{animate(false);};button.IsEnabledChanged+=delegate{if(!button.IsEnabled)animate(false);};}
        /// <summary>
        /// Reads a value as a string with a fallback. The fallback is returned for a null
        /// dictionary, a missing key, a null value, or a value whose string form is empty. Example:
        /// {"location": ""} with fallback "x" returns "x".
        /// </summary>
        static string V(Dictionary<string,object> d,string key,string fallback){object v;return d!=null&&d.TryGetValue(key,out v)&&v!=null&&Convert.ToString(v)!=""?Convert.ToString(v):fallback;}
        /// <summary>
        /// Normalizes the availability field. Example: " Available " becomes "available". A missing
        /// field becomes "unknown".
        /// </summary>
        static string Availability(Dictionary<string,object> server){return V(server,"availability","unknown").Trim().ToLowerInvariant();}
        /// <summary>
        /// Only "available", "unavailable" and "degraded" get their own labels. Every other state,
        /// including "unknown", shows the "being clarified" text.
        /// </summary>
        static string AvailabilityLabel(Dictionary<string,object> server){string state=Availability(server);return state=="available"?"●  Сервер доступен":state=="unavailable"?"●  Сервер временно недоступен":state=="degraded"?"●  Сервер работает нестабильно":"●  Статус сервера уточняется";}
        /// <summary>
        /// Uses the same state mapping as AvailabilityLabel, so the colour and the text always
        /// agree. Unknown states use Muted.
        /// </summary>
        static Brush AvailabilityColor(Dictionary<string,object> server){string state=Availability(server);return state=="available"?Mint:state=="unavailable"?B("#FF7183"):state=="degraded"?Orange:Muted;}
        /// <summary>
        /// Returns false for VLESS servers and for servers whose route cannot be worked out. In
        /// that case both outputs stay empty. The country comes from RouteNamePattern group 1 on
        /// the location, or on the label when location is empty. Failing that, it comes from a few
        /// known server tokens; both "russia_sweden" and "russia_sweden_y" map to Sweden. The flag
        /// code stays empty when RouteFlagCodes has no entry, but the method still returns true.
        /// </summary>
        static bool RoutePresentation(Dictionary<string,object> server,out string name,out string flagCode){name="";flagCode="";if(VlessProfile.IsVless(server))return false;string location=V(server,"location","").Trim();if(location=="")location=V(server,"label","").Trim();var match=RouteNamePattern.Match(location);string country;if(match.Success)country=match.Groups[1].Value.Trim();else{string token=V(server,"server","").Trim();if(string.Equals(token,"russia_france",StringComparison.OrdinalIgnoreCase))country="Франция";else if(string.Equals(token,"russia_latvia",StringComparison.OrdinalIgnoreCase))country="Латвия";else if(string.Equals(token,"russia_sweden_y",StringComparison.OrdinalIgnoreCase)||string.Equals(token,"russia_sweden",StringComparison.OrdinalIgnoreCase))country="Швеция";else return false;}name="Россия → "+country;string code;if(RouteFlagCodes.TryGetValue(country,out code))flagCode=code;return true;}
        /// <summary>
        /// A route name wins when RoutePresentation succeeds. Otherwise the label, then the server
        /// field, then "Server" is lowercased and mapped through a Russian and English country
        /// table to an English name. Unmatched text is title-cased. Example: "united kingdom" gives
        /// "United Kingdom", and an empty label with server "germany" gives "Germany".
        /// </summary>
        static string Country(Dictionary<string,object> s){string route,flag;if(RoutePresentation(s,out route,out flag))return route;string t=V(s,"label",V(s,"server","Server")).Trim().ToLowerInvariant();var m=new Dictionary<string,string>{{"польша","Poland"},{"poland","Poland"},{"германия","Germany"},{"germany","Germany"},{"чехия","Czechia"},{"czech","Czechia"},{"czechia","Czechia"},{"швеция","Sweden"},{"sweden","Sweden"},{"финляндия","Finland"},{"finland","Finland"},{"латвия","Latvia"},{"latvia","Latvia"},{"нидерланды","Netherlands"},{"netherlands","Netherlands"},{"эстония","Estonia"},{"estonia","Estonia"},{"сша","USA"},{"usa","USA"},{"united states","USA"},{"румыния","Romania"},{"romania","Romania"},{"франция","France"},{"france","France"},{"россия","Russia"},{"russia","Russia"}};string v;return m.TryGetValue(t,out v)?v:System.Globalization.CultureInfo.InvariantCulture.TextInfo.ToTitleCase(t);}
        /// <summary>
        /// A non-empty key_code is shown uppercased in front of the server name. Example: "de1"
        /// gives "DE1 · " followed by ServerName(s).
        /// </summary>
        string Display(Dictionary<string,object> s){var route=V(s,"key_code","");return route!=""?route.ToUpperInvariant()+" · "+ServerName(s):ServerName(s);}
        /// <summary>
        /// Fallback chain: key_code, then id, then label, then a fixed default name. Each step
        /// skips values that are missing or empty.
        /// </summary>
        static string TunnelName(Dictionary<string,object> s){return V(s,"key_code",V(s,"id",V(s,"label","ZentaTra")));}
        static bool IsHomeProtocolLayout(Grid x) { return x.Name=="HomeProtocolLayout"; }
        /// <summary>
        /// On SourceInitialized the native window exists. The title bar theme is applied before the
        /// window is fitted to its screen.
        /// </summary>
        void HandleSourceInitialized(object s,EventArgs e) { ApplyTitleBarTheme(); InitializeWindowBounds(); } void HandleRestoreRequested(object s,EventArgs e) { RestoreWindow(); }
    }
}
