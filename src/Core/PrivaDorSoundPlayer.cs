using System.Media;

namespace PrivaDor.Core;

/// <summary>Short cues when recording starts and stops, from the system's own sounds.</summary>
public class PrivaDorSoundPlayer
{
    public static readonly PrivaDorSoundPlayer Shared = new();

    public void PlayStart() => SystemSounds.Asterisk.Play();

    public void PlayStop() => SystemSounds.Beep.Play();
}
