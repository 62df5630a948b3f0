/*
 * Code-behind for the sign-in view: it checks e-mail and password locally, then passes sign-in,
 * sign-up or Telegram confirmation to the AppModel in DataContext; a flag flipped by the mode link
 * picks the submit call and the texts.
 */
using System;
using Avalonia.Controls;
using Avalonia.Interactivity;

namespace QuareVik.Views;

public partial class LoginView : UserControl
{
    /// <summary>
    /// False means sign-in mode; only Mode_Click changes it.
    /// </summary>
    private bool register;

    /// <summary>
    /// Assumes DataContext holds an AppModel before any click.
    /// </summary>
    private AppModel Model => (AppModel)DataContext!;

    public LoginView() => InitializeComponent();

    private async void Submit_Click(object? sender, RoutedEventArgs e)
    {
        var email = Email.Text ?? "";
        var password = Password.Text ?? "";
        // Requires only an '@' somewhere and at least 8 characters, so "a@b" with a 7-character
        // password is rejected.
        if (!email.Contains('@') || password.Length < 8)
        {
            Model.Flash("Проверьте почту и пароль (от 8 символов)", error: true);
            return;
        }

        if (register) await Model.SignUp(email, password);
        else await Model.SignIn(email, password);
    }

    private async void Telegram_Click(object? sender, RoutedEventArgs e)
    {
        // The hint stays shown for as long as the Telegram sign-in is awaited.
        Hint.IsVisible = true;
        await Model.SignInWithTelegram();
        Hint.IsVisible = false;
    }

    private void Mode_Click(object? sender, RoutedEventArgs e)
    {
        register = !register;
        // The sign-in texts here repeat the XAML defaults, so toggling back restores the initial
        // screen.
        Title.Text = register ? "Заводим нору" : "С возвращением";
        Sub.Text = register ? "Почта и пароль от 8 символов" : "Войдите почтой или через Telegram";
        Submit.Content = register ? "Создать аккаунт" : "Войти";
        Mode.Content = register ? "У меня уже есть аккаунт" : "Создать аккаунт";
    }
}
