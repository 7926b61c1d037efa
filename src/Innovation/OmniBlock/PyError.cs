/*
 * Defines the exception used for script errors, with an optional source line; the static helpers
 * prefix the message with a category label, and Format adds a line prefix only when Line is
 * positive.
 */
using System;

namespace Innovation.OmniBlock
{
    // 统一的 Python 错误基类，运行/解析阶段的所有错误都用它（或它的派生）抛出，
    // 可通过 Format 转换为带行号的消息。
    public class PyError : Exception
    {
        public readonly int Line;

        public PyError(string message, int line = 0) : base(message)
        {
            Line = line;
        }

        /// <summary>
        /// Only Syntax requires a line number; the other helpers default to 0, which Format treats
        /// as having no line.
        /// </summary>
        public static PyError Syntax(string message, int line) => new PyError("语法错误: " + message, line);
        public static PyError Type(string message, int line = 0) => new PyError("类型错误: " + message, line);
        public static PyError Name(string message, int line = 0) => new PyError("名称错误: " + message, line);
        public static PyError Runtime(string message, int line = 0) => new PyError("运行错误: " + message, line);
        public static PyError Budget(string message, int line = 0) => new PyError("配额超限: " + message, line);

        public string Format() => Line > 0 ? "第 " + Line + " 行: " + Message : Message;
    }
}
