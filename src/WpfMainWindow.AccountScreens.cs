/*
 * Builds the account screens that each replace the window content: registration, email
 * confirmation, the forgotten-password request and the new password. Each screen builds its card
 * with AuthPanel from its header elements, adds its own inputs and buttons to card, then calls
 * ShowAuthCard with the field that should start focused. Every submit path is an async delegate shared by the button click and the Return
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
        private StackPanel AuthPanel(params UIElement[] header)
        {
            var card = new StackPanel();
            foreach (var element in header) card.Children.Add(element);
            return card;
        }
        private static TextBlock Heading(string text, double size, int weight, Brush brush, TextAlignment alignment, Thickness margin = default(Thickness))
        {
            var block = T(text, size, brush, FontWeight.FromOpenTypeWeight(weight));
            block.TextAlignment = alignment; block.TextWrapping = TextWrapping.Wrap; block.Margin = margin;
            return block;
        }
        private static TextBlock Caption(string text, double size, bool bold, Brush brush, double left, double top, double right, double bottom)
        {
            return Heading(text, size, bold ? 700 : 400, brush, TextAlignment.Center, new Thickness(left, top, right, bottom));
        }
        /// <summary>
        /// The password twin of AuthTextField: a muted label and a rounded password box added to
        /// the stack.
        /// </summary>
        private PasswordBox AuthPasswordField(StackPanel stack, string label)
        {
            stack.Children.Add(T(label, 12, Muted));
            var box = new PasswordBox { PasswordChar = '•', Height = 40, FontSize = 16, Background = Brushes.Transparent, Foreground = Text, BorderThickness = new Thickness(0), Padding = new Thickness(10, 7, 10, 7) };
            var frame = Box(box, Card2, new CornerRadius(11), new Thickness(0)); frame.Margin = new Thickness(0, 6, 0, 14); stack.Children.Add(frame);
            return box;
        }
        /// <summary>
        /// Registration screen; a successful api.Register hands the trimmed email to
        /// VerifyRegistration.
        /// </summary>
        private void ShowRegister()
        {
            var card = AuthPanel(new UIElement[] {
                BrandImage(72),
                Caption("ZENTATRA", 13, true, Mint, 0, 8, 0, 7),
                Heading("Создайте аккаунт", 28, 800, Text, TextAlignment.Center, new Thickness(0, 0, 0, 6)),
                Heading("Выбранный сервер привязывается навсегда", 12, 500, Muted, TextAlignment.Center, new Thickness(0, 0, 0, 20))
            });
            var email = AuthTextField(card, "Электронная почта");
            var password = AuthPasswordField(card, "Пароль (от 10 символов)");
            var repeat = AuthPasswordField(card, "Подтвердите пароль");
            var referral = AuthTextField(card, "Реферальный код (необязательно)");
            var errorText = new TextBlock { Foreground = B("#FF7183"), FontSize = 12, TextWrapping = TextWrapping.Wrap, TextAlignment = TextAlignment.Center, Margin = new Thickness(0, 0, 0, 8) };
            card.Children.Add(errorText);
            var submit = Btn("Зарегистрироваться", Mint, null);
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
            card.Children.Add(UiPolish.Link("Уже есть аккаунт? Войти", delegate { Login(""); }));
            ShowAuthCard(card, email);
        }
        /// <summary>
        /// Confirmation screen for a just-registered email. On success it sends the user to Login
        /// with an empty argument. The resend button and the submit share one status TextBlock.
        /// </summary>
        private void VerifyRegistration(string email)
        {
            var card = AuthPanel(new UIElement[] {
                BrandImage(72),
                Caption("ПОСЛЕДНИЙ ШАГ", 13, true, Mint, 0, 8, 0, 7),
                Heading("Подтвердите email", 28, 800, Text, TextAlignment.Center),
                Heading("Код отправлен на " + email, 12, 500, Muted, TextAlignment.Center, new Thickness(0, 8, 0, 24))
            });
            var code = AuthTextField(card, "Код из письма");
            var errorText = new TextBlock { Foreground = B("#FF7183"), FontSize = 12, TextWrapping = TextWrapping.Wrap, TextAlignment = TextAlignment.Center };
            var submit = Btn("Подтвердить", Mint, null);
            Func<Task> verify = async delegate {
                // Return in the code box must not send a second request while the button is
                // disabled; a failure shows in red even after a resend turned the text mint.
                if (!submit.IsEnabled) return;
                errorText.Foreground = B("#FF7183");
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
            ShowAuthCard(card, code);
        }
        /// <summary>
        /// Forgotten-password screen, prefilled with the email typed on the login form; after
        /// api.ForgotPassword succeeds, ResetPassword receives the trimmed email.
        /// </summary>
        private void ForgotPassword(string prefilled)
        {
            var card = AuthPanel(new UIElement[] {
                BrandImage(72),
                Caption("ВОССТАНОВЛЕНИЕ", 13, true, Mint, 0, 8, 0, 7),
                Heading("Забыли пароль?", 28, 800, Text, TextAlignment.Center),
                Heading("Отправим одноразовый код на почту", 12, 500, Muted, TextAlignment.Center, new Thickness(0, 8, 0, 24))
            });
            var email = AuthTextField(card, "Электронная почта", prefilled);
            var errorText = new TextBlock { Foreground = B("#FF7183"), FontSize = 12, TextWrapping = TextWrapping.Wrap, TextAlignment = TextAlignment.Center };
            var submit = Btn("Отправить код", Mint, null);
            Func<Task> send = async delegate {
                if (!submit.IsEnabled) return;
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
            card.Children.Add(UiPolish.Link("Вернуться ко входу", delegate { Login(""); }));
            ShowAuthCard(card, email);
        }
        /// <summary>
        /// New-password screen for the email the code was sent to; BindPasswordReset checks the
        /// code and passwords, calls api.ResetPassword and returns to Login.
        /// </summary>
        private void ResetPassword(string email)
        {
            var card = AuthPanel(new UIElement[] {
                BrandImage(72),
                Caption("ВОССТАНОВЛЕНИЕ", 13, true, Mint, 0, 8, 0, 7),
                Heading("Новый пароль", 28, 800, Text, TextAlignment.Center),
                Heading("Код отправлен на " + email, 12, 500, Muted, TextAlignment.Center, new Thickness(0, 8, 0, 24))
            });
            var code = AuthTextField(card, "Код из письма");
            var password = AuthPasswordField(card, "Новый пароль (от 10 символов)");
            var repeat = AuthPasswordField(card, "Подтвердите пароль");
            var errorText = new TextBlock { Foreground = B("#FF7183"), FontSize = 12, TextWrapping = TextWrapping.Wrap, TextAlignment = TextAlignment.Center, Margin = new Thickness(0, 0, 0, 8) };
            var submit = Btn("Изменить пароль", Mint, null);
            BindPasswordReset(email, code, password, repeat, errorText, submit);
            card.Children.Add(errorText);
            card.Children.Add(submit);
            card.Children.Add(UiPolish.Link("Вернуться ко входу", delegate { Login(""); }));
            ShowAuthCard(card, code);
        }
    }
}
