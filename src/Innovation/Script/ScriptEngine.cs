/*
 * Compiles and runs C# source on demand. Parse turns text into a syntax tree using the options'
 * source kind and language version, and Run passes the tree to a ScriptExecutor built once from
 * the same options. Failures at either stage come back inside the result objects rather than being
 * thrown. Disposal, whether explicit or from the finalizer, disposes the executor.
 */
namespace Innovation.Script
{
    using System;
    using Microsoft.CodeAnalysis;
    using Microsoft.CodeAnalysis.CSharp;

    /// <summary>
    /// 脚本引擎(提供代码的动态编译和执行)
    /// </summary>
    public class ScriptEngine : IDisposable
    {
        private ScriptOptions m_options;
        private ScriptExecutor m_executor;

        public ScriptOptions Options
        {
            get { return m_options; }
        }

        public ScriptEngine(ScriptOptions options)
        {
            m_options = options;
            m_executor = new ScriptExecutor(m_options);
        }

        ~ScriptEngine()
        {
            Dispose();
        }

        public ParseResult Parse(string sourceCode)
        {
            try
            {
                var sourceCodeKind = m_options.SourceCodeKind;

                CSharpParseOptions parseOptions = new CSharpParseOptions(
                    kind: sourceCodeKind,
                    documentationMode: DocumentationMode.Parse, 
                    languageVersion: m_options.LanguageVersion);

                var syntaxTree = CSharpSyntaxTree.ParseText(sourceCode, options: parseOptions);

                return new ParseResult(syntaxTree, null);
            }
            catch (Exception e)
            {
                return new ParseResult(e);
            }
        }

        public ExecutionResult Run(SyntaxTree syntaxTree)
        {
            try
            {
                // The cast requires a C# tree. Any other tree throws InvalidCastException, which
                // the catch below turns into a failed result.
                return m_executor.Execute((CSharpSyntaxTree)syntaxTree);
            }
            catch (Exception e)
            {
                return new ExecutionResult(e);
            }
        }

        public ExecutionResult Run(string sourceCode)
        {
            var parseResult = Parse(sourceCode);
            // Only an exception thrown by Parse stops the run here. Syntax errors do not make
            // ParseText throw, so such code still reaches Run.
            if (parseResult.Exception != null)
            {
                return new ExecutionResult(parseResult.Exception);
            }
            else
            {
                return Run(parseResult.SyntaxTree);
            }
        }

        public void Dispose()
        {
            m_executor.Dispose();
        }
    }
}
