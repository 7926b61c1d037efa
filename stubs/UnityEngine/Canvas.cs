// Stand-in for UnityEngine.Canvas (the UI module): the root of a piece of UI. No renderer: it
// only holds its children and its drawing order.
namespace UnityEngine
{
    public enum RenderMode { ScreenSpaceOverlay, ScreenSpaceCamera, WorldSpace }

    public sealed class Canvas : Behaviour
    {
        public RenderMode renderMode { get; set; }
        public int sortingOrder { get; set; }

        /// <summary>Layout is not computed here: nothing to bring up to date.</summary>
        public static void ForceUpdateCanvases() { }
    }
}
