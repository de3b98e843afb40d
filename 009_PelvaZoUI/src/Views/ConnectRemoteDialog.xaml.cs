/*
 * Pairs the app with a remote server from a pasted pairing string, in the order decode, test,
 * save. On load it lists servers found on the local network within two seconds. Each edit decodes
 * the string and drops any earlier test result. Test sends the decoded blob to the validator and
 * enables Save only when the result succeeds for the blob that is still current. Save stores the
 * connection, pins any certificate fingerprint, switches the stored preferences to Remote mode and
 * closes with RestartRequested set.
 */
using System.Security.Authentication;
using System.Windows;
using System.Windows.Controls;
using Microsoft.EntityFrameworkCore;
using PelvaZo.Data;
using PelvaZo.Remote.Client;
using PelvaZo.Remote.Contracts;

namespace PelvaZo.UI.Views;

public partial class ConnectRemoteDialog : Window
{
    /// <summary>
    /// Any of these may be null, as the parameterless constructor passes nulls; each handler checks
    /// the ones it uses.
    /// </summary>
    private readonly IRemoteConnectionStore? _store;
    private readonly IPinnedCertStore? _pinStore;
    private readonly Microsoft.EntityFrameworkCore.IDbContextFactory<PelvaZoDbContext>? _dbFactory;
    private readonly IServerDiscoveryService? _discovery;
    private readonly IRemoteConnectionValidator? _validator;

    /// <summary>
    /// Null when the text is empty or fails to decode; Test and Save both read it, and Test is
    /// enabled only while it is set.
    /// </summary>
    private PairingBlob? _parsedBlob;
    /// <summary>
    /// True only after a successful test of the current blob; every text edit clears it, and Save
    /// checks it.
    /// </summary>
    private bool _testedOk;

    public bool RestartRequested { get; private set; }

    /// <summary>Design-time / fallback constructor.</summary>
    public ConnectRemoteDialog() : this(null, null, null, null, null) { }

    public ConnectRemoteDialog(
        IRemoteConnectionStore? store,
        IPinnedCertStore? pinStore,
        Microsoft.EntityFrameworkCore.IDbContextFactory<PelvaZoDbContext>? dbFactory,
        IServerDiscoveryService? discovery,
        IRemoteConnectionValidator? validator)
    {
        InitializeComponent();
        _store = store;
        _pinStore = pinStore;
        _dbFactory = dbFactory;
        _discovery = discovery;
        _validator = validator;
        Loaded += DiscoverServersAsync;
    }

#pragma warning disable VSTHRD100
    private async void DiscoverServersAsync(object sender, RoutedEventArgs e)
    {
        if (_discovery is null) return;

        DiscoveryStatusText.Text = "Looking for servers on this network…";
        try
        {
            // ConfigureAwait(true) resumes on the UI thread, which the control updates that follow
            // need.
            var discovered = await _discovery.DiscoverAsync(TimeSpan.FromSeconds(2)).ConfigureAwait(true);
            DiscoveredServersList.ItemsSource = discovered;
            DiscoveryStatusText.Text = discovered.Count == 0
                ? "No servers found automatically. Manual pairing is always available below."
                : $"Found {discovered.Count} server(s). Paste the pairing string from the server you trust.";
        }
        catch (OperationCanceledException) { throw; }
        catch (Exception)
        {
            DiscoveryStatusText.Text = "Discovery is unavailable. Manual pairing is still available.";
        }
    }
#pragma warning restore VSTHRD100

    private void BlobBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        // Reset validation state on any edit — the old one was for different input
        _testedOk = false;
        ServerInfoPanel.Visibility = Visibility.Collapsed;
        // Save stays disabled until a new test succeeds for the text this edit produced.
        SaveButton.IsEnabled = false;
        StatusText.Text = string.Empty;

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
            // Only a FormatException from Decode becomes a message here; other exception types are
            // not caught.
            _parsedBlob = PairingBlob.Decode(raw);
            ValidationMessage.Text =
                $"Looks valid. Device: {_parsedBlob.DeviceName}. Endpoint: {_parsedBlob.Endpoint}. Press \"Test connection\" to verify.";
            TestButton.IsEnabled = true;
        }
        catch (FormatException ex)
        {
            _parsedBlob = null;
            ValidationMessage.Text = "Invalid pairing string: " + ex.Message;
            TestButton.IsEnabled = false;
        }
    }

    private async void Test_Click(object sender, RoutedEventArgs e)
    {
        if (_parsedBlob is null) return;

        // Disabled during the request to prevent overlapping tests; the result and catch paths
        // re-enable it, while the stale-result return leaves the state the edit set.
        TestButton.IsEnabled = false;
        StatusText.Text = "Contacting server…";
        ServerInfoPanel.Visibility = Visibility.Collapsed;

        try
        {
            if (_validator is null)
                throw new InvalidOperationException("Connection validator is unavailable.");

            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(15));
            // Captured before the await, since an edit during the call replaces or clears
            // _parsedBlob.
            var testedBlob = _parsedBlob;
            var result = await _validator.ValidateAsync(testedBlob, cts.Token).ConfigureAwait(true);

            // The pairing string was edited while the request was in flight, so this result
            // belongs to a different blob and must not be applied.
            if (!ReferenceEquals(testedBlob, _parsedBlob)) return;

            // A success without ServerInfo counts as a failure because the details panel needs it;
            // the validator's message is shown unchanged.
            if (!result.IsSuccess || result.ServerInfo is null)
            {
                StatusText.Text = result.Message;
                TestButton.IsEnabled = true;
                return;
            }

            var info = result.ServerInfo;
            ServerNameText.Text = info.ServerName ?? _parsedBlob.ServerName ?? "(unnamed)";
            ServerVersionText.Text = "Version " + info.Version;
            ServerTlsText.Text = "TLS mode: " + info.TlsMode;
            ServerInfoPanel.Visibility = Visibility.Visible;

            StatusText.Text = result.Message + " You can save and switch to Remote mode.";
            _testedOk = true;
            SaveButton.IsEnabled = true;
            TestButton.IsEnabled = true;
        }
        catch (RemoteAuthException ex)
        {
            StatusText.Text = $"Authentication rejected ({(int)ex.StatusCode}). The token may be revoked — generate a new pairing string.";
            TestButton.IsEnabled = true;
        }
        catch (OperationCanceledException)
        {
            // Reached when the 15-second token fires or the validator otherwise reports
            // cancellation.
            StatusText.Text = "Timed out contacting the server. Check the endpoint and network, then try again.";
            TestButton.IsEnabled = true;
        }
        catch (Exception ex) when (ex is System.Net.Http.HttpRequestException
            || ex.InnerException is AuthenticationException)
        {
            // Covers HTTP request failures and exceptions wrapping an AuthenticationException;
            // anything else falls to the generic handler below.
            StatusText.Text = "Could not reach server or certificate pin failed: " + ex.Message;
            TestButton.IsEnabled = true;
        }
        catch (Exception ex)
        {
            StatusText.Text = "Test failed: " + ex.Message;
            TestButton.IsEnabled = true;
        }
    }

    private async void Save_Click(object sender, RoutedEventArgs e)
    {
        // Besides a successful test, all three stores must be present; if one is missing, the
        // click returns without any message.
        if (!_testedOk || _parsedBlob is null || _store is null || _pinStore is null || _dbFactory is null) return;

        SaveButton.IsEnabled = false;
        StatusText.Text = "Saving connection…";

        try
        {
            // The connection is saved first; if pinning or the preference update then throws, it
            // stays saved while the error is shown and Save is re-enabled.
            _store.Save(_parsedBlob);

            // Pin the first-party cert if the blob carried one
            if (!string.IsNullOrWhiteSpace(_parsedBlob.CertFingerprint))
            {
                // Pins are keyed by host alone on the scheme's default port and by host:port
                // otherwise, so port 8443 on host srv gives srv:8443. A relative endpoint makes
                // the Uri constructor throw into the catch below.
                var endpointUri = new Uri(_parsedBlob.Endpoint, UriKind.Absolute);
                var authority = endpointUri.IsDefaultPort
                    ? endpointUri.Host
                    : $"{endpointUri.Host}:{endpointUri.Port}";
                await _pinStore.SetAsync(authority, _parsedBlob.CertFingerprint).ConfigureAwait(true);
            }

            await using var ctx = await _dbFactory.CreateDbContextAsync().ConfigureAwait(true);
            // Preferences are treated as one row: the first row is updated, or a new one is added
            // when none exists.
            var prefs = await ctx.UserPreferences.FirstOrDefaultAsync().ConfigureAwait(true);
            if (prefs is null)
            {
                prefs = new PelvaZo.Domain.Models.UserPreferences();
                ctx.UserPreferences.Add(prefs);
            }
            prefs.ConnectionMode = "Remote";
            prefs.UpdatedAt = DateTime.UtcNow;
            await ctx.SaveChangesAsync().ConfigureAwait(true);

            RestartRequested = true;
            StatusText.Text = "Saved. PelvaZo needs to restart to apply the mode change.";
            DialogResult = true;
            Close();
        }
        catch (Exception ex)
        {
            StatusText.Text = "Save failed: " + ex.Message;
            SaveButton.IsEnabled = true;
        }
    }

    private void Cancel_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }
}
