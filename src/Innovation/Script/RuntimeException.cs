/*
 * Script exception that can wrap an error raised while a script runs.
 */
namespace Innovation.Script
{
    using System;

    /// <summary>
    /// 运行时异常
    /// </summary>
    public class RuntimeException : ScriptException
    {
        private Exception m_error;

        public Exception Error
        {
            get { return m_error; }
        }
        
        /// <summary>
        /// With a wrapped error, reports its full type name and message, for example
        /// "System.InvalidOperationException: " followed by its message. Otherwise it falls back to
        /// the base message.
        /// </summary>
        public override string Message
        {
            get
            {
                if (m_error == null)
                {
                    return base.Message;
                }
                return m_error.GetType() + ": " + m_error.Message;
            }
        }

        internal RuntimeException()
        {
        }

        internal RuntimeException(string message) : base(message)
        {
            
        }

        /// <summary>
        /// The error is kept in a field rather than passed on as InnerException, so only Error
        /// exposes it.
        /// </summary>
        internal RuntimeException(Exception error)
        {
            m_error = error;
        }
    }
}
