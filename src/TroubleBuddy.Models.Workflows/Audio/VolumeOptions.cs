/*
 * Immutable volume request pairing a target volume level with a mute-toggle flag.
 */
namespace TroubleBuddy.Models.Workflows.Audio;

public sealed record VolumeOptions(int TargetVolume, bool ToggleMute);
