/*
 * Connects three account forms (email verification, password-recovery request and password reset)
 * to the api client. Each Bind method builds one async action that both the submit button's Click
 * and the Return key in one input run, so both paths share the same checks. The button's IsEnabled
 * flag works as a busy lock: it is cleared before the request and restored only on failure, when
 * the exception message appears in errorText. On success, control moves on to Login("") or to
 * ResetPassword with the address.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace ZentaTra
{
    internal sealed partial class WpfMainWindow : Window
    {
    private void BindEmailVerification(string email, TextBox code, TextBlock errorText, Button submit, Button resend)
    {
        Func<Task> verify = async () =>
        {
            // Return in the code box must not send a second request while the button is disabled;
            // a failure shows in red even after a resend turned the text mint.
            if (!submit.IsEnabled) return;
            errorText.Foreground = B("#FF7183");
            // The trimmed text must be exactly six characters long, so " 12345 " trims to 5 and is
            // rejected. Characters are not checked to be digits.
            if (code.Text.Trim().Length != 6) { errorText.Text = "Введите шестизначный код"; return; }
            // The button is left disabled after success, because the window moves on to the login
            // screen.
            submit.IsEnabled = false; submit.Content = "Проверяем…";
            try
            {
                await api.VerifyEmail(email, code.Text.Trim());
                MessageBox.Show("Email подтверждён. Теперь войдите в аккаунт.", "ZentaTra", MessageBoxButton.OK, MessageBoxImage.Information);
                Login("");
            }
            catch (Exception ex) { errorText.Text = ex.Message; submit.IsEnabled = true; submit.Content = "Подтвердить"; }
        };
        submit.Click += async (s, e) => await verify();
        code.KeyDown += async (s, e) => { if (e.Key == Key.Return) await verify(); };
        // Resend blocks only its own button and unblocks it in finally, whether or not the request
        // fails. The submit button's state is untouched.
        resend.Click += async (s, e) =>
        {
            resend.IsEnabled = false;
            try
            {
                await api.ResendVerification(email);
                errorText.Foreground = Mint;
                errorText.Text = "Новый код отправлен";
            }
            catch (Exception ex) { errorText.Foreground = B("#FF7183"); errorText.Text = ex.Message; }
            finally { resend.IsEnabled = true; }
        };
    }
    private void BindPasswordRecovery(TextBox email, TextBlock errorText, Button submit)
    {
        Func<Task> send = async () =>
        {
            if (!submit.IsEnabled) return;
            string value = email.Text.Trim();
            // Only emptiness after trimming is checked. No address format check is made here.
            if (value == "") { errorText.Text = "Введите электронную почту"; return; }
            submit.IsEnabled = false; submit.Content = "Отправляем…";
            // ResetPassword gets the trimmed address and runs only after ForgotPassword returns
            // without throwing. An exception from ResetPassword lands in the same catch.
            try { await api.ForgotPassword(value); ResetPassword(value); }
            catch (Exception ex)
            {
                Diagnostics.Write("Forgot password", ex);
                errorText.Text = ex.Message;
                submit.IsEnabled = true;
                submit.Content = "Отправить код";
            }
        };
        submit.Click += async (s, e) => await send();
        email.KeyDown += async (s, e) => { if (e.Key == Key.Return) await send(); };
    }
    private void BindPasswordReset(string email, TextBox code, PasswordBox password, PasswordBox repeat, TextBlock errorText, Button submit)
    {
        Func<Task> reset = async () =>
        {
            if (!submit.IsEnabled) return;
            if (code.Text.Trim().Length != 6) { errorText.Text = "Введите шестизначный код"; return; }
            // The checks run in order (code, length, match), so only the first failure is shown: a
            // 9-character password that also mismatches reports the length rule. The password is
            // not trimmed, so spaces count toward the 10.
            if (password.Password.Length < 10) { errorText.Text = "Пароль должен содержать минимум 10 символов"; return; }
            if (password.Password != repeat.Password) { errorText.Text = "Пароли не совпадают"; return; }
            submit.IsEnabled = false; submit.Content = "Сохраняем…";
            try
            {
                await api.ResetPassword(email, code.Text.Trim(), password.Password);
                MessageBox.Show("Пароль изменён. Теперь войдите в аккаунт.", "ZentaTra", MessageBoxButton.OK, MessageBoxImage.Information);
                Login("");
            }
            catch (Exception ex)
            {
                Diagnostics.Write("Reset password", ex);
                errorText.Text = ex.Message;
                submit.IsEnabled = true;
                submit.Content = "Изменить пароль";
            }
        };
        submit.Click += async (s, e) => await reset();
        // Return triggers reset only from the repeat box, not from the code or first password
        // field.
        repeat.KeyDown += async (s, e) => { if (e.Key == Key.Return) await reset(); };
    }
    }
}
