/*
 * Turns source text into a statement tree. Parse runs the lexer, then a recursive-descent pass
 * over the token list. The expression layers call one another from loosest to tightest: ternary,
 * or, and, not, comparison, additive, multiplicative, unary, power, postfix, atom. Every method
 * shares the single cursor m_pos; each starts at the current token and leaves the cursor just past
 * what it consumed. The last token in the list acts as a sentinel: Advance never moves past it,
 * and Peek returns it for offsets beyond the end. Keywords for unsupported Python features raise a
 * syntax PyError with the line, instead of being parsed.
 */
using System;
using System.Collections.Generic;

namespace Innovation.OmniBlock
{
    /// <summary>
    /// OmniBlock Python Parser: 递归下降 + 优先级爬升。
    /// 输入 Token 流（含 Newline/Indent/Dedent），输出语句/表达式 AST。
    /// 纯逻辑、无 Unity 依赖。语法错误抛 PyError；不支持的语法结构化报错。
    /// </summary>
    public sealed class PyParser
    {
        private readonly List<PyToken> m_tokens;
        private int m_pos;

        /// <summary>
        /// The token list is held by reference and only read; the cursor starts at the first token.
        /// </summary>
        public PyParser(List<PyToken> tokens) { m_tokens = tokens; }

        // ===================== 公共入口 =====================
        /// <summary>词法 + 语法分析整段源码，返回 Module 根节点。</summary>
        public static PyStmtList Parse(string source)
        {
            var lexer = new PyLexer(source);
            var parser = new PyParser(lexer.Tokenize());
            // A new parser is built for each call, so no cursor state carries over from one source
            // to the next.
            return parser.ParseModule();
        }

        // ===================== Token 游标 =====================
        private PyToken Current => m_tokens[m_pos];

        /// <summary>
        /// Looks ahead without consuming. An offset past the end clamps to the last token, so
        /// Peek(1) at the final token returns that token again instead of throwing.
        /// </summary>
        private PyToken Peek(int offset)
        {
            int i = m_pos + offset;
            if (i >= m_tokens.Count) return m_tokens[m_tokens.Count - 1];
            return m_tokens[i];
        }

        /// <summary>
        /// Returns the current token and moves on, except at the last token, where the cursor stays
        /// put so Current stays valid. Repeated calls at the end keep returning that token.
        /// </summary>
        private PyToken Advance()
        {
            PyToken t = m_tokens[m_pos];
            if (m_pos < m_tokens.Count - 1) m_pos++;
            return t;
        }

        /// <summary>
        /// Consumes one token only when it has the given kind, so optional punctuation can be
        /// tested and skipped in one step.
        /// </summary>
        private bool Match(PyTokenKind kind)
        {
            if (Current.Kind == kind) { m_pos++; return true; }
            return false;
        }

        /// <summary>
        /// On a mismatch the error gives the expected item, the actual token text and the current
        /// token's line. On success the token is returned so callers can read its text, for example
        /// a function name.
        /// </summary>
        private PyToken Expect(PyTokenKind kind, string what)
        {
            if (Current.Kind != kind)
                throw PyError.Syntax("期望 " + what + "，实际是 '" + Current.Text + "'", Current.Line);
            return Advance();
        }

        /// <summary>
        /// Blank lines arrive as consecutive Newline tokens; this drops them between statements.
        /// </summary>
        private void SkipNewlines()
        {
            while (Current.Kind == PyTokenKind.Newline) m_pos++;
        }

        // ===================== 语句 =====================
        public PyStmtList ParseModule()
        {
            var list = new PyStmtList { Line = 1 };
            SkipNewlines();
            while (Current.Kind != PyTokenKind.Eof)
            {
                list.Statements.Add(ParseStatement());
                SkipNewlines();
            }
            return list;
        }

        /// <summary>
        /// Dispatches on the leading token. Compound statements go to their own parsers, keywords
        /// for unsupported features fail at once with a hint, and anything else is parsed as one
        /// simple-statement line.
        /// </summary>
        private PyStmt ParseStatement()
        {
            switch (Current.Kind)
            {
                case PyTokenKind.KwIf: return ParseIf();
                case PyTokenKind.KwWhile: return ParseWhile();
                case PyTokenKind.KwFor: return ParseFor();
                case PyTokenKind.KwDef: return ParseFuncDef();
                // 不支持的语法结构化报错
                case PyTokenKind.KwClass:
                    throw PyError.Syntax("暂不支持 class，请用 dict / 游戏对象接口替代", Current.Line);
                case PyTokenKind.KwLambda:
                    throw PyError.Syntax("暂不支持 lambda，请改用 def", Current.Line);
                case PyTokenKind.KwTry:
                case PyTokenKind.KwExcept:
                case PyTokenKind.KwFinally:
                case PyTokenKind.KwRaise:
                    throw PyError.Syntax("暂不支持 try/except/raise；脚本错误由宿主捕获并显示行号", Current.Line);
                case PyTokenKind.KwWith:
                    throw PyError.Syntax("暂不支持 with", Current.Line);
                case PyTokenKind.KwYield:
                    throw PyError.Syntax("暂不支持 yield/生成器", Current.Line);
                case PyTokenKind.KwGlobal:
                case PyTokenKind.KwNonlocal:
                    throw PyError.Syntax("暂不支持 global/nonlocal（顶层即共享作用域）", Current.Line);
                case PyTokenKind.KwDel:
                    throw PyError.Syntax("暂不支持 del", Current.Line);
                case PyTokenKind.KwAssert:
                    throw PyError.Syntax("暂不支持 assert", Current.Line);
                case PyTokenKind.KwImport:
                case PyTokenKind.KwFrom:
                    // Both import and from are routed here; ParseImport itself rejects the from
                    // form.
                    return ParseImport();
                default:
                    return ParseSimpleStatement();
            }
        }

        /// <summary>一行简单语句（可分号串联）+ 行尾换行。</summary>
        private PyStmt ParseSimpleStatement()
        {
            // The first statement's line is kept for the wrapper list used when semicolons join
            // several statements.
            int line = Current.Line;
            var stmts = new List<PyStmt>();
            // A semicolon continues the loop only when something follows it on the line, so 'x =
            // 1;' ends with one statement instead of trying to parse an empty one.
            do
            {
                stmts.Add(ParseSmallStatement());
            } while (Match(PyTokenKind.Semicolon) && Current.Kind != PyTokenKind.Newline && Current.Kind != PyTokenKind.Eof);

            // 行尾：换行 / EOF / Dedent
            if (Current.Kind == PyTokenKind.Newline) m_pos++;
            else if (Current.Kind != PyTokenKind.Eof && Current.Kind != PyTokenKind.Dedent)
                throw PyError.Syntax("语句后有无法识别的内容 '" + Current.Text + "'", Current.Line);

            // A single statement is returned unwrapped. 'a = 1; b = 2' yields a PyStmtList holding
            // two assignments, on the line of the first.
            if (stmts.Count == 1) return stmts[0];
            return new PyStmtList { Line = line, Statements = stmts };
        }

        private PyStmt ParseSmallStatement()
        {
            int line = Current.Line;
            switch (Current.Kind)
            {
                case PyTokenKind.KwPass: Advance(); return new PyPassStmt { Line = line };
                case PyTokenKind.KwBreak: Advance(); return new PyBreakStmt { Line = line };
                case PyTokenKind.KwContinue: Advance(); return new PyContinueStmt { Line = line };
                // A bare return, followed directly by a line end, semicolon, Dedent or Eof, leaves
                // Value null. 'return a, b' stores a tuple.
                case PyTokenKind.KwReturn:
                {
                    Advance();
                    PyExpr v = null;
                    if (Current.Kind != PyTokenKind.Newline && Current.Kind != PyTokenKind.Semicolon
                        && Current.Kind != PyTokenKind.Eof && Current.Kind != PyTokenKind.Dedent)
                        v = ParseExprListOrTuple();
                    return new PyReturnStmt { Line = line, Value = v };
                }
                default:
                {
                    // The first expression is parsed before it is known whether it is an
                    // assignment target, and it is classified by the token that follows it.
                    PyExpr first = ParseExprListOrTuple();
                    // 赋值语句：target (= target)* = value
                    if (Current.Kind == PyTokenKind.Assign)
                    {
                        // For 'a = b = 3' the loop collects [a, b, 3]. The last item is removed
                        // and becomes the value, and the two names left over are validated as
                        // targets.
                        var targets = new List<PyExpr> { first };
                        while (Match(PyTokenKind.Assign)) targets.Add(ParseExprListOrTuple());
                        PyExpr val = targets[targets.Count - 1];
                        targets.RemoveAt(targets.Count - 1);
                        ValidateAssignTargets(targets);
                        return new PyAssignStmt { Line = line, Targets = targets, Value = val };
                    }
                    // 增量赋值 +=
                    if (IsAugAssign(Current.Kind))
                    {
                        // The operator token maps to the same op as its plain form, so '//='
                        // becomes FloorDiv. The right side is one expression, so in 'x += 1, 2'
                        // parsing stops at the comma and the line fails as unrecognised trailing
                        // content.
                        PyBinaryOp op = ToBinaryOp(Advance().Kind);
                        PyExpr val = ParseExpr();
                        ValidateAssignTargets(new List<PyExpr> { first });
                        return new PyAugAssignStmt { Line = line, Target = first, Op = op, Value = val };
                    }
                    return new PyExprStmt { Line = line, Expr = first };
                }
            }
        }

        /// <summary>
        /// Recognises the seven compound-assignment tokens that ToBinaryOp can translate.
        /// </summary>
        private static bool IsAugAssign(PyTokenKind kind)
        {
            switch (kind)
            {
                case PyTokenKind.PlusAssign: case PyTokenKind.MinusAssign: case PyTokenKind.StarAssign:
                case PyTokenKind.SlashAssign: case PyTokenKind.PercentAssign: case PyTokenKind.DoubleSlashAssign:
                case PyTokenKind.DoubleStarAssign:
                    return true;
                default: return false;
            }
        }

        private static PyBinaryOp ToBinaryOp(PyTokenKind kind)
        {
            switch (kind)
            {
                case PyTokenKind.Plus: case PyTokenKind.PlusAssign: return PyBinaryOp.Add;
                case PyTokenKind.Minus: case PyTokenKind.MinusAssign: return PyBinaryOp.Sub;
                case PyTokenKind.Star: case PyTokenKind.StarAssign: return PyBinaryOp.Mul;
                case PyTokenKind.Slash: case PyTokenKind.SlashAssign: return PyBinaryOp.Div;
                case PyTokenKind.DoubleSlash: case PyTokenKind.DoubleSlashAssign: return PyBinaryOp.FloorDiv;
                case PyTokenKind.Percent: case PyTokenKind.PercentAssign: return PyBinaryOp.Mod;
                case PyTokenKind.DoubleStar: case PyTokenKind.DoubleStarAssign: return PyBinaryOp.Pow;
                default: throw PyError.Syntax("未知运算符", 0);
            }
        }

        /// <summary>赋值目标合法性：Name / Attribute / Subscript / 其组成的 Tuple（交换赋值）。</summary>
        private static void ValidateAssignTargets(List<PyExpr> targets)
        {
            for (int i = 0; i < targets.Count; i++) ValidateAssignTarget(targets[i]);
        }

        /// <summary>
        /// Recurses into tuple and list literals, so nested unpacking such as '(a, [b, c]) = v' is
        /// accepted. A literal, call or operator anywhere inside fails: in 'a, 1 = v' the error
        /// carries the line of the literal 1.
        /// </summary>
        private static void ValidateAssignTarget(PyExpr target)
        {
            if (target is PyNameExpr || target is PyAttribute || target is PySubscript) return;
            if (target is PyTupleLit tl)
            {
                for (int i = 0; i < tl.Items.Count; i++) ValidateAssignTarget(tl.Items[i]);
                return;
            }
            if (target is PyListLit ll)
            {
                for (int i = 0; i < ll.Items.Count; i++) ValidateAssignTarget(ll.Items[i]);
                return;
            }
            throw PyError.Syntax("赋值目标不合法", target.Line);
        }

        // ===================== 复合语句 =====================
        private PyStmt ParseIf()
        {
            // Elif tests and bodies go into two lists filled in step, so index i of ElifTests
            // pairs with index i of ElifBodies. An elif or else is only seen after the previous
            // block's Dedent, so it must sit at the if's own indentation. Orelse is assigned only
            // when an else clause follows.
            int line = Current.Line;
            Expect(PyTokenKind.KwIf, "if");
            PyExpr test = ParseExpr();
            Expect(PyTokenKind.Colon, ":");
            var node = new PyIfStmt { Line = line, Test = test };
            node.Body = ParseBlock();
            while (Current.Kind == PyTokenKind.KwElif)
            {
                Advance();
                node.ElifTests.Add(ParseExpr());
                Expect(PyTokenKind.Colon, ":");
                node.ElifBodies.Add(ParseBlock());
            }
            if (Match(PyTokenKind.KwElse))
            {
                Expect(PyTokenKind.Colon, ":");
                node.Orelse = ParseBlock();
            }
            return node;
        }

        private PyStmt ParseWhile()
        {
            int line = Current.Line;
            Expect(PyTokenKind.KwWhile, "while");
            PyExpr test = ParseExpr();
            Expect(PyTokenKind.Colon, ":");
            return new PyWhileStmt { Line = line, Test = test, Body = ParseBlock() };
        }

        private PyStmt ParseFor()
        {
            int line = Current.Line;
            Expect(PyTokenKind.KwFor, "for");
            // The target uses ParseForTarget instead of a full expression, because a full
            // expression would take 'in' as a membership comparison and swallow the iterable.
            PyExpr target = ParseForTarget();
            ValidateAssignTargets(new List<PyExpr> { target });
            Expect(PyTokenKind.KwIn, "in");
            // The iterable may be a bare comma list, so 'for x in a, b:' loops over a two-item
            // tuple.
            PyExpr iterable = ParseExprListOrTuple();
            Expect(PyTokenKind.Colon, ":");
            return new PyForStmt { Line = line, Target = target, Iterable = iterable, Body = ParseBlock() };
        }

        /// <summary>for 目标：Name 或 Name, Name, ...（不含 in）。</summary>
        private PyExpr ParseForTarget()
        {
            // Targets are postfix expressions, so names, attributes and subscripts are all
            // allowed. A comma right before 'in' is tolerated: 'for a, in pairs' gives a one-item
            // tuple.
            int line = Current.Line;
            PyExpr first = ParsePostfix();
            if (Current.Kind != PyTokenKind.Comma) return first;
            var tuple = new PyTupleLit { Line = line };
            tuple.Items.Add(first);
            while (Match(PyTokenKind.Comma))
            {
                if (Current.Kind == PyTokenKind.KwIn || Current.Kind == PyTokenKind.Colon) break;
                tuple.Items.Add(ParsePostfix());
            }
            return tuple;
        }

        private PyStmt ParseFuncDef()
        {
            int line = Current.Line;
            Expect(PyTokenKind.KwDef, "def");
            PyToken nameTok = Expect(PyTokenKind.Name, "函数名");
            Expect(PyTokenKind.Lparen, "(");
            var func = new PyFuncDef { Line = line, Name = nameTok.Text };
            // Defaults gets exactly one entry per parameter, null where no default is given, so it
            // stays index-aligned with ParamNames. Once a default has been seen, a later parameter
            // without one is rejected, as in 'def f(a=1, b)'.
            bool seenDefault = false;
            bool seenVarArgs = false;
            while (Current.Kind != PyTokenKind.Rparen)
            {
                if (Current.Kind == PyTokenKind.Comma) { Advance(); continue; }
                // A '*' must be followed by a name. Only one is allowed, and it is stored apart
                // from ParamNames, so parameters written after it are still added as ordinary
                // names.
                if (Match(PyTokenKind.Star))
                {
                    if (seenVarArgs) throw PyError.Syntax("只支持一个 *args", Current.Line);
                    seenVarArgs = true;
                    func.VarArgName = Expect(PyTokenKind.Name, "*args 名称").Text;
                    continue;
                }
                if (Current.Kind == PyTokenKind.DoubleStar)
                    throw PyError.Syntax("暂不支持 **kwargs 形参", Current.Line);

                PyToken pn = Expect(PyTokenKind.Name, "参数名");
                func.ParamNames.Add(pn.Text);
                if (Match(PyTokenKind.Assign))
                {
                    seenDefault = true;
                    func.Defaults.Add(ParseExpr());
                }
                else
                {
                    if (seenDefault)
                        throw PyError.Syntax("无默认值的参数不能跟在有默认值的参数之后", Current.Line);
                    func.Defaults.Add(null);
                }
            }
            Expect(PyTokenKind.Rparen, ")");
            // A return annotation after '->' must still parse as an expression before it is thrown
            // away.
            if (Match(PyTokenKind.Arrow)) ParseExpr(); // 返回注解丢弃
            Expect(PyTokenKind.Colon, ":");
            func.Body = ParseBlock();
            return func;
        }

        /// <summary>
        /// Only 'import math' and 'import math as m' get through, and the alias defaults to the
        /// module name. The alias is read before the module name is checked, so 'import os as o'
        /// consumes all its tokens and then fails with the import's line.
        /// </summary>
        private PyStmt ParseImport()
        {
            int line = Current.Line;
            if (Current.Kind == PyTokenKind.KwFrom)
                throw PyError.Syntax("暂不支持 from ... import；请用 import math 后以 math.xxx 调用", Current.Line);
            Advance(); // import
            PyToken modTok = Expect(PyTokenKind.Name, "模块名");
            string alias = modTok.Text;
            if (Match(PyTokenKind.KwAs))
                alias = Expect(PyTokenKind.Name, "别名").Text;
            if (modTok.Text != "math")
                throw PyError.Syntax("只支持 import math（沙箱白名单）", line);
            return new PyImportStmt { Line = line, ModuleName = "math", Alias = alias };
        }

        /// <summary>块： Newline Indent stmt+ Dedent。</summary>
        private List<PyStmt> ParseBlock()
        {
            // A block must begin on a new indented line, so a one-line body such as 'if x: pass'
            // fails at this Newline expectation.
            Expect(PyTokenKind.Newline, "换行");
            Expect(PyTokenKind.Indent, "缩进块");
            var body = new List<PyStmt>();
            // Newlines inside the block are skipped before each statement. The loop also stops at
            // Eof, but the Expect below still demands a Dedent, so a block is accepted only when a
            // Dedent comes before Eof.
            while (Current.Kind != PyTokenKind.Dedent && Current.Kind != PyTokenKind.Eof)
            {
                // 容忍块内空行
                SkipNewlines();
                if (Current.Kind == PyTokenKind.Dedent || Current.Kind == PyTokenKind.Eof) break;
                body.Add(ParseStatement());
            }
            Expect(PyTokenKind.Dedent, "块结束");
            return body;
        }

        // ===================== 表达式 =====================
        /// <summary>逗号分隔表达式：单个返回本身，多个构成元组。</summary>
        private PyExpr ParseExprListOrTuple()
        {
            // 'a, b' becomes a tuple carrying the first expression's line. A comma followed by
            // something that cannot start an expression, such as a Newline, ends the tuple, so 'x
            // = 1,' yields a one-item tuple.
            int line = Current.Line;
            PyExpr first = ParseExpr();
            if (Current.Kind != PyTokenKind.Comma) return first;
            var tuple = new PyTupleLit { Line = line };
            tuple.Items.Add(first);
            while (Match(PyTokenKind.Comma))
            {
                if (!IsExprStart(Current.Kind)) break; // 尾随逗号
                tuple.Items.Add(ParseExpr());
            }
            return tuple;
        }

        /// <summary>
        /// Only these tokens count as the start of another tuple item; anything else after a comma
        /// is treated as a trailing comma.
        /// </summary>
        private static bool IsExprStart(PyTokenKind kind)
        {
            switch (kind)
            {
                case PyTokenKind.Name: case PyTokenKind.Number: case PyTokenKind.String:
                case PyTokenKind.Plus: case PyTokenKind.Minus: case PyTokenKind.Lparen:
                case PyTokenKind.Lbracket: case PyTokenKind.Lbrace:
                case PyTokenKind.KwTrue: case PyTokenKind.KwFalse: case PyTokenKind.KwNone:
                case PyTokenKind.KwNot:
                    return true;
                default: return false;
            }
        }

        public PyExpr ParseExpr() { return ParseTernary(); }

        /// <summary>条件表达式：or_test ('if' or_test 'else' test)?</summary>
        private PyExpr ParseTernary()
        {
            // In 'a if c else b' the body is parsed first, then the test. The else branch recurses
            // into ParseTernary, so 'a if c else b if d else e' nests to the right, and each node
            // takes the line of its 'if' token.
            PyExpr body = ParseOr();
            if (Current.Kind == PyTokenKind.KwIf)
            {
                int line = Current.Line;
                Advance();
                PyExpr test = ParseOr();
                Expect(PyTokenKind.KwElse, "else");
                PyExpr orelse = ParseTernary();
                return new PyIfExp { Line = line, Test = test, Body = body, Orelse = orelse };
            }
            return body;
        }

        /// <summary>
        /// Flattens 'a or b or c' into one node with three values instead of nested pairs. A lone
        /// operand is returned unwrapped.
        /// </summary>
        private PyExpr ParseOr()
        {
            PyExpr first = ParseAnd();
            if (Current.Kind != PyTokenKind.KwOr) return first;
            int line = Current.Line;
            var node = new PyBoolOp { Line = line, Op = PyBoolOpKind.Or };
            node.Values.Add(first);
            while (Match(PyTokenKind.KwOr)) node.Values.Add(ParseAnd());
            return node;
        }

        /// <summary>
        /// Same flattening for 'and'; operands come from ParseNot, so 'and' binds tighter than
        /// 'or'.
        /// </summary>
        private PyExpr ParseAnd()
        {
            PyExpr first = ParseNot();
            if (Current.Kind != PyTokenKind.KwAnd) return first;
            int line = Current.Line;
            var node = new PyBoolOp { Line = line, Op = PyBoolOpKind.And };
            node.Values.Add(first);
            while (Match(PyTokenKind.KwAnd)) node.Values.Add(ParseNot());
            return node;
        }

        /// <summary>
        /// 'not' binds looser than comparisons, so 'not a == b' negates the whole comparison. 'not
        /// not x' nests through recursion.
        /// </summary>
        private PyExpr ParseNot()
        {
            if (Current.Kind == PyTokenKind.KwNot)
            {
                int line = Current.Line;
                Advance();
                return new PyUnary { Line = line, Op = PyUnaryOp.Not, Operand = ParseNot() };
            }
            return ParseComparison();
        }

        /// <summary>
        /// Chained comparisons collect into one node: 'a &lt; b &lt;= c' gives Left a, Ops [Lt,
        /// LtEq] and Comparands [b, c]. With no operator, the node built in advance is discarded
        /// and the plain operand is returned.
        /// </summary>
        private PyExpr ParseComparison()
        {
            PyExpr left = ParseAdditive();
            bool any = false;
            int line = Current.Line;
            var node = new PyCompare { Line = line, Left = left };
            while (true)
            {
                PyCompareOp? op = TryParseCompareOp();
                if (!op.HasValue) break;
                any = true;
                node.Ops.Add(op.Value);
                node.Comparands.Add(ParseAdditive());
            }
            return any ? node : left;
        }

        /// <summary>
        /// Consumes tokens only when they form a comparison operator. A 'not' that is not followed
        /// by 'in' stays in place and yields null, which ends the caller's chain.
        /// </summary>
        private PyCompareOp? TryParseCompareOp()
        {
            switch (Current.Kind)
            {
                case PyTokenKind.Eq: Advance(); return PyCompareOp.Eq;
                case PyTokenKind.NotEq: Advance(); return PyCompareOp.NotEq;
                case PyTokenKind.Lt: Advance(); return PyCompareOp.Lt;
                case PyTokenKind.LtEq: Advance(); return PyCompareOp.LtEq;
                case PyTokenKind.Gt: Advance(); return PyCompareOp.Gt;
                case PyTokenKind.GtEq: Advance(); return PyCompareOp.GtEq;
                case PyTokenKind.KwIn: Advance(); return PyCompareOp.In;
                case PyTokenKind.KwIs:
                    Advance();
                    if (Match(PyTokenKind.KwNot)) return PyCompareOp.IsNot;
                    return PyCompareOp.Is;
                case PyTokenKind.KwNot:
                    // not in
                    if (Peek(1).Kind == PyTokenKind.KwIn) { m_pos += 2; return PyCompareOp.NotIn; }
                    return null;
                default: return null;
            }
        }

        /// <summary>
        /// Left-associative loop: 'a - b - c' builds (a - b) - c, and each node takes the line of
        /// its operator.
        /// </summary>
        private PyExpr ParseAdditive()
        {
            PyExpr left = ParseMultiplicative();
            while (Current.Kind == PyTokenKind.Plus || Current.Kind == PyTokenKind.Minus)
            {
                int line = Current.Line;
                PyBinaryOp op = ToBinaryOp(Advance().Kind);
                PyExpr right = ParseMultiplicative();
                left = new PyBinary { Line = line, Op = op, Left = left, Right = right };
            }
            return left;
        }

        /// <summary>
        /// The same left fold for *, /, // and %. Operands come from ParseUnary, so '2 * -x'
        /// parses.
        /// </summary>
        private PyExpr ParseMultiplicative()
        {
            PyExpr left = ParseUnary();
            while (Current.Kind == PyTokenKind.Star || Current.Kind == PyTokenKind.Slash
                   || Current.Kind == PyTokenKind.DoubleSlash || Current.Kind == PyTokenKind.Percent)
            {
                int line = Current.Line;
                PyBinaryOp op = ToBinaryOp(Advance().Kind);
                PyExpr right = ParseUnary();
                left = new PyBinary { Line = line, Op = op, Left = left, Right = right };
            }
            return left;
        }

        /// <summary>
        /// Prefix signs sit above power in the chain, so '-2 ** 2' parses as -(2 ** 2). Repeated
        /// signs such as '--x' nest through recursion.
        /// </summary>
        private PyExpr ParseUnary()
        {
            if (Current.Kind == PyTokenKind.Minus)
            {
                int line = Current.Line;
                Advance();
                return new PyUnary { Line = line, Op = PyUnaryOp.Neg, Operand = ParseUnary() };
            }
            if (Current.Kind == PyTokenKind.Plus)
            {
                int line = Current.Line;
                Advance();
                return new PyUnary { Line = line, Op = PyUnaryOp.Pos, Operand = ParseUnary() };
            }
            return ParsePower();
        }

        private PyExpr ParsePower()
        {
            // The exponent goes through ParseUnary, which leads back here, so '2 ** 3 ** 2' nests
            // as 2 ** (3 ** 2) and '2 ** -1' is accepted.
            PyExpr baseExpr = ParsePostfix();
            if (Current.Kind == PyTokenKind.DoubleStar)
            {
                int line = Current.Line;
                Advance();
                PyExpr exp = ParseUnary(); // 右结合
                return new PyBinary { Line = line, Op = PyBinaryOp.Pow, Left = baseExpr, Right = exp };
            }
            return baseExpr;
        }

        /// <summary>
        /// Applies attribute access, calls and subscripts from left to right, so in 'a.b(1)[0]'
        /// each result is wrapped by the next node.
        /// </summary>
        private PyExpr ParsePostfix()
        {
            PyExpr expr = ParseAtom();
            while (true)
            {
                if (Match(PyTokenKind.Dot))
                {
                    PyToken name = Expect(PyTokenKind.Name, "属性名");
                    expr = new PyAttribute { Line = name.Line, Target = expr, Name = name.Text };
                    continue;
                }
                if (Match(PyTokenKind.Lparen))
                {
                    // The call takes the line of the token after '(', which is the first argument
                    // or the closing parenthesis.
                    int line = Current.Line;
                    var call = new PyCall { Line = line, Func = expr };
                    // Args and Kwargs grow in step: a keyword argument puts its name at the same
                    // index as its value, and a positional one puts null. 'f(1, k=2)' gives Args
                    // [1, 2] and Kwargs [null, "k"].
                    while (Current.Kind != PyTokenKind.Rparen)
                    {
                        if (Current.Kind == PyTokenKind.Comma) { Advance(); continue; }
                        // 关键字参数 name = expr（不含 ==）
                        if (Current.Kind == PyTokenKind.Name && Peek(1).Kind == PyTokenKind.Assign)
                        {
                            string kw = Advance().Text;
                            Expect(PyTokenKind.Assign, "=");
                            call.Args.Add(ParseExpr());
                            call.Kwargs.Add(kw);
                            continue;
                        }
                        if (Current.Kind == PyTokenKind.DoubleStar || (Current.Kind == PyTokenKind.Star && Peek(1).Kind != PyTokenKind.Rparen))
                            throw PyError.Syntax("暂不支持 *args/**kwargs 实参展开", Current.Line);
                        call.Args.Add(ParseExpr());
                        call.Kwargs.Add(null);
                    }
                    Expect(PyTokenKind.Rparen, ")");
                    expr = call;
                    continue;
                }
                // 'a[i]' sets Index only. 'a[i:j]', 'a[:j]', 'a[i:]' and 'a[:]' set IsSlice, with
                // null for any bound left out. No step part is parsed: in 'a[::2]' the second ':'
                // fails as an expression start.
                if (Match(PyTokenKind.Lbracket))
                {
                    int line = Current.Line;
                    PyExpr start = null;
                    PyExpr end = null;
                    if (Current.Kind != PyTokenKind.Colon) start = ParseExpr();
                    bool isSlice = Match(PyTokenKind.Colon);
                    if (isSlice)
                    {
                        if (Current.Kind != PyTokenKind.Rbracket) end = ParseExpr();
                        expr = new PySubscript { Line = line, Target = expr, Index = start, IsSlice = true, SliceEnd = end };
                    }
                    else
                    {
                        if (start == null) throw PyError.Syntax("下标不能为空", line);
                        expr = new PySubscript { Line = line, Target = expr, Index = start };
                    }
                    Expect(PyTokenKind.Rbracket, "]");
                    continue;
                }
                break;
            }
            return expr;
        }

        private PyExpr ParseAtom()
        {
            int line = Current.Line;
            switch (Current.Kind)
            {
                case PyTokenKind.Number:
                {
                    PyToken t = Advance();
                    var lit = new PyLiteral { Line = line };
                    // An integer token becomes an Int through a cast of NumberValue to long; any
                    // other number becomes a Float.
                    lit.Value = t.IsInt ? PyValue.Int((long)t.NumberValue) : PyValue.Float(t.NumberValue);
                    return lit;
                }
                case PyTokenKind.String:
                {
                    // Adjacent string tokens are joined into one literal, so "ab" "cd" yields
                    // "abcd".
                    var sb = new System.Text.StringBuilder();
                    sb.Append(Advance().Text);
                    while (Current.Kind == PyTokenKind.String) sb.Append(Advance().Text);
                    return new PyLiteral { Line = line, Value = PyValue.Str(sb.ToString()) };
                }
                case PyTokenKind.Name:
                {
                    return new PyNameExpr { Line = line, Name = Advance().Text };
                }
                case PyTokenKind.KwTrue: Advance(); return new PyLiteral { Line = line, Value = PyValue.True };
                case PyTokenKind.KwFalse: Advance(); return new PyLiteral { Line = line, Value = PyValue.False };
                case PyTokenKind.KwNone: Advance(); return new PyLiteral { Line = line, Value = PyValue.None };
                // '()' is an empty tuple, '(x)' is just x with no wrapper, and '(x,)' is a
                // one-item tuple, because the comma rather than the parentheses makes the tuple.
                case PyTokenKind.Lparen:
                {
                    Advance();
                    if (Current.Kind == PyTokenKind.Rparen)
                    {
                        Advance();
                        return new PyTupleLit { Line = line };
                    }
                    PyExpr first = ParseExpr();
                    if (Current.Kind == PyTokenKind.Comma)
                    {
                        var tuple = new PyTupleLit { Line = line };
                        tuple.Items.Add(first);
                        while (Match(PyTokenKind.Comma))
                        {
                            if (Current.Kind == PyTokenKind.Rparen) break;
                            tuple.Items.Add(ParseExpr());
                        }
                        Expect(PyTokenKind.Rparen, ")");
                        return tuple;
                    }
                    Expect(PyTokenKind.Rparen, ")");
                    return first;
                }
                case PyTokenKind.Lbracket:
                {
                    Advance();
                    var list = new PyListLit { Line = line };
                    // Commas are skipped wherever they appear, so '[1, 2,]' parses to two items.
                    while (Current.Kind != PyTokenKind.Rbracket)
                    {
                        if (Match(PyTokenKind.Comma)) continue;
                        if (Current.Kind == PyTokenKind.Star)
                            throw PyError.Syntax("暂不支持列表推导式 / * 展开", Current.Line);
                        list.Items.Add(ParseExpr());
                    }
                    Expect(PyTokenKind.Rbracket, "]");
                    return list;
                }
                case PyTokenKind.Lbrace:
                {
                    Advance();
                    var dict = new PyDictLit { Line = line };
                    // Every key needs ':' and a value, so '{}' is an empty dict and a set literal
                    // like '{1, 2}' fails at the colon. Keys and Values are filled in step, index
                    // for index.
                    while (Current.Kind != PyTokenKind.Rbrace)
                    {
                        if (Match(PyTokenKind.Comma)) continue;
                        PyExpr k = ParseExpr();
                        Expect(PyTokenKind.Colon, ":");
                        dict.Keys.Add(k);
                        dict.Values.Add(ParseExpr());
                    }
                    Expect(PyTokenKind.Rbrace, "}");
                    return dict;
                }
                default:
                    throw PyError.Syntax("表达式起始非法 '" + Current.Text + "'", Current.Line);
            }
        }
    }
}
