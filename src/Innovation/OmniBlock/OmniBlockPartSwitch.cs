/*
 * Gives a part a short flash: Pulse restarts a coroutine that shifts the renderer's _Color 75%
 * toward white, then restores it after 0.12 seconds of unscaled time.
 */
using UnityEngine;

namespace Innovation.OmniBlock
{
    public sealed class OmniBlockPartSwitch : MonoBehaviour
    {
        private const float FlashDuration = 0.12f;
        private Coroutine m_routine;
        /// <summary>
        /// The original colour is captured only on the first pulse and reused afterwards, so a
        /// pulse that cuts off another never saves the brightened colour as the original.
        /// </summary>
        private Color m_savedColor;
        private bool m_savedValid;
        public void Pulse()
        {
            if (!isActiveAndEnabled) return;
            if (m_routine != null) StopCoroutine(m_routine);
            m_routine = StartCoroutine(PulseRoutine());
        }
        private System.Collections.IEnumerator PulseRoutine()
        {
            Renderer r = GetComponent<Renderer>();
            Material material = (r != null && !r.Equals(null)) ? r.material : null;
            if (material == null || !material.HasProperty("_Color"))
            {
                m_routine = null;
                yield break;
            }
            if (!m_savedValid) { m_savedColor = material.color; m_savedValid = true; }
            material.color = Color.Lerp(m_savedColor, Color.white, 0.75f);
            // Realtime waiting lets the flash end even when the game's time scale is zero.
            yield return new WaitForSecondsRealtime(FlashDuration);
            if (material != null && material.HasProperty("_Color")) material.color = m_savedColor;
            m_routine = null;
        }
    }
}
