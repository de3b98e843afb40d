/*
 * Holds bindable settings state for one part of the partial SettingsViewModel. For each private
 * field marked [ObservableProperty], the CommunityToolkit source generator emits a public
 * PascalCase property that raises PropertyChanged when its value changes. Only fields are declared
 * here, so loading, saving and reacting to these values happen elsewhere in the class.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using PelvaZo.Hosting;
using PelvaZo.Presentation.ViewModels;
using PelvaZo.Presentation.Services;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Win32;
namespace PelvaZo.UI.ViewModels;

public partial class SettingsViewModel : SettingsViewModelBase
{
    [ObservableProperty] private bool enableListeningHistoryLearning;

    [ObservableProperty] private bool aiMetadataSuggestMoods;

    [ObservableProperty] private bool aiMetadataSuggestThemes;

    [ObservableProperty] private bool aiMetadataSuggestInstruments;

    [ObservableProperty] private bool useConfidenceAwareGeniusThemes;

    [ObservableProperty] private bool useTransientGeniusAnnotationsForThemes;
    [ObservableProperty] private bool enableAutomatedDatabaseBackups;
    /// <summary>
    /// String fields start as string.Empty rather than null, so bindings and string checks see an
    /// empty value before settings load; only SelectedOutputDeviceId may be null.
    /// </summary>
    [ObservableProperty] private string automatedDatabaseBackupFolder = string.Empty;
    [ObservableProperty] private int automatedDatabaseBackupRotationCount;
    [ObservableProperty] private string automatedDatabaseBackupSchedule = string.Empty;
    [ObservableProperty] private string automatedDatabaseBackupTime = string.Empty;
    [ObservableProperty] private int automatedDatabaseBackupDayOfWeek;
    [ObservableProperty] private int automatedDatabaseBackupDayOfMonth;
    [ObservableProperty] private string automatedDatabaseBackupLastRun = string.Empty;
    [ObservableProperty] private string enrichmentRescanSchedule = string.Empty;
    [ObservableProperty] private string enrichmentRescanTime = string.Empty;
    [ObservableProperty] private string enrichmentRescanLastRun = string.Empty;
    /// <summary>
    /// Assigning a new collection raises a change for the property itself; adding or removing items
    /// raises only ObservableCollection's own collection-changed events.
    /// </summary>
    [ObservableProperty] private ObservableCollection<AudioDeviceItem> availableOutputDevices = new();
    [ObservableProperty] private string? selectedOutputDeviceId;
    [ObservableProperty] private int audioOutputChannels;
    /// <summary>
    /// These seven service switches default to true, so each service counts as enabled until a
    /// loaded value says otherwise.
    /// </summary>
    [ObservableProperty] private bool musicBrainzEnabled = true;
    [ObservableProperty] private bool acousticBrainzEnabled = true;
    [ObservableProperty] private bool lastFmEnabled = true;
    [ObservableProperty] private bool geniusEnabled = true;
    [ObservableProperty] private bool discogsEnabled = true;
    [ObservableProperty] private bool acoustIdEnabled = true;
    [ObservableProperty] private bool theAudioDbEnabled = true;
    [ObservableProperty] private string lastFmKeyStatus = string.Empty;
    [ObservableProperty] private string geniusKeyStatus = string.Empty;
    [ObservableProperty] private string discogsKeyStatus = string.Empty;
    [ObservableProperty] private string acoustIdKeyStatus = string.Empty;
    [ObservableProperty] private string theAudioDbKeyStatus = string.Empty;
    [ObservableProperty] private string lastFmTestResult = string.Empty;
}
