/*
 * Data-only syntax tree node types for expressions and statements, each a sealed subclass of
 * PyExpr or PyStmt with public fields and no methods. List fields start as empty lists, so
 * children can be added without a null check, while single-node and string fields stay null until
 * assigned.
 */
using System.Collections.Generic;

namespace Innovation.OmniBlock
{
    /* expression nodes */
    public sealed class PyListLit : PyExpr
    {
        public List<PyExpr> Items = new List<PyExpr>();
    }
    public sealed class PyTupleLit : PyExpr
    {
        public List<PyExpr> Items = new List<PyExpr>();
    }
    public sealed class PyDictLit : PyExpr
    {
        /// <summary>
        /// Keys and Values are separate lists, and nothing here keeps their counts equal.
        /// </summary>
        public List<PyExpr> Keys = new List<PyExpr>();
        public List<PyExpr> Values = new List<PyExpr>();
    }
    public sealed class PyIfExp : PyExpr
    {
        public PyExpr Test, Body, Orelse;
    }
    /* statement nodes */
    public sealed class PyExprStmt : PyStmt { public PyExpr Expr; }
    public sealed class PyAssignStmt : PyStmt
    {
        /// <summary>
        /// Because Targets is a list, one node can record several targets sharing a single Value.
        /// </summary>
        public List<PyExpr> Targets = new List<PyExpr>();
        public PyExpr Value;
    }
    public sealed class PyAugAssignStmt : PyStmt
    {
        public PyExpr Target;
        public PyBinaryOp Op;
        public PyExpr Value;
    }
    public sealed class PyIfStmt : PyStmt
    {
        public PyExpr Test;
        public List<PyStmt> Body = new List<PyStmt>();
        /// <summary>
        /// ElifTests and ElifBodies are separate lists, and nothing here keeps their counts equal.
        /// </summary>
        public List<PyExpr> ElifTests = new List<PyExpr>();
        public List<List<PyStmt>> ElifBodies = new List<List<PyStmt>>();
        public List<PyStmt> Orelse = new List<PyStmt>();
    }
    public sealed class PyWhileStmt : PyStmt
    {
        public PyExpr Test;
        public List<PyStmt> Body = new List<PyStmt>();
    }
    public sealed class PyForStmt : PyStmt
    {
        public PyExpr Target, Iterable;
        public List<PyStmt> Body = new List<PyStmt>();
    }
    public sealed class PyBreakStmt : PyStmt { }
    public sealed class PyContinueStmt : PyStmt { }
    public sealed class PyPassStmt : PyStmt { }
    public sealed class PyReturnStmt : PyStmt { public PyExpr Value; }
    public sealed class PyFuncDef : PyStmt
    {
        public string Name;
        public List<string> ParamNames = new List<string>();
        /// <summary>
        /// Defaults is kept apart from ParamNames, and nothing here links a default to a particular
        /// parameter.
        /// </summary>
        public List<PyExpr> Defaults = new List<PyExpr>();
        public string VarArgName;
        public List<PyStmt> Body = new List<PyStmt>();
    }
    public sealed class PyImportStmt : PyStmt { public string ModuleName, Alias; }

    /// <summary>
    /// Since this node is itself a PyStmt, a group of statements can sit wherever one statement is
    /// expected.
    /// </summary>
    public sealed class PyStmtList : PyStmt
    {
        public List<PyStmt> Statements = new List<PyStmt>();
    }
}
