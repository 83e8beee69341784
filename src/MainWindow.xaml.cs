/*
 * Main window of the loader, holding the HttpClient passed to its constructor for its two flows.
 * One flow opens the password-recovery dialog with the trimmed login. The other fetches the "arc"
 * asset manifest, hands it with the install root to ProductAssetSynchronizer, and shows its
 * progress reports in a bar and a status line. While a sync runs, its button is disabled so a
 * second run cannot start on top of it. Network, JSON, IO and hash failures end up as the status
 * text.
 */
using System.IO;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json;
using System.Windows;
using ObroTia.Contracts;

namespace ObroTia.Loader;

public partial class MainWindow : Window
{
    private readonly HttpClient _api;

    public MainWindow(HttpClient api)
    {
        InitializeComponent();
        _api = api;
    }

    private void ForgotPassword_OnClick(object sender, RoutedEventArgs e)
    {
        // ShowDialog, because the dialog closes itself by setting DialogResult.
        var dialog = new PasswordRecoveryWindow(_api, LoginBox.Text.Trim()) { Owner = this };
        dialog.ShowDialog();
    }

    /// <summary>
    /// Declared async void because it is an event handler, so every failure it expects must be
    /// caught inside it.
    /// </summary>
    private async void SyncArc_OnClick(object sender, RoutedEventArgs e)
    {
        SyncArcButton.IsEnabled = false;
        StatusText.Text = "";
        // Progress<T> runs the handler on the UI thread that created it.
        IProgress<ProductAssetSyncProgress> progress = new Progress<ProductAssetSyncProgress>(report =>
        {
            // A zero-byte manifest still gives the bar a maximum of 1, never 0.
            SyncProgressBar.Maximum = Math.Max(1, report.TotalBytes);
            SyncProgressBar.Value = report.CompletedBytes;
            // Only "verify" and "download" get their own labels; any other stage, including
            // "finalize", falls to the last one.
            var stage = report.Stage switch
            {
                "verify" => "Проверка",
                "download" => "Загрузка",
                _ => "Завершение"
            };
            StatusText.Text = $"{stage}: {report.FileIndex} из {report.FileCount} {report.RelativePath}";
        });
        try
        {
            // A JSON null body is turned into InvalidDataException so the same catch handles it.
            var manifest = await _api.GetFromJsonAsync<LaunchAssetsResponse>("/api/launch/assets/arc")
                ?? throw new InvalidDataException("Сервер не вернул список дополнительных файлов.");
            await ProductAssetSynchronizer.SynchronizeAsync(
                _api,
                "arc",
                manifest,
                ProductAssetSynchronizer.GetInstallRoot("arc"),
                progress.Report,
                CancellationToken.None);
            StatusText.Text = "Геометрия ARC установлена.";
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or JsonException or InvalidDataException or IOException or CryptographicException)
        {
            // Only the listed exception types are shown to the user; any other propagates out of
            // the handler.
            StatusText.Text = ex.Message;
        }
        finally
        {
            // Runs on success and on a caught failure alike, so the button is enabled again either
            // way.
            SyncArcButton.IsEnabled = true;
        }
    }
}
