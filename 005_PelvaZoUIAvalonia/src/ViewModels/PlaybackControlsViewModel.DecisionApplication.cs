/*
 * Declares a private holder pairing an incoming and an outgoing track view model; being nested and
 * private, only PlaybackControlsViewModel's own code can create or read it.
 */
using System.Runtime.Versioning;
using CommunityToolkit.Mvvm.ComponentModel;
using PelvaZo.Data;
using PelvaZo.Domain.Enums;
using PelvaZo.Domain.Models;
using PelvaZo.Playback.LibVlc;
using PelvaZo.Presentation.Services;
using PelvaZo.Remote.Client;
using PelvaZo.Services;
using Microsoft.EntityFrameworkCore;

namespace PelvaZo.UI.Avalonia.ViewModels;

/// <summary>Audio player controls: transport, volume, seek, equalizer, repeat/shuffle.</summary>
public partial class PlaybackControlsViewModel : ObservableObject, IDisposable
{
    private sealed class DecisionApplication
    {
        /// <summary>
        /// Both fields are nullable, start as null and can be reassigned, so either side may be
        /// absent.
        /// </summary>
        public TrackViewModel? Incoming;
        public TrackViewModel? Outgoing;
    }
}
