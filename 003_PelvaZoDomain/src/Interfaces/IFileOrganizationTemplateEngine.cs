/*
 * Contract for turning a track and template into a sanitized path, listing tokens and presets, and
 * validating templates with an out error.
 */
using System.Collections.Generic;
using PelvaZo.Domain.Models;

namespace PelvaZo.Domain.Interfaces;

public interface IFileOrganizationTemplateEngine
{
    string RenderPath(Track track, string template);
    string SanitizePath(string path);
    IReadOnlyList<string> GetSupportedTokens();
    IReadOnlyList<FileOrganizationPreset> GetPresets();
    bool ValidateTemplate(string template, out string? error);
}
