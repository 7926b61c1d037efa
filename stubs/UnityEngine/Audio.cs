// Stand-in for Unity's audio clip: a sound asset (missing art, a blank placeholder; nothing plays).
namespace UnityEngine
{
    public sealed class AudioClip : Object { }
}
