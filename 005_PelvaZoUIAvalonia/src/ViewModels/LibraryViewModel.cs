/*
 * Turns the domain folder tree into the UI's FolderNode tree by recursive copying. It also holds
 * the library view model's static options: track-set actions, sort choices, display limits and an
 * artwork throttle.
 */
using System.IO;
using System.Threading;
using CommunityToolkit.Mvvm.Input;
using PelvaZo.Data;
using PelvaZo.Domain;
using PelvaZo.Domain.Enums;
using PelvaZo.Domain.Interfaces;
using PelvaZo.Domain.Models;
using PelvaZo.Presentation.Collections;
using PelvaZo.Presentation.Services;
using PelvaZo.Presentation.ViewModels;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;

namespace PelvaZo.UI.Avalonia.ViewModels;

public partial class LibraryViewModel : LibraryViewModelBase<TrackViewModel>, IDisposable, ILibraryFollowSurface
{
    internal enum TrackSetAction
    {
        PlayNow,
        PlayNext,
        Queue
    }

    /// <summary>Descending is the direction the label's arrow names.</summary>
    public record SortOptionItem(string Label, SortOption Value, bool Descending);

    private static readonly int[] AvailableDisplayLimits = [500, 1000, 2500, 5000, 10000, 0];
    /// <summary>
    /// Because this is static, one semaphore is shared by every instance, and it admits at most
    /// eight holders at a time.
    /// </summary>
    private static readonly SemaphoreSlim _artworkThrottle = new(8, 8);

    /// <summary>
    /// Copies DisplayName into Name and Path into FullPath, then recurses into each child, so the
    /// result has the source tree's shape and child order; recursion depth equals tree depth.
    /// </summary>
    internal static FolderNode ToFolderNode(PelvaZo.Domain.Models.FolderNode source)
    {
        var node = new FolderNode
        {
            Name = source.DisplayName,
            FullPath = source.Path,
            LibraryFolderId = source.LibraryFolderId,
            TrackCount = source.TrackCount,
            IsExcluded = source.IsExcluded
        };
        foreach (var child in source.Children)
            node.Children.Add(ToFolderNode(child));
        return node;
    }
}
