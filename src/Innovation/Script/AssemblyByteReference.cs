/*
 * Wraps a raw assembly image as a reference. The bytes are kept so the resolver can load them, and
 * a Roslyn metadata reference is created from the same image once, in the constructor.
 */
namespace Innovation.Script
{
    using Microsoft.CodeAnalysis;

    public class AssemblyByteReference : AssemblyReference
    {
        private byte[] m_bytes;
        private MetadataReference m_metadataReference;

        public byte[] Bytes
        {
            get { return m_bytes; }
        }

        internal override MetadataReference MetadataReference
        {
            get { return m_metadataReference; }
        }

        public AssemblyByteReference(byte[] bytes)
        {
            m_bytes = bytes;
            m_metadataReference = MetadataReference.CreateFromImage(bytes);
        }
    }

}
