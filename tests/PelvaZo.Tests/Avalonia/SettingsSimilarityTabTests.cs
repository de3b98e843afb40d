/*
 * Composes the local app in a temporary directory and shows the settings window. It then types
 * into the Similarity tab's text boxes the way a user would and saves through the view model. A
 * view model from the container then loads the settings again to confirm the genre weight, the
 * model name and the API key were kept. The key is checked in the in-memory credential provider
 * rather than in the database.
 */
using Avalonia.Controls;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Microsoft.Extensions.DependencyInjection;
using PelvaZo.Domain.Interfaces;
using PelvaZo.Domain.Models;
using PelvaZo.Tests.Client;
using PelvaZo.UI.Avalonia;
using PelvaZo.UI.Avalonia.ViewModels;
using PelvaZo.UI.Avalonia.Views;
using PelvaZo.UI.Avalonia.Views.Controls;

namespace PelvaZo.Tests.Avalonia;

/// <summary>
/// The settings window's Similarity and Remote Server tabs, typed into as a user does: what the
/// Similarity tab sets is saved and loaded again by the next settings screen.
/// </summary>
[Collection(nameof(HeadlessApp))]
public sealed class SettingsSimilarityTabTests : IDisposable
{
    private readonly DirectoryInfo _root = Directory.CreateTempSubdirectory("pelvazo-app-settings-");
    /// <summary>
    /// Kept as a field so the test can read the stored key directly after the save.
    /// </summary>
    private readonly MemoryCredentials _credentials = new();

    [Fact]
    public Task A_weight_and_a_providers_model_and_key_set_on_the_similarity_tab_are_kept() => AppStartTests.Session.Dispatch(async () =>
    {
        var collection = new ServiceCollection();
        AppComposition.Register(collection, new AppStorageProfile("Test", _root.FullName, _root.FullName, string.Empty));
        collection.AddSingleton<IApiCredentialProvider>(_credentials);
        await using var services = collection.BuildServiceProvider();
        await AppComposition.MigrateDatabaseAsync(services);

        var settings = services.GetRequiredService<SettingsViewModel>();
        var window = new SettingsWindow(settings);
        window.Show();
        // Settings load after Show, so the test polls up to 50 times at 100 ms until the model box
        // holds its loaded value.
        for (var wait = 0; wait < 50 && settings.OpenAiCompatibleModel != "gpt-4o-mini"; wait++) await Task.Delay(100);
        // The provider is set before the tab is searched, so the key box for this provider is the
        // visible one.
        settings.SemanticTagProvider = "openai-compatible";
        var tabs = window.GetVisualDescendants().OfType<TabControl>().Single();
        Assert.Contains(tabs.Items.OfType<TabItem>(), t => Equals(t.Header, "Remote Server") && t.Content is SettingsRemoteServerTab);
        tabs.SelectedItem = tabs.Items.OfType<TabItem>().Single(t => Equals(t.Header, "Similarity"));
        Dispatcher.UIThread.RunJobs();
        window.UpdateLayout();

        var boxes = ((Control)tabs.SelectedContent!).GetVisualDescendants().OfType<TextBox>().ToList();
        // Each lookup relies on exactly one box showing that text; the box showing 0.15 is the
        // genre weight, checked after the reload.
        boxes.Single(b => b.Text == "0.15").Text = "0.3";
        boxes.Single(b => b.Text == "gpt-4o-mini").Text = "my-model";
        // Several boxes can share the placeholder, so only the visible one is typed into.
        boxes.Single(b => b.IsEffectivelyVisible && b.PlaceholderText == "Not configured").Text = "sk-test";
        await settings.SaveCommand.ExecuteAsync(null);

        var next = services.GetRequiredService<SettingsViewModel>();
        await next.LoadAsync();
        Assert.Equal(0.3, next.SimilarityWeightGenre);
        Assert.Equal("my-model", next.OpenAiCompatibleModel);
        // The reloaded screen shows only a saved marker and never the key.
        Assert.Equal("[saved]", next.OpenAiCompatibleKeyStatus);
        Assert.Equal("sk-test", _credentials.GetCredential("PelvaZo:OpenAiCompatibleApiKey"));
        return true;
    }, CancellationToken.None);

    public void Dispose()
    {
        // Pools are cleared so the database file can be deleted with the directory.
        Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
        _root.Delete(recursive: true);
    }
}
