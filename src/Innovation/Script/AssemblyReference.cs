/*
 * Abstract base for assembly references, each of which supplies a Roslyn metadata reference for
 * compilation.
 */
namespace Innovation.Script
{
    using Microsoft.CodeAnalysis;

    public abstract class AssemblyReference
    {
        internal abstract MetadataReference MetadataReference
        {
            get;
        }
    }
}
