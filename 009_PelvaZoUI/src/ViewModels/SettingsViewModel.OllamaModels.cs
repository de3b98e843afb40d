/*
 * Declares private nested data shapes for the settings view model: a response with an optional
 * list of entries, each entry holding a name.
 */
using System;
using System.Collections.Generic;
using PelvaZo.Domain.Enums;
using PelvaZo.Presentation.ViewModels;

namespace PelvaZo.UI.ViewModels
{
    public partial class SettingsViewModel : SettingsViewModelBase
    {
        private sealed class OllamaTagsResponse
        {
            /// <summary>
            /// Stays null unless set, so readers must check it before iterating.
            /// </summary>
            public List<OllamaModelInfo>? Models { get; set; }
        }

        private sealed class OllamaModelInfo
        {
            public string Name { get; set; } = string.Empty;
        }
    }
}
