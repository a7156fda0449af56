/*
 * Immutable audio test outcome with separate playback and recording success flags, plus a message.
 */
namespace TroubleBuddy.Models.Workflows.Audio;

public sealed record AudioTestResult(bool PlaybackSuccess, bool RecordingSuccess, string Message);
