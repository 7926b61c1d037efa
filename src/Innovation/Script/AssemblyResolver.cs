/*
 * Abstract loader that turns assembly references into loaded assemblies. Subclasses supply file
 * loading, byte loading, dependency registration and disposal, and Create returns the
 * framework-based implementation.
 */
namespace Innovation.Script
{
    using System.Reflection;

    /// <summary>
    /// 程序集缓存解析
    /// </summary>
    internal abstract class AssemblyResolver : System.IDisposable
    {
        internal abstract Assembly LoadFromFile(string path);
        internal abstract Assembly LoadFromBytes(byte[] bytes);
        internal abstract void RegisterDependency(Assembly assembly);
        public abstract void Dispose();
        
        /// <summary>
        /// The finalizer calls Dispose, so an implementation can receive Dispose again after an
        /// explicit call.
        /// </summary>
        ~AssemblyResolver()
        {
            Dispose();
        }

        /// <summary>
        /// Chooses the loader by the reference's runtime type. Any failure, whether an unsupported
        /// reference type or an exception from the loader, is swallowed and returned as null, so
        /// callers must check the result.
        /// </summary>
        internal Assembly LoadFromReference(AssemblyReference reference)
        {
            try
            {
                            if (reference is AssemblyByteReference byteReference)
                            {
                                return LoadFromBytes(byteReference.Bytes);
                            }
                            else if (reference is AssemblyFileReference fileReference)
                            {
                                return LoadFromFile(fileReference.Path);
                            }
                            else
                            {
                                throw new System.ArgumentException(nameof(reference));
                            }

            }
            catch
            {
                return null;
            }
        }

        internal static AssemblyResolver Create()
        {
            return new AssemblyFrameworkResolver();
        }
    }
}
