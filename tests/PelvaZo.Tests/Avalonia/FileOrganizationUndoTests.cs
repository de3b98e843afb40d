/*
 * Drives the file organization view model as the app composes it. Two tracks by one artist get
 * real files, and preview and execute move them under a "sorted" folder by the template. The one
 * session in History is then undone twice: a file recreated at an original path blocks the first
 * undo, and deleting that file lets the second undo complete.
 */
using Avalonia.Threading;
using Microsoft.Extensions.DependencyInjection;
using PelvaZo.Domain.Models;
using PelvaZo.UI.Avalonia.ViewModels;
using static PelvaZo.Tests.Avalonia.HeadlessApp;

namespace PelvaZo.Tests.Avalonia;

/// <summary>The file organization dialog's undo, through its view model as the app composes it.</summary>
[Collection(nameof(HeadlessApp))]
public sealed class FileOrganizationUndoTests : IAsyncLifetime
{
    private readonly HeadlessApp _app = new();

    public Task InitializeAsync() => OnUiThread(_app.StartAsync);

    [Fact]
    public Task A_blocked_undo_names_its_error_on_the_session_and_the_undo_after_ends_complete() => OnUiThread(async () =>
    {
        var tracks = await _app.AddTracksAsync(new Track { Title = "One", Artist = "Ann" }, new Track { Title = "Two", Artist = "Ann" });
        // The files must exist at the paths AddTracksAsync gave, Folder/One.flac and
        // Folder/Two.flac, so the execute has something to move.
        foreach (var track in tracks) File.WriteAllText(track.FilePath, track.Title);
        var vm = _app.Services.GetRequiredService<FileOrganizationViewModel>();
        await vm.LoadAsync();
        (vm.TrackIds, vm.Template, vm.BaseFolderPath) = (tracks.Select(t => t.Id).ToList(), "{Artist}/{Title}{Ext}", Path.Combine(_app.Folder, "sorted"));
        await vm.PreviewCommand.ExecuteAsync(null);
        await vm.ExecuteCommand.ExecuteAsync(null);
        vm.SelectedSession = vm.History.Single();

        // A new file at track One's old path is what the blocked undo reports.
        File.WriteAllText(tracks[0].FilePath, "in the way");
        await vm.UndoCommand.ExecuteAsync(vm.SelectedSession.Id);
        Assert.Equal("One.flac: Undo: Another file now stands at the original path.", vm.SelectedSession!.ErrorSummary);

        File.Delete(tracks[0].FilePath);
        await vm.UndoCommand.ExecuteAsync(vm.SelectedSession.Id);
        // The progress reports the undo posted have all run.
        Dispatcher.UIThread.RunJobs();
        Assert.Equal("Undo complete.", vm.StatusText);
        Assert.Equal("", vm.SelectedSession!.ErrorSummary);
        Assert.True(File.Exists(tracks[0].FilePath));
    });

    public async Task DisposeAsync() => await _app.DisposeAsync();
}
