/*
 * Defines the dynamic value model of the small-module script runtime. PyValue is a tagged record
 * whose Type field selects which of its public fields carries the payload, and PyKey is the
 * value-type form of a dict key. Values are built through the static factories, read back through
 * the As* converters, which throw the error built by PyError.Type on a mismatch, and turned into
 * text through ToStr for print/str and Repr for quoted, container-friendly output. Printing a dict
 * runs PyValue.Repr, then PyKey.ToRepr, then PyKey.ToValue, then back into PyValue.Repr for each
 * key. PyKey equality and hashing are kept consistent so that numerically equal int and float keys
 * share one Dictionary entry.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace Innovation.OmniBlock
{
    // ---------------------------------------------------------------- Python 值
    // PyValue 是小模块运行时的统一值模型。Type 决定这个值现在按哪一类字段解释：
    // None/Bool/Int/Float/Str 是普通脚本标量；List/Tuple/Dict 保存脚本容器；Vec3 是
    // 三维向量的轻封装；Func/Builtin/Module/Proxy 是运行期函数、模块和组块代理。

    /// <summary>
    /// 小模块使用的动态值。
    /// </summary>
    public sealed class PyValue
    {
        // ------------------------------------------------------------ 基础值
        public static readonly PyValue None  = new PyValue { Type = PyType.None };
        /// <summary>
        /// None, True and False are shared instances, and Bool() returns one of the last two
        /// instead of allocating, so many script values can point at the same object.
        /// </summary>
        public static readonly PyValue True  = new PyValue { Type = PyType.Bool, BoolValue = true };
        public static readonly PyValue False = new PyValue { Type = PyType.Bool, BoolValue = false };

        // 普通脚本标量。
        public PyType Type;
        /// <summary>
        /// Only the fields that belong to the current Type tag are meaningful; the rest keep their
        /// defaults, or whatever CloneShallow copied over.
        /// </summary>
        public bool BoolValue;
        public long IntValue;
        public double FloatValue;
        public string StrValue;

        // List 与 Tuple 共用 ListValue；IsTuple 标记 Tuple。
        public List<PyValue> ListValue;
        public bool IsTuple;
        public Dictionary<PyKey, PyValue> DictValue;
        public PyVec3 VecValue;

        // 脚本函数、内置函数和小模块。
        public PyFunction FuncValue;
        public PyBuiltinFunc BuiltinValue;
        public PyModule ModuleValue;

        // 绑定到组块的实例。
        public IPyProxy ProxyValue;

        // ------------------------------------------------------------ 构造
        public static PyValue Bool(bool b)    => b ? True : False;
        public static PyValue Int(long v)     => new PyValue { Type = PyType.Int, IntValue = v };
        public static PyValue Float(double v) => new PyValue { Type = PyType.Float, FloatValue = v };
        /// <summary>
        /// A null string becomes empty here. Truthy and Repr read StrValue with no null check, so
        /// they rely on this.
        /// </summary>
        public static PyValue Str(string v)   => new PyValue { Type = PyType.Str, StrValue = v ?? string.Empty };
        public static PyValue Vec(PyVec3 v)   => new PyValue { Type = PyType.Vec3, VecValue = v };
        /// <summary>
        /// NewList and NewTuple copy the given items into a fresh list, so later changes to the
        /// source sequence do not show through. A null source yields an empty container.
        /// </summary>
        public static PyValue NewList(IEnumerable<PyValue> items)
            => new PyValue { Type = PyType.List, ListValue = items != null ? new List<PyValue>(items) : new List<PyValue>() };
        /// <summary>
        /// A tuple sets both the Tuple tag and IsTuple, and CloneShallow carries both across.
        /// </summary>
        public static PyValue NewTuple(IEnumerable<PyValue> items)
            => new PyValue { Type = PyType.Tuple, IsTuple = true, ListValue = items != null ? new List<PyValue>(items) : new List<PyValue>() };
        public static PyValue NewDict()       => new PyValue { Type = PyType.Dict, DictValue = new Dictionary<PyKey, PyValue>() };
        public static PyValue NewFunction(PyFunction fn)   => new PyValue { Type = PyType.Func, FuncValue = fn };
        public static PyValue NewBuiltin(PyBuiltinFunc fn) => new PyValue { Type = PyType.Builtin, BuiltinValue = fn };
        public static PyValue NewModule(PyModule m)        => new PyValue { Type = PyType.Module, ModuleValue = m };
        public static PyValue NewProxy(IPyProxy proxy)     => new PyValue { Type = PyType.Proxy, ProxyValue = proxy };

        // ------------------------------------------------------------ 读取
        public bool IsNumeric => Type == PyType.Int || Type == PyType.Float;

        /// <summary>需要数字的地方统一走这条路，整数、浮点和布尔都转换成 double。</summary>
        public double AsDouble()
        {
            // Bool counts as a number here, so True reads as 1.0 and False as 0.0; every other
            // type throws.
            switch (Type)
            {
                case PyType.Int:   return IntValue;
                case PyType.Float: return FloatValue;
                case PyType.Bool:  return BoolValue ? 1 : 0;
            }
            throw PyError.Type("'" + TypeName() + "' 对象不能当作数字", 0);
        }

        public long AsInt()
        {
            switch (Type)
            {
                case PyType.Int:   return IntValue;
                // Floats are floored rather than truncated, so 2.7 gives 2 and -2.5 gives -3.
                case PyType.Float: return (long)Math.Floor(FloatValue);
                case PyType.Bool:  return BoolValue ? 1 : 0;
            }
            throw PyError.Type("'" + TypeName() + "' 对象不能当作整数", 0);
        }

        public string AsStr()
        {
            if (Type == PyType.Str) return StrValue;
            throw PyError.Type("'" + TypeName() + "' 对象不是字符串", 0);
        }

        public List<PyValue> AsList()
        {
            // Any value with a ListValue passes this check, which covers both List and Tuple,
            // since both factories fill that field.
            if (ListValue != null) return ListValue;
            throw PyError.Type("'" + TypeName() + "' 对象不是序列", 0);
        }

        /// <summary>相当于 Python 的真值判断。</summary>
        public bool Truthy()
        {
            // Floats within 1e-12 of zero count as false, so 1e-13 is falsy, and vectors are
            // judged the same way by their Length. Func, Builtin, Module and Proxy values fall to
            // the default and are always true.
            switch (Type)
            {
                case PyType.None:  return false;
                case PyType.Bool:  return BoolValue;
                case PyType.Int:   return IntValue != 0;
                case PyType.Float: return Math.Abs(FloatValue) > 1e-12;
                case PyType.Str:   return StrValue.Length > 0;
                case PyType.List:
                case PyType.Tuple: return ListValue.Count > 0;
                case PyType.Dict:  return DictValue.Count > 0;
                case PyType.Vec3:  return VecValue.Length > 1e-12;
                default:           return true;
            }
        }

        public string TypeName()
        {
            switch (Type)
            {
                case PyType.None:    return "NoneType";
                case PyType.Bool:    return "bool";
                case PyType.Int:     return "int";
                case PyType.Float:   return "float";
                case PyType.Str:     return "str";
                case PyType.List:    return "list";
                case PyType.Tuple:   return "tuple";
                case PyType.Dict:    return "dict";
                case PyType.Vec3:    return "vec3";
                case PyType.Func:    return "function";
                case PyType.Builtin: return "builtin_function";
                case PyType.Module:  return "module";
                // A proxy reports its own ProxyName, so type errors name the bound object's kind
                // instead of a generic word.
                case PyType.Proxy:   return ProxyValue != null ? ProxyValue.ProxyName : "proxy";
            }
            return "object";
        }

        /// <summary>
        /// print()/str() 的展示。List 用 [..]，Tuple 用 (..)，Dict 用 {..}；整数值的浮点带 ".0"
        /// 方便辨认类型；Proxy 显示其代理名。
        /// </summary>
        public string ToStr()
        {
            switch (Type)
            {
                case PyType.None:  return "None";
                case PyType.Bool:  return BoolValue ? "True" : "False";
                case PyType.Int:   return IntValue.ToString(CultureInfo.InvariantCulture);
                case PyType.Float: return FormatFloat(FloatValue);
                case PyType.Str:   return StrValue;
                case PyType.List:  return FormatSequence('[', ']');
                // A one-element tuple prints with a trailing comma, as in (5,), so it is not
                // mistaken for a bracketed value. Elements inside containers use Repr, so a list
                // holding a string prints as ['a'] while the bare string prints as a.
                case PyType.Tuple:
                    if (ListValue.Count == 1)
                        return "(" + ReprOf(ListValue[0]) + ",)";
                    return FormatSequence('(', ')');
                case PyType.Dict:  return FormatDict();
                case PyType.Vec3:  return VecValue.ToString();
                case PyType.Func:  return "<function " + (FuncValue != null ? FuncValue.Name : "?") + ">";
                case PyType.Builtin: return "<builtin " + (BuiltinValue != null ? BuiltinValue.Name : "?") + ">";
                case PyType.Module:  return "<module " + (ModuleValue != null ? ModuleValue.Name : "?") + ">";
                case PyType.Proxy:   return "<" + (ProxyValue != null ? ProxyValue.ProxyName : "proxy") + ">";
            }
            return "<object>";
        }

        /// <summary>repr，列表/字典的元素会用 repr 方式展示（字符串带引号）。</summary>
        public string Repr()
        {
            // The backslash is escaped first so that the backslashes added by the later
            // replacements are not doubled again; for example, a'b becomes 'a\'b'.
            if (Type == PyType.Str)
                return "'" + StrValue.Replace("\\", "\\\\").Replace("'", "\\'")
                                     .Replace("\n", "\\n").Replace("\r", "\\r").Replace("\t", "\\t") + "'";
            if (Type == PyType.List || Type == PyType.Tuple)
            {
                StringBuilder sb = new StringBuilder();
                char open = Type == PyType.Tuple ? '(' : '[';
                char close = Type == PyType.Tuple ? ')' : ']';
                sb.Append(open);
                for (int i = 0; i < ListValue.Count; i++)
                {
                    if (i > 0) sb.Append(", ");
                    sb.Append(ListValue[i].Repr());
                }
                // This keeps the same one-element tuple comma rule that ToStr applies.
                if (Type == PyType.Tuple && ListValue.Count == 1) sb.Append(',');
                sb.Append(close);
                return sb.ToString();
            }
            if (Type == PyType.Dict)
            {
                StringBuilder sb = new StringBuilder();
                sb.Append('{');
                bool first = true;
                foreach (var kv in DictValue)
                {
                    if (!first) sb.Append(", ");
                    first = false;
                    sb.Append(kv.Key.ToRepr()).Append(": ").Append(kv.Value.Repr());
                }
                sb.Append('}');
                return sb.ToString();
            }
            // Scalars, vectors, functions, modules and proxies have no separate repr form and
            // reuse the ToStr text.
            return ToStr();
        }

        private static string ReprOf(PyValue v)
        {
            return v.Repr();
        }

        public static string FormatFloat(double v)
        {
            // 整数值带 ".0"，其余保留最多 12 位小数。
            if (double.IsNaN(v)) return "nan";
            if (double.IsPositiveInfinity(v)) return "inf";
            if (double.IsNegativeInfinity(v)) return "-inf";
            // Whole values below 1e15 in magnitude print as an integer plus ".0", so 3.0 becomes
            // "3.0" and -2.0 becomes "-2.0". Anything else uses up to 12 fractional digits, so 2.5
            // stays "2.5" and 0.1+0.2 prints as "0.3".
            if (Math.Abs(v - Math.Floor(v)) < 1e-12 && Math.Abs(v) < 1e15)
                return ((long)Math.Floor(v)).ToString(CultureInfo.InvariantCulture) + ".0";
            // The invariant culture keeps '.' as the decimal separator whatever the machine locale
            // is.
            return v.ToString("0.############", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// This shared helper builds list and multi-element tuple text for ToStr, showing each
        /// element through its Repr.
        /// </summary>
        private string FormatSequence(char open, char close)
        {
            StringBuilder sb = new StringBuilder();
            sb.Append(open);
            for (int i = 0; i < ListValue.Count; i++)
            {
                if (i > 0) sb.Append(", ");
                sb.Append(ListValue[i].Repr());
            }
            sb.Append(close);
            return sb.ToString();
        }

        private string FormatDict()
        {
            StringBuilder sb = new StringBuilder();
            sb.Append('{');
            bool first = true;
            foreach (var kv in DictValue)
            {
                if (!first) sb.Append(", ");
                first = false;
                sb.Append(kv.Key.ToRepr()).Append(": ").Append(kv.Value.Repr());
            }
            sb.Append('}');
            return sb.ToString();
        }

        /// <summary>浅拷贝，列表/字典是新容器但元素引用不变，语义同 dict.copy()。</summary>
        public PyValue CloneShallow()
        {
            PyValue v = new PyValue();
            v.Type = Type;
            v.BoolValue = BoolValue;
            v.IntValue = IntValue;
            v.FloatValue = FloatValue;
            v.StrValue = StrValue;
            v.IsTuple = IsTuple;
            v.VecValue = VecValue;
            v.FuncValue = FuncValue;
            v.BuiltinValue = BuiltinValue;
            v.ModuleValue = ModuleValue;
            v.ProxyValue = ProxyValue;
            // Every scalar and reference field is copied as is, so the clone keeps its Type and
            // IsTuple. Only the list and dict containers are new; the elements and values inside
            // them are the same objects.
            if (ListValue != null) v.ListValue = new List<PyValue>(ListValue);
            if (DictValue != null) v.DictValue = new Dictionary<PyKey, PyValue>(DictValue);
            return v;
        }
    }

    /// <summary>
    /// dict 的键（字符串/数字/布尔/None），做成值类型以便作为 Dictionary 键使用。
    /// </summary>
    public struct PyKey : IEquatable<PyKey>
    {
        /// <summary>
        /// Bool keys store 1 or 0 in IntValue, and None keys leave every field at its default.
        /// </summary>
        public PyType Type;
        public long IntValue;
        public double FloatValue;
        public string StrValue;

        /// <summary>
        /// Only str, int, float, bool and None can become keys; lists, dicts, vectors and all other
        /// types throw.
        /// </summary>
        public static PyKey From(PyValue v)
        {
            switch (v.Type)
            {
                case PyType.Str:   return new PyKey { Type = PyType.Str, StrValue = v.StrValue };
                case PyType.Int:   return new PyKey { Type = PyType.Int, IntValue = v.IntValue };
                case PyType.Float: return new PyKey { Type = PyType.Float, FloatValue = v.FloatValue };
                case PyType.Bool:  return new PyKey { Type = PyType.Bool, IntValue = v.BoolValue ? 1 : 0 };
                case PyType.None:  return new PyKey { Type = PyType.None };
            }
            throw PyError.Type("不支持的 dict 键类型: " + v.TypeName(), 0);
        }

        /// <summary>
        /// None keys, and any other tag, come back as the shared PyValue.None.
        /// </summary>
        public PyValue ToValue()
        {
            switch (Type)
            {
                case PyType.Str:   return PyValue.Str(StrValue);
                case PyType.Int:   return PyValue.Int(IntValue);
                case PyType.Float: return PyValue.Float(FloatValue);
                case PyType.Bool:  return PyValue.Bool(IntValue != 0);
            }
            return PyValue.None;
        }

        public string ToRepr()
        {
            return ToValue().Repr();
        }

        public bool Equals(PyKey other)
        {
            // When the tags differ, only an int/float pair can be equal, by value: Int 2 and Float
            // 2.0 match, so d[2] and d[2.0] reach the same entry. Bool is left out, so True and
            // Int 1 are different keys even though both store 1 in IntValue.
            if (Type != other.Type)
            {
                // 整数/实数按数值相等处理，兼容 python 的字典习惯
                if ((Type == PyType.Int || Type == PyType.Float) && (other.Type == PyType.Int || other.Type == PyType.Float))
                    return Math.Abs(AsDouble() - other.AsDouble()) < 1e-12;
                return false;
            }
            switch (Type)
            {
                case PyType.Str:   return string.Equals(StrValue, other.StrValue, StringComparison.Ordinal);
                case PyType.Float: return Math.Abs(FloatValue - other.FloatValue) < 1e-12;
                // The default branch covers Int, Bool and None. All None keys hold IntValue 0, so
                // any two None keys are equal.
                default:           return IntValue == other.IntValue;
            }
        }

        public override bool Equals(object obj) { return obj is PyKey && Equals((PyKey)obj); }
        public override int GetHashCode()
        {
            if (Type == PyType.Str) return StrValue == null ? 0 : StrValue.GetHashCode();
            if (Type == PyType.Float)
            {
                // 整数值的浮点和整数需要同 hash
                if (Math.Abs(FloatValue - Math.Floor(FloatValue)) < 1e-12 && Math.Abs(FloatValue) < 1e15)
                    return ((long)FloatValue).GetHashCode();
                return FloatValue.GetHashCode();
            }
            // Int, Bool and None hash by IntValue. True and Int 1 therefore share a hash, but
            // Equals still tells them apart by Type.
            return IntValue.GetHashCode();
        }

        /// <summary>
        /// This helper is only reached from the mixed int/float branch of Equals, where Type is
        /// either Int or Float.
        /// </summary>
        private double AsDouble() => Type == PyType.Float ? FloatValue : IntValue;
    }
}
