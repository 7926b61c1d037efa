using UnityEngine;

namespace Innovation.OmniBlock
{
    /// <summary>
    /// The command blocks' panel. No panel is built anywhere in this code, so the pointer is never on it.
    /// </summary>
    public static class OmniBlockPanel
    {
        public static bool IsPointerOnPanel(Vector3 screenPosition)
        {
            return false;
        }
    }
}
