/*
 * Builds three account screens that each replace the window content: registration, email
 * confirmation and the forgotten-password request. Each screen calls Panel with its header
 * elements, adds its own inputs and buttons to card, then calls Show with the field that should
 * start focused. Every submit path is an async delegate shared by the button click and the Return
 * key. It checks the input locally, disables the button while awaiting the api call, and on
 * success moves to the next screen. Any exception's message is written into that screen's inline
 * error TextBlock and the button is restored.
 */
using System;
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Threading;
using Brushes = System.Windows.Media.Brushes;
using Color = System.Windows.Media.Color;
using ColorConverter = System.Windows.Media.ColorConverter;
using Cursors = System.Windows.Input.Cursors;
using FontFamily = System.Windows.Media.FontFamily;
using Application = System.Windows.Application;
using HorizontalAlignment = System.Windows.HorizontalAlignment;
using MessageBox = System.Windows.MessageBox;
using MessageBoxButton = System.Windows.MessageBoxButton;
using MessageBoxImage = System.Windows.MessageBoxImage;
using VerticalAlignment = System.Windows.VerticalAlignment;

namespace ZentaTra
{
    internal sealed partial class WpfMainWindow : Window
    {
        /// <summary>
        /// Shows an account screen as the whole window content: the card is centred in a
        /// scrollable frame and the given field, when there is one, takes the focus.
        /// </summary>
        private void ShowAuthCard(StackPanel card, Control focus)
        {
            Clear();
            var frame = Box(card, Card, new CornerRadius(22), new Thickness(24));
            frame.MaxWidth = 400; frame.Margin = new Thickness(16); frame.VerticalAlignment = VerticalAlignment.Center;
            root.Children.Add(new ScrollViewer { Content = frame, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });
            if (focus != null) focus.Loaded += delegate { focus.Focus(); };
        }
        /// <summary>
        /// Registration screen; a successful api.Register hands the trimmed email to
        /// VerifyRegistration.
        /// </summary>
        private void ShowRegister()
        {
            Panel("ZentaTra — регистрация", new UIElement[] {
                new Mark(72),
                Label("ZENTATRA", 13, true, Mint, 0, 8, 0, 7),
                Text("Создайте аккаунт", 28, 800, Ink, TextAlignment.Center, new Thickness(0, 0, 0, 6)),
                Text("Выбранный сервер привязывается навсегда", 12, 500, Dim, TextAlignment.Center, new Thickness(0, 0, 0, 20))
            });
            var email = Field("Электронная почта", "example@mail.com", false, false);
            var passwordBox = new PasswordBox { PasswordChar = '•', Style = (Style)FindResource("Box") };
            var password = Field("Пароль (от 10 символов)", "", true, false, passwordBox);
            var repeatBox = new PasswordBox { PasswordChar = '•', Style = (Style)FindResource("Box") };
            var repeat = Field("Подтвердите пароль", "", true, false, repeatBox);
            var referral = Field("Реферальный код (необязательно)", "", false, false);
            // Prefills the optional referral field from settings.ReferralCode, which the user can
            // still edit or clear.
            referral.Text = settings.ReferralCode;
            card.Children.Add(referral);
            var errorText = new TextBlock { Foreground = B("#FF7183"), FontSize = 12, TextWrapping = TextWrapping.Wrap, TextAlignment = TextAlignment.Center, Margin = new Thickness(0, 0, 0, 8) };
            card.Children.Add(errorText);
            var submit = PrimaryButton("Зарегистрироваться", null);
            // Validation stops at the first failing rule: empty input, then length, then mismatch.
            // For example, password "abc" with repeat "abd" shows only the ten-character message.
            Func<Task> send = async delegate {
                var userEmail = email.Text.Trim();
                // The email is trimmed before checking, but the password is compared exactly as
                // typed, so a password of spaces passes this check.
                if (userEmail == "" || password.Password == "") { errorText.Text = "Введите почту и пароль"; return; }
                if (password.Password.Length < 10) { errorText.Text = "Пароль должен содержать минимум 10 символов"; return; }
                if (password.Password != repeat.Password) { errorText.Text = "Пароли не совпадают"; return; }
                // The button is disabled before the request and re-enabled only in the catch. On
                // success the screen is replaced, so there is nothing to restore.
                submit.IsEnabled = false;
                submit.Content = "Создаём аккаунт…";
                try
                {
                    // The referral text is trimmed, so a blank field sends an empty string rather
                    // than being left out.
                    await api.Register(userEmail, password.Password, referral.Text.Trim());
                    // Reached only if Register did not throw. The same trimmed email is shown and
                    // used for confirmation.
                    VerifyRegistration(userEmail);
                }
                catch (Exception error)
                {
                    Diagnostics.Write("Register", error);
                    errorText.Text = error.Message;
                    submit.IsEnabled = true; submit.Content = "Зарегистрироваться";
                }
            };
            submit.Click += async delegate { await send(); };
            // Return triggers submission only from the referral field, the last input on the form.
            referral.KeyDown += async delegate (object s, KeyEventArgs e) { if (e.Key == Key.Return) await send(); };
            card.Children.Add(submit);
            card.Children.Add(Muted("Уже есть аккаунт?", "Войти", delegate { Login(""); }, 0, 18, 0));
            Show(email);
        }
        /// <summary>
        /// Confirmation screen for a just-registered email. On success it sends the user to Login
        /// with an empty argument. The resend button and the submit share one status TextBlock.
        /// </summary>
        private void VerifyRegistration(string email)
        {
            Panel("ZentaTra — подтверждение", new UIElement[] {
                new Mark(72, true),
                Label("ПОСЛЕДНИЙ ШАГ", 13, true, Mint, 0, 8, 0, 7),
                Text("Подтвердите email", 28, 800, Ink, TextAlignment.Center),
                Text("Код отправлен на " + email, 12, 500, Dim, TextAlignment.Center, new Thickness(0, 8, 0, 24))
            });
            var code = Field("Код из письма", "6 цифр", false, false);
            var errorText = new TextBlock { Foreground = B("#FF7183"), FontSize = 12, TextWrapping = TextWrapping.Wrap, TextAlignment = TextAlignment.Center };
            var submit = PrimaryButton("Подтвердить", null);
            Func<Task> verify = async delegate {
                // Only the trimmed length is checked, not the characters. " 123456 " passes as
                // "123456", and "abcdef" also reaches the api.
                if (code.Text.Trim().Length != 6) { errorText.Text = "Введите шестизначный код"; return; }
                submit.IsEnabled = false; submit.Content = "Проверяем…";
                try
                {
                    await api.VerifyEmail(email, code.Text.Trim());
                    // The message box blocks until dismissed. Only then is the login screen shown.
                    MessageBox.Show("Email подтверждён. Теперь войдите в аккаунт.", "ZentaTra", MessageBoxButton.OK, MessageBoxImage.Information);
                    Login("");
                }
                catch (Exception error)
                {
                    errorText.Text = error.Message;
                    submit.IsEnabled = true; submit.Content = "Подтвердить";
                }
            };
            submit.Click += async delegate { await verify(); };
            code.KeyDown += async delegate (object s, KeyEventArgs e) { if (e.Key == Key.Return) await verify(); };
            // Requests a new code for the same email without leaving this screen.
            var resend = new Button { Content = "Отправить код снова", Margin = new Thickness(0, 12, 0, 0), Cursor = Cursors.Hand };
            resend.Click += async delegate (object s, RoutedEventArgs e) {
                resend.IsEnabled = false;
                try
                {
                    await api.ResendVerification(email);
                    // Success and failure both reuse errorText, switching its colour between Mint
                    // and the error red.
                    errorText.Foreground = Mint;
                    errorText.Text = "Новый код отправлен";
                }
                catch (Exception error)
                {
                    errorText.Foreground = B("#FF7183");
                    errorText.Text = error.Message;
                }
                finally { resend.IsEnabled = true; }
            };
            // Children appear in this order: the resend button above submit, and the status text
            // last.
            card.Children.Add(resend);
            card.Children.Add(submit);
            card.Children.Add(errorText);
            Show(code);
        }
        /// <summary>
        /// Forgotten-password screen; after api.ForgotPassword succeeds, ResetPassword receives the
        /// trimmed email.
        /// </summary>
        private void ShowForgotPassword()
        {
            Panel("ZentaTra — пароль", new UIElement[] {
                new Mark(72),
                Label("ВОССТАНОВЛЕНИЕ", 13, true, Mint, 0, 8, 0, 7),
                Text("Забыли пароль?", 28, 800, Ink, TextAlignment.Center),
                Text("Отправим одноразовый код на почту", 12, 500, Dim, TextAlignment.Center, new Thickness(0, 8, 0, 24))
            });
            var email = Field("Электронная почта", "example@mail.com", false, false);
            var errorText = new TextBlock { Foreground = B("#FF7183"), FontSize = 12, TextWrapping = TextWrapping.Wrap, TextAlignment = TextAlignment.Center };
            var submit = PrimaryButton("Отправить код", null);
            Func<Task> send = async delegate {
                var userEmail = email.Text.Trim();
                // Only emptiness is checked here. Any other format problem surfaces as the api
                // exception's message.
                if (userEmail == "") { errorText.Text = "Введите электронную почту"; return; }
                submit.IsEnabled = false; submit.Content = "Отправляем…";
                try
                {
                    await api.ForgotPassword(userEmail);
                    ResetPassword(userEmail);
                }
                catch (Exception error)
                {
                    // The failure is written to Diagnostics before its message is shown inline, as
                    // on the registration screen.
                    Diagnostics.Write("Forgot password", error);
                    errorText.Text = error.Message;
                    submit.IsEnabled = true; submit.Content = "Отправить код";
                }
            };
            submit.Click += async delegate { await send(); };
            // Return in the email field submits the same way as the button.
            email.KeyDown += async delegate (object s, KeyEventArgs e) { if (e.Key == Key.Return) await send(); };
            card.Children.Add(submit);
            card.Children.Add(errorText);
            Show(email);
        }
    }
}
