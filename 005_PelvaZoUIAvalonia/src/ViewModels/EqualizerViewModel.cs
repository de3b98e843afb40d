/*
 * Exposes the shared presentation-layer equalizer view model to the Avalonia app, handing the
 * audio player and database context factory straight to the base.
 */
using PelvaZo.Data;
using PelvaZo.Domain.Interfaces;
using PelvaZo.Presentation.ViewModels;
using Microsoft.EntityFrameworkCore;

namespace PelvaZo.UI.Avalonia.ViewModels;

public sealed class EqualizerViewModel : global::PelvaZo.Presentation.ViewModels.EqualizerViewModel
{
    public EqualizerViewModel(
        IAudioPlayer audioPlayer,
        IDbContextFactory<PelvaZoDbContext> contextFactory)
        : base(audioPlayer, contextFactory)
    {
    }
}
