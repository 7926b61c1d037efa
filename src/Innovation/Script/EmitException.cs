/*
 * Compilation failure exception whose message can be built from Roslyn diagnostics.
 */
namespace Innovation.Script
{
    using System.Collections.Immutable;
    using System.Text;
    using Microsoft.CodeAnalysis;

    /// <summary>
    /// 编译异常
    /// </summary>
    public class EmitException : ScriptException
    {
        internal EmitException()
        {

        }

        internal EmitException(string message) : base(message)
        {

        }

        internal EmitException(ImmutableArray<Diagnostic> diagnostics) : base(GetMessage(diagnostics))
        {

        }

        /// <summary>
        /// Adds one line for each diagnostic whose warning level is 0, which Roslyn uses for
        /// errors, so warnings are left out. If formatting a diagnostic throws, that exception's
        /// text takes its line. An empty array gives an empty message.
        /// </summary>
        private static string GetMessage(ImmutableArray<Diagnostic> diagnostics)
        {
            StringBuilder builder = new StringBuilder();
            foreach (var v in diagnostics)
            {
                if (v.WarningLevel == 0)
                {
                    try
                    {
                        builder.AppendLine(v.ToString());
                    }
                    catch (System.Exception e)
                    {
                        builder.AppendLine(e.ToString());
                    }
                }
            }
            return builder.ToString();
        }
    }
}
