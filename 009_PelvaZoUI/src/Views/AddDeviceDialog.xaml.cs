/*
 * Runs a two-step dialog: the user names a device, the token service mints a token for it, and the
 * result step shows the raw token, an encoded pairing string and a QR image built from the same
 * pairing data. Enter in the name box and the primary button both start MintAsync. After a mint
 * succeeds the primary button reads Done and closes the dialog with DialogResult true. Callers
 * check CreatedTokenId to learn whether a token was minted.
 */
using System.IO;
using System.Windows;
using System.Windows.Input;
using PelvaZo.Remote.Contracts;
using PelvaZo.Remote.Server.Abstractions;

namespace PelvaZo.UI.Views;

/// <summary>
/// Mints a fresh app-token and shows it <b>once</b> — both as plain text and as a pairing QR.
/// The dialog deliberately offers no reveal/regenerate path.
/// </summary>
public partial class AddDeviceDialog : Window
{
    private readonly ITokenService _tokens;
    /// <summary>
    /// Endpoint, server name and the optional certificate fingerprint are only copied into the
    /// pairing data built after a mint.
    /// </summary>
    private readonly string _endpoint;
    private readonly string _serverName;
    private readonly string? _certFingerprint;

    /// <summary>The minted token's id — set on success, null if the window was closed without minting.</summary>
    public int? CreatedTokenId { get; private set; }

    public AddDeviceDialog(ITokenService tokens, string endpoint, string serverName,
        string? certFingerprint = null)
    {
        InitializeComponent();
        _tokens = tokens;
        _endpoint = endpoint;
        _serverName = serverName;
        _certFingerprint = certFingerprint;
        Loaded += (_, _) => DeviceNameBox.Focus();
    }

    private void DeviceNameBox_KeyDown(object sender, KeyEventArgs e)
    {
        // Marking Enter handled keeps other handlers from acting on it; the returned task is
        // discarded, so errors are reported only by MintAsync's own catch.
        if (e.Key == Key.Enter) { e.Handled = true; _ = MintAsync(); }
    }

    private async void Primary_Click(object sender, RoutedEventArgs e)
    {
        // After a successful mint the button becomes "Done" — close with the created state.
        if (CreatedTokenId.HasValue) { DialogResult = true; return; }
        await MintAsync();
    }

    private async Task MintAsync()
    {
        var name = (DeviceNameBox.Text ?? string.Empty).Trim();
        // A blank or whitespace-only name shows the inline error and returns before the service is
        // called.
        if (string.IsNullOrWhiteSpace(name))
        {
            NameError.Text = "Device name is required.";
            NameError.Visibility = Visibility.Visible;
            DeviceNameBox.Focus();
            return;
        }
        NameError.Visibility = Visibility.Collapsed;

        // Both inputs are disabled while the mint is awaited, so a second Enter or click cannot
        // start another mint.
        PrimaryAction.IsEnabled = false;
        DeviceNameBox.IsEnabled = false;
        StatusText.Text = "Minting token…";

        try
        {
            var minted = await _tokens.MintAsync(name, CancellationToken.None);
            // From this point Primary_Click treats the dialog as finished and closes it instead of
            // minting again.
            CreatedTokenId = minted.Id;

            var pairing = new PairingBlob(1, _endpoint, _serverName,
                minted.Name, minted.RawToken, _certFingerprint);
            var encoded = pairing.Encode();

            TokenBox.Text = minted.RawToken;
            PairingBox.Text = encoded;
            QrImage.Source = LoadPng(PairingQrEncoder.EncodePng(pairing, 8));

            // Swap to the result step.
            NameStep.Visibility = Visibility.Collapsed;
            ResultStep.Visibility = Visibility.Visible;
            PrimaryAction.Content = "Done";
            CancelButton.Visibility = Visibility.Collapsed;
            StatusText.Text = $"Token created for “{minted.Name}”. Save it before closing.";
        }
        catch (Exception ex)
        {
            StatusText.Text = "Mint failed: " + ex.Message;
            PrimaryAction.IsEnabled = true;
            DeviceNameBox.IsEnabled = true;
        }
        finally
        {
            // Runs on both paths: after success the button must stay clickable as Done, and after
            // a failure it lets the user retry.
            PrimaryAction.IsEnabled = true;
        }
    }

    /// <summary>Decodes PNG bytes into a frozen bitmap the QR <see cref="System.Windows.Controls.Image"/> can bind to.</summary>
    private static System.Windows.Media.Imaging.BitmapImage LoadPng(byte[] png)
    {
        using var stream = new MemoryStream(png);
        var bitmap = new System.Windows.Media.Imaging.BitmapImage();
        bitmap.BeginInit();
        // OnLoad decodes the whole image during EndInit, so the stream can be disposed when the
        // method returns; Freeze makes the bitmap read-only.
        bitmap.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
        bitmap.StreamSource = stream;
        bitmap.EndInit();
        bitmap.Freeze();
        return bitmap;
    }

    private void CopyToken_Click(object sender, RoutedEventArgs e)
    {
        try { Clipboard.SetText(TokenBox.Text); StatusText.Text = "Token copied."; }
        catch { StatusText.Text = "Clipboard copy failed."; }
    }

    private void CopyPairing_Click(object sender, RoutedEventArgs e)
    {
        try { Clipboard.SetText(PairingBox.Text); StatusText.Text = "Pairing string copied."; }
        catch { StatusText.Text = "Clipboard copy failed."; }
    }
}
