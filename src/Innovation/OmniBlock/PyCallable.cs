/*
 * Plain data records the interpreter uses for callable values and modules: user functions with
 * their parameters, defaults, body and defining scope, host-registered builtins with an allowed
 * argument-count range, call sites recorded as a name plus a line, and modules holding named
 * members.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Innovation.OmniBlock
{
    // ===================== 函数 / 模块 / 调用位点 =====================

    /// <summary>可调用值：用户函数（闭包捕获定义时作用域）。</summary>
    public sealed class PyFunction
    {
        public string Name;
        public string[] ParamNames;
        public PyValue[] Defaults;
        public bool HasVarArgs;
        public string VarArgName;
        public object Body;          // List<PyStmt>
        /// <summary>
        /// Holds the scope in force where the function was defined, kept on the function value
        /// itself.
        /// </summary>
        public PyScope Closure;      // 定义时的词法作用域
        public int Line;
    }

    /// <summary>调用位点：名 + 行。</summary>
    public sealed class PyCallSite
    {
        public string Name;
        public int Line;
    }

    /// <summary>宿主注册的内置函数。</summary>
    public sealed class PyBuiltinFunc
    {
        public string Name;
        public PyBuiltin Fn;
        public int MinArgs;
        public int MaxArgs;
    }

    /// <summary>
    /// 可导入模块：<c>math</c> 仅作为 <c>math.xxx</c> 属性空间。
    /// </summary>
    public sealed class PyModule
    {
        public string Name;
        /// <summary>
        /// Member names are compared ordinally, so lookup is case-sensitive and independent of
        /// culture.
        /// </summary>
        public Dictionary<string, PyValue> Members = new Dictionary<string, PyValue>(StringComparer.Ordinal);
    }
}
