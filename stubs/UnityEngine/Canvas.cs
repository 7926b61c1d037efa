// Stand-in for UnityEngine.Canvas (the UI module): the root of a piece of UI. No renderer: it
// only holds its children.
namespace UnityEngine
{
    public sealed class Canvas : Behaviour
    {
    }
}
