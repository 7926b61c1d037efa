// Stand-in for the game's AudioManager: it plays the game's sound effects. There is no audio
// device here, so nothing is heard.
using UnityEngine;

public class AudioManager : Singleton<AudioManager>
{
    public void Play2dEffect(AudioClip clip) { }
}
