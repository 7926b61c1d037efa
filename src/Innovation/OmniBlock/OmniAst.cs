/*
 * Defines the syntax-tree node types for a small Python-like language. Every node derives from
 * PyNode and carries a line number for error messages, and splits into expressions (PyExpr) and
 * statements (PyStmt). Expression nodes hold their operands as child nodes or lists of child
 * nodes.
 */
using System.Collections.Generic;
namespace Innovation.OmniBlock
{
#region 表达式

public abstract class PyNode
{
    /// <summary>报错用的行号。</summary>
    public int Line;
}

public abstract class PyExpr : PyNode { }

public abstract class PyStmt : PyNode { }

public sealed class PyLiteral : PyExpr
{
    public PyValue Value;
}

public sealed class PyNameExpr : PyExpr
{
    public string Name;
}

public sealed class PyUnary : PyExpr
{
    public PyUnaryOp Op;
    public PyExpr Operand;
}

public sealed class PyBinary : PyExpr
{
    public PyBinaryOp Op;
    public PyExpr Left;
    public PyExpr Right;
}

public sealed class PyCompare : PyExpr
{
    public PyExpr Left;
    /// <summary>
    /// Ops and Comparands are parallel lists, one operator per comparand, that follow Left.
    /// </summary>
    public List<PyCompareOp> Ops = new List<PyCompareOp>();
    public List<PyExpr> Comparands = new List<PyExpr>();
}

public sealed class PyBoolOp : PyExpr
{
    public PyBoolOpKind Op;
    /// <summary>
    /// Values holds all operands of one and/or chain, so the chain has no nesting.
    /// </summary>
    public List<PyExpr> Values = new List<PyExpr>();
}

public sealed class PyAttribute : PyExpr
{
    public PyExpr Target;
    public string Name;
}

public sealed class PySubscript : PyExpr
{
    public PyExpr Target;
    public PyExpr Index;
    /// <summary>
    /// When IsSlice is set, SliceEnd is used as well as Index.
    /// </summary>
    public bool IsSlice;
    public PyExpr SliceEnd;
}

public sealed class PyCall : PyExpr
{
    public PyExpr Func;
    public List<PyExpr> Args = new List<PyExpr>();
    public List<string> Kwargs = new List<string>();
}
#endregion

}
