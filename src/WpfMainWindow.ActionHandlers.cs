/*
 * Handles main-window actions as async void event handlers that await shared helpers and show
 * failures in a message box. Both server refreshes fetch the list through api.Servers and go on
 * only when ApplyUpdatedServers returns true. Saving settings is guarded by the changingConnection
 * and reconnecting flags. It sets changingConnection before its first await and clears it in
 * finally.
 */
using System;
using System.Net.Http;
using System.IO;
using System.Threading.Tasks;
using System.Security;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Effects;
using MessageBox = System.Windows.MessageBox;
using MouseEventArgs = System.Windows.Input.MouseEventArgs;
using Application = System.Windows.Application;
using File = System.IO.File;
using Thickness = System.Windows.Thickness;
namespace ZentaTra
{
    internal sealed partial class WpfMainWindow : Window
    {
        private async void RefreshServers()
        {
            try
            {
                var list = await api.Servers();
                // When ApplyUpdatedServers returns false, nothing further happens: no remembering,
                // no redraw and no toast.
                if (ApplyUpdatedServers(list))
                {
                    RememberServer(selected);
                    Home();
                    ShowToast("Список серверов обновлён");
                }
            }
            catch (Exception e)
            {
                MessageBox.Show(e.Message);
            }
        }

        private async void SaveSettingsAndRestart(CheckBox autoConnect, CheckBox killSwitch, CheckBox autoStart, CheckBox startMinimized, CheckBox closeToTray)
        {
            // The flag is set before any await, so a second click during a save or restart hits
            // this guard instead of starting a parallel change.
            if (changingConnection || reconnecting)
            {
                ShowToast("Дождитесь завершения подключения");
                return;
            }

            changingConnection = true;
            connectionGeneration++;
            try
            {
                var shouldRestartTunnel = connected
                    && settings.KillSwitch != (killSwitch.IsChecked == true);
                settings.AutoConnect = autoConnect.IsChecked == true;
                settings.KillSwitch = killSwitch.IsChecked == true;
                settings.AutoStart = autoStart.IsChecked == true;
                settings.StartMinimized = startMinimized.IsChecked == true;
                settings.CloseToTray = closeToTray.IsChecked == true;
                AppSettingsStore.Save(settings);
                AppSettingsStore.ApplyAutoStart(settings.AutoStart);
                if (shouldRestartTunnel)
                {
                    // StopTunnel runs on a pool thread so the window stays responsive. The
                    // connection state is then cleared before reconnecting to the selected server.
                    await Task.Run(StopTunnel);
                    connected = false;
                    connectedSince = null;
                    await ConnectAsync(true);
                }
                Home();
                ShowToast("Настройки сохранены");
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message);
            }
            finally
            {
                // Cleared even after an exception; the connection card is then repainted without
                // a full Home, which would remove the toast.
                changingConnection = false;
                if (IsVisible && sessionReady)
                {
                    RefreshHomeConnectionStatus();
                }
            }
        }

        private async void CheckForUpdatesSilently()
        {
            await CheckForUpdates(true);
        }

        private async void OpenIssuedServersWithRefresh(object s, RoutedEventArgs e)
        {
            var refresh = (Button)s;
            // The button is re-enabled only in the catch block. After a success, or a false from
            // ApplyUpdatedServers, it stays disabled.
            refresh.IsEnabled = false;
            try
            {
                var list = await api.Servers();
                if (!ApplyUpdatedServers(list))
                {
                    return;
                }
                OpenIssuedAccess();
            }
            catch (Exception ex)
            {
                refresh.IsEnabled = true;
                MessageBox.Show(this, ex.Message, "Не удалось обновить доступы");
            }
        }

        private async void ExportDiagnostics(object s, RoutedEventArgs e)
        {
            await SaveDiagnosticReport();
        }

        private async void LogoutAndOpenSignIn(object s, RoutedEventArgs e)
        {
            await Logout();
        }

        private async void TestConnection(object s, RoutedEventArgs e)
        {
            // The sender must be a Button, or the cast throws InvalidCastException before the test
            // starts.
            var button = (Button)s;
            await TestConnection(button);
        }

        private async void RepairConnection(object s, RoutedEventArgs e)
        {
            // As with TestConnection, the sender must be a Button.
            var button = (Button)s;
            await RepairNetworkButton(button);
        }
    }
}
