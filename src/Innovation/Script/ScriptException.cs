/*
 * Abstract base for the engine's exceptions. Its internal constructors restrict subclasses to this
 * assembly.
 */
namespace Innovation.Script
{
    using System;

    /// <summary>
    /// 脚本异常
    /// </summary>
    public abstract class ScriptException : Exception
    {
        internal ScriptException()
        {
        }

        internal ScriptException(string message) : base(message)
        {
        }
    }
}
