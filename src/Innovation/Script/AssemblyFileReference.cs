/*
 * Wraps an assembly file path as a reference. The path is kept so the resolver can load the file,
 * and the Roslyn metadata reference is created from that file once, at construction.
 */
namespace Innovation.Script
{
    using Microsoft.CodeAnalysis;

    public class AssemblyFileReference : AssemblyReference 
    {
        private string m_path;
        private MetadataReference m_metadataReference;

        public string Path
        {
            get { return m_path; }
        }

        internal override MetadataReference MetadataReference
        {
            get { return m_metadataReference; }
        }

        public AssemblyFileReference(string path)
        {
            m_path = path;
            m_metadataReference = MetadataReference.CreateFromFile(path);
        }
    }
}
