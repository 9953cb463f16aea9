/*
 * Declares the snapshot records that an extension settings editor works with, plus two exceptions:
 * one carrying a list of validation errors, and one signalling that settings were changed
 * concurrently.
 */
using System.Text.Json;
using NorvaVel.Reports.Extensibility;
using Microsoft.EntityFrameworkCore;

namespace NorvaVel.Reports.Web.Services;

public sealed record ExtensionSettingsEditorSnapshot(
    bool IsPersisted,
    string Revision,
    DateTime? UpdatedAtUtc,
    string UpdatedBy,
    IReadOnlyDictionary<string, string> Values,
    IReadOnlyDictionary<string, IReadOnlyList<string>> ChoiceValues,
    IReadOnlyDictionary<string, string> Connections,
    IReadOnlyList<ExtensionConnectionProfileOption> ConnectionProfiles,
    string LoadError);

public sealed record ExtensionConnectionProfileOption(int Id, string Name);

public sealed class ExtensionSettingsValidationException : Exception
{
    public ExtensionSettingsValidationException(IReadOnlyList<string> errors)
        : base(string.Join(" ", errors))
    {
        // Errors keeps each message separate, while the base message joins them with single
        // spaces, so ["A.", "B."] reads "A. B.".
        Errors = errors;
    }

    public IReadOnlyList<string> Errors { get; }
}

public sealed class ExtensionSettingsConflictException : Exception
{
    public ExtensionSettingsConflictException()
        : base("These extension settings were changed by another administrator. Reload the page and try again.")
    {
    }
}
