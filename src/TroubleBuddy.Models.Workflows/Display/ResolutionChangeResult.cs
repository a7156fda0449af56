/*
 * Immutable outcome of a resolution change, holding a success flag and message.
 */
namespace TroubleBuddy.Models.Workflows.Display;

public sealed record ResolutionChangeResult(bool Success, string Message);
