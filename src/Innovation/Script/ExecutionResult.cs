/*
 * Outcome of running a script: the returned value, the compiled assembly and its raw bytes, or the
 * exception that stopped the run. Every member is set only through the constructors.
 */
namespace Innovation.Script
{
    using System;
    using System.Reflection;

    /// <summary>
    /// 目标运行节点
    /// </summary>
    public class ExecutionResult
    {
        public object ReturnValue
        {
            get;
            private set;
        }

        /// <summary>
        /// 编译后生成的 Assembly 
        /// </summary>
        public Assembly Assembly
        {
            get;
            private set;
        }

        /// <summary>
        /// 编译后生成的 Assembly 的原始字节码
        /// </summary>
        public byte[] AssemblyBytes
        {
            get;
            private set;
        }

        public Exception Exception
        {
            get;
            private set;
        }

        /// <summary>
        /// Failure form, with the value, assembly and bytes all null, so callers should check
        /// Exception before using the rest.
        /// </summary>
        public ExecutionResult(Exception exception) : this(null, null, null, exception)
        {
            
        }

        public ExecutionResult(object returnValue, Assembly assembly, byte[] assemblyBytes, Exception exception)
        {
            ReturnValue = returnValue;
            Assembly = assembly;
            AssemblyBytes = assemblyBytes;
            Exception = exception;
        }
    }
}
