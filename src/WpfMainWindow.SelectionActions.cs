/*
 * Handles the main window's user actions: picking a server, editing settings, reloading the server
 * list and switching account, plus thin async wrappers for update checks, network repair and
 * diagnostics. These methods share the window's `selected`, `connected`, `lastConfig`, `settings`
 * and `tunnel` state. When a tunnel is up, a server change or a kill-switch change first
 * disconnects off the UI thread, updates that state, then awaits `Toggle` to bring the connection
 * back. Otherwise the new choice is stored and the view is redrawn with `Home`.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net.NetworkInformation;
using System.Net.Http;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.ServiceProcess;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media.Effects;
using System.Windows.Media.Animation;
using System.Windows.Controls;

namespace ZentaTra
{
    sealed partial class WpfMainWindow : Window
    {
        async Task Select(Dictionary<string, object> value)
        {
            // The check is by reference, so a dictionary with equal content from a refreshed list
            // still counts as a change. `changingConnection` drops clicks that arrive while an
            // earlier switch is still awaiting `Disconnect`.
            if (object.ReferenceEquals(selected, value) || changingConnection) return;
            // This check applies only while connected, so a working tunnel is not dropped for an
            // unavailable server. A disconnected user can still select such a server.
            if (connected && Availability(value) == "unavailable")
            {
                MessageBox.Show("Этот сервер временно недоступен. Текущее VPN-соединение оставлено без изменений.","ZentaTra",MessageBoxButton.OK,MessageBoxImage.Exclamation);
                return;
            }
            if (connected)
            {
                changingConnection = true;
                // The `finally` clears the guard even if `Disconnect` throws. `Toggle` then runs
                // only after the guard is cleared, and only when the `try` block completed.
                try
                {
                    await Task.Run(() => tunnel.Disconnect());
                    connected = false;
                    connectedSince = null;
                    connectionState = "disconnected";
                    selected = value;
                    // The cached configuration belonged to the previous server, so it is
                    // discarded.
                    lastConfig = null;
                    RememberServer(selected);
                }
                finally { changingConnection = false; }
                await Toggle();
            }
            else
            {
                selected = value;
                lastConfig = null;
                RememberServer(selected);
                Home();
                RefreshProtocolLabel(selected);
            }
        }

        CheckBox Switch(string label, bool value)
        {
            return new CheckBox { Content = label, IsChecked = value, Foreground = Text, Margin = new Thickness(0, 0, 0, 12) };
        }

        void Settings()
        {
            // `Overlay` returns an element whose `Tag` holds the panel that receives the content.
            var stage = (StackPanel)Overlay("Настройки", 690, true).Tag;
            var c = new StackPanel();
            var autoConnect = Switch("Подключаться при запуске приложения", settings.AutoConnect);
            var killSwitch = Switch("Kill switch: оставлять интернет выключенным, пока VPN не готов", settings.KillSwitch);
            var autoStart = Switch("Запускать ZentaTra при входе Windows", settings.AutoStart);
            var startMinimized = Switch("При автозапуске открывать приложение в трее", settings.StartMinimized);
            var closeToTray = Switch("При закрытии окна оставлять приложение в трее", settings.CloseToTray);
            var save = Btn("Сохранить", Mint, async(s,e) =>
            {
                try
                {
                    // This is computed before `settings` is overwritten, by comparing the stored
                    // value with the checkbox. It is true only when connected and the kill switch
                    // was flipped.
                    bool needsKillSwitchDisconnect=connected && settings.KillSwitch != (killSwitch.IsChecked==true);
                    settings.AutoConnect=autoConnect.IsChecked==true;
                    settings.KillSwitch=killSwitch.IsChecked==true;
                    settings.AutoStart=autoStart.IsChecked==true;
                    settings.StartMinimized=startMinimized.IsChecked==true;
                    settings.CloseToTray=closeToTray.IsChecked==true;
                    AppSettingsStore.Save(settings);
                    AppSettingsStore.ApplyAutoStart(settings.AutoStart);
                    // The tunnel is disconnected and brought back through `Toggle` so the new
                    // kill-switch value is used for the connection.
                    if(needsKillSwitchDisconnect) { await Task.Run(()=>tunnel.Disconnect()); connected=false; connectedSince=null; await Toggle(); }
                    else Home();
                    ShowToast("Настройки сохранены");
                }
                catch(Exception ex) { MessageBox.Show(ex.Message); }
            });
            foreach (Control x in new Control[] { autoConnect, killSwitch, autoStart, startMinimized, closeToTray, save }) c.Children.Add(x);
            stage.Children.Add(Box(c, Card, new CornerRadius(18), new Thickness(16)));
        }

        async void Refresh()
        {
            try
            {
                // The id is captured before `servers` is replaced, with an empty string when
                // nothing is selected.
                var selectedId = selected == null ? "" : V(selected, "id", "");
                var list = await api.Servers();
                servers = list;
                // Example: if the old selection had id "a" and the new list contains no "a", the
                // remembered server or the first one is chosen.
                selected = servers.FirstOrDefault(x => V(x, "id", "") == selectedId) ?? RememberedServerOrFirst();
                RememberServer(selected);
                Home();
                ShowToast("Список серверов обновлён");
            }
            catch (Exception ex) { MessageBox.Show(ex.Message); }
        }

        /// <summary>
        /// `async void` lets callers fire this without awaiting it, and `true` is passed to
        /// `CheckForUpdates`.
        /// </summary>
        async void CheckStartupUpdate()
        {
            await CheckForUpdates(true);
        }

        async void SwitchAccount()
        {
            try
            {
                string[] login = SecureStore.Load();
                // `login[2]` is kept as a known account only when the stored login has at least
                // three entries.
                if(login!=null && login.Length>2) KnownAccountStore.Remember(login[2]);
                // The steps run in order: disconnect, log out on the server, wipe stored
                // credentials, clear the in-memory list, then show an empty login form.
                await Task.Run(() => tunnel.Disconnect());
                connected = false;
                await api.Logout();
                SecureStore.Clear();
                servers.Clear();
                selected = null;
                Login("");
            }
            catch (Exception ex) { MessageBox.Show(ex.Message); }
        }

        /// <summary>
        /// This is a fire-and-forget wrapper, and exceptions from the awaited call are not caught
        /// here.
        /// </summary>
        async void RestoreInternet(Button button)
        {
            await RepairNetworkButton(button);
        }

        async void SaveDiagnostics()
        {
            await SaveDiagnosticReport();
        }
    }
}
