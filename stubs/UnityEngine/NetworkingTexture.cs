// Stand-in for UnityWebRequestTexture and DownloadHandlerTexture: the body is kept and decoded
// into a Texture2D through ImageConversion (no GPU copy).
using System.IO;

namespace UnityEngine.Networking
{
    public static class UnityWebRequestTexture
    {
        public static UnityWebRequest GetTexture(string uri)
            => new UnityWebRequest(uri, UnityWebRequest.kHttpVerbGET) { downloadHandler = new DownloadHandlerTexture() };
    }

    public sealed class DownloadHandlerTexture : DownloadHandler
    {
        private readonly MemoryStream m_Body = new MemoryStream();
        private Texture2D m_Texture;

        public byte[] data { get { lock (m_Body) return m_Body.ToArray(); } }

        /// <summary>The decoded image; null when the body is not a PNG or JPG.</summary>
        public Texture2D texture
        {
            get
            {
                if (m_Texture == null)
                {
                    var tex = new Texture2D(2, 2);
                    if (ImageConversion.LoadImage(tex, data)) m_Texture = tex;
                }
                return m_Texture;
            }
        }

        internal override void Receive(byte[] buffer, int count)
        {
            lock (m_Body) m_Body.Write(buffer, 0, count);
        }
    }
}
