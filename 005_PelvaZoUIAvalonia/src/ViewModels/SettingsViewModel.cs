/*
 * Holds the editable settings for the remote server, devices and audio output, AI features and
 * automated database backups. Each field is marked [ObservableProperty], so the
 * CommunityToolkit.Mvvm generator adds a public property that raises change notifications, for
 * example RemoteServerCertFingerprint. Views can therefore bind to them two-way, and the class
 * must stay partial for this to work.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using PelvaZo.Presentation.ViewModels;

namespace PelvaZo.UI.Avalonia.ViewModels;

public partial class SettingsViewModel : SettingsViewModelBase
{
    // --- Remote Server ---

    [ObservableProperty]
    private string remoteServerCertFingerprint;

    /// <summary>
    /// The password is kept as an ordinary string property and goes through the same change
    /// notifications as every other setting.
    /// </summary>
    [ObservableProperty]
    private string remoteServerUserCertPath;

    [ObservableProperty]
    private string remoteServerUserCertPassword;

    [ObservableProperty]
    private bool remoteServerTrustForwardedHeaders;

    /// <summary>
    /// Stored as one string rather than a list, so these fields do no splitting or parsing.
    /// </summary>
    [ObservableProperty]
    private string remoteServerForwardedHeadersKnownNetworks;

    [ObservableProperty]
    private string remoteServerPublicEndpoint;

    // --- Devices & Media ---

    [ObservableProperty]
    private bool isLoadingDevices;

    [ObservableProperty]
    private string devicesStatus;

    /// <summary>
    /// Nullable, so null means no device row is selected.
    /// </summary>
    [ObservableProperty]
    private DeviceRowViewModel? selectedDevice;

    /// <summary>
    /// The generated setter only announces that the whole collection was replaced; adding or
    /// removing items raises CollectionChanged instead.
    /// </summary>
    [ObservableProperty]
    private ObservableCollection<AudioDeviceItem> availableOutputDevices;

    /// <summary>
    /// Null stands for no output device being chosen.
    /// </summary>
    [ObservableProperty]
    private string? selectedOutputDeviceId;

    [ObservableProperty]
    private int audioOutputChannels;

    // --- AI ---

    [ObservableProperty]
    private bool enableAiMetadataSuggestions;

    [ObservableProperty]
    private bool enableSemanticSearch;

    [ObservableProperty]
    private bool enableListeningHistoryLearning;

    [ObservableProperty]
    private bool aiMetadataSuggestMoods;

    [ObservableProperty]
    private bool aiMetadataSuggestThemes;

    [ObservableProperty]
    private bool aiMetadataSuggestInstruments;

    [ObservableProperty]
    private bool useConfidenceAwareGeniusThemes;

    [ObservableProperty]
    private bool useTransientGeniusAnnotationsForThemes;

    [ObservableProperty]
    private bool enableAiPlaylistCuration;

    [ObservableProperty]
    private bool enableAiLibrarySummaries;

    [ObservableProperty]
    private bool autoEnrichOnScan;

    /// <summary>
    /// These limits are plain ints with no bounds checked here, so zero or negative values are not
    /// rejected by these fields.
    /// </summary>
    [ObservableProperty]
    private int reEnrichIntervalDays;

    [ObservableProperty]
    private int maxAiRequestsPerDay;

    [ObservableProperty]
    private int maxTokensPerRequest;

    // --- Database Backups ---

    [ObservableProperty]
    private bool enableAutomatedDatabaseBackups;

    [ObservableProperty]
    private string automatedDatabaseBackupFolder;

    [ObservableProperty]
    private int automatedDatabaseBackupRotationCount;

    [ObservableProperty]
    private string automatedDatabaseBackupSchedule;

    [ObservableProperty]
    private string automatedDatabaseBackupTime;

    /// <summary>
    /// Stored as an int rather than DayOfWeek, with no conversion or range check here.
    /// </summary>
    [ObservableProperty]
    private int automatedDatabaseBackupDayOfWeek;
}
