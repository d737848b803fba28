/*
 * Lists four ducking phases: idle, attacking, ducked and releasing.
 */
namespace AudioMixer.Audio.Ducking;

public enum DuckingState
{
    Idle,
    Attacking,
    Ducked,
    Releasing
}
