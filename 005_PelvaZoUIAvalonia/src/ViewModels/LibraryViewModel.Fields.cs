/*
 * Private state of the library view model: the shell, playback and queue collaborators the
 * constructor stores. It also holds the loaded playlist id, the disposal flag, the library-follow
 * state, and the context-menu target tracks, whose arrays start empty rather than null.
 */
using PelvaZo.Data;
using PelvaZo.Domain.Interfaces;
using PelvaZo.Domain.Models;
using PelvaZo.Presentation.Columns;
using PelvaZo.Presentation.Services;
using PelvaZo.Remote.Client;
using PelvaZo.Services.LocalArtwork;
using Microsoft.EntityFrameworkCore;

namespace PelvaZo.UI.Avalonia.ViewModels;

/// <summary>The services and the working state the library view model's pieces share.</summary>
public partial class LibraryViewModel
{
    private readonly IPlatformShell _platformShell;
    private readonly PlaybackControlsViewModel _playback;
    private readonly QueueViewModel _queueViewModel;

    private int? _currentLoadedPlaylistId;
    private bool _disposed;

    private LibraryFollowController? _libraryFollowController;
    private TrackViewModel? _temporaryPlayingTrack;
    private bool _libraryFollowReloadRequired;

    private TrackViewModel[] _contextTracks = [];
    private int[] _contextTrackIds = [];
    private bool _contextIdsAllFavorite;
}
