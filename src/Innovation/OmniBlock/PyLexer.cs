/*
 * Turns Python-style source text into a list of tokens that ends in EOF, for use by a parser. The
 * constructor normalizes the text once. Tokenize then calls Next repeatedly, and Next dispatches
 * on the current character to HandleLineStartIndent, ReadNumber, ReadString or ReadOperator; each
 * of these advances the shared position and line counters. Indentation is kept on a stack of
 * column widths and becomes INDENT and DEDENT tokens only outside brackets, while bracket depth
 * suppresses NEWLINE tokens. When one step yields several tokens, the extras wait in a queue that
 * Next drains before scanning again. Malformed input raises the error built by PyError.Syntax,
 * tagged with the current line.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace Innovation.OmniBlock
{
    /// <summary>
    /// 完整的 Python 3 词法分析器（tokenizer）。
    ///
    /// 本实现：
    ///  * 整个脚本一次性扫描，支持跨行隐式换行（括号 / [] / {} 内部的换行被忽略）
    ///  * 正确处理三引号多行字符串
    ///  * 标注 NEWLINE / INDENT / DEDENT / EOF，Parser 可直接使用
    ///  * 转义处理：\n \t \r \\ \' \" 等
    ///  * 数字格式：整数、浮点、科学计数法、下划线分隔（1_000_000）
    /// </summary>
    public sealed class PyLexer
    {
        /// <summary>
        /// Source after BOM removal and line-ending normalization; every scanner method reads only
        /// this copy, so each can assume '\n' is the only line break.
        /// </summary>
        private readonly string m_src;

        /// <summary>
        /// Index of the next unread character in m_src; each reader leaves it just past what it
        /// consumed.
        /// </summary>
        private int m_pos;
        /// <summary>
        /// One-based line of m_pos, advanced for every newline consumed, including those inside
        /// triple-quoted strings and backslash-newline escapes.
        /// </summary>
        private int m_line = 1;
        private int m_bracketDepth;          // ( [ { 的嵌套深度
        /// <summary>
        /// Widths of open indentation levels, innermost last; the base 0 entry is never removed
        /// because both pop loops stop when one element is left.
        /// </summary>
        private readonly List<int> m_indentStack = new List<int> { 0 };
        /// <summary>
        /// Stays true across blank and comment-only lines, which is how those lines avoid producing
        /// NEWLINE tokens.
        /// </summary>
        private bool m_atLineStart = true;   // 当前是否处于一行起始空白区
        /// <summary>
        /// Filled when one step produces several tokens (extra DEDENTs, or the end-of-file
        /// sequence) and drained by Next before any new scanning.
        /// </summary>
        private readonly Queue<PyToken> m_pending = new Queue<PyToken>(); // 待输出的 token

        public PyLexer(string source)
        {
            // A null source is treated as empty, which tokenizes to a lone EOF token.
            m_src = source ?? string.Empty;
            // Drops a leading byte-order mark, which is not a letter and would otherwise reach
            // ReadOperator and be rejected as an unknown character.
            if (m_src.Length > 0 && m_src[0] == '\uFEFF') m_src = m_src.Substring(1);
            // 统一换行
            m_src = m_src.Replace("\r\n", "\n").Replace('\r', '\n');
        }

        /// <summary>整文件 tokenize，返回完整 token 列表（末尾包含 EOF）。</summary>
        public List<PyToken> Tokenize()
        {
            List<PyToken> list = new List<PyToken>();
            PyToken tok;
            // Collects tokens up to and including EOF, so EOF is always the last element, preceded
            // by any NEWLINE and DEDENT tokens that Next queued at end of input.
            do
            {
                tok = Next();
                list.Add(tok);
            } while (tok.Kind != PyTokenKind.EOF);
            return list;
        }

        /// <summary>
        /// 取下一个 token。会在必要处 yield 出 INDENT / DEDENT / NEWLINE。
        /// 我们用一个串行队列：如果一次产出多个 token，先入队。
        /// </summary>
        public PyToken Next()
        {
            // Queued tokens from an earlier call come out first, in the order they were queued.
            if (m_pending.Count > 0) return m_pending.Dequeue();

            // 行首空白计算
            if (m_atLineStart && m_bracketDepth == 0)
            {
                // Indentation is measured only at the start of a logical line; inside brackets a
                // newline leaves m_atLineStart true but this branch is skipped, so continuation
                // lines never produce INDENT or DEDENT. A null result means a blank or comment
                // line, or an unchanged width, and scanning carries on.
                PyToken? maybe = HandleLineStartIndent();
                if (maybe.HasValue) return maybe.Value;
            }

            // 跳过空白与注释（同一行内）
            SkipInlineSpaceAndComments();

            if (m_pos >= m_src.Length)
            {
                // 文件结束：吐出未匹配的 NEWLINE + DEDENT + EOF
                if (!m_atLineStart)
                {
                    // If the last line ended without a '\n', a NEWLINE is synthesized so the final
                    // statement is terminated like any other.
                    m_atLineStart = true;
                    m_pending.Enqueue(new PyToken { Kind = PyTokenKind.Newline, Text = "\\n", Line = m_line });
                }
                // Closes every open block: with the stack [0, 4, 8] this queues two DEDENTs
                // carrying widths 4 and 0, then EOF.
                while (m_indentStack.Count > 1)
                {
                    m_indentStack.RemoveAt(m_indentStack.Count - 1);
                    m_pending.Enqueue(new PyToken
                    {
                        Kind = PyTokenKind.Dedent,
                        Text = "",
                        Line = m_line,
                        IndentWidth = m_indentStack[m_indentStack.Count - 1],
                    });
                }
                m_pending.Enqueue(new PyToken { Kind = PyTokenKind.EOF, Text = "", Line = m_line });
                return m_pending.Dequeue();
            }

            char c = m_src[m_pos];

            // 换行
            if (c == '\n')
            {
                // Records whether any token appeared on this line; on a blank or comment-only line
                // m_atLineStart is still set, so its newline is swallowed.
                bool wasAtLineStart = m_atLineStart;
                m_pos++;
                m_line++;
                m_atLineStart = true;
                // 括号内容继续：换行不发 NEWLINE token
                if (m_bracketDepth > 0 || wasAtLineStart)
                {
                    // The recursive call moves on to the next line, so blank lines and the line
                    // breaks of a bracketed multi-line expression yield no NEWLINE.
                    return Next();
                }
                // m_line has already been advanced, so the token reports the line that this
                // newline ends.
                return new PyToken { Kind = PyTokenKind.Newline, Text = "\\n", Line = m_line - 1 };
            }

            // A real token starts here, so the line counts as non-blank and its closing '\n' will
            // produce NEWLINE.
            m_atLineStart = false;

            // f-string / raw / unicode 前缀
            if ((c == 'f' || c == 'F' || c == 'u' || c == 'U' || c == 'r' || c == 'R' || c == 'b' || c == 'B')
                && (m_pos + 1 < m_src.Length && (m_src[m_pos + 1] == '"' || m_src[m_pos + 1] == '\'')))
            {
                // A prefix is recognized only as one letter directly followed by a quote;
                // f-strings are rejected, 'u' and 'b' are skipped and read as plain strings, and
                // only 'r' turns off escape processing.
                if (c == 'f' || c == 'F')
                    throw PyError.Syntax("暂不支持 f-string，请改用 str.format() 或 + 拼接", m_line);
                bool isRaw = (c == 'r' || c == 'R');
                m_pos++; // 跳过前缀
                return ReadString(isRaw ? 'r' : '\0');
            }

            // 标识符 / 关键字
            if (char.IsLetter(c) || c == '_')
            {
                // char.IsLetter and char.IsLetterOrDigit accept any Unicode letter or digit, not
                // only ASCII ones.
                int start = m_pos;
                while (m_pos < m_src.Length && (char.IsLetterOrDigit(m_src[m_pos]) || m_src[m_pos] == '_'))
                    m_pos++;
                string word = m_src.Substring(start, m_pos - start);
                // The ordinal lookup is case-sensitive: 'True' becomes a keyword token but 'true'
                // becomes a Name.
                if (s_keywords.TryGetValue(word, out PyTokenKind kw))
                    return new PyToken { Kind = kw, Text = word, Line = m_line };
                return new PyToken { Kind = PyTokenKind.Name, Text = word, Line = m_line };
            }

            // 数字
            if (char.IsDigit(c) || (c == '.' && m_pos + 1 < m_src.Length && char.IsDigit(m_src[m_pos + 1])))
                return ReadNumber();

            // 字符串
            if (c == '\'' || c == '"')
                return ReadString('\0');

            // 运算符 / 分隔符
            return ReadOperator();
        }

        /// <summary>
        /// Measures the leading whitespace of a new line and compares it with the indentation
        /// stack, returning INDENT for a deeper line, DEDENT for a shallower one, or null for an
        /// equal width or a line with no code.
        /// </summary>
        private PyToken? HandleLineStartIndent()
        {
            int startPos = m_pos;
            int width = 0;

            while (m_pos < m_src.Length)
            {
                char ch = m_src[m_pos];
                if (ch == ' ') { width++; m_pos++; continue; }
                // A tab advances the width to the next multiple of 8: width 3 becomes 8, and width
                // 8 becomes 16.
                if (ch == '\t') { width = (width / 8 + 1) * 8; m_pos++; continue; }
                break;
            }

            // 空行/注释行：保留 m_src[m_pos] 指向行首（不算真正的缩进 token）
            if (m_pos >= m_src.Length || m_src[m_pos] == '\n' || m_src[m_pos] == '#')
            {
                // Rewinding lets SkipInlineSpaceAndComments consume the whitespace and comment;
                // Next then discards the line's newline because m_atLineStart stays true.
                m_pos = startPos;
                m_atLineStart = true;
                return null;
            }

            // From here the line holds code: the indent has been consumed and m_pos sits on the
            // first non-blank character.
            m_atLineStart = false;
            int currentTop = m_indentStack[m_indentStack.Count - 1];

            if (width > currentTop)
            {
                // Any larger width opens exactly one level, however much deeper it is: from [0, 4]
                // a width of 12 pushes 12 and emits a single INDENT.
                m_indentStack.Add(width);
                return new PyToken { Kind = PyTokenKind.Indent, Text = "", Line = m_line, IndentWidth = width };
            }
            if (width < currentTop)
            {
                // 找到匹配的缩进级别
                int popped = 0;
                // Pops every level deeper than the new width; because the base 0 is kept, a width
                // of 0 always finds a match.
                while (m_indentStack.Count > 1 && m_indentStack[m_indentStack.Count - 1] > width)
                {
                    m_indentStack.RemoveAt(m_indentStack.Count - 1);
                    popped++;
                }
                int top = m_indentStack[m_indentStack.Count - 1];
                // The new width must equal a level that was already open: with [0, 4] a width of 2
                // pops 4, lands on 0, and raises the error.
                if (top != width)
                    throw PyError.Syntax("缩进不一致", m_line);
                // One Dedent per closed level: popping from 8 and 4 back to 0 yields two, so the
                // parser sees each block end.
                for (int i = 1; i < popped; i++)
                    m_pending.Enqueue(new PyToken { Kind = PyTokenKind.Dedent, Text = "", Line = m_line, IndentWidth = width });
                return new PyToken { Kind = PyTokenKind.Dedent, Text = "", Line = m_line, IndentWidth = width };
            }
            // Equal width produces no token, and Next goes on to scan the line's first token in
            // the same call.
            return null;
        }

        /// <summary>
        /// Skips spaces, tabs, form feeds and '#' comments up to, but not including, the newline,
        /// so Next still sees the '\n' and can decide whether to emit NEWLINE.
        /// </summary>
        private void SkipInlineSpaceAndComments()
        {
            while (m_pos < m_src.Length)
            {
                char c = m_src[m_pos];
                if (c == ' ' || c == '\t' || c == '\f') { m_pos++; continue; }
                if (c == '#')
                {
                    while (m_pos < m_src.Length && m_src[m_pos] != '\n') m_pos++;
                    continue;
                }
                break;
            }
        }

        /// <summary>
        /// Scans a decimal literal in up to three parts (digits with underscores, an optional
        /// fraction, an optional exponent) and chooses integer or float; '1_000.5e-3' becomes the
        /// float text '1000.5e-3', while '42' stays an integer.
        /// </summary>
        private PyToken ReadNumber()
        {
            int start = m_pos;
            int line = m_line;
            bool isFloat = false;

            while (m_pos < m_src.Length && (char.IsDigit(m_src[m_pos]) || m_src[m_pos] == '_')) m_pos++;

            // A '.' always makes the literal a float, even with no digits after it, as in '1.'; a
            // literal written like '.5' reaches here with no integer digits.
            if (m_pos < m_src.Length && m_src[m_pos] == '.')
            {
                isFloat = true;
                m_pos++;
                while (m_pos < m_src.Length && (char.IsDigit(m_src[m_pos]) || m_src[m_pos] == '_')) m_pos++;
            }

            if (m_pos < m_src.Length && (m_src[m_pos] == 'e' || m_src[m_pos] == 'E'))
            {
                // The exponent is taken only if a digit follows 'e' and its optional sign;
                // otherwise the position is restored, so in '2else' the 'e' starts the next token.
                int save = m_pos;
                m_pos++;
                if (m_pos < m_src.Length && (m_src[m_pos] == '+' || m_src[m_pos] == '-')) m_pos++;
                if (m_pos < m_src.Length && char.IsDigit(m_src[m_pos]))
                {
                    isFloat = true;
                    while (m_pos < m_src.Length && char.IsDigit(m_src[m_pos])) m_pos++;
                }
                else
                {
                    m_pos = save;
                }
            }

            // Underscores are removed before parsing, so '1_000_000' yields 1000000.
            string lit = m_src.Substring(start, m_pos - start).Replace("_", "");
            if (isFloat)
            {
                if (!double.TryParse(lit, NumberStyles.Float, CultureInfo.InvariantCulture, out double d))
                    throw PyError.Syntax("非法数字字面量: " + lit, line);
                return new PyToken { Kind = PyTokenKind.Number, Text = lit, NumberValue = d, IsInt = false, Line = line };
            }
            // Integers that fit in a long keep IsInt true; a larger value such as
            // 99999999999999999999 falls through to the double parse below and is marked as not an
            // integer.
            if (long.TryParse(lit, NumberStyles.Integer, CultureInfo.InvariantCulture, out long l))
            {
                return new PyToken { Kind = PyTokenKind.Number, Text = lit, NumberValue = l, IsInt = true, Line = line };
            }
            // 超出 long 范围时按浮点数处理
            if (double.TryParse(lit, NumberStyles.Float, CultureInfo.InvariantCulture, out double f2))
                return new PyToken { Kind = PyTokenKind.Number, Text = lit, NumberValue = f2, IsInt = false, Line = line };
            throw PyError.Syntax("非法整数字面量: " + lit, line);
        }

        /// <summary>
        /// Reads a quoted literal from its opening quote, single or tripled, and returns the
        /// decoded contents; mode 'r' keeps backslashes as text. The token's Line is where the
        /// string starts, while m_line advances past any newlines inside it.
        /// </summary>
        private PyToken ReadString(char mode)
        {
            int line = m_line;
            bool isRaw = (mode == 'r');

            char quote = m_src[m_pos];
            // Three identical quotes open a triple-quoted string; two quotes followed by anything
            // else form an empty single-quoted string.
            bool triple = (m_pos + 2 < m_src.Length && m_src[m_pos + 1] == quote && m_src[m_pos + 2] == quote);
            m_pos += triple ? 3 : 1;

            var sb = new StringBuilder();
            while (true)
            {
                if (m_pos >= m_src.Length)
                    throw PyError.Syntax("字符串未闭合", line);

                char c = m_src[m_pos];

                // Only triple-quoted strings may contain a raw newline; a backslash-newline in a
                // single-quoted string is handled by the escape branch instead.
                if (!triple && c == '\n')
                    throw PyError.Syntax("字符串未闭合（换行前没有结束引号）", line);

                // Inside a triple-quoted string a lone or doubled quote is ordinary text; only
                // three in a row close it.
                if (triple && c == quote && m_pos + 2 < m_src.Length && m_src[m_pos + 1] == quote && m_src[m_pos + 2] == quote)
                {
                    m_pos += 3;
                    break;
                }
                if (!triple && c == quote)
                {
                    m_pos++;
                    break;
                }

                // In raw mode the backslash goes to the else branch and is kept as an ordinary
                // character.
                if (c == '\\' && !isRaw)
                {
                    m_pos++;
                    if (m_pos >= m_src.Length) throw PyError.Syntax("转义符后没有字符", line);
                    char escC = m_src[m_pos];
                    switch (escC)
                    {
                        case 'n': sb.Append('\n'); break;
                        case 't': sb.Append('\t'); break;
                        case 'r': sb.Append('\r'); break;
                        case '0': sb.Append('\0'); break;
                        case '\\': sb.Append('\\'); break;
                        case '\'': sb.Append('\''); break;
                        case '"': sb.Append('"'); break;
                        case 'u':
                            if (m_pos + 4 < m_src.Length)
                            {
                                string hex = m_src.Substring(m_pos + 1, 4);
                                if (int.TryParse(hex, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out int code))
                                {
                                    sb.Append((char)code);
                                    m_pos += 4;
                                }
                                else
                                    throw PyError.Syntax("非法 \\u 转义", line);
                            }
                            else throw PyError.Syntax("非法 \\u 转义", line);
                            break;
                        // A backslash before a newline joins the lines: nothing is appended, but
                        // the line counter still advances.
                        case '\n': m_line++; break;
                        // Any other escaped character is kept without its backslash, so a
                        // backslash followed by q yields just q.
                        default: sb.Append(escC); break;
                    }
                    m_pos++;
                }
                else
                {
                    // A raw newline reaches this point only in a triple-quoted string, where it is
                    // kept in the text.
                    if (c == '\n') m_line++;
                    sb.Append(c);
                    m_pos++;
                }
            }

            return new PyToken { Kind = PyTokenKind.String, Text = sb.ToString(), Line = line };
        }

        /// <summary>
        /// Tries the longest operators first (three characters, then two, then one), so '**=' is
        /// never split into '**' and '='.
        /// </summary>
        private PyToken ReadOperator()
        {
            int line = m_line;
            char c = m_src[m_pos];
            // Past the end of the source these are null, and comparing null with a char is false,
            // so no lookahead reads out of range.
            char? c2 = (m_pos + 1 < m_src.Length) ? m_src[m_pos + 1] : (char?)null;
            char? c3 = (m_pos + 2 < m_src.Length) ? m_src[m_pos + 2] : (char?)null;

            if (c == '*' && c2 == '*' && c3 == '=') { m_pos += 3; return new PyToken { Kind = PyTokenKind.DoubleStarAssign, Text = "**=", Line = line }; }
            if (c == '/' && c2 == '/' && c3 == '=') { m_pos += 3; return new PyToken { Kind = PyTokenKind.DoubleSlashAssign, Text = "//=", Line = line }; }
            if (c == '*' && c2 == '*')             { m_pos += 2; return new PyToken { Kind = PyTokenKind.DoubleStar, Text = "**", Line = line }; }
            if (c == '/' && c2 == '/')             { m_pos += 2; return new PyToken { Kind = PyTokenKind.DoubleSlash, Text = "//", Line = line }; }
            if (c == '=' && c2 == '=')             { m_pos += 2; return new PyToken { Kind = PyTokenKind.Eq, Text = "==", Line = line }; }
            if (c == '!' && c2 == '=')             { m_pos += 2; return new PyToken { Kind = PyTokenKind.NotEq, Text = "!=", Line = line }; }
            if (c == '<' && c2 == '=')             { m_pos += 2; return new PyToken { Kind = PyTokenKind.LtEq, Text = "<=", Line = line }; }
            if (c == '>' && c2 == '=')             { m_pos += 2; return new PyToken { Kind = PyTokenKind.GtEq, Text = ">=", Line = line }; }
            if (c == '+' && c2 == '=')             { m_pos += 2; return new PyToken { Kind = PyTokenKind.PlusAssign, Text = "+=", Line = line }; }
            if (c == '-' && c2 == '=')             { m_pos += 2; return new PyToken { Kind = PyTokenKind.MinusAssign, Text = "-=", Line = line }; }
            if (c == '*' && c2 == '=')             { m_pos += 2; return new PyToken { Kind = PyTokenKind.StarAssign, Text = "*=", Line = line }; }
            if (c == '/' && c2 == '=')             { m_pos += 2; return new PyToken { Kind = PyTokenKind.SlashAssign, Text = "/=", Line = line }; }
            if (c == '%' && c2 == '=')             { m_pos += 2; return new PyToken { Kind = PyTokenKind.PercentAssign, Text = "%=", Line = line }; }
            if (c == '-' && c2 == '>')             { m_pos += 2; return new PyToken { Kind = PyTokenKind.Arrow, Text = "->", Line = line }; }

            m_pos++;
            switch (c)
            {
                case '+': return new PyToken { Kind = PyTokenKind.Plus, Text = "+", Line = line };
                case '-': return new PyToken { Kind = PyTokenKind.Minus, Text = "-", Line = line };
                case '*': return new PyToken { Kind = PyTokenKind.Star, Text = "*", Line = line };
                case '/': return new PyToken { Kind = PyTokenKind.Slash, Text = "/", Line = line };
                case '%': return new PyToken { Kind = PyTokenKind.Percent, Text = "%", Line = line };
                case '=': return new PyToken { Kind = PyTokenKind.Assign, Text = "=", Line = line };
                case '<': return new PyToken { Kind = PyTokenKind.Lt, Text = "<", Line = line };
                case '>': return new PyToken { Kind = PyTokenKind.Gt, Text = ">", Line = line };
                // Opening brackets raise m_bracketDepth and closing ones lower it, clamped at 0 so
                // a stray closer cannot make it negative; while it is above 0, Next ignores
                // newlines and indentation.
                case '(': m_bracketDepth++; return new PyToken { Kind = PyTokenKind.Lparen, Text = "(", Line = line };
                case ')': m_bracketDepth = Math.Max(0, m_bracketDepth - 1); return new PyToken { Kind = PyTokenKind.Rparen, Text = ")", Line = line };
                case '[': m_bracketDepth++; return new PyToken { Kind = PyTokenKind.Lbracket, Text = "[", Line = line };
                case ']': m_bracketDepth = Math.Max(0, m_bracketDepth - 1); return new PyToken { Kind = PyTokenKind.Rbracket, Text = "]", Line = line };
                case '{': m_bracketDepth++; return new PyToken { Kind = PyTokenKind.Lbrace, Text = "{", Line = line };
                case '}': m_bracketDepth = Math.Max(0, m_bracketDepth - 1); return new PyToken { Kind = PyTokenKind.Rbrace, Text = "}", Line = line };
                case ',': return new PyToken { Kind = PyTokenKind.Comma, Text = ",", Line = line };
                case ':': return new PyToken { Kind = PyTokenKind.Colon, Text = ":", Line = line };
                case '.': return new PyToken { Kind = PyTokenKind.Dot, Text = ".", Line = line };
                case ';': return new PyToken { Kind = PyTokenKind.Semicolon, Text = ";", Line = line };
                // Any other character, such as a lone '!', '&' or '@', is a syntax error.
                default:
                    throw PyError.Syntax("无法识别的字符 '" + c + "'", line);
            }
        }

        // 关键字表（全模块共享）
        private static readonly Dictionary<string, PyTokenKind> s_keywords = new Dictionary<string, PyTokenKind>(StringComparer.Ordinal)
        {
            { "False",   PyTokenKind.KwFalse },
            { "None",    PyTokenKind.KwNone },
            { "True",    PyTokenKind.KwTrue },
            { "and",     PyTokenKind.KwAnd },
            { "as",      PyTokenKind.KwAs },
            { "assert",  PyTokenKind.KwAssert },
            { "break",   PyTokenKind.KwBreak },
            { "class",   PyTokenKind.KwClass },
            { "continue",PyTokenKind.KwContinue },
            { "def",     PyTokenKind.KwDef },
            { "del",     PyTokenKind.KwDel },
            { "elif",    PyTokenKind.KwElif },
            { "else",    PyTokenKind.KwElse },
            { "except",  PyTokenKind.KwExcept },
            { "finally", PyTokenKind.KwFinally },
            { "for",     PyTokenKind.KwFor },
            { "from",    PyTokenKind.KwFrom },
            { "global",  PyTokenKind.KwGlobal },
            { "if",      PyTokenKind.KwIf },
            { "import",  PyTokenKind.KwImport },
            { "in",      PyTokenKind.KwIn },
            { "is",      PyTokenKind.KwIs },
            { "lambda",  PyTokenKind.KwLambda },
            { "nonlocal",PyTokenKind.KwNonlocal },
            { "not",     PyTokenKind.KwNot },
            { "or",      PyTokenKind.KwOr },
            { "pass",    PyTokenKind.KwPass },
            { "raise",   PyTokenKind.KwRaise },
            { "return",  PyTokenKind.KwReturn },
            { "try",     PyTokenKind.KwTry },
            { "while",   PyTokenKind.KwWhile },
            { "with",    PyTokenKind.KwWith },
            { "yield",   PyTokenKind.KwYield },
        };
    }
}
