using System;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using PelvaZo.Remote.Contracts;
using PelvaZo.Remote.Server.Abstractions;

namespace PelvaZo.UI.Avalonia.Views;

/// <summary>
/// Two-step modal for adding a remote device: step 1 collects and
/// validates the device name, step 2 mints the bearer token, encodes
/// the pairing QR + string, and displays the connection details for
/// one-time-only copy into the other client. The new token's id is
/// exposed via <see cref="CreatedTokenId"/> after a successful mint.
/// </summary>
public partial class AddDeviceDialog : Window
{
    private readonly ITokenService? _tokens;
    private readonly string _endpoint;
    private readonly string _serverName;
    private readonly string? _certFingerprint;

    /// <summary>The newly-minted token's id, or null when the dialog was cancelled.</summary>
    public int? CreatedTokenId { get; private set; }

    /// <summary>
    /// Used by the designer. With no token service, MintAsync returns without doing anything.
    /// </summary>
    public AddDeviceDialog()
        : this(tokens: null, endpoint: "http://127.0.0.1:0", serverName: null, certFingerprint: null)
    {
    }

    public AddDeviceDialog(
        ITokenService? tokens,
        string endpoint,
        string? serverName,
        string? certFingerprint = null)
    {
        InitializeComponent();
        _tokens = tokens;
        _endpoint = endpoint;
        _serverName = serverName;
        _certFingerprint = certFingerprint;

        // Focus the name box on open so the user can start typing
        // immediately.
        Opened += (_, _) => DeviceNameBox.Focus();
    }

    // ── Step 1: device name ─────────────────────────────────────────

    private void DeviceNameBox_KeyDown(object? sender, KeyEventArgs e)
    {
        // Return in the name box triggers the primary action (Mint).
        if (e.Key == Key.Return)
        {
            // Marked handled so Return goes no further than starting the mint.
            e.Handled = true;
            _ = MintAsync();
        }
    }

    private async void Primary_Click(object? sender, RoutedEventArgs e)
    {
        // The primary button turns into "Done" once a token exists, so a second click closes the
        // dialog rather than minting again.
        if (CreatedTokenId.HasValue)
        {
            // User has saved the token and is closing the dialog.
            Close(true);
            return;
        }

        await MintAsync();
    }

    private void Cancel_Click(object? sender, RoutedEventArgs e)
        => Close(false);

    // ── Step 2: mint + show results ─────────────────────────────────

    private async Task MintAsync()
    {
        // Nothing is validated or shown in this case, and the dialog stays on step 1.
        if (_tokens is null)
        {
            // Design-time / no-service fallback; nothing to mint.
            return;
        }

        var name = (DeviceNameBox.Text ?? string.Empty).Trim();
        if (string.IsNullOrWhiteSpace(name))
        {
            NameError.Text = "Device name is required.";
            NameError.IsVisible = true;
            DeviceNameBox.Focus();
            return;
        }

        NameError.IsVisible = false;
        // Both inputs stay disabled while the mint is awaited, so neither a click nor Return can
        // start a second mint.
        PrimaryAction.IsEnabled = false;
        DeviceNameBox.IsEnabled = false;
        StatusText.Text = "Minting token…";

        try
        {
            var minted = await _tokens.MintAsync(name, CancellationToken.None);
            // Recorded before the blob and QR are built, so if a later step throws, the next
            // primary click closes with true instead of minting a second token.
            CreatedTokenId = minted.Id;

            var blob = new PairingBlob(
                1, _endpoint, _serverName, minted.Name,
                minted.RawToken, _certFingerprint);

            TokenBox.Text = minted.RawToken;
            PairingBox.Text = blob.Encode();

            // Render the QR PNG into a Bitmap and assign to the Image.
            using var qrStream = new MemoryStream(PairingQrEncoder.EncodePng(blob, 8));
            QrImage.Source = new Bitmap(qrStream);

            // Reveal result view, hide name step, swap actions.
            NameStep.IsVisible = false;
            ResultStep.IsVisible = true;
            PrimaryAction.Content = "Done";
            // Cancel has no role after the token has been minted.
            CancelButton.IsVisible = false;
            StatusText.Text = $"Token created for “{minted.Name}”. Save it before closing.";
        }
        catch (Exception ex)
        {
            // The name box is re-enabled so the user can edit the name and retry. CreatedTokenId
            // stays null if the mint itself threw.
            StatusText.Text = $"Mint failed: {ex.Message}";
            DeviceNameBox.IsEnabled = true;
        }
        finally
        {
            // Runs on both paths: after success the button acts as "Done", and after failure it
            // allows a retry.
            PrimaryAction.IsEnabled = true;
        }
    }

    // ── Copy buttons ───────────────────────────────────────────────

    private async void CopyToken_Click(object? sender, RoutedEventArgs e)
        => await CopyAsync(TokenBox.Text, "Token copied.");

    private async void CopyPairing_Click(object? sender, RoutedEventArgs e)
        => await CopyAsync(PairingBox.Text, "Pairing string copied.");

    private async Task CopyAsync(string? text, string onSuccess)
    {
        // Empty text copies nothing and leaves the status unchanged.
        if (string.IsNullOrEmpty(text)) return;
        try
        {
            // The clipboard is reached through the window's top level and may be absent.
            IClipboard? clipboard = TopLevel.GetTopLevel(this)?.Clipboard;
            if (clipboard is not null)
            {
                await clipboard.SetTextAsync(text);
                StatusText.Text = onSuccess;
            }
            else
            {
                StatusText.Text = "Clipboard unavailable.";
            }
        }
        catch
        {
            StatusText.Text = "Clipboard copy failed.";
        }
    }
}
