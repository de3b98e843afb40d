/*
 * Re-exposes the presentation-layer equalizer view model under the UI namespace, passing both
 * dependencies through.
 */
using PelvaZo.Data;
using PelvaZo.Domain.Interfaces;
using Microsoft.EntityFrameworkCore;

namespace PelvaZo.UI.ViewModels;

public sealed class EqualizerViewModel(IAudioPlayer audioPlayer, IDbContextFactory<PelvaZoDbContext> contextFactory)
    : PelvaZo.Presentation.ViewModels.EqualizerViewModel(audioPlayer, contextFactory);
