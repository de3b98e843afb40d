/*
 * Lets the user pick up a pairing string, check it against the server, and then turn on Remote
 * mode. When the window loads, a discovery call fills the list of nearby servers. Each edit of the
 * pairing string clears any earlier test result and decodes the text again. A test checks only the
 * decoded blob. Save runs only after a test of the current blob succeeds. It stores the blob, pins
 * the certificate fingerprint, updates the preferences row, and closes the window with true.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using PelvaZo.Data;
using PelvaZo.Domain.Models;
using PelvaZo.Remote.Client;
using PelvaZo.Remote.Contracts;
using Microsoft.EntityFrameworkCore;

namespace PelvaZo.UI.Avalonia.Views;

/// <summary>
/// Dialog that lets a Local-mode user paste a <see cref="PairingBlob"/> (nearby servers are listed
/// from auto-discovery), test the connection against the server, and switch the app to Remote mode.
///
/// <para>
/// Flow: paste the pairing string; validate locally to parse;
/// click "Test connection" to call <see cref="IRemoteConnectionValidator"/>;
/// click "Save and switch to Remote" to persist the blob via <see cref="IRemoteConnectionStore"/>,
/// pin the TLS certificate via <see cref="IPinnedCertStore"/>, write
/// <c>UserPreferences.ConnectionMode = "Remote"</c> to the database, and close with
/// <see cref="RestartRequested"/> = true.
/// </para>
/// </summary>
public partial class ConnectRemoteDialog : Window
{
    /// <summary>
    /// Every service is nullable because the parameterless constructor passes null for all of them,
    /// so each handler checks its service before using it.
    /// </summary>
    private readonly IRemoteConnectionStore? _store;
    private readonly IPinnedCertStore? _pinStore;
    private readonly IDbContextFactory<PelvaZoDbContext>? _dbFactory;
    private readonly IServerDiscoveryService? _discovery;
    private readonly IRemoteConnectionValidator? _validator;
    /// <summary>
    /// Only BlobBox_TextChanged sets this field, so it always holds the decode of the text now in
    /// the box, or null.
    /// </summary>
    private PairingBlob? _parsedBlob;
    /// <summary>
    /// Set only after a successful test of the current blob, and cleared by every edit. It gates
    /// Save_Click.
    /// </summary>
    private bool _testedOk;

    public bool RestartRequested { get; private set; }

    /// <summary>Parameterless ctor for the XAML designer / tests.</summary>
    public ConnectRemoteDialog() : this(null, null, null, null, null) { }

    public ConnectRemoteDialog(IRemoteConnectionStore? store,
        IPinnedCertStore? pinStore,
        IDbContextFactory<PelvaZoDbContext>? dbFactory,
        IServerDiscoveryService? discovery,
        IRemoteConnectionValidator? validator)
    {
        InitializeComponent();
        _store = store;
        _pinStore = pinStore;
        _dbFactory = dbFactory;
        _discovery = discovery;
        _validator = validator;
        // Discovery starts after the window has loaded, so the status and list controls exist when
        // it writes to them.
        Loaded += DiscoverServersAsync;
    }

    private async void DiscoverServersAsync(object? sender, RoutedEventArgs e)
    {
        // With no discovery service, the list stays empty and the status text is left unchanged.
        if (_discovery is null)
        {
            return;
        }

        DiscoveryStatusText.Text = "Looking for servers on this network…";
        try
        {
            // The search lasts two seconds. ConfigureAwait(true) brings the code back to the UI
            // thread so it can set the controls.
            var servers = await _discovery.DiscoverAsync(TimeSpan.FromSeconds(2)).ConfigureAwait(true);
            DiscoveredServersList.ItemsSource = servers;
            DiscoveryStatusText.Text = servers.Count == 0
                ? "No servers found automatically. Manual pairing is always available below."
                : $"Found {servers.Count} server(s). Paste the pairing string from the server you trust.";
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // A failure other than cancellation is reported but does not block manual pairing.
            DiscoveryStatusText.Text = "Discovery is unavailable. Manual pairing is still available.";
        }
    }

    private void BlobBox_TextChanged(object? sender, TextChangedEventArgs e)
    {
        // Any edit voids an earlier successful test, so Save stays disabled until the new text is
        // tested.
        _testedOk = false;
        ServerInfoPanel.IsVisible = false;
        SaveButton.IsEnabled = false;
        StatusText.Text = string.Empty;

        // Null text counts as empty, and surrounding whitespace from pasting is removed before
        // decoding.
        var raw = BlobBox.Text?.Trim() ?? string.Empty;
        if (string.IsNullOrEmpty(raw))
        {
            _parsedBlob = null;
            TestButton.IsEnabled = false;
            ValidationMessage.Text = string.Empty;
            return;
        }

        try
        {
            _parsedBlob = PairingBlob.Decode(raw);
            ValidationMessage.Text =
                $"Looks valid. Device: {_parsedBlob.DeviceName}. Endpoint: {_parsedBlob.Endpoint}. "
                + "Press \"Test connection\" to verify.";
            TestButton.IsEnabled = true;
        }
        catch (FormatException ex)
        {
            _parsedBlob = null;
            // A FormatException from Decode is shown to the user, and Test stays disabled.
            ValidationMessage.Text = $"Invalid pairing string: {ex.Message}";
            TestButton.IsEnabled = false;
        }
    }

    private async void Test_Click(object? sender, RoutedEventArgs e)
    {
        if (_parsedBlob is null)
        {
            return;
        }

        // Test is disabled while a request is running, so only one validation is in flight from
        // this button.
        TestButton.IsEnabled = false;
        StatusText.Text = "Contacting server…";
        ServerInfoPanel.IsVisible = false;

        try
        {
            if (_validator is null)
            {
                throw new InvalidOperationException("Connection validator is unavailable.");
            }

            // The request has a 15-second limit. Hitting it throws OperationCanceledException,
            // which the catch below reports as a timeout.
            using var testCts = new CancellationTokenSource(TimeSpan.FromSeconds(15));
            // Keeps the reference that was sent, so it can be compared with _parsedBlob after the
            // await.
            var testedBlob = _parsedBlob;
            var result = await _validator.ValidateAsync(testedBlob, testCts.Token).ConfigureAwait(true);

            // The pairing string was edited while the request was in flight, so this result
            // belongs to a different blob and must not be applied.
            if (!ReferenceEquals(testedBlob, _parsedBlob))
            {
                return;
            }

            // On failure, or success with no server info, the server's message is shown, Save
            // stays disabled, and Test can be tried again.
            if (!result.IsSuccess || result.ServerInfo is null)
            {
                StatusText.Text = result.Message;
                TestButton.IsEnabled = true;
                return;
            }

            var info = result.ServerInfo;
            // Prefers the name the server reports, then the name in the blob, and falls back to
            // "(unnamed)".
            ServerNameText.Text = info.ServerName ?? _parsedBlob.ServerName ?? "(unnamed)";
            ServerVersionText.Text = $"Version {info.Version}";
            ServerTlsText.Text = $"TLS mode: {info.TlsMode}";
            ServerInfoPanel.IsVisible = true;
            StatusText.Text = $"{result.Message} You can save and switch to Remote mode.";
            _testedOk = true;
            SaveButton.IsEnabled = true;
            TestButton.IsEnabled = true;
        }
        catch (RemoteAuthException authEx)
        {
            StatusText.Text = $"Authentication rejected ({(int)authEx.StatusCode}). The token may be revoked — generate a new pairing string.";
            TestButton.IsEnabled = true;
        }
        catch (OperationCanceledException)
        {
            StatusText.Text = "Timed out contacting the server. Check the endpoint and network, then try again.";
            TestButton.IsEnabled = true;
        }
        catch (Exception ex) when (ex is HttpRequestException || ex.InnerException is System.Security.Authentication.AuthenticationException)
        {
            // An HTTP failure or a TLS authentication failure is reported as a reachability or pin
            // problem.
            StatusText.Text = $"Could not reach server or certificate pin failed: {ex.Message}";
            TestButton.IsEnabled = true;
        }
        catch (Exception ex)
        {
            StatusText.Text = $"Test failed: {ex.Message}";
            TestButton.IsEnabled = true;
        }
    }

    private async void Save_Click(object? sender, RoutedEventArgs e)
    {
        // Does nothing unless the current blob passed a test and all three persistence services
        // are present.
        if (!_testedOk || _parsedBlob is null || _store is null || _pinStore is null || _dbFactory is null)
        {
            return;
        }

        SaveButton.IsEnabled = false;
        StatusText.Text = "Saving connection…";

        try
        {
            _store.Save(_parsedBlob);

            // Pin the TLS certificate fingerprint if the blob carries one.
            if (!string.IsNullOrWhiteSpace(_parsedBlob.CertFingerprint))
            {
                var uri = new Uri(_parsedBlob.Endpoint, UriKind.Absolute);
                var host = uri.IsDefaultPort ? uri.Host : $"{uri.Host}:{uri.Port}";
                await _pinStore.SetAsync(host, _parsedBlob.CertFingerprint).ConfigureAwait(true);
            }

            await using var state = await _dbFactory.CreateDbContextAsync().ConfigureAwait(true);
            // Only the first preferences row is used. It is created here if the table is empty.
            var prefs = await state.UserPreferences.FirstOrDefaultAsync().ConfigureAwait(true);
            if (prefs is null)
            {
                prefs = new UserPreferences();
                state.UserPreferences.Add(prefs);
            }

            prefs.ConnectionMode = "Remote";
            prefs.UpdatedAt = DateTime.UtcNow;
            await state.SaveChangesAsync().ConfigureAwait(true);

            // Set before closing, so the caller can read it once the dialog returns.
            RestartRequested = true;
            StatusText.Text = "Saved. PelvaZo needs to restart to apply the mode change.";

            // Closes with true as the dialog result.
            await global::Avalonia.Threading.Dispatcher.UIThread.InvokeAsync(() => Close(true));
        }
        catch (Exception ex)
        {
            // Steps that finished before the exception, such as the stored blob or the pin, stay
            // in place. Save is re-enabled so the user can try again.
            StatusText.Text = $"Save failed: {ex.Message}";
            SaveButton.IsEnabled = true;
        }
    }

    private void Cancel_Click(object? sender, RoutedEventArgs e)
    {
        // Closes with false, and RestartRequested stays false.
        Close(false);
    }
}
