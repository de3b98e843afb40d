/*
 * Reacts to settings property changes and implements the settings commands. The commands cover
 * saving or cancelling, writing approved enrichments to files, checking provider API keys,
 * managing tag-normalization mappings and suggestions, and picking a backup folder. The
 * tag-normalization commands share one status string, `TagNormalizationStatus`, plus the selected
 * mapping, the selected suggestion and three editor fields. Selecting a mapping or suggestion
 * copies its values into the editor fields, and a change of tag type reloads the suggestions.
 * Saving or removing a mapping always reloads the mappings first, then the suggestions, and only
 * then sets the selection and status.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Platform.Storage;
using PelvaZo.Presentation.ViewModels;
using PelvaZo.Presentation.Services;
using PelvaZo.Services;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.ComponentModel;
using PelvaZo.Remote.Contracts;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Http;
using PelvaZo.Remote.Client;
using PelvaZo.Remote.Server;

namespace PelvaZo.UI.Avalonia.ViewModels
{
    /// <summary>
    /// Avalonia-specific view model for settings. Inherits shared logic from SettingsViewModelBase.
    /// </summary>
    public partial class SettingsViewModel : SettingsViewModelBase
    {
        /// <summary>
        /// The toolkit generates a `SimilarityWeightSubgenre` property from this field. For the
        /// underscore-prefixed fields below, the generated names drop the prefix, such as
        /// `LastFmQueueStatus`.
        /// </summary>
        [ObservableProperty]
        private double similarityWeightSubgenre;

        [ObservableProperty]
        private string _lastFmDeliveryStatus = "Last.fm delivery not wired yet";

        [ObservableProperty]
        private string _lastFmQueueStatus = "Queue not started yet";

        [ObservableProperty]
        private bool _canAssignLastFmPlays;

        [ObservableProperty]
        private bool _hasUnassignedLastFmPlays;

        [ObservableProperty]
        private bool _lastFmAuthorizationPending;

        /// <summary>
        /// Themes apply as soon as the selection changes, which is why `Cancel` has to revert them.
        /// A blank or whitespace value is ignored, so the current theme stays in place.
        /// </summary>
        partial void OnSelectedThemeChanged(string value)
        {
            if (!string.IsNullOrWhiteSpace(value))
            {
                _themeService.ApplyTheme(value);
            }
        }

        partial void OnRemoteServerEnabledChanged(bool value) => UpdateRemoteServerStatus();
        partial void OnRemoteServerBindModeChanged(string value) => UpdateRemoteServerStatus();
        partial void OnRemoteServerPortChanged(int value) => UpdateRemoteServerStatus();
        /// <summary>
        /// `RemoteServerTokenDisplay` depends on both the token and the revealed flag, so a change
        /// to either one raises a notification for it.
        /// </summary>
        partial void OnRemoteServerTokenChanged(string value) => OnPropertyChanged(nameof(RemoteServerTokenDisplay));
        partial void OnRemoteServerTokenRevealedChanged(bool value) => OnPropertyChanged(nameof(RemoteServerTokenDisplay));
        /// <summary>
        /// A TLS mode change updates the user-certificate flag and the status, and starts a
        /// fingerprint refresh without awaiting it. The setter therefore returns before the
        /// fingerprint is known.
        /// </summary>
        partial void OnRemoteServerTlsModeChanged(string value)
        {
            OnPropertyChanged(nameof(IsRemoteServerUserCertMode));
            UpdateRemoteServerStatus();
            _ = RefreshCertificateFingerprintAsync();
        }
        partial void OnRemoteServerCertFingerprintChanged(string value) => OnPropertyChanged(nameof(HasCertFingerprint));
        /// <summary>
        /// Both schedule flags are computed from the schedule string, so each is re-notified
        /// whenever that string changes.
        /// </summary>
        partial void OnAutomatedDatabaseBackupScheduleChanged(string value)
        {
            OnPropertyChanged(nameof(IsAutomatedBackupWeekly));
            OnPropertyChanged(nameof(IsAutomatedBackupMonthly));
        }
        partial void OnAiProcessingScheduleModeChanged(string value) => OnPropertyChanged(nameof(IsAfterHoursModeSelected));
        partial void OnIsWarmupRunningChanged(bool value) => OnPropertyChanged(nameof(IsNotWarmupRunning));

        /// <summary>
        /// Clearing the selection only updates whether removal is possible and leaves the editor
        /// fields as they were. A non-null mapping is copied into the editor so it can be edited
        /// and saved again.
        /// </summary>
        partial void OnSelectedTagNormalizationMappingChanged(TagNormalizationMappingItem? value)
        {
            OnPropertyChanged(nameof(CanRemoveSelectedTagNormalization));
            if (value is null)
            {
                return;
            }

            // Setting the tag type here can start a suggestion reload through
            // `OnSelectedNormalizationTagTypeChanged`, but only when the type differs from the
            // current one.
            SelectedNormalizationTagType = value.TagType;
            NormalizationRawValue = value.RawValue;
            NormalizationCanonicalValue = value.CanonicalValue;
        }

        /// <summary>
        /// Mirrors the mapping handler. Picking a suggestion fills the editor so it can be adjusted
        /// before a manual save.
        /// </summary>
        partial void OnSelectedTagNormalizationSuggestionChanged(TagNormalizationSuggestionItem? value)
        {
            OnPropertyChanged(nameof(CanAcceptSelectedTagNormalizationSuggestion));
            if (value is null)
            {
                return;
            }

            // After a reload, the first suggestion is selected and sets this same tag type. The
            // generated setter sees no change, so no further reload is triggered.
            SelectedNormalizationTagType = value.TagType;
            NormalizationRawValue = value.RawValue;
            NormalizationCanonicalValue = value.CanonicalValue;
        }

        /// <summary>
        /// A blank type is skipped because `RefreshTagNormalizationSuggestionsAsync` would return
        /// immediately anyway. Otherwise the reload runs without being awaited.
        /// </summary>
        partial void OnSelectedNormalizationTagTypeChanged(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return;
            }

            _ = RefreshTagNormalizationSuggestionsAsync();
        }

        [RelayCommand]
        private Task SaveAsync(CancellationToken cancellationToken = default) => SaveSettingsAsync(cancellationToken);

        /// <summary>
        /// The theme is reverted before `Cancelled` is raised, so listeners already see the
        /// restored theme.
        /// </summary>
        [RelayCommand]
        private void Cancel()
        {
            RevertTheme();
            Cancelled?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Reports progress as a running count and ends with a summary. For example, 12 succeeded
        /// and 0 failed gives "Done — 12 file(s) updated.", while 10 and 2 gives "Done — 10
        /// updated, 2 failed." Any exception is logged and shown as "Error: " followed by its
        /// message.
        /// </summary>
        [RelayCommand]
        private async Task WriteAllAcceptedToFilesAsync(CancellationToken cancellationToken = default)
        {
            WriteToFilesStatus = "Writing...";
            try
            {
                // `Progress<int>` captures the synchronization context it was created on. Its
                // callbacks therefore update `WriteToFilesStatus` on that context rather than on
                // the worker's thread.
                var result = await _enrichmentService.WriteApprovedEnrichmentsToFilesAsync(
                    new Progress<int>(n => WriteToFilesStatus = $"Writing... ({n} processed)"), cancellationToken);
                WriteToFilesStatus = result.Failed == 0
                    ? $"Done — {result.Succeeded} file(s) updated."
                    : $"Done — {result.Succeeded} updated, {result.Failed} failed.";
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "WriteAllAcceptedToFiles failed");
                WriteToFilesStatus = $"Error: {ex.Message}";
            }
        }

        /// <summary>
        /// Builds the check request from the entered key, and the result string becomes the
        /// displayed test result. The key is escaped with `Uri.EscapeDataString`, so characters
        /// such as `&amp;` or `=` cannot split the query string.
        /// </summary>
        [RelayCommand]
        private async Task TestLastFmAsync(CancellationToken cancellationToken = default) =>
            LastFmTestResult = await TestApiKeyAsync(LastFmApiKey, LastFmResource, key => Get(
                $"?method=chart.gettoptracks&api_key={Uri.EscapeDataString(key)}&format=json&limit=1"), cancellationToken, "LastFm");

        [RelayCommand]
        private async Task TestGeniusAsync(CancellationToken cancellationToken = default) =>
            GeniusTestResult = await TestApiKeyAsync(GeniusToken, GeniusResource, key =>
            {
                // The Genius token goes in a Bearer `Authorization` header instead of the URL, so
                // it needs no escaping.
                var req = Get("https://api.genius.com/search?q=test");
                req.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", key);
                return req;
            }, cancellationToken);

        [RelayCommand]
        private async Task TestDiscogsAsync(CancellationToken cancellationToken = default) =>
            DiscogsTestResult = await TestApiKeyAsync(DiscogsToken, DiscogsResource, key =>
            {
                // This path is relative, unlike the absolute Genius and AcoustID URLs. The token
                // is sent in a custom `Authorization` header value rather than in the query.
                var req = Get("database/search?q=test&type=release&per_page=1");
                req.Headers.Add("Authorization", $"Discogs token={key}");
                return req;
            }, cancellationToken, "Discogs");

        [RelayCommand]
        private async Task TestAcoustIdAsync(CancellationToken cancellationToken = default) =>
            AcoustIdTestResult = await TestApiKeyAsync(AcoustIdApiKey, AcoustIdResource, key => Get(
                $"https://api.acoustid.org/v2/lookup?client={Uri.EscapeDataString(key)}&duration=1&fingerprint=AQAA"), cancellationToken);

        [RelayCommand]
        private async Task TestTheAudioDbAsync(CancellationToken cancellationToken = default) =>
            TheAudioDbTestResult = await TestApiKeyAsync(TheAudioDbApiKey, TheAudioDbResource, key => Get(
                $"{Uri.EscapeDataString(key)}/search.php?s=test"), cancellationToken, "TheAudioDb");

        [RelayCommand]
        private void TriggerWarmup() { }

        [RelayCommand]
        private Task TestOllamaAsync(CancellationToken cancellationToken = default) => Task.CompletedTask;

        [RelayCommand]
        private Task TestAnthropicAsync(CancellationToken cancellationToken = default) => Task.CompletedTask;

        [RelayCommand]
        private Task TestAnthropicCliAsync(CancellationToken cancellationToken = default) => Task.CompletedTask;

        [RelayCommand]
        private Task TestCopilotCliAsync(CancellationToken cancellationToken = default) => Task.CompletedTask;

        [RelayCommand]
        private Task TestGeminiAsync(CancellationToken cancellationToken = default) => Task.CompletedTask;

        [RelayCommand]
        private Task TestGeminiCliAsync(CancellationToken cancellationToken = default) => Task.CompletedTask;

        [RelayCommand]
        private void UseOpenRouterFreeRouter() { }

        [RelayCommand]
        private Task TestOpenAiCompatibleAsync(CancellationToken cancellationToken = default) => Task.CompletedTask;

        [RelayCommand]
        private Task TestSpotifyAsync(CancellationToken cancellationToken = default) => Task.CompletedTask;

        [RelayCommand]
        private Task SuggestTagMappingAsync(CancellationToken cancellationToken = default) => Task.CompletedTask;

        /// <summary>
        /// Reloads all mappings and tries to keep the current selection by `Id`. If that id is
        /// still present, the same mapping is reselected; if it is gone, the first mapping is
        /// selected; if the list is empty, the selection becomes null. Failures are logged and
        /// shown in the status rather than thrown, so callers continue after this method returns.
        /// </summary>
        [RelayCommand]
        private async Task RefreshTagNormalizationMappingsAsync(CancellationToken cancellationToken = default)
        {
            IsRefreshingTagMappings = true;
            try
            {
                // The id is captured before the collection is replaced, because the new items are
                // different objects and only the id links old and new.
                var selectedId = SelectedTagNormalizationMapping?.Id;
                TagNormalizationMappings = new(
                    (await _tagNormalizationService.GetMappingsAsync(cancellationToken)).Select(m => new TagNormalizationMappingItem
                    {
                        Id = m.Id, TagType = m.TagType, RawValue = m.RawValue, CanonicalValue = m.CanonicalValue,
                        Provenance = m.Provenance, IsBuiltIn = m.IsBuiltIn, ImpactedRowCount = m.ImpactedRowCount,
                    }));
                SelectedTagNormalizationMapping = TagNormalizationMappings.FirstOrDefault(m => m.Id == selectedId)
                    ?? TagNormalizationMappings.FirstOrDefault();
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Failed to load tag normalization mappings");
                TagNormalizationStatus = "Error loading mappings: " + ex.Message;
            }
            finally
            {
                IsRefreshingTagMappings = false;
            }
        }

        /// <summary>
        /// Loads suggestions only for the selected tag type and selects the first one, or null when
        /// there are none. That selection in turn fills the editor fields.
        /// </summary>
        [RelayCommand]
        private async Task RefreshTagNormalizationSuggestionsAsync(CancellationToken cancellationToken = default)
        {
            if (string.IsNullOrWhiteSpace(SelectedNormalizationTagType))
            {
                return;
            }

            IsRefreshingTagSuggestions = true;
            try
            {
                TagNormalizationSuggestions = new(
                    (await _tagNormalizationService.GetSuggestedMappingsAsync(SelectedNormalizationTagType, cancellationToken)).Select(x => new TagNormalizationSuggestionItem
                    {
                        TagType = x.TagType, RawValue = x.RawValue, CanonicalValue = x.CanonicalValue, SimilarityScore = x.SimilarityScore,
                        RawValueCount = x.RawValueCount, CanonicalValueCount = x.CanonicalValueCount, Basis = x.Basis,
                    }));
                SelectedTagNormalizationSuggestion = TagNormalizationSuggestions.FirstOrDefault();
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Failed to load tag normalization suggestions");
                TagNormalizationStatus = "Error loading semantic suggestions: " + ex.Message;
            }
            finally
            {
                IsRefreshingTagSuggestions = false;
            }
        }

        [RelayCommand]
        private Task SaveTagNormalizationMappingAsync(CancellationToken cancellationToken = default) =>
            SaveTagMappingAsync(SelectedNormalizationTagType, NormalizationRawValue, NormalizationCanonicalValue, "manual-review", cancellationToken);

        /// <summary>
        /// The pattern check covers a missing selection. When it fails, the status asks for a
        /// selection and nothing is deleted.
        /// </summary>
        [RelayCommand]
        private async Task RemoveTagNormalizationMappingAsync(CancellationToken cancellationToken = default)
        {
            if (SelectedTagNormalizationMapping is not { } mapping)
            {
                TagNormalizationStatus = "Select a custom mapping to remove.";
                return;
            }

            try
            {
                await _tagNormalizationService.DeleteMappingAsync(mapping.Id, cancellationToken);
                // Clearing the selection first means the following reload cannot match the deleted
                // id, so it falls back to the first remaining mapping.
                SelectedTagNormalizationMapping = null;
                await RefreshTagNormalizationMappingsAsync(cancellationToken);
                // Suggestions are reloaded too, since removing a mapping can change which raw
                // values are offered as suggestions.
                await RefreshTagNormalizationSuggestionsAsync(cancellationToken);
                // Both refreshes catch their own failures, so this success message can replace an
                // error status they set. It uses the mapping captured before deletion.
                TagNormalizationStatus = $"Removed mapping for {mapping.RawValue}.";
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Failed to remove tag normalization mapping");
                TagNormalizationStatus = "Error removing mapping: " + ex.Message;
            }
        }

        /// <summary>
        /// `IncludeCancelCommand` makes the toolkit generate a companion cancel command. That
        /// command signals the token passed here.
        /// </summary>
        [RelayCommand(IncludeCancelCommand = true)]
        private async Task ApplyTagNormalizationsToLibraryAsync(CancellationToken cancellationToken = default)
        {
            IsApplyingTagNormalization = true;
            TagNormalizationStatus = "Applying mapped normalizations...";
            try
            {
                // Mappings are reloaded after applying, presumably so their `ImpactedRowCount`
                // values reflect the rewritten rows. For example, 0 updated rows produces "No
                // stored tag rows needed normalization."
                var updatedRows = await _tagNormalizationService.ApplyMappingsToLibraryAsync(cancellationToken);
                await RefreshTagNormalizationMappingsAsync(cancellationToken);
                TagNormalizationStatus = updatedRows == 0
                    ? "No stored tag rows needed normalization."
                    : $"Applied normalization to {updatedRows} stored tag row(s).";
            }
            catch (OperationCanceledException)
            {
                TagNormalizationStatus = "Cancelled.";
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Failed to apply tag normalization mappings");
                TagNormalizationStatus = "Error applying mappings: " + ex.Message;
            }
            finally
            {
                IsApplyingTagNormalization = false;
            }
        }

        /// <summary>
        /// With no suggestion selected, this returns a completed task and leaves the status
        /// unchanged. Accepted suggestions are saved with "semantic-suggested" provenance, while
        /// editor saves use "manual-review".
        /// </summary>
        [RelayCommand]
        private Task SaveSelectedTagNormalizationSuggestionAsync(CancellationToken cancellationToken = default) =>
            SelectedTagNormalizationSuggestion is { } suggestion
                ? SaveTagMappingAsync(suggestion.TagType, suggestion.RawValue, suggestion.CanonicalValue, "semantic-suggested", cancellationToken)
                : Task.CompletedTask;

        /// <summary>Stores a mapping, reloads both lists and selects the stored mapping.</summary>
        private async Task SaveTagMappingAsync(string tagType, string rawValue, string canonicalValue, string provenance, CancellationToken ct)
        {
            try
            {
                // `SaveMappingAsync` returns the stored mapping, whose `Id` is used to find it in
                // the reloaded list. The status message uses the stored values rather than the
                // arguments.
                var saved = await _tagNormalizationService.SaveMappingAsync(tagType, rawValue, canonicalValue, provenance, ct);
                // The mappings reload restores the previous selection, which the next lines then
                // replace with the saved mapping.
                await RefreshTagNormalizationMappingsAsync(ct);
                await RefreshTagNormalizationSuggestionsAsync(ct);
                // If the reload failed, the list lacks the saved id and the selection becomes
                // null.
                SelectedTagNormalizationMapping = TagNormalizationMappings.FirstOrDefault(x => x.Id == saved.Id);
                TagNormalizationStatus = $"Saved mapping for {saved.TagType}: {saved.RawValue} -> {saved.CanonicalValue}.";
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Failed to save tag normalization mapping");
                TagNormalizationStatus = "Error saving mapping: " + ex.Message;
            }
        }

        [RelayCommand]
        private Task ConnectSpotifyAsync(CancellationToken cancellationToken = default) => Task.CompletedTask;

        [RelayCommand]
        private Task DisconnectSpotifyAsync(CancellationToken cancellationToken = default) => Task.CompletedTask;

        [RelayCommand]
        private async Task BrowseBackupFolderAsync()
        {
            // The pattern accepts only a non-null, non-empty path. Otherwise the configured backup
            // folder stays as it was.
            if (await _fileDialogs.PickFolderAsync("Pick a folder for database backups") is { Length: > 0 } folder)
            {
                AutomatedDatabaseBackupFolder = folder;
            }
        }
    }
}
