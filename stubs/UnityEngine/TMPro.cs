// Stand-in for TextMesh Pro (TMPro): a text component holding its string. No renderer.
using UnityEngine;

namespace TMPro
{
    public abstract class TMP_Text : MonoBehaviour
    {
        [SerializeField] private string m_text = "";

        public virtual string text
        {
            get { return m_text; }
            set { m_text = value ?? ""; }
        }
    }

    public class TextMeshProUGUI : TMP_Text
    {
    }
}
