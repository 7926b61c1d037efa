/*
 * Outcome of parsing source text: a syntax tree on success, or the exception that parsing threw.
 * The one-argument constructor leaves the tree null.
 */
namespace Innovation.Script
{
    using System;
    using Microsoft.CodeAnalysis;

    /// <summary>
    /// 解析代码节点
    /// </summary>
    public class ParseResult
    {
        public SyntaxTree SyntaxTree
        {
            get; 
            private set;
        }

        public Exception Exception
        {
            get; 
            private set;
        }

        public ParseResult(Exception exception) : this(null, exception)
        {

        }

        public ParseResult(SyntaxTree syntaxTree, Exception exception)
        {
            SyntaxTree = syntaxTree;
            Exception = exception;
        }
    }
}
