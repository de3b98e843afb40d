/*
 * Exposes the presentation-layer compilation view model in this UI namespace, passing the service
 * and artist names straight to its base.
 */
using System.Collections.Generic;
using PelvaZo.Domain.Interfaces;

namespace PelvaZo.UI.ViewModels;

public sealed class ArtistCompilationViewModel : PelvaZo.Presentation.ViewModels.ArtistCompilationViewModel
{
    public ArtistCompilationViewModel(
        IArtistCompilationService service,
        IReadOnlyList<string> artistNames)
        : base(service, artistNames)
    {
    }
}
