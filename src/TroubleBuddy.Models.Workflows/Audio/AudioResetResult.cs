/*
 * Immutable outcome of an audio reset, holding a success flag and message.
 */
namespace TroubleBuddy.Models.Workflows.Audio;

public sealed record AudioResetResult(bool Success, string Message);
