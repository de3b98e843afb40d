using System.Collections.Generic;
using PelvaZo.Domain.Interfaces;

namespace PelvaZo.UI.Avalonia.ViewModels;

/// <summary>Avalonia facade. Inherits all behaviour from the shared base; this derived type only pins the
/// concrete `Avalonia.ViewModels` name, the Avalonia app's public surface stays stable while logic lives in shared code.</summary>
public sealed class ArtistCompilationViewModel : Presentation.ViewModels.ArtistCompilationViewModel
{
    /// <summary>
    /// Design-time previews use this; it needs a parameterless base constructor.
    /// </summary>
    public ArtistCompilationViewModel() { }
    /// <summary>
    /// Forwards both arguments unchanged; all behaviour lives in the base.
    /// </summary>
    public ArtistCompilationViewModel(IArtistCompilationService service, IReadOnlyList<string> artistNames)
        : base(service, artistNames) { }
}
