/*
 * Runs a two-step password reset dialog against an HTTP API. The first click checks the Telegram
 * handle, posts it with the login to the start endpoint and keeps the returned request id in
 * _requestId. The second click posts that id with the entered code and new password to the
 * complete endpoint. The code panel is shown only after a successful first step, and a successful
 * second step closes the dialog with DialogResult true. Failures put the server's error text, or a
 * local fallback message, into the shared ErrorText.
 */
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Windows;
using ObroTia.Contracts;

namespace ObroTia.Loader;

public partial class PasswordRecoveryWindow : Window
{
    private readonly HttpClient _api;
    /// <summary>
    /// Stays empty until the start call succeeds, and is empty again if that response carries no
    /// id; the complete call sends it back to tie both steps together.
    /// </summary>
    private string _requestId = "";

    public PasswordRecoveryWindow(HttpClient api, string login)
    {
        InitializeComponent();
        _api = api;
        LoginBox.Text = login;
    }

    private async void RequestCode_OnClick(object sender, RoutedEventArgs e)
    {
        ErrorText.Text = "";
        var telegram = TelegramBox.Text.Trim();
        // Requires "@" plus 5 to 32 letters, digits or underscores: "@ab_cd" passes, while "@abcd"
        // (only 4) fails.
        if (!Regex.IsMatch(telegram, "^@[A-Za-z0-9_]{5,32}$"))
        {
            ErrorText.Text = "Введите контакт Telegram в формате @username.";
            return;
        }

        RequestCodeButton.IsEnabled = false;
        try
        {
            using var response = await _api.PostAsJsonAsync(
                "/api/auth/password/recovery/start",
                new PasswordRecoveryStartRequest(LoginBox.Text.Trim(), telegram));
            if (!response.IsSuccessStatusCode)
            {
                // A null body or a missing Error field falls back to the local message; a non-JSON
                // body throws JsonException, which is caught below.
                var error = await response.Content.ReadFromJsonAsync<ApiError>();
                ErrorText.Text = error?.Error ?? "Не удалось запросить код.";
                return;
            }

            var data = await response.Content.ReadFromJsonAsync<TelegramStartResponse>();
            _requestId = data?.RequestId ?? "";
            // Locks the login and handle so the code step applies to the same pair that was sent.
            LoginBox.IsEnabled = false;
            TelegramBox.IsEnabled = false;
            RequestCodeButton.Visibility = Visibility.Collapsed;
            CodePanel.Visibility = Visibility.Visible;
            // Shows the success note in gray; Complete_OnClick sets the red brush back because
            // both steps share ErrorText.
            ErrorText.Foreground = System.Windows.Media.Brushes.LightGray;
            ErrorText.Text = data?.Message ?? "Если данные совпали, код отправлен в Telegram.";
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
            ErrorText.Text = "Сервер недоступен.";
        }
        catch (JsonException)
        {
            ErrorText.Text = "Не удалось запросить код.";
        }
        finally
        {
            RequestCodeButton.IsEnabled = true;
        }
    }

    private async void Complete_OnClick(object sender, RoutedEventArgs e)
    {
        // Resets to red because a successful first step left ErrorText gray.
        ErrorText.Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(255, 82, 101));
        ErrorText.Text = "";
        // Length counts UTF-16 chars, so a 7-char password or a mismatch is rejected before any
        // request.
        if (NewPasswordBox.Password.Length < 8 || NewPasswordBox.Password != RepeatPasswordBox.Password)
        {
            ErrorText.Text = "Пароль должен содержать минимум 8 символов, оба значения должны совпадать.";
            return;
        }

        try
        {
            using var response = await _api.PostAsJsonAsync(
                "/api/auth/password/recovery/complete",
                new PasswordRecoveryCompleteRequest(_requestId, CodeBox.Text.Trim(), NewPasswordBox.Password));
            if (!response.IsSuccessStatusCode)
            {
                var error = await response.Content.ReadFromJsonAsync<ApiError>();
                ErrorText.Text = error?.Error ?? "Не удалось изменить пароль.";
                return;
            }

            MessageBox.Show(this, "Пароль изменён. Войдите с новым паролем.", "ObroTia", MessageBoxButton.OK, MessageBoxImage.Information);
            // Setting DialogResult closes a window opened with ShowDialog and returns true to the
            // caller.
            DialogResult = true;
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
            ErrorText.Text = "Сервер недоступен.";
        }
        catch (JsonException)
        {
            ErrorText.Text = "Не удалось изменить пароль.";
        }
    }
}
