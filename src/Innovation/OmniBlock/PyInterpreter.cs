/*
 * Runs a small Python-like language by walking a parsed syntax tree: Run parses source and
 * executes its statements in the persistent Globals scope, while Eval, ExecStmt and AssignTo
 * recurse over the nodes. Break, continue and return travel as thrown signal objects that the
 * enclosing loop, function call or Run catches. Each statement, expression, assignment target and
 * call goes through Tick, which counts steps against MaxOps and reads the clock every 512 steps.
 * CallValue counts call nesting against MaxDepth. The budget counters are instance state that Run
 * and CallFunction reset, so each top-level entry gets a fresh budget.
 */
using System;
using System.Collections.Generic;

namespace Innovation.OmniBlock
{
	/// <summary>
	/// Mini-Python 求值器。
	/// 预算：单次调用最多执行 <see cref="MaxOps"/> 步，墙钟 <see cref="MaxWallMs"/> 毫秒，
	/// 调用栈最深 <see cref="MaxDepth"/> 层。
	/// 任何超出预算都会抛出预算错误，绝不让脚本导致 Unity 主线程长时间停住或游戏崩溃——
	/// 这是游戏，不是开发环境。
	/// </summary>
	public sealed class PyInterpreter
	{
		/// <summary>
		/// Must be a power of two, because Tick tests it with a bit mask: with 512, the clock is
		/// read only when the step counter is an exact multiple of 512.
		/// </summary>
		private const int ClockCheckInterval = 512;

		/// <summary>
		/// Module-level names live here and are never cleared by Run, so functions and variables
		/// defined by one Run stay visible to later Run and CallFunction calls.
		/// </summary>
		public readonly PyScope Globals = new PyScope(null);

		/// <summary>
		/// The limits are plain fields read at check time; adjust them before ResetBudget, because
		/// Tick rebuilds the start time as m_deadlineTick minus the current MaxWallMs.
		/// </summary>
		public int MaxOps = 250000;
		public int MaxDepth = 64;
		public int MaxWallMs = 60;
		public Action<string> OnPrint;

		/// <summary>
		/// Steps charged since the last ResetBudget, including the lengths charged by ChargeConcat
		/// and ChargeRepeat.
		/// </summary>
		private int m_ops;
		/// <summary>
		/// Number of CallValue invocations currently active; incremented and decremented around
		/// each call.
		/// </summary>
		private int m_depth;
		/// <summary>
		/// Start tick plus MaxWallMs, taken from Environment.TickCount at reset.
		/// </summary>
		private int m_deadlineTick;

		public PyInterpreter()
		{
			// Builtins are installed once per interpreter, before any script can look them up.
			PyBuiltins.Install(this);
		}

		/// <summary>执行一段模块源码。返回 return 的值（多数时候为 null）。</summary>
		public object Run(string source)
		{
			// Parsing happens before the budget reset, so syntax errors surface without running
			// anything.
			return Run(PyParser.Parse(source));
		}
		public object Run(PyStmtList module)
		{
			// Starts a fresh step, depth and time budget for this module run.
			ResetBudget();
			try
			{
				ExecBlock(Globals, module.Statements);
				// A module that finishes without a top-level return yields null rather than None.
				return null;
			}
			catch (PyReturnSignal ret)
			{
				// A top-level return ends the module early and its value becomes the result.
				return ret.Value;
			}
		}

		/// <summary>调用模块级（或全局）函数，预算独立重置。</summary>
		public PyValue CallFunction(string name, PyValue[] args)
		{
			PyValue fn;
			// A name bound to null counts as missing, the same as an unknown name.
			if (!Globals.TryGet(name, out fn) || fn == null)
				throw PyError.Name("函数不存在: " + name, 0);
			// The reset comes after the lookup, so a missing function costs no budget.
			ResetBudget();
			return CallValue(fn, args, null, new PyCallSite { Name = name, Line = 0 });
		}

		public void ResetBudget()
		{
			m_ops = 0;
			m_depth = 0;
			// TickCount wraps around, but the int subtraction in Tick still gives the right
			// elapsed time over short spans.
			m_deadlineTick = Environment.TickCount + MaxWallMs;
		}

		#region 执行
		private void Tick(int line)
		{
			m_ops++;
			// For example, at step 1024 the mask 1024 & 511 is 0 and the clock is read; at step
			// 1025 it is not.
			if ((m_ops & (ClockCheckInterval - 1)) == 0)
			{
				// 每 512 步查一次时钟，平衡精度与开销。
				int elapsed = Environment.TickCount - (m_deadlineTick - MaxWallMs);
				// The start time is recovered as deadline minus MaxWallMs. For example, a reset at
				// tick 1000 with 60 ms stores 1060, and a check at tick 1075 finds 75 elapsed and
				// aborts.
				if (elapsed > MaxWallMs)
					throw PyError.Budget("单次执行超时（>" + MaxWallMs + "ms），已中止", line);
			}
			// The step limit is checked on every tick: with the default 250000, the 250001st tick
			// throws.
			if (m_ops > MaxOps)
				throw PyError.Budget("单次执行步数超限（>" + MaxOps + "），已中止", line);
		}

		/// <summary>
		/// Adds no tick of its own; each statement charges one in ExecStmt.
		/// </summary>
		public void ExecBlock(PyScope scope, List<PyStmt> stmts)
		{
			for (int i = 0; i < stmts.Count; i++)
				ExecStmt(scope, stmts[i]);
		}

		private void ExecStmt(PyScope scope, PyStmt stmt)
		{
			// One step per statement, charged before dispatch, so even pass and nested blocks
			// consume budget.
			Tick(stmt.Line);
			if (stmt is PyStmtList) { ExecBlock(scope, ((PyStmtList)stmt).Statements); return; }
			if (stmt is PyExprStmt) { Eval(scope, ((PyExprStmt)stmt).Expr); return; }
			if (stmt is PyPassStmt) return;
			// Break and continue are shared singleton signals caught by the nearest while or for
			// loop in this method.
			if (stmt is PyBreakStmt) throw PyBreakSignal.Instance;
			if (stmt is PyContinueStmt) throw PyContinueSignal.Instance;
			// A bare return carries None; the signal unwinds to InvokeUserFunction or Run.
			if (stmt is PyReturnStmt)
				throw new PyReturnSignal { Value = ((PyReturnStmt)stmt).Value != null ? Eval(scope, ((PyReturnStmt)stmt).Value) : PyValue.None };

			if (stmt is PyAssignStmt)
			{
				// The right side is evaluated once and the same value goes to every target, left
				// to right, so a = b = [] binds both names to one list.
				PyValue rhs = Eval(scope, ((PyAssignStmt)stmt).Value);
				List<PyExpr> targets = ((PyAssignStmt)stmt).Targets;
				for (int i = 0; i < targets.Count; i++)
					AssignTo(scope, targets[i], rhs);
				return;
			}
			if (stmt is PyAugAssignStmt)
			{
				PyAugAssignStmt aug = (PyAugAssignStmt)stmt;
				// The target is read as an expression here, and AssignTo then evaluates its object
				// and index sub-expressions a second time.
				PyValue cur = Eval(scope, aug.Target);
				PyValue val = Eval(scope, aug.Value);
				// The += operator goes through BinaryOp, so it builds a new string, list or tuple
				// and rebinds the target rather than mutating the old object; concatenation is
				// charged to the budget.
				AssignTo(scope, aug.Target, BinaryOp(aug.Op, cur, val, aug.Line));
				return;
			}
			if (stmt is PyIfStmt)
			{
				PyIfStmt node = (PyIfStmt)stmt;
				if (Eval(scope, node.Test).Truthy())
				{
					ExecBlock(scope, node.Body);
					return;
				}
				// ElifTests and ElifBodies are parallel lists; tests are evaluated only until the
				// first truthy one.
				for (int i = 0; i < node.ElifTests.Count; i++)
				{
					if (Eval(scope, node.ElifTests[i]).Truthy())
					{
						ExecBlock(scope, node.ElifBodies[i]);
						return;
					}
				}
				if (node.Orelse.Count > 0) ExecBlock(scope, node.Orelse);
				return;
			}
			if (stmt is PyWhileStmt)
			{
				PyWhileStmt node = (PyWhileStmt)stmt;
				// The test is re-evaluated before every iteration; the loop has no else clause.
				while (Eval(scope, node.Test).Truthy())
				{
					Tick(node.Line); // 每次循环至少检查一次预算
					try { ExecBlock(scope, node.Body); }
					catch (PyBreakSignal) { break; }
					catch (PyContinueSignal) { continue; }
				}
				return;
			}
			if (stmt is PyForStmt)
			{
				PyForStmt node = (PyForStmt)stmt;
				// The iterable is evaluated once, and Iterate snapshots it, so changing the list
				// inside the body does not change what the loop visits.
				PyValue iterable = Eval(scope, node.Iterable);
				foreach (PyValue item in Iterate(iterable, node.Line))
				{
					// Charged per iteration, so a loop over a long list with an empty body still
					// uses budget.
					Tick(node.Line);
					AssignTo(scope, node.Target, item);
					try { ExecBlock(scope, node.Body); }
					catch (PyBreakSignal) { break; }
					catch (PyContinueSignal) { continue; }
				}
				return;
			}
			if (stmt is PyFuncDef)
			{
				PyFuncDef def = (PyFuncDef)stmt;
				// Defaults are evaluated once, at definition time, in the defining scope; null
				// entries mark parameters without a default, and InvokeUserFunction reads the
				// array by parameter position.
				PyValue[] defaults = new PyValue[def.Defaults.Count];
				for (int i = 0; i < defaults.Length; i++)
					if (def.Defaults[i] != null) defaults[i] = Eval(scope, def.Defaults[i]);
				PyFunction fn = new PyFunction
				{
					Name = def.Name,
					ParamNames = def.ParamNames.ToArray(),
					Defaults = defaults,
					HasVarArgs = def.VarArgName != null,
					VarArgName = def.VarArgName,
					Body = def.Body,
					Closure = scope,
					Line = def.Line
				};
				scope.Assign(def.Name, PyValue.NewFunction(fn));
				return;
			}
			if (stmt is PyImportStmt)
			{
				PyImportStmt imp = (PyImportStmt)stmt;
				// Any module other than math is rejected; the module object is bound under the
				// alias in the current scope.
				if (imp.ModuleName != "math") throw PyError.Syntax("只支持 import math", imp.Line);
				scope.Assign(imp.Alias, PyBuiltins.MathModule());
				return;
			}
			// Node kinds with no branch above end here as a runtime error.
			throw PyError.Runtime("未实现的语句类型", stmt.Line);
		}

		/// <summary>
		/// Returns a materialized copy rather than a live view: dicts give their keys in dictionary
		/// enumeration order, strings give one-character strings per UTF-16 char, and vec3 gives
		/// its three components as floats.
		/// </summary>
		private IEnumerable<PyValue> Iterate(PyValue value, int line)
		{
			switch (value.Type)
			{
				case PyType.List:
				case PyType.Tuple:
					// Copying protects the iteration from mutations made by the loop body.
					return new List<PyValue>(value.ListValue);
				case PyType.Dict:
					List<PyValue> keys = new List<PyValue>();
					foreach (PyKey k in value.DictValue.Keys) keys.Add(k.ToValue());
					return keys;
				case PyType.Str:
					List<PyValue> chars = new List<PyValue>();
					for (int i = 0; i < value.StrValue.Length; i++)
						chars.Add(PyValue.Str(value.StrValue[i].ToString()));
					return chars;
				case PyType.Vec3:
					return new List<PyValue> { PyValue.Float(value.VecValue.X), PyValue.Float(value.VecValue.Y), PyValue.Float(value.VecValue.Z) };
				default:
					throw PyError.Type("'" + value.TypeName() + "' 对象不可迭代", line);
			}
		}
		#endregion

		#region 赋值
		/// <summary>
		/// Also used by for loops and by nested unpacking; each target level charges one step.
		/// </summary>
		private void AssignTo(PyScope scope, PyExpr target, PyValue value)
		{
			Tick(target.Line);
			if (target is PyNameExpr) { scope.Assign(((PyNameExpr)target).Name, value); return; }
			if (target is PyAttribute)
			{
				PyAttribute attr = (PyAttribute)target;
				// The object expression is evaluated at assignment time and then handed to
				// SetAttr, which accepts only proxies and modules.
				PyValue obj = Eval(scope, attr.Target);
				SetAttr(obj, attr.Name, value, attr.Line);
				return;
			}
			if (target is PySubscript)
			{
				PySubscript sub = (PySubscript)target;
				PyValue obj = Eval(scope, sub.Target);
				PyValue index = sub.Index != null ? Eval(scope, sub.Index) : null;
				SetSubscript(obj, index, value, sub.Line);
				return;
			}
			if (target is PyTupleLit)
			{
				PyTupleLit pattern = (PyTupleLit)target;
				// Unpacking goes through Iterate, so any iterable works, and nested patterns
				// recurse: a, (b, c) = 1, [2, 3] binds all three names.
				List<PyValue> items = new List<PyValue>(Iterate(value, pattern.Line));
				// Counts must match exactly; there is no starred target, so a, b = 1, 2, 3 reports
				// 2 expected and 3 given.
				if (items.Count != pattern.Items.Count)
					throw PyError.Runtime("解包数量不匹配：期望 " + pattern.Items.Count + " 个，实际 " + items.Count + " 个", pattern.Line);
				for (int i = 0; i < pattern.Items.Count; i++)
					AssignTo(scope, pattern.Items[i], items[i]);
				return;
			}
			if (target is PyListLit)
			{
				PyListLit pattern = (PyListLit)target;
				List<PyValue> items = new List<PyValue>(Iterate(value, pattern.Line));
				if (items.Count != pattern.Items.Count)
					throw PyError.Runtime("解包数量不匹配", pattern.Line);
				for (int i = 0; i < pattern.Items.Count; i++)
					AssignTo(scope, pattern.Items[i], items[i]);
				return;
			}
			throw PyError.Runtime("赋值目标不合法", target.Line);
		}
		#endregion

		#region 求值
		public PyValue Eval(PyScope scope, PyExpr expr)
		{
			// Every node costs a step: 1 + 2 charges three ticks, one for the binary node and one
			// for each literal.
			Tick(expr.Line);
			// Returns the stored literal value object itself each time; list and dict literals are
			// separate node kinds that build new objects.
			if (expr is PyLiteral) return ((PyLiteral)expr).Value;
			if (expr is PyNameExpr)
			{
				string name = ((PyNameExpr)expr).Name;
				PyValue v;
				if (scope.TryGet(name, out v)) return v;
				throw PyError.Name("未定义的名字 '" + name + "'", expr.Line);
			}
			if (expr is PyUnary)
			{
				PyUnary u = (PyUnary)expr;
				PyValue operand = Eval(scope, u.Operand);
				switch (u.Op)
				{
					case PyUnaryOp.Neg:
						// Negating an int stays int and a vec3 negates per component; any other
						// operand goes through AsDouble and yields a float.
						if (operand.Type == PyType.Int) return PyValue.Int(-operand.IntValue);
						if (operand.Type == PyType.Vec3) return PyValue.Vec(-operand.VecValue);
						return PyValue.Float(-operand.AsDouble());
					case PyUnaryOp.Pos:
						if (operand.IsNumeric) return operand;
						throw PyError.Type("一元 + 不支持 " + operand.TypeName(), u.Line);
					default:
						// The remaining unary operator is logical not, which works on any value
						// through Truthy.
						return PyValue.Bool(!operand.Truthy());
				}
			}
			if (expr is PyBinary)
			{
				PyBinary b = (PyBinary)expr;
				// Both operands are always evaluated, left first; short-circuit logic lives only
				// in PyBoolOp.
				PyValue left = Eval(scope, b.Left);
				PyValue right = Eval(scope, b.Right);
				return BinaryOp(b.Op, left, right, b.Line);
			}
			if (expr is PyBoolOp)
			{
				PyBoolOp bo = (PyBoolOp)expr;
				// Like Python, this returns the deciding operand rather than a bool: 0 or "x"
				// gives "x", and 1 and 0 gives 0. When no operand stops early, the last value is
				// returned.
				PyValue result = null;
				for (int i = 0; i < bo.Values.Count; i++)
				{
					result = Eval(scope, bo.Values[i]);
					bool t = result.Truthy();
					if (bo.Op == PyBoolOpKind.And && !t) return result;
					if (bo.Op == PyBoolOpKind.Or && t) return result;
				}
				return result ?? PyValue.None;
			}
			if (expr is PyCompare)
			{
				PyCompare cmp = (PyCompare)expr;
				// For a chained comparison such as 1 < x < 5, x is evaluated once and reused as
				// the next left side; evaluation stops at the first false link.
				PyValue left = Eval(scope, cmp.Left);
				for (int i = 0; i < cmp.Ops.Count; i++)
				{
					PyValue right = Eval(scope, cmp.Comparands[i]);
					if (!CompareOp(cmp.Ops[i], left, right, cmp.Line)) return PyValue.False;
					left = right;
				}
				return PyValue.True;
			}
			if (expr is PyAttribute)
			{
				PyAttribute attr = (PyAttribute)expr;
				PyValue obj = Eval(scope, attr.Target);
				return GetAttr(obj, attr.Name, attr.Line);
			}
			if (expr is PySubscript)
			{
				PySubscript sub = (PySubscript)expr;
				PyValue obj = Eval(scope, sub.Target);
				// Missing slice bounds stay null so GetSlice can default them to the ends.
				if (sub.IsSlice)
				{
					PyValue start = sub.Index != null ? Eval(scope, sub.Index) : null;
					PyValue end = sub.SliceEnd != null ? Eval(scope, sub.SliceEnd) : null;
					return GetSlice(obj, start, end, sub.Line);
				}
				PyValue index = Eval(scope, sub.Index);
				return GetSubscript(obj, index, sub.Line);
			}
			if (expr is PyCall)
			{
				PyCall call = (PyCall)expr;
				PyValue fn = Eval(scope, call.Func);
				List<PyValue> positional = new List<PyValue>();
				Dictionary<string, PyValue> keyword = null;
				// Kwargs runs parallel to Args and holds null for positional arguments; a repeated
				// keyword silently overwrites the earlier value.
				for (int i = 0; i < call.Args.Count; i++)
				{
					PyValue value = Eval(scope, call.Args[i]);
					string kw = call.Kwargs[i];
					if (kw != null)
					{
						if (keyword == null) keyword = new Dictionary<string, PyValue>(StringComparer.Ordinal);
						keyword[kw] = value;
					}
					else
					{
						// The ordering rule is enforced at run time, after the earlier arguments
						// have already been evaluated.
						if (keyword != null) throw PyError.Syntax("位置实参不能出现在关键字实参之后", call.Line);
						positional.Add(value);
					}
				}
				// The name only labels error messages; callees such as obj.method get a
				// placeholder label.
				string name = call.Func is PyNameExpr ? ((PyNameExpr)call.Func).Name : "<表达式>";
				return CallValue(fn, positional.ToArray(), keyword, new PyCallSite { Name = name, Line = call.Line });
			}
			if (expr is PyListLit)
			{
				List<PyValue> items = new List<PyValue>(((PyListLit)expr).Items.Count);
				foreach (PyExpr item in ((PyListLit)expr).Items) items.Add(Eval(scope, item));
				return PyValue.NewList(items);
			}
			if (expr is PyTupleLit)
			{
				List<PyValue> items = new List<PyValue>(((PyTupleLit)expr).Items.Count);
				foreach (PyExpr item in ((PyTupleLit)expr).Items) items.Add(Eval(scope, item));
				return PyValue.NewTuple(items);
			}
			if (expr is PyDictLit)
			{
				PyDictLit d = (PyDictLit)expr;
				PyValue dict = PyValue.NewDict();
				for (int i = 0; i < d.Keys.Count; i++)
				{
					PyValue key = Eval(scope, d.Keys[i]);
					PyValue val = Eval(scope, d.Values[i]);
					// Keys are normalized through PyKey, and a later duplicate key overwrites an
					// earlier one.
					dict.DictValue[PyKey.From(key)] = val;
				}
				return dict;
			}
			if (expr is PyIfExp)
			{
				PyIfExp ie = (PyIfExp)expr;
				// Only the chosen branch is evaluated.
				return Eval(scope, ie.Test).Truthy() ? Eval(scope, ie.Body) : Eval(scope, ie.Orelse);
			}
			throw PyError.Runtime("未实现的表达式类型", expr.Line);
		}

		public PyValue CallValue(PyValue fn, PyValue[] args, Dictionary<string, PyValue> kwargs, PyCallSite site)
		{
			// Each call costs a step even before its arguments are checked.
			Tick(site.Line);
			if (fn.Type == PyType.Builtin)
			{
				PyBuiltinFunc bf = fn.BuiltinValue;
				int n = args.Length;
				// Builtin arity counts positional arguments only; a negative MaxArgs means no
				// upper bound, and the message then reads as, for example, 1+.
				if (n < bf.MinArgs || (bf.MaxArgs >= 0 && n > bf.MaxArgs))
					throw PyError.Type(bf.Name + "() 参数数量不合法（需要 " + bf.MinArgs + (bf.MaxArgs < 0 ? "+" : "-" + bf.MaxArgs) + " 个，给了 " + n + " 个）", site.Line);
				// Depth is checked before incrementing, so at most MaxDepth calls can be active at
				// once; finally restores the count when the call throws.
				if (m_depth >= MaxDepth) throw PyError.Budget("调用嵌套过深（>" + MaxDepth + "）", site.Line);
				m_depth++;
				// A builtin that returns null is reported to the script as None.
				try { return bf.Fn(args, kwargs, site) ?? PyValue.None; }
				finally { m_depth--; }
			}
			if (fn.Type == PyType.Func)
			{
				PyFunction f = fn.FuncValue;
				if (m_depth >= MaxDepth) throw PyError.Budget("调用嵌套过深（>" + MaxDepth + "）", site.Line);
				m_depth++;
				try { return InvokeUserFunction(f, args, kwargs, site.Line); }
				finally { m_depth--; }
			}
			// Proxies use their own display name in the error rather than the generic type name.
			if (fn.Type == PyType.Proxy && fn.ProxyValue != null)
				throw PyError.Type("'" + fn.ProxyValue.ProxyName + "' 对象不可调用", site.Line);
			throw PyError.Type("'" + fn.TypeName() + "' 对象不可调用", site.Line);
		}

		private PyValue InvokeUserFunction(PyFunction function, PyValue[] args, Dictionary<string, PyValue> kwargs, int line)
		{
			int paramCount = function.ParamNames.Length;
			// 必填个数 = 参数数 - 默认值个数。
			int defaultedCount = 0;
			// Finds the first non-null default and treats every parameter from there on as
			// optional: for (a, b=1, c=2) the defaults are [null, 1, 2], which gives 2 optional
			// and 1 required.
			for (int i = 0; i < function.Defaults.Length; i++)
				if (function.Defaults[i] != null) { defaultedCount = function.Defaults.Length - i; break; }
			int requiredCount = paramCount - defaultedCount;
			// Keywords count toward the total here; unknown or duplicate keywords are caught
			// later, during binding.
			int provided = args.Length + (kwargs != null ? kwargs.Count : 0);
			if (provided < requiredCount || (!function.HasVarArgs && provided > paramCount))
				throw PyError.Type(function.Name + "() 参数数量不合法：期望 " + requiredCount + (function.HasVarArgs ? "+" : "-" + paramCount) + " 个，给了 " + provided + " 个", line);

			// A new scope per call, chained to the closure, so locals do not leak between calls or
			// recursion levels.
			PyScope local = new PyScope(function.Closure);
			for (int i = 0; i < paramCount; i++)
			{
				// Positional values fill parameters in order; the rest get a copy of their default
				// or None, and keyword binding below may overwrite these.
				if (i < args.Length) local.SetLocal(function.ParamNames[i], args[i]);
				else
				{
					// This read relies on Defaults being exactly as long as ParamNames.
					PyValue def = function.Defaults[i];
					// 默认值在定义时求值，调用时浅拷贝，避免共享可变对象。
					local.SetLocal(function.ParamNames[i], def != null ? def.CloneShallow() : PyValue.None);
				}
			}
			if (function.HasVarArgs)
			{
				List<PyValue> rest = new List<PyValue>();
				// Positional arguments beyond the named parameters are collected into a tuple;
				// when no name is given, it is bound as __varargs__.
				for (int i = paramCount; i < args.Length; i++) rest.Add(args[i]);
				local.SetLocal(string.IsNullOrEmpty(function.VarArgName) ? "__varargs__" : function.VarArgName, PyValue.NewTuple(rest));
			}
			if (kwargs != null)
			{
				foreach (KeyValuePair<string, PyValue> kv in kwargs)
				{
					int idx = Array.IndexOf(function.ParamNames, kv.Key);
					if (idx < 0) throw PyError.Type(function.Name + "() 收到未知关键字实参: " + kv.Key, line);
					// A keyword naming a parameter that was already filled positionally is
					// rejected instead of overwriting it.
					if (idx < args.Length) throw PyError.Type(function.Name + "() 的参数 '" + kv.Key + "' 被重复赋值", line);
					local.SetLocal(function.ParamNames[idx], kv.Value);
				}
			}
			try
			{
				// A body that runs to the end without return yields None.
				ExecBlock(local, (List<PyStmt>)function.Body);
			}
			catch (PyReturnSignal ret)
			{
				return ret.Value ?? PyValue.None;
			}
			return PyValue.None;
		}
		#endregion

		#region 运算
		public PyValue BinaryOp(PyBinaryOp op, PyValue a, PyValue b, int line)
		{
			switch (op)
			{
				case PyBinaryOp.Add:
					// The result length is charged before the new string or list is built, so an
					// oversized concatenation aborts without allocating.
					ChargeConcat(a, b, line);
					return OpAdd(a, b, line);
				case PyBinaryOp.Sub: return OpSub(a, b, line);
				case PyBinaryOp.Mul:
					ChargeRepeat(a, b, line);
					return OpMul(a, b, line);
				case PyBinaryOp.Div:
					{
						// True division always gives a float; divisors with magnitude below 1e-15
						// count as zero.
						double denom = b.AsDouble();
						if (Math.Abs(denom) < 1e-15) throw PyError.Runtime("除以零", line);
						return PyValue.Float(a.AsDouble() / denom);
					}
				case PyBinaryOp.FloorDiv:
					{
						double denom = b.AsDouble();
						if (Math.Abs(denom) < 1e-15) throw PyError.Runtime("除以零", line);
						if (a.Type == PyType.Int && b.Type == PyType.Int)
						{
							// Worked example: -7 // 2 truncates to -3 in C#; the remainder is
							// nonzero and the signs differ, so the result becomes -4. Mixed int
							// and float take the Math.Floor path.
							long q = a.IntValue / b.IntValue;
							// 向下取整：整除结果符号不同且非整除时减 1。
							if (a.IntValue % b.IntValue != 0 && (a.IntValue < 0) != (b.IntValue < 0)) q--;
							return PyValue.Int(q);
						}
						return PyValue.Float(Math.Floor(a.AsDouble() / denom));
					}
				case PyBinaryOp.Mod:
					{
						// A string on the left makes % a format operation rather than arithmetic.
						if (a.Type == PyType.Str) return PyValue.Str(PyBuiltins.FormatPercent(a.StrValue, b, line));
						if (a.Type == PyType.Int && b.Type == PyType.Int)
						{
							if (b.IntValue == 0) throw PyError.Runtime("整数取模除以零", line);
							// Worked example: -7 % 3 gives -1 in C#; the signs differ, so 3 is
							// added and the result is 2.
							long r = a.IntValue % b.IntValue;
							// Python 取模结果符号跟随除数。
							if (r != 0 && (a.IntValue < 0) != (b.IntValue < 0)) r += b.IntValue;
							return PyValue.Int(r);
						}
						double denom = b.AsDouble();
						if (Math.Abs(denom) < 1e-15) throw PyError.Runtime("取模除以零", line);
						// The float path applies the same sign adjustment, ignoring remainders
						// within 1e-15 of zero.
						double m = a.AsDouble() % denom;
						if (Math.Abs(m) > 1e-15 && (m < 0) != (denom < 0)) m += denom;
						return PyValue.Float(m);
					}
				case PyBinaryOp.Pow:
					{
						// 整数小指数：手推以保持整数精度，否则走 double。
						if (a.Type == PyType.Int && b.Type == PyType.Int && b.IntValue >= 0 && b.IntValue <= 63)
						{
							// Worked examples: 2 ** 10 stays the int 1024; 2 ** 63 overflows long
							// on the last multiply and falls back to a float; negative exponents
							// such as 2 ** -1 also give a float, 0.5.
							long n = 1;
							bool overflow = false;
							for (long i = 0; i < b.IntValue; i++)
							{
								try { n = checked(n * a.IntValue); }
								catch (OverflowException) { overflow = true; break; }
							}
							if (!overflow) return PyValue.Int(n);
						}
						return PyValue.Float(Math.Pow(a.AsDouble(), b.AsDouble()));
					}
				default:
					throw PyError.Runtime("未知二元运算", line);
			}
		}

		private static PyValue OpAdd(PyValue a, PyValue b, int line)
		{
			// Each supported pair returns a new object; the operands are left unchanged.
			if (a.Type == PyType.Str && b.Type == PyType.Str) return PyValue.Str(a.StrValue + b.StrValue);
			if (a.Type == PyType.Vec3 && b.Type == PyType.Vec3) return PyValue.Vec(a.VecValue + b.VecValue);
			if (a.Type == PyType.List && b.Type == PyType.List)
			{
				List<PyValue> r = new List<PyValue>(a.ListValue);
				r.AddRange(b.ListValue);
				return PyValue.NewList(r);
			}
			if (a.Type == PyType.Tuple && b.Type == PyType.Tuple)
			{
				List<PyValue> r = new List<PyValue>(a.ListValue);
				r.AddRange(b.ListValue);
				return PyValue.NewTuple(r);
			}
			if (a.IsNumeric && b.IsNumeric)
			{
				// Only int with int stays int; any float operand makes the sum a float.
				if (a.Type == PyType.Int && b.Type == PyType.Int) return PyValue.Int(a.IntValue + b.IntValue);
				return PyValue.Float(a.AsDouble() + b.AsDouble());
			}
			throw PyError.Type("不支持的 + 操作数: " + a.TypeName() + " + " + b.TypeName(), line);
		}

		private static PyValue OpSub(PyValue a, PyValue b, int line)
		{
			if (a.Type == PyType.Vec3 && b.Type == PyType.Vec3) return PyValue.Vec(a.VecValue - b.VecValue);
			if (a.IsNumeric && b.IsNumeric)
			{
				if (a.Type == PyType.Int && b.Type == PyType.Int) return PyValue.Int(a.IntValue - b.IntValue);
				return PyValue.Float(a.AsDouble() - b.AsDouble());
			}
			throw PyError.Type("不支持的 - 操作数: " + a.TypeName() + " - " + b.TypeName(), line);
		}

		/// <summary>字符串 / 列表 / 元组拼接的结果长度计入步数预算。</summary>
		private void ChargeConcat(PyValue a, PyValue b, int line)
		{
			long size;
			// The charge is the combined length of the result: concatenating strings of 600 and
			// 500 chars costs 1100 steps.
			if (a.Type == PyType.Str && b.Type == PyType.Str) size = (long)a.StrValue.Length + b.StrValue.Length;
			else if ((a.Type == PyType.List && b.Type == PyType.List) || (a.Type == PyType.Tuple && b.Type == PyType.Tuple))
				size = (long)a.ListValue.Count + b.ListValue.Count;
			else return;
			// The check compares against the remaining budget before adding, so the int counter
			// cannot overflow.
			if (size > (long)MaxOps - m_ops)
				throw PyError.Budget("单次执行步数超限（>" + MaxOps + "），已中止", line);
			m_ops += (int)size;
		}

		/// <summary>字符串 / 列表重复的结果长度计入步数预算。</summary>
		private void ChargeRepeat(PyValue a, PyValue b, int line)
		{
			// The int operand may be on either side; the other operand is the sequence being
			// repeated.
			PyValue seq = a.Type == PyType.Int ? b : a;
			PyValue count = a.Type == PyType.Int ? a : b;
			if (count.Type != PyType.Int) return;
			long unit;
			if (seq.Type == PyType.Str) unit = seq.StrValue.Length;
			else if (seq.Type == PyType.List) unit = seq.ListValue.Count;
			else return;
			// The count is clamped to 0..4096 in the same way OpMul clamps list repetition; "ab" *
			// 3 charges 6 steps.
			long n = Math.Min(Math.Max(count.IntValue, 0), 4096);
			long size = unit * n;
			if (size > (long)MaxOps - m_ops)
				throw PyError.Budget("单次执行步数超限（>" + MaxOps + "），已中止", line);
			m_ops += (int)size;
		}

		private static PyValue OpMul(PyValue a, PyValue b, int line)
		{
			// A vec3 times a number scales every component; the number can be on either side.
			if (a.Type == PyType.Vec3 && b.IsNumeric) return PyValue.Vec(a.VecValue * b.AsDouble());
			if (a.IsNumeric && b.Type == PyType.Vec3) return PyValue.Vec(b.VecValue * a.AsDouble());
			if (a.Type == PyType.Str && b.Type == PyType.Int)
			{
				// A string repeat count outside 1..4096 produces an empty string, whereas lists
				// clamp their count to 4096.
				if (b.IntValue <= 0 || b.IntValue > 4096) return PyValue.Str(string.Empty);
				System.Text.StringBuilder sb = new System.Text.StringBuilder();
				for (long i = 0; i < b.IntValue; i++) sb.Append(a.StrValue);
				return PyValue.Str(sb.ToString());
			}
			// An int on the left is swapped so that one branch handles both operand orders.
			if (a.Type == PyType.Int && b.Type == PyType.Str) return OpMul(b, a, line);
			if (a.Type == PyType.List && b.Type == PyType.Int)
			{
				List<PyValue> r = new List<PyValue>();
				long n = Math.Min(Math.Max(b.IntValue, 0), 4096);
				for (long i = 0; i < n; i++) r.AddRange(a.ListValue);
				return PyValue.NewList(r);
			}
			if (a.Type == PyType.Int && b.Type == PyType.List) return OpMul(b, a, line);
			if (a.IsNumeric && b.IsNumeric)
			{
				if (a.Type == PyType.Int && b.Type == PyType.Int) return PyValue.Int(a.IntValue * b.IntValue);
				return PyValue.Float(a.AsDouble() * b.AsDouble());
			}
			throw PyError.Type("不支持的 * 操作数: " + a.TypeName() + " * " + b.TypeName(), line);
		}

		private static bool CompareOp(PyCompareOp op, PyValue a, PyValue b, int line)
		{
			switch (op)
			{
				case PyCompareOp.Eq: return ValuesEqual(a, b);
				case PyCompareOp.NotEq: return !ValuesEqual(a, b);
				case PyCompareOp.Is: return IsSame(a, b);
				case PyCompareOp.IsNot: return !IsSame(a, b);
				// Membership reverses the operands: a in b asks whether container b holds a.
				case PyCompareOp.In: return Contains(b, a, line);
				case PyCompareOp.NotIn: return !Contains(b, a, line);
				default:
					{
						int cmp = CompareValues(a, b, line);
						switch (op)
						{
							case PyCompareOp.Lt: return cmp < 0;
							case PyCompareOp.LtEq: return cmp <= 0;
							case PyCompareOp.Gt: return cmp > 0;
							case PyCompareOp.GtEq: return cmp >= 0;
							default: throw PyError.Runtime("未知比较运算", line);
						}
					}
			}
		}

		public static bool ValuesEqual(PyValue a, PyValue b)
		{
			if (a == null || b == null) return a == b;
			if (a.Type == PyType.None && b.Type == PyType.None) return true;
			// Numbers compare with a 1e-9 tolerance across int and float, so 1 == 1.0 holds and so
			// does 0.1 + 0.2 == 0.3.
			if (a.IsNumeric && b.IsNumeric) return Math.Abs(a.AsDouble() - b.AsDouble()) < 1e-9;
			if (a.Type != b.Type) return false;
			switch (a.Type)
			{
				case PyType.Bool: return a.BoolValue == b.BoolValue;
				case PyType.Str: return string.Equals(a.StrValue, b.StrValue, StringComparison.Ordinal);
				case PyType.Vec3: return a.VecValue.Equals(b.VecValue);
				case PyType.List:
				case PyType.Tuple:
					if (a.ListValue.Count != b.ListValue.Count) return false;
					for (int i = 0; i < a.ListValue.Count; i++)
						if (!ValuesEqual(a.ListValue[i], b.ListValue[i])) return false;
					return true;
				case PyType.Dict:
					if (a.DictValue.Count != b.DictValue.Count) return false;
					// Dicts are equal when they have the same count and every key of a maps to an
					// equal value in b.
					foreach (KeyValuePair<PyKey, PyValue> kv in a.DictValue)
					{
						PyValue other;
						if (!b.DictValue.TryGetValue(kv.Key, out other) || !ValuesEqual(kv.Value, other)) return false;
					}
					return true;
				default:
					// Other types, such as functions, modules and proxies, compare by reference.
					return a == b;
			}
		}

		private static bool IsSame(PyValue a, PyValue b)
		{
			if (a.Type == PyType.None && b.Type == PyType.None) return true;
			if (a.Type == PyType.Bool && b.Type == PyType.Bool) return a.BoolValue == b.BoolValue;
			// Identity is by value for None, bools and numbers, using a tighter 1e-12 tolerance;
			// everything else is reference identity.
			if (a.IsNumeric && b.IsNumeric) return Math.Abs(a.AsDouble() - b.AsDouble()) < 1e-12;
			return a == b;
		}

		private static bool Contains(PyValue container, PyValue item, int line)
		{
			switch (container.Type)
			{
				case PyType.List:
				case PyType.Tuple:
					for (int i = 0; i < container.ListValue.Count; i++)
						if (ValuesEqual(container.ListValue[i], item)) return true;
					return false;
				case PyType.Dict:
					return container.DictValue.ContainsKey(PyKey.From(item));
				case PyType.Str:
					// Membership in a string is a substring test on the item's string form.
					return container.StrValue.Contains(item.AsStr());
				default:
					throw PyError.Type("'" + container.TypeName() + "' 对象不支持 in", line);
			}
		}

		public static int CompareValues(PyValue a, PyValue b, int line)
		{
			// Strings order by ordinal char codes, not by culture rules.
			if (a.Type == PyType.Str && b.Type == PyType.Str) return string.CompareOrdinal(a.StrValue, b.StrValue);
			if (a.IsNumeric && b.IsNumeric) return a.AsDouble().CompareTo(b.AsDouble());
			if ((a.Type == PyType.List || a.Type == PyType.Tuple) && (b.Type == PyType.List || b.Type == PyType.Tuple))
			{
				int len = Math.Min(a.ListValue.Count, b.ListValue.Count);
				for (int i = 0; i < len; i++)
				{
					int c = CompareValues(a.ListValue[i], b.ListValue[i], line);
					if (c != 0) return c;
				}
				// Sequences compare lexicographically, and lists and tuples compare with each
				// other; when one is a prefix of the other, the shorter sorts first, so [1, 2] <
				// [1, 2, 0].
				return a.ListValue.Count.CompareTo(b.ListValue.Count);
			}
			throw PyError.Type("不可比较: " + a.TypeName() + " 与 " + b.TypeName(), line);
		}
		#endregion

		#region 下标 / 属性
		public static PyValue GetAttr(PyValue target, string name, int line)
		{
			switch (target.Type)
			{
				case PyType.Str:
					return PyBuiltins.StrMethod(target, name, line);
				case PyType.List:
				case PyType.Tuple:
					return PyBuiltins.ListMethod(target, name, line);
				case PyType.Dict:
					return PyBuiltins.DictMethod(target, name, line);
				case PyType.Vec3:
					return PyBuiltins.VecMethod(target, name, line);
				case PyType.Module:
					PyValue member;
					if (target.ModuleValue.Members.TryGetValue(name, out member)) return member;
					throw PyError.Name("模块 " + target.ModuleValue.Name + " 没有属性 '" + name + "'", line);
				case PyType.Proxy:
					PyValue proxyMember;
					if (target.ProxyValue.TryGetAttr(name, out proxyMember)) return proxyMember;
					throw PyError.Name("'" + target.ProxyValue.ProxyName + "' 没有属性 '" + name + "'", line);
				case PyType.Func:
					if (name == "__name__") return PyValue.Str(target.FuncValue.Name);
					// Functions expose only __name__; every other name falls through to the type
					// error below.
					break;
			}
			throw PyError.Type("'" + target.TypeName() + "' 对象没有属性 '" + name + "'", line);
		}

		public static void SetAttr(PyValue target, string name, PyValue value, int line)
		{
			if (target.Type == PyType.Proxy && target.ProxyValue != null)
			{
				string reason;
				if (!target.ProxyValue.TrySetAttr(name, value, out reason))
					throw PyError.Runtime(reason ?? "不能设置属性 '" + name + "'", line);
				return;
			}
			if (target.Type == PyType.Module)
			{
				// Assigning to a module adds or replaces a member on that module object, and later
				// attribute reads see the change.
				target.ModuleValue.Members[name] = value;
				return;
			}
			throw PyError.Type("'" + target.TypeName() + "' 对象不支持属性赋值", line);
		}

		public static PyValue GetSubscript(PyValue target, PyValue index, int line)
		{
			switch (target.Type)
			{
				case PyType.List:
				case PyType.Tuple:
					{
						// Negative indices count from the end, as NormalizeIndex describes.
						int i = NormalizeIndex(index, target.ListValue.Count, line);
						return target.ListValue[i];
					}
				case PyType.Str:
					{
						int i = NormalizeIndex(index, target.StrValue.Length, line);
						return PyValue.Str(target.StrValue[i].ToString());
					}
				case PyType.Dict:
					{
						PyValue v;
						if (target.DictValue.TryGetValue(PyKey.From(index), out v)) return v;
						// A missing key raises a KeyError-style runtime error that shows the key's
						// repr.
						throw PyError.Runtime("KeyError: " + index.Repr(), line);
					}
				case PyType.Vec3:
					{
						// vec3 支持 [0]=x、[1]=y、[2]=z 下标。
						int i = (int)index.AsInt();
						// The index is converted through AsInt; any value outside 0..2 is out of
						// range.
						if (i == 0) return PyValue.Float(target.VecValue.X);
						if (i == 1) return PyValue.Float(target.VecValue.Y);
						if (i == 2) return PyValue.Float(target.VecValue.Z);
						throw PyError.Runtime("vec3 下标越界: " + i, line);
					}
				default:
					throw PyError.Type("'" + target.TypeName() + "' 对象不支持下标访问", line);
			}
		}

		public static void SetSubscript(PyValue target, PyValue index, PyValue value, int line)
		{
			switch (target.Type)
			{
				// Only lists and dicts accept item assignment; tuples, strings and vec3 fall
				// through to the type error.
				case PyType.List:
					{
						int i = NormalizeIndex(index, target.ListValue.Count, line);
						target.ListValue[i] = value;
						return;
					}
				case PyType.Dict:
					// Dict assignment adds the key if it is absent.
					target.DictValue[PyKey.From(index)] = value;
					return;
				default:
					throw PyError.Type("'" + target.TypeName() + "' 对象不支持下标赋值", line);
			}
		}

		public static PyValue GetSlice(PyValue target, PyValue start, PyValue end, int line)
		{
			int len;
			if (target.Type == PyType.Str) len = target.StrValue.Length;
			else if (target.ListValue != null) len = target.ListValue.Count;
			else throw PyError.Type("'" + target.TypeName() + "' 对象不支持切片", line);
			// Slices have no step; a missing start is 0 and a missing end is the length.
			int s = start != null ? (int)start.AsInt() : 0;
			int e = end != null ? (int)end.AsInt() : len;
			// Negative bounds wrap once and are then clamped. For "hello"[-3:], start becomes 2
			// and end 5, giving "llo"; an end that stays below start gives an empty result.
			if (s < 0) s += len;
			if (e < 0) e += len;
			s = Math.Max(0, Math.Min(s, len));
			e = Math.Max(s, Math.Min(e, len));
			if (target.Type == PyType.Str) return PyValue.Str(target.StrValue.Substring(s, e - s));
			List<PyValue> sub = target.ListValue.GetRange(s, e - s);
			// Slicing a tuple yields a tuple; anything else that is not a string yields a new
			// list.
			return target.Type == PyType.Tuple ? PyValue.NewTuple(sub) : PyValue.NewList(sub);
		}

		private static int NormalizeIndex(PyValue index, int length, int line)
		{
			// Works in long so that adding the length cannot overflow before the range check. For
			// example, -1 on length 3 becomes 2, while -4 becomes -1 and throws.
			long i = index.AsInt();
			long norm = i < 0 ? i + length : i;
			if (norm < 0 || norm >= length) throw PyError.Runtime("下标越界: " + i + "（长度 " + length + "）", line);
			return (int)norm;
		}
		#endregion
	}
}
