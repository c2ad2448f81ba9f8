/*
 * Builds the home screen's per-protocol server cards and keeps their sort settings.
 * HomeProtocolGroup assembles a card's header buttons and a height-capped scroll list. While a
 * manual-order draft is open for the current protocol view, the list holds drag rows; otherwise it
 * holds rows from HomeServerRow. Every sort, select or save action first changes settings, the
 * selection or the draft, then calls Home() to rebuild the screen. The draft lives in
 * homeOrderDraft and homeDraftProtocol until SaveHomeDraft persists it or Cancel clears it.
 * Context menus reuse XAML-parsed templates and item styles cached per theme, and HomeSortCountry
 * with HomeCountryFromName reduces a row to a canonical country name.
 */
using System;
using System.Globalization;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Sockets;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Automation;
using System.Windows.Data;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Web.Script.Serialization;
using Forms = System.Windows.Forms;
#pragma warning disable IDE0060, IDE0060

namespace ZentaTra {
    internal sealed partial class WpfMainWindow : System.Windows.Window {
        /// <summary>
        /// Builds one protocol's card. Reordering holds only when the draft was started for the
        /// currently viewed protocol, so a draft for another view leaves this card in normal mode.
        /// Every entry must carry an "_rs_id" key, because the Dictionary indexer throws when it is
        /// missing.
        /// </summary>
        private Border HomeProtocolGroup(string name, string subtitle, List<Dictionary<string, object>> entries, bool awg, double rowHeight) {
            DockPanel root = new DockPanel();
            Grid header = new Grid {
                Height = 32,
                Margin = new Thickness(3, 0, 2, 0)
            };
            // The first column takes the remaining width for the subtitle; the fixed columns hold
            // the refresh, ping and sort buttons.
            header.ColumnDefinitions.Add(new ColumnDefinition());
            header.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(28) });
            header.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(28) });
            header.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(34) });
            // The subtitle trims with an ellipsis instead of wrapping, so the full text is kept in
            // the tooltip.
            TextBlock subtitleBlock = T(subtitle, 13, Muted, System.Windows.FontWeights.SemiBold);
            subtitleBlock.Name = "HomeAccessSummary";
            subtitleBlock.VerticalAlignment = System.Windows.VerticalAlignment.Center;
            subtitleBlock.TextWrapping = System.Windows.TextWrapping.NoWrap;
            subtitleBlock.TextTrimming = System.Windows.TextTrimming.CharacterEllipsis;
            subtitleBlock.ToolTip = subtitle;
            subtitleBlock.Margin = new Thickness(0, 0, 5, 0);
            header.Children.Add(subtitleBlock);
            Button refreshProtocol = IconButton("M17,6 A7,7 0 1 0 17,14 M17,2 L17,7 L12,7",
                System.Windows.Media.Brushes.Transparent, Muted, 25);
            refreshProtocol.ToolTip = "Обновить " + name + " с сайта";
            // The async handler returns void, so this catch is what keeps sync failures from
            // escaping to the dispatcher. One catalog refresh brings both AWG keys and VLESS
            // subscriptions.
            refreshProtocol.Click += async delegate {
                try {
                    await RefreshHomeCatalog();
                } catch (Exception ex) { AccountErrorMessage(ex); }
            };
            Grid.SetColumn(refreshProtocol, 1);
            header.Children.Add(refreshProtocol);
            Button ping = IconButton("M2,13 A8,8 0 1 1 18,13 M10,11 L15,5 M4,9 L5,9 M10,3 L10,4 M16,9 L15,9",
                System.Windows.Media.Brushes.Transparent, Muted, 25);
            ping.ToolTip = "Проверить пинг " + name;
            // The ping check gets the same entries list this card is built from, plus the button
            // itself.
            ping.Click += delegate(object s, System.Windows.RoutedEventArgs e) { _ = PingProtocolServers(entries, ping); };
            Grid.SetColumn(ping, 2);
            header.Children.Add(ping);
            // In manual-order mode the refresh and ping buttons are collapsed and no sort button
            // is created, so only the drag list and the Cancel and Done buttons act on the card.
            bool reordering = homeOrderDraft != null && homeDraftProtocol == homeProtocolView;
            if (reordering) {
                subtitleBlock.Text = "Ручной порядок";
                refreshProtocol.Visibility = System.Windows.Visibility.Collapsed;
                ping.Visibility = System.Windows.Visibility.Collapsed;
            } else {
                Button sort = IconButton("M5,17 L5,3 M2,6 L5,3 L8,6 M13,3 L13,17 M10,14 L13,17 L16,14",
                    System.Windows.Media.Brushes.Transparent, Muted, 25);
                sort.ToolTip = "Сортировка";
                AutomationProperties.SetName(sort, "Сортировка");
                Grid.SetColumn(sort, 3);
                header.Children.Add(sort);
                // Uses the checkable item style so the current mode shows a check mark.
                ContextMenu sortMenu = HomeContextMenu(true);
                sortMenu.Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom;
                sort.ContextMenu = sortMenu;
                string sortMode = HomeSortMode();
                // The date option is offered only on AWG cards, matching HomeSortMode, which
                // accepts "date" only when the protocol view is "awg".
                if (awg) {
                    MenuItem byDate = new MenuItem {
                        Header = "По дате выдачи", IsCheckable = true,
                        IsChecked = sortMode == "date"
                    };
                    byDate.Click += delegate { SaveHomeSortMode("date"); };
                    sortMenu.Items.Add(byDate);
                }
                MenuItem byAlphabet = new MenuItem {
                    Header = "По алфавиту", IsCheckable = true,
                    IsChecked = sortMode == "alphabet"
                };
                byAlphabet.Click += delegate { SaveHomeSortMode("alphabet"); };
                sortMenu.Items.Add(byAlphabet);
                MenuItem manual = new MenuItem { Header = "Ручной порядок" };
                // Starts a draft from the saved order merged with the ids now listed, then
                // rebuilds so this card re-renders in reordering mode.
                manual.Click += delegate {
                    homeDraftProtocol = homeProtocolView;
                    homeOrderDraft = MergeHomeOrder(HomeSavedOrder(),
                        entries.Select(e => e["_rs_id"].ToString()));
                    Home();
                };
                sortMenu.Items.Add(manual);
                // A ContextMenu lives in its own visual tree and does not inherit the button's
                // DataContext, so the DataContext is copied before opening; a left click opens the
                // menu below the button.
                sort.Click += delegate(object s, System.Windows.RoutedEventArgs e) {
                    sort.ContextMenu.DataContext = sort.DataContext;
                    sort.ContextMenu.IsOpen = true;
                };
            }

            // Dock order matters: the header and hint dock to the top, the actions bar docks to
            // the bottom, and listScroll is added last so it fills whatever height remains.
            DockPanel.SetDock(header, Dock.Top);
            root.Children.Add(header);

            if (reordering) {
                TextBlock hint = T("Перетащите ключ за ручку слева", 11, Muted);
                hint.Margin = new Thickness(3, 0, 0, 4);
                DockPanel.SetDock(hint, Dock.Top);
                root.Children.Add(hint);
            }

            StackPanel list = new StackPanel();
            // With no entries only this message is shown; the sort loop below then adds nothing.
            if (entries.Count == 0) {
                TextBlock empty = T(awg ? "Выданных AWG-ключей пока нет" : "Подписка появится после выдачи на сайте", 11, Muted);
                empty.Margin = new Thickness(5, 10, 5, 10);
                list.Children.Add(empty);
            }
            // Each rebuild reconciles the draft with the current entries: ids that vanished are
            // dropped and new ones are appended, so the draft only names rows that are shown.
            if (reordering) {
                homeOrderDraft = MergeHomeOrder(homeOrderDraft,
                    entries.Select(entry => entry["_rs_id"].ToString()));
            }
            // Reordering always sorts manually by the draft; otherwise the saved mode and saved
            // order apply, with "_rs_id" as each entry's key.
            foreach (var server in SortHomeEntries(entries, awg,
                    reordering ? "manual" : HomeSortMode(),
                    reordering ? homeOrderDraft : HomeSavedOrder(),
                    entry => entry["_rs_id"].ToString())) {
                list.Children.Add(reordering
                    ? HomeDragRow(server, awg, rowHeight)
                    : HomeServerRow(server, awg, rowHeight));
            }

            // MaxHeight caps the viewport at five rows; for example, a rowHeight of 48 allows 240
            // pixels before the scroll bar appears.
            double visibleRows = 5;
            // CanContentScroll false makes scrolling pixel-based, so the offsets kept in
            // homeScrollOffsets are pixel values.
            ScrollViewer listScroll = new ScrollViewer {
                Name = "HomeServerScroll", Content = list,
                MaxHeight = rowHeight * visibleRows,
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
                PanningMode = PanningMode.VerticalOnly,
                CanContentScroll = false
            };
            listScroll.Resources[typeof(System.Windows.Controls.Primitives.ScrollBar)] =
                DarkScrollBarStyle();
            // Replacement template with a thin vertical bar whose Value is bound one-way to
            // VerticalOffset, so the bar follows the content. The template is parsed again for
            // every card.
            listScroll.Template = (ControlTemplate)System.Windows.Markup.XamlReader.Parse(
                "<ControlTemplate xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation' xmlns:x='http://schemas.microsoft.com/winfx/2006/xaml' TargetType='{x:Type ScrollViewer}'><Grid><Grid.ColumnDefinitions><ColumnDefinition/><ColumnDefinition Width='Auto'/></Grid.ColumnDefinitions><ScrollContentPresenter x:Name='PART_ScrollContentPresenter' Content='{TemplateBinding Content}' CanContentScroll='False'/><ScrollBar x:Name='PART_VerticalScrollBar' Grid.Column='1' Width='5' MinWidth='0' Margin='3,3,0,3' Minimum='0' Maximum='{TemplateBinding ScrollableHeight}' ViewportSize='{TemplateBinding ViewportHeight}' Value='{Binding VerticalOffset, RelativeSource={RelativeSource TemplatedParent}, Mode=OneWay}' Visibility='{TemplateBinding ComputedVerticalScrollBarVisibility}'/></Grid></ControlTemplate>");
            double savedScroll;
            // The offset from the previous build of the same card, keyed by name, is restored once
            // the viewer loads; savedScroll is captured at build time. ScrollChanged records every
            // later move, including this restore.
            if (homeScrollOffsets.TryGetValue(name, out savedScroll)) {
                listScroll.Loaded += delegate { listScroll.ScrollToVerticalOffset(savedScroll); };
            }
            listScroll.ScrollChanged += delegate(object sender, ScrollChangedEventArgs e) {
                homeScrollOffsets[name] = e.VerticalOffset;
            };
            if (reordering) {
                StackPanel actions = new StackPanel {
                    Orientation = Orientation.Horizontal,
                    HorizontalAlignment = System.Windows.HorizontalAlignment.Right,
                    Margin = new Thickness(0, 8, 0, 0)
                };
                // Cancel drops the draft without saving and rebuilds; Done persists the draft
                // through SaveHomeDraft.
                Button cancel = Btn("Отмена", Card2, delegate {
                        homeOrderDraft = null;
                        homeDraftProtocol = null;
                        Home();
                    }, 32);
                cancel.Padding = new Thickness(12, 0, 12, 0);
                actions.Children.Add(cancel);
                Button done = Btn("Готово", Mint, delegate { SaveHomeDraft(); }, 32);
                // Done's text colour follows the theme.
                done.Foreground = lightTheme ? System.Windows.Media.Brushes.White : B("#102019");
                done.Margin = new Thickness(7, 0, 0, 0);
                done.Padding = new Thickness(12, 0, 12, 0);
                actions.Children.Add(done);
                DockPanel.SetDock(actions, Dock.Bottom);
                root.Children.Add(actions);
            }
            root.Children.Add(listScroll);
            // The card's shadow colour and opacity follow the theme.
            Border panel = Box(root, Card, new CornerRadius(15), new Thickness(9,8,7,8));
            panel.Effect = new DropShadowEffect {
                Color = lightTheme ? System.Windows.Media.Color.FromRgb(64, 86, 70) : System.Windows.Media.Colors.Black,
                BlurRadius = 15, ShadowDepth = 3, Opacity = lightTheme ? 0.12 : 0.25
            };
            return panel;
        }
        /// <summary>
        /// Returns a new menu on every call, but the template and styles are shared. The cache is
        /// keyed by theme: when lightTheme differs from the theme it was built for, all three
        /// cached objects are dropped so the next build uses the new colours.
        /// </summary>
        private ContextMenu HomeContextMenu(bool showChecks) {
            if (homeMenuCacheTheme != lightTheme) {
                homeMenuCacheTheme = lightTheme;
                homeMenuTemplate = null;
                homeMenuItemStyle = null;
                homeMenuCheckedItemStyle = null;
            }
            Style itemStyle = showChecks ? homeMenuCheckedItemStyle : homeMenuItemStyle;
            // Builds only the missing variant; the template is built if absent and is reused by
            // both variants.
            if (homeMenuTemplate == null || itemStyle == null) {
                BuildHomeMenuStyles(showChecks);
                itemStyle = showChecks ? homeMenuCheckedItemStyle : homeMenuItemStyle;
            }
            ContextMenu menu = new ContextMenu {
                Background = System.Windows.Media.Brushes.Transparent,
                Foreground = Text,
                Template = homeMenuTemplate,
                ItemContainerStyle = itemStyle
            };
            // The implicit MenuItem style in the menu's resources also reaches MenuItems nested
            // below the direct items.
            menu.Resources[typeof(MenuItem)] = itemStyle;
            return menu;
        }
        /// <summary>
        /// Static method that reads lightTheme and writes the shared cache fields. It chooses
        /// colours per theme and substitutes them into XAML text before parsing.
        /// </summary>
        private static void BuildHomeMenuStyles(bool showChecks) {
            string menuBg = lightTheme ? "#FCFCF6" : "#102019";
            string menuText = lightTheme ? "#19362D" : "#E8F1EB";
            string menuHover = lightTheme ? "#E9EDE5" : "#1B3328";
            string menuBorder = lightTheme ? "#D8DFD6" : "#294238";
            string checkColor = lightTheme ? "#235C45" : "#97E4BB";
            // The check column and its trigger are both present or both empty, because the trigger
            // targets the element named Check.
            string checkColumn = showChecks
                ? "<TextBlock x:Name='Check' Grid.Column='1' Text='✓' FontSize='14' Foreground='ACCENT' Margin='12,0,0,0' VerticalAlignment='Center' Visibility='Collapsed'/>"
                : "";
            string checkTrigger = showChecks
                ? "<Trigger Property='IsChecked' Value='True'><Setter TargetName='Check' Property='Visibility' Value='Visible'/></Trigger>"
                : "";
            // The uppercase words are placeholders. XamlReader.Parse needs the xmlns declarations
            // on the root element.
            string itemXaml =
                "<Style xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation' xmlns:x='http://schemas.microsoft.com/winfx/2006/xaml' TargetType='{x:Type MenuItem}'>\r\n" +
                "<Setter Property='Foreground' Value='FOREGROUND'/><Setter Property='FontSize' Value='13'/>\r\n" +
                "<Setter Property='Padding' Value='10,7,10,7'/><Setter Property='MinHeight' Value='34'/>\r\n" +
                "<Setter Property='Template'><Setter.Value><ControlTemplate TargetType='{x:Type MenuItem}'>\r\n" +
                "<Border x:Name='Row' Background='Transparent' CornerRadius='7' Padding='{TemplateBinding Padding}'>\r\n" +
                "<Grid><Grid.ColumnDefinitions><ColumnDefinition/><ColumnDefinition Width='Auto'/></Grid.ColumnDefinitions>\r\n" +
                "<ContentPresenter ContentSource='Header' RecognizesAccessKey='True' VerticalAlignment='Center'/>CHECK</Grid></Border>\r\n" +
                "<ControlTemplate.Triggers>\r\n" +
                "<Trigger Property='IsHighlighted' Value='True'><Setter TargetName='Row' Property='Background' Value='HOVER'/></Trigger>\r\n" +
                "<Trigger Property='IsKeyboardFocusWithin' Value='True'><Setter TargetName='Row' Property='Background' Value='HOVER'/></Trigger>\r\n" +
                "<Trigger Property='IsEnabled' Value='False'><Setter TargetName='Row' Property='Opacity' Value='0.45'/></Trigger>CHECKTRIGGER\r\n" +
                "</ControlTemplate.Triggers></ControlTemplate></Setter.Value></Setter></Style>";
            // Order matters here. CHECKTRIGGER is replaced before CHECK because CHECK is its
            // prefix and would otherwise leave "TRIGGER" text after the inserted check column.
            // ACCENT is replaced after CHECK because it occurs only inside that inserted column.
            itemXaml = itemXaml
                .Replace("CHECKTRIGGER", checkTrigger)
                .Replace("CHECK", checkColumn)
                .Replace("FOREGROUND", menuText)
                .Replace("HOVER", menuHover)
                .Replace("ACCENT", checkColor);
            string menuXaml =
                ("<ControlTemplate xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation' xmlns:x='http://schemas.microsoft.com/winfx/2006/xaml' TargetType='{x:Type ContextMenu}'>\r\n" +
                "<Border Background='BACKGROUND' BorderBrush='BORDER' BorderThickness='1' CornerRadius='11' Padding='4' SnapsToDevicePixels='True'><ItemsPresenter/></Border>\r\n" +
                "</ControlTemplate>").Replace("BACKGROUND", menuBg).Replace("BORDER", menuBorder);
            // The template is parsed only when absent, so one cached for the same theme is kept.
            if (homeMenuTemplate == null) {
                homeMenuTemplate = (ControlTemplate)System.Windows.Markup.XamlReader.Parse(menuXaml);
            }
            // Each parse yields a new Style, stored in the slot for its variant.
            Style parsedStyle = (Style)System.Windows.Markup.XamlReader.Parse(itemXaml);
            if (showChecks) {
                homeMenuCheckedItemStyle = parsedStyle;
            } else {
                homeMenuItemStyle = parsedStyle;
            }
        }
        /// <summary>
        /// Builds one selectable row. A row is active when the selected server's id equals this
        /// row's id; the active row gets a highlighted background and template, and its ping text
        /// becomes serverLatencyValue.
        /// </summary>
        private System.Windows.FrameworkElement HomeServerRow(Dictionary<string, object> server, bool awg, double height) {
            bool active = selected != null && V(selected, "id", "") == V(server, "id", "");
            Grid grid = new Grid { Height = height,
                Margin = new Thickness(0,0,1,0) };
            // The columns hold, in order, the flag, the name and details (star width), the ping
            // and date, and the chevron.
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(37) });
            grid.ColumnDefinitions.Add(new ColumnDefinition ());
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(45) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(15) });

            // VLESS rows get a copy with key_code set from country_code, so the shared server
            // dictionary is not changed; AWG rows are passed as they are.
            Dictionary<string, object> flagEntity = server;
            if (!awg) {
                flagEntity = new Dictionary<string, object>(server);
                flagEntity["key_code"] = V(server, "country_code", "");
            }
            FrameworkElement flag = CountryFlag(flagEntity);
            flag.HorizontalAlignment = System.Windows.HorizontalAlignment.Left;
            flag.Margin = new Thickness(4, 0, 0, 0);
            grid.Children.Add(flag);
            StackPanel info = new StackPanel { VerticalAlignment = System.Windows.VerticalAlignment.Center };
            // AWG titles use HomeServerName; VLESS titles fall back from location to server, then
            // to empty text.
            TextBlock pingTitle = T(awg ? ServerName(server) : V(server, "location", V(server, "server", "")),
                13.5, Text, System.Windows.FontWeights.SemiBold);
            pingTitle.TextWrapping = System.Windows.TextWrapping.NoWrap;
            pingTitle.TextTrimming = System.Windows.TextTrimming.CharacterEllipsis;
            info.Children.Add(pingTitle);
            if (awg) {
                TextBlock subtitle = T(AccountAccess.KeyDetails(server), 10.5, Muted);
                subtitle.TextWrapping = System.Windows.TextWrapping.NoWrap;
                subtitle.TextTrimming = System.Windows.TextTrimming.CharacterEllipsis;
                subtitle.ToolTip = subtitle.Text;
                info.Children.Add(subtitle);
                // The title turns red when access is inactive or availability reports
                // "unavailable".
                if (!AccountAccess.AccessActive(server) || Availability(server) == "unavailable") {
                    pingTitle.Foreground = B("#FF7183");
                }
            }
            Grid.SetColumn(info, 1);
            grid.Children.Add(info);
            // The dash stays until a latency is known.
            TextBlock ping = T("—", 11, Muted, System.Windows.FontWeights.SemiBold);
            ping.HorizontalAlignment = System.Windows.HorizontalAlignment.Center;
            ping.VerticalAlignment = System.Windows.VerticalAlignment.Center;
            StackPanel pingColumn = new StackPanel { VerticalAlignment = System.Windows.VerticalAlignment.Center };
            pingColumn.Children.Add(ping);
            DateTimeOffset? issuedAt = HomeIssuedAt(server);
            // The issue date appears only in date mode, with no draft open and a parseable
            // issued_at, shown as local day.month.
            if (homeOrderDraft == null && HomeSortMode() == "date" && issuedAt.HasValue) {
                TextBlock issuedDate = T(issuedAt.Value.ToLocalTime().ToString("dd.MM"), 9, Muted);
                issuedDate.HorizontalAlignment = System.Windows.HorizontalAlignment.Center;
                pingColumn.Children.Add(issuedDate);
            }
            Grid.SetColumn(pingColumn, 2);
            grid.Children.Add(pingColumn);
            // Registered under HomeRowId so later ping measurements can update this text block;
            // every rebuild overwrites the entry.
            homePings[HomeRowId(server, awg)] = ping;
            if (active) {
                serverLatencyValue = ping;
            }
            string ip = V(server, "server_ip", "");
            long latency;
            // A cached latency is shown at once when the row has a server_ip.
            if (ip != "" && TryCachedLatency(server, out latency)) { SetLatencyText(ping, latency, server); }
            Canvas action = LineIcon("M3,2 L8,7 L3,12", 9, Muted);
            action.HorizontalAlignment = System.Windows.HorizontalAlignment.Center;
            action.VerticalAlignment = System.Windows.VerticalAlignment.Center;
            Grid.SetColumn(action, 3);
            grid.Children.Add(action);

            Button button = Btn("", active ? B("#14352F") : System.Windows.Media.Brushes.Transparent, null, height);
            button.Template = ButtonTemplate(10);
            button.Content = grid;
            button.HorizontalContentAlignment = System.Windows.HorizontalAlignment.Stretch;
            button.Padding = new Thickness(2, 0, 3, 0);
            button.ToolTip = awg ? Display(server) + "\n" + AccountAccess.KeyDetails(server)
                : V(server, "location", "") + " · VLESS / REALITY";
            // Selecting a row switches to it (a live tunnel reconnects), then starts an
            // availability refresh without awaiting it.
            button.Click += delegate(object s, System.Windows.RoutedEventArgs e) {
                _ = Switch(server);
                _ = RefreshServerAvailability();
            };
            // Only AWG rows get the rename menu; rename failures go to AccountErrorMessage.
            if (awg) {
                ContextMenu menu = HomeContextMenu(false);
                MenuItem rename = new MenuItem { Header = "Переименовать" };
                rename.Click += delegate {
                    try { RenameServer(server); } catch (Exception ex) { AccountErrorMessage(ex); }
                };
                menu.Items.Add(rename);
                button.ContextMenu = menu;
            }
            // The generation is captured at build time. Loaded can fire for a row after Home() has
            // rebuilt again, and the comparison keeps stale rows from starting a ping measurement.
            int generation = homeGeneration;
            button.Loaded += delegate {
                if (generation == homeGeneration) { _ = PingHomeRow(server, awg, generation, false); }
            };
            return button;
        }
        /// <summary>
        /// Modes are saved per protocol view. A mode is accepted only if it is known, and "date"
        /// only for the "awg" view; anything else, including a missing dictionary, yields
        /// "alphabet". For example, a saved "date" for another view reads as "alphabet".
        /// </summary>
        private string HomeSortMode() {
            string mode;
            if (settings.HomeSortModes != null && settings.HomeSortModes.TryGetValue(homeProtocolView, out mode)
                    && (mode == "manual" || mode == "alphabet" || (mode == "date" && homeProtocolView == "awg"))) {
                return mode;
            }
            return "alphabet";
        }
        /// <summary>
        /// Returns null when nothing is saved; MergeHomeOrder treats null as an empty order.
        /// </summary>
        private IEnumerable<string> HomeSavedOrder() {
            List<string> order;
            return settings.HomeManualOrders != null && settings.HomeManualOrders.TryGetValue(homeProtocolView, out order)
                ? order : null;
        }
        /// <summary>
        /// The dictionary is copied so the previous one stays intact for rollback. If
        /// AppSettingsStore.Save throws, the old modes are restored, the message is shown and the
        /// screen is not rebuilt.
        /// </summary>
        private void SaveHomeSortMode(string mode) {
            var previousModes = settings.HomeSortModes;
            var modes = new Dictionary<string, string>(previousModes ?? new Dictionary<string, string>());
            modes[homeProtocolView] = mode;
            settings.HomeSortModes = modes;
            try { AppSettingsStore.Save(settings); }
            catch (Exception ex) {
                settings.HomeSortModes = previousModes;
                System.Windows.MessageBox.Show(ex.Message);
                return;
            }
            // The scroll reset targets the card key equal to the upper-cased view name; for
            // example, "awg" resets "AWG".
            homeScrollOffsets[homeProtocolView.ToUpperInvariant()] = 0;
            Home();
        }
        /// <summary>
        /// Writes under homeDraftProtocol, not the current view, and switches that view to manual.
        /// Both dictionaries and the draft list are copied so a failed save can restore the
        /// previous objects.
        /// </summary>
        private void SaveHomeDraft() {
            var previousModes = settings.HomeSortModes;
            var previousOrders = settings.HomeManualOrders;
            var modes = new Dictionary<string, string>(previousModes ?? new Dictionary<string, string>());
            var orders = new Dictionary<string, List<string>>(previousOrders ?? new Dictionary<string, List<string>>());
            modes[homeDraftProtocol] = "manual";
            orders[homeDraftProtocol] = new List<string>(homeOrderDraft);
            settings.HomeSortModes = modes;
            settings.HomeManualOrders = orders;
            try { AppSettingsStore.Save(settings); }
            catch (Exception ex) {
                settings.HomeSortModes = previousModes;
                settings.HomeManualOrders = previousOrders;
                System.Windows.MessageBox.Show(ex.Message);
                return;
            }
            // The draft is cleared only after a successful save; after a failure the card stays in
            // reordering mode with the draft intact.
            homeOrderDraft = null;
            homeDraftProtocol = null;
            Home();
        }
        /// <summary>
        /// Keeps the saved ids that are still present, in saved order, then appends the current ids
        /// not yet placed, in their current order; duplicates are dropped. For example, saved [b,
        /// x, a] and current [a, b, c] give [b, a, c].
        /// </summary>
        private static List<string> MergeHomeOrder(IEnumerable<string> saved, IEnumerable<string> current) {
            var currentList = current.Distinct().ToList();
            var currentSet = new HashSet<string>(currentList);
            var result = new List<string>();
            foreach (string id in saved ?? Enumerable.Empty<string>()) {
                if (currentSet.Contains(id) && !result.Contains(id)) { result.Add(id); }
            }
            foreach (string id in currentList) {
                if (!result.Contains(id)) { result.Add(id); }
            }
            return result;
        }
        /// <summary>
        /// Parses issued_at with the invariant culture and treats strings without an offset as UTC.
        /// Missing or unparseable values give null.
        /// </summary>
        private static DateTimeOffset? HomeIssuedAt(Dictionary<string, object> server) {
            DateTimeOffset issuedAt;
            return DateTimeOffset.TryParse(V(server, "issued_at", ""), CultureInfo.InvariantCulture,
                DateTimeStyles.AssumeUniversal, out issuedAt) ? issuedAt : (DateTimeOffset?)null;
        }
        /// <summary>
        /// In each HomeCountryNames row, index 0 is the canonical name and index 1 an alternative;
        /// index 2 is matched as a code in HomeSortCountry. The first row in table order whose name
        /// or alternative is a case-insensitive prefix of the trimmed value wins, and its canonical
        /// name is returned. With no match the trimmed value itself is returned, and null becomes
        /// "".
        /// </summary>
        private static string HomeCountryFromName(string value) {
            value = (value ?? "").Trim();
            foreach (string[] country in HomeCountryNames) {
                if (value.StartsWith(country[0], StringComparison.OrdinalIgnoreCase)
                        || value.StartsWith(country[1], StringComparison.OrdinalIgnoreCase)) {
                    return country[0];
                }
            }
            return value;
        }
        /// <summary>
        /// Sources are tried in this order: route, VLESS country code, location, label, server.
        /// </summary>
        private static string HomeSortCountry(Dictionary<string, object> server) {
            string first;
            string second;
            // Route rows are entrance→egress chains. Sort by the final egress.
            if (RoutePresentation(server, out first, out second)) {
                // Takes the text after the last arrow; with no arrow, LastIndexOf gives -1, so the
                // whole string is used. For example, "A→B→C" is looked up as "C".
                return HomeCountryFromName(first.Substring(first.LastIndexOf('→') + 1));
            }
            // A VLESS row whose code matches no row falls through to the location check.
            if (VlessProfile.IsVless(server)) {
                string countryCode = V(server, "country_code", "").Trim();
                foreach (string[] country in HomeCountryNames) {
                    if (string.Equals(countryCode, country[2], StringComparison.OrdinalIgnoreCase)) {
                        return country[0];
                    }
                }
            }
            string location = V(server, "location", "").Trim();
            if (location != "") {
                return HomeCountryFromName(location);
            }
            // Uses the label when it is non-empty, otherwise the server value.
            string label = V(server, "label", "").Trim();
            return HomeCountryFromName(label != "" ? label : V(server, "server", ""));
        }
        /// <summary>
        /// Rebuilds the signed-in home screen from the current state: the connection card, the
        /// AWG/VLESS switch and the card of the viewed protocol, in one Grid named
        /// HomeProtocolLayout that is root's only child. Every entry is stamped with its "_rs_id".
        /// </summary>
        private void Home() {
            sessionReady = true;
            homeGeneration++;
            homePings = new Dictionary<string, TextBlock>();
            bool awg = homeProtocolView == "awg";
            var entries = awg ? servers ?? new List<Dictionary<string, object>>() : HomeVlessServers();
            foreach (var entry in entries) { entry["_rs_id"] = HomeRowId(entry, awg); }
            Clear();
            var content = new StackPanel { Margin = new Thickness(14) };
            content.Children.Add(ConnectionCard());
            var views = new System.Windows.Controls.Primitives.UniformGrid { Columns = 2, Margin = new Thickness(0, 12, 0, 8) };
            foreach (string view in new[] { "awg", "vless" }) {
                Button tab = Btn(view.ToUpperInvariant(), view == homeProtocolView ? Card2 : System.Windows.Media.Brushes.Transparent,
                    delegate { if (homeProtocolView != view) { homeProtocolView = view; Home(); } }, 34);
                tab.Margin = new Thickness(3, 0, 3, 0);
                views.Children.Add(tab);
            }
            content.Children.Add(views);
            content.Children.Add(HomeProtocolGroup(homeProtocolView.ToUpperInvariant(),
                (awg ? "Выдано ключей: " : "Серверов в подписке: ") + entries.Count, entries, awg, 48));
            ScrollViewer scroll = new ScrollViewer { Content = content, VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled, PanningMode = PanningMode.VerticalOnly, CanContentScroll = false };
            scroll.Resources[typeof(System.Windows.Controls.Primitives.ScrollBar)] = DarkScrollBarStyle();
            Grid layout = new Grid { Name = "HomeProtocolLayout", Tag = content };
            layout.Children.Add(scroll);
            root.Children.Add(layout);
        }
        /// <summary>
        /// Replaces only the connection card of a home screen on display, so lists, overlays and
        /// scroll positions stay as they are; without a home screen it does nothing.
        /// </summary>
        private void RefreshHomeConnectionStatus() {
            Grid layout = root.Children.OfType<Grid>().FirstOrDefault(IsHomeProtocolLayout);
            StackPanel content = layout == null ? null : layout.Tag as StackPanel;
            if (content == null || content.Children.Count == 0) { return; }
            content.Children.RemoveAt(0);
            content.Children.Insert(0, ConnectionCard());
            UpdateElapsed();
        }
        /// <summary>
        /// The split-tunnel quick tile is part of the connection card, so it is repainted under
        /// the open overlay.
        /// </summary>
        private void SyncPrivacyChoice() { RefreshHomeConnectionStatus(); }
        /// <summary>
        /// AWG keys followed by the servers of the VLESS subscriptions, as a new list.
        /// </summary>
        private List<Dictionary<string, object>> AllAccountServers() {
            var all = new List<Dictionary<string, object>>(servers ?? new List<Dictionary<string, object>>());
            all.AddRange(HomeVlessServers());
            return all;
        }
        /// <summary>
        /// The servers of the account's VLESS subscriptions; empty before the catalog is loaded.
        /// </summary>
        private List<Dictionary<string, object>> HomeVlessServers() {
            return api.AccountAccess?.VlessServers() ?? new List<Dictionary<string, object>>();
        }
        /// <summary>
        /// Key of a home row in homePings and in the saved manual orders.
        /// </summary>
        private static string HomeRowId(Dictionary<string, object> server, bool awg) {
            return (awg ? "awg:" : "vless:") + V(server, "id",
                V(server, "subscription_id", "") + "/" + V(server, "server", V(server, "server_ip", "")));
        }
        /// <summary>
        /// "manual" follows the order (unknown keys last); "date" (AWG only) puts the newest issue
        /// first and undated keys last; otherwise entries go by country, then by title.
        /// </summary>
        private IEnumerable<Dictionary<string, object>> SortHomeEntries(List<Dictionary<string, object>> entries, bool awg,
                string mode, IEnumerable<string> order, Func<Dictionary<string, object>, string> key) {
            if (mode == "manual") {
                List<string> ids = (order ?? Enumerable.Empty<string>()).ToList();
                return entries.OrderBy(e => { int i = ids.IndexOf(key(e)); return i < 0 ? int.MaxValue : i; });
            }
            var names = new HomeNaturalComparer();
            Func<Dictionary<string, object>, string> title = e => awg ? ServerName(e) : V(e, "location", V(e, "server", ""));
            if (mode == "date" && awg) {
                return entries.OrderBy(e => HomeIssuedAt(e).HasValue ? 0 : 1).ThenByDescending(e => HomeIssuedAt(e))
                    .ThenBy(HomeSortCountry, names).ThenBy(title, names);
            }
            return entries.OrderBy(HomeSortCountry, names).ThenBy(title, names);
        }
        /// <summary>
        /// A row of the manual-order draft: dragged with the mouse or moved by Alt+Up/Down. A drop
        /// is accepted only from this draft and this build of the home screen.
        /// </summary>
        private FrameworkElement HomeDragRow(Dictionary<string, object> server, bool awg, double height) {
            string id = server["_rs_id"].ToString();
            Grid grid = new Grid { Height = height, Background = System.Windows.Media.Brushes.Transparent, AllowDrop = true,
                Focusable = true, Cursor = System.Windows.Input.Cursors.SizeAll };
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(26) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(37) });
            grid.ColumnDefinitions.Add(new ColumnDefinition());
            Canvas handle = LineIcon("M3,5 L15,5 M3,9 L15,9 M3,13 L15,13", 14, Muted);
            handle.HorizontalAlignment = System.Windows.HorizontalAlignment.Center;
            handle.VerticalAlignment = System.Windows.VerticalAlignment.Center;
            grid.Children.Add(handle);
            // VLESS entries come from AccountAccess.VlessServers, which already copies country_code
            // into key_code, the field CountryFlag reads.
            FrameworkElement flag = CountryFlag(server);
            flag.HorizontalAlignment = System.Windows.HorizontalAlignment.Left;
            Grid.SetColumn(flag, 1);
            grid.Children.Add(flag);
            TextBlock title = T(awg ? ServerName(server) : V(server, "location", V(server, "server", "")), 13.5, Text, System.Windows.FontWeights.SemiBold);
            title.TextWrapping = System.Windows.TextWrapping.NoWrap;
            title.TextTrimming = System.Windows.TextTrimming.CharacterEllipsis;
            Grid.SetColumn(title, 2);
            grid.Children.Add(title);
            AutomationProperties.SetName(grid, title.Text);
            Action<string, int> place = (moved, index) => {
                homeOrderDraft.Remove(moved);
                homeOrderDraft.Insert(Math.Max(0, Math.Min(index, homeOrderDraft.Count)), moved);
                homeDraftFocus = moved;
                Dispatcher.BeginInvoke(new Action(Home));
            };
            grid.MouseMove += delegate(object s, System.Windows.Input.MouseEventArgs e) {
                if (e.LeftButton != System.Windows.Input.MouseButtonState.Pressed || homeActiveDrag != null) { return; }
                homeActiveDrag = new HomeDragPayload { Token = Guid.NewGuid().ToString("N"), Id = id, Protocol = homeDraftProtocol, Generation = homeGeneration };
                try { DragDrop.DoDragDrop(grid, homeActiveDrag, DragDropEffects.Move); } finally { homeActiveDrag = null; }
            };
            Func<DragEventArgs, HomeDragPayload> accepted = e => {
                HomeDragPayload payload = e.Data.GetData(typeof(HomeDragPayload)) as HomeDragPayload;
                return payload != null && homeActiveDrag != null && payload.Token == homeActiveDrag.Token
                    && payload.Protocol == homeDraftProtocol && payload.Generation == homeGeneration ? payload : null;
            };
            grid.DragOver += delegate(object s, DragEventArgs e) {
                e.Effects = accepted(e) != null ? DragDropEffects.Move : DragDropEffects.None;
                e.Handled = true;
            };
            grid.Drop += delegate(object s, DragEventArgs e) {
                HomeDragPayload payload = accepted(e);
                if (payload == null || payload.Id == id || homeOrderDraft == null) { return; }
                e.Handled = true;
                homeOrderDraft.Remove(payload.Id);
                int target = homeOrderDraft.IndexOf(id);
                place(payload.Id, e.GetPosition(grid).Y > grid.ActualHeight / 2 ? target + 1 : target);
            };
            grid.KeyDown += delegate(object s, System.Windows.Input.KeyEventArgs e) {
                System.Windows.Input.Key key = e.Key == System.Windows.Input.Key.System ? e.SystemKey : e.Key;
                if (System.Windows.Input.Keyboard.Modifiers != System.Windows.Input.ModifierKeys.Alt || homeOrderDraft == null
                        || (key != System.Windows.Input.Key.Up && key != System.Windows.Input.Key.Down)) { return; }
                e.Handled = true;
                place(id, homeOrderDraft.IndexOf(id) + (key == System.Windows.Input.Key.Up ? -1 : 1));
            };
            if (homeDraftFocus == id) { grid.Loaded += delegate { grid.Focus(); }; }
            return grid;
        }
    }
}
