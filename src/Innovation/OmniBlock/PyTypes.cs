/*
 * Declares the interpreter's shared vocabulary: value kinds, operator kinds, the builtin and proxy
 * contracts, and the shape of the tokens the lexer produces and the parser consumes.
 */
using System.Collections.Generic;

namespace Innovation.OmniBlock
{
    // 解释器共用的小类型：值类别、运算符、内置函数签名、代理接口与词法 token。

    /// <summary>PyValue 当前按哪一类字段解释。</summary>
    public enum PyType { None, Bool, Int, Float, Str, List, Tuple, Dict, Vec3, Func, Builtin, Module, Proxy }

    public enum PyUnaryOp { Neg, Pos, Not }

    public enum PyBinaryOp { Add, Sub, Mul, Div, FloorDiv, Mod, Pow }

    /// <summary>
    /// In, NotIn, Is and IsNot sit with the ordering comparisons, so membership and identity tests
    /// go through the same compare-operator kind.
    /// </summary>
    public enum PyCompareOp { Eq, NotEq, Lt, LtEq, Gt, GtEq, In, NotIn, Is, IsNot }

    /// <summary>
    /// And and Or are kept apart from PyBinaryOp as a separate operator kind.
    /// </summary>
    public enum PyBoolOpKind { And, Or }

    /// <summary>宿主注册的内置函数体。</summary>
    public delegate PyValue PyBuiltin(PyValue[] args, Dictionary<string, PyValue> kwargs, PyCallSite site);

    /// <summary>绑定到宿主对象的代理：脚本通过属性读写它。</summary>
    public interface IPyProxy
    {
        string ProxyName { get; }
        bool TryGetAttr(string name, out PyValue value);
        /// <summary>失败时 error 给出原因。</summary>
        bool TrySetAttr(string name, PyValue value, out string error);
    }

    public enum PyTokenKind
    {
        Name, Number, String, Newline, Indent, Dedent, EOF,
        /// <summary>The parser's name for the lexer's EOF: one value under both names.</summary>
        Eof = EOF,
        /// <summary>
        /// Plus follows Eof, so it takes EOF's value plus one. The later members therefore keep
        /// distinct values, and none of them collides with EOF.
        /// </summary>
        Plus, Minus, Star, Slash, DoubleSlash, Percent, DoubleStar,
        Assign, PlusAssign, MinusAssign, StarAssign, SlashAssign, DoubleSlashAssign, PercentAssign, DoubleStarAssign,
        Eq, NotEq, Lt, LtEq, Gt, GtEq,
        Lparen, Rparen, Lbracket, Rbracket, Lbrace, Rbrace,
        Comma, Colon, Dot, Semicolon, Arrow,
        KwFalse, KwNone, KwTrue, KwAnd, KwAs, KwAssert, KwBreak, KwClass, KwContinue, KwDef, KwDel,
        KwElif, KwElse, KwExcept, KwFinally, KwFor, KwFrom, KwGlobal, KwIf, KwImport, KwIn, KwIs,
        KwLambda, KwNonlocal, KwNot, KwOr, KwPass, KwRaise, KwReturn, KwTry, KwWhile, KwWith, KwYield,
    }

    public struct PyToken
    {
        public PyTokenKind Kind;
        public string Text;
        public int Line;
        /// <summary>Indent / Dedent 之后的缩进宽度。</summary>
        public int IndentWidth;
        public double NumberValue;
        public bool IsInt;
    }
}
