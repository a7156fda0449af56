/*
 * Immutable audio diagnosis for a named device: an issues flag plus read-only suggestions.
 */
using System.Collections.Generic;

namespace TroubleBuddy.Models.Workflows.Audio;

public sealed record AudioDiagnosisResult(string DeviceName, bool IssuesFound, IReadOnlyList<string> Suggestions);
