/*
 * Gives an embedded Python-like interpreter its callable library. Install registers the global
 * builtins such as print, len, range, int and the rest on the interpreter's global scope.
 * MathModule builds the math module value. StrMethod, ListMethod, DictMethod and VecMethod take a
 * receiver and a member name and return a new builtin whose delegate closes over that receiver's
 * string, list, dictionary or vector, so mutating methods change the receiver's own collection.
 * Builtin and Method set only a minimum argument count and leave MaxArgs at -1, while Math1 and
 * Math2 fix both bounds.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace Innovation.OmniBlock
{
    /// <summary>
    /// 内建函数、标准模块（math）以及字符串/列表/字典/vec3 的方法表。
    /// </summary>
    public static class PyBuiltins
    {
        /// <summary>把内建函数注册到解释器的全局作用域。</summary>
        public static void Install(PyInterpreter interpreter)
        {
            // Every builtin below is stored in this one global scope through SetLocal, keyed by
            // its Python-visible name.
            PyScope globals = interpreter.Globals;

            // ---------------- 核心内建函数 ----------------
            globals.SetLocal("print", Builtin("print", -1, delegate(PyValue[] args, Dictionary<string, PyValue> kwargs, PyCallSite site)
            {
                // sep and end come from keyword arguments, converted with ToStr. For example
                // print(1, 2, sep="-") builds "1-2\n", and print("a", end="") builds just "a".
                string sep = KwStr(kwargs, "sep", " ");
                string end = KwStr(kwargs, "end", "\n");
                StringBuilder sb = new StringBuilder();
                for (int i = 0; i < args.Length; i++)
                {
                    if (i > 0) sb.Append(sep);
                    sb.Append(args[i].ToStr());
                }
                sb.Append(end);
                // 经解释器回调逐行输出
                Action<string> emit = interpreter.OnPrint;
                // When no OnPrint callback is attached, the text is built and then dropped, and
                // the call still returns None.
                if (emit != null)
                {
                    // 以 \n 切分（忽略末尾由 end 产生的尾随空项）
                    string text = sb.ToString();
                    // Splitting "a\nb\n" on '\n' yields ["a", "b", ""], so the callback receives
                    // each line without its newline. A newline inside an argument also produces a
                    // separate emitted line.
                    string[] parts = text.Split('\n');
                    for (int i = 0; i < parts.Length; i++)
                    {
                        // 末尾换行切出的空串不输出
                        if (i == parts.Length - 1 && parts[i].Length == 0) break;
                        emit(parts[i]);
                    }
                }
                return PyValue.None;
            }));

            globals.SetLocal("len", Builtin("len", 1, delegate(PyValue[] args, Dictionary<string, PyValue> kwargs, PyCallSite site)
            {
                PyValue v = args[0];
                switch (v.Type)
                {
                    // Length counts UTF-16 code units, so a character outside the Basic
                    // Multilingual Plane counts as 2.
                    case PyType.Str: return PyValue.Int(v.StrValue.Length);
                    case PyType.List:
                    case PyType.Tuple: return PyValue.Int(v.ListValue.Count);
                    case PyType.Dict: return PyValue.Int(v.DictValue.Count);
                    default: throw PyError.Type("len() 不支持 " + v.TypeName(), site.Line);
                }
            }));

            globals.SetLocal("range", Builtin("range", 1, delegate(PyValue[] args, Dictionary<string, PyValue> kwargs, PyCallSite site)
            {
                long start = 0;
                long stop;
                long step = 1;
                // With one argument it is the stop value and start stays 0. With two or more, the
                // first two are start and stop and an optional third is the step.
                if (args.Length == 1) stop = args[0].AsInt();
                else
                {
                    start = args[0].AsInt();
                    stop = args[1].AsInt();
                    if (args.Length >= 3) step = args[2].AsInt();
                }
                // A zero step would make either loop below spin without advancing, so it is
                // rejected before any list is built.
                if (step == 0) throw PyError.Runtime("range() 步长不能为 0", site.Line);
                List<PyValue> lst = new List<PyValue>();
                if (step > 0)
                {
                    // Both loops stop after 100000 elements, so very large ranges are cut short
                    // without an error. For example range(10, 0, -3) takes the negative branch and
                    // yields 10, 7, 4, 1.
                    for (long i = start; i < stop && lst.Count < 100000; i += step) lst.Add(PyValue.Int(i));
                }
                else
                {
                    for (long i = start; i > stop && lst.Count < 100000; i += step) lst.Add(PyValue.Int(i));
                }
                return PyValue.NewList(lst);
            }));

            globals.SetLocal("int", Builtin("int", 1, delegate(PyValue[] args, Dictionary<string, PyValue> kwargs, PyCallSite site)
            {
                PyValue v = args[0];
                if (v.Type == PyType.Str)
                {
                    // The text is trimmed first, so int(" 42 ") gives 42.
                    string s = v.StrValue.Trim();
                    // A "0x" or "0X" prefix selects base 16: int("0xff") gives 255. A sign before
                    // the prefix fails this test and falls through to the decimal attempts.
                    if (s.StartsWith("0x") || s.StartsWith("0X"))
                        return PyValue.Int(Convert.ToInt64(s.Substring(2), 16));
                    long iv;
                    if (long.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out iv)) return PyValue.Int(iv);
                    double d2;
                    // Float text is accepted and truncated through IntFromDouble. int("3.9") gives
                    // 3 and int("-3.9") gives -3.
                    if (double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out d2))
                        return IntFromDouble(d2, site.Line);
                    throw PyError.Type("int() 无法解析 '" + v.StrValue + "'", site.Line);
                }
                // Floats also truncate toward zero, so int(-2.7) is -2. Other types are handed to
                // AsInt.
                if (v.Type == PyType.Float) return IntFromDouble(v.FloatValue, site.Line);
                return PyValue.Int(v.AsInt());
            }));

            globals.SetLocal("float", Builtin("float", 1, delegate(PyValue[] args, Dictionary<string, PyValue> kwargs, PyCallSite site)
            {
                PyValue v = args[0];
                if (v.Type == PyType.Str)
                {
                    double d;
                    // NumberStyles.Float with the invariant culture accepts a leading sign, a '.'
                    // decimal point and an exponent, so float("1e3") is 1000.0. Thousands
                    // separators are rejected.
                    if (double.TryParse(v.StrValue.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out d)) return PyValue.Float(d);
                    throw PyError.Type("float() 无法解析 '" + v.StrValue + "'", site.Line);
                }
                return PyValue.Float(v.AsDouble());
            }));

            globals.SetLocal("str", Builtin("str", 1, delegate(PyValue[] args, Dictionary<string, PyValue> kwargs, PyCallSite site)
            {
                return PyValue.Str(args[0].ToStr());
            }));

            globals.SetLocal("repr", Builtin("repr", 1, delegate(PyValue[] args, Dictionary<string, PyValue> kwargs, PyCallSite site)
            {
                return PyValue.Str(args[0].Repr());
            }));

            globals.SetLocal("bool", Builtin("bool", 1, delegate(PyValue[] args, Dictionary<string, PyValue> kwargs, PyCallSite site)
            {
                return PyValue.Bool(args[0].Truthy());
            }));

            globals.SetLocal("abs", Builtin("abs", 1, delegate(PyValue[] args, Dictionary<string, PyValue> kwargs, PyCallSite site)
            {
                PyValue v = args[0];
                // Ints keep their int type. A vec3 gives its Euclidean length as a float.
                // Everything else goes through AsDouble and comes back as a float.
                if (v.Type == PyType.Int) return PyValue.Int(Math.Abs(v.IntValue));
                if (v.Type == PyType.Vec3) return PyValue.Float(v.VecValue.Length);
                return PyValue.Float(Math.Abs(v.AsDouble()));
            }));

            globals.SetLocal("min", Builtin("min", 1, delegate(PyValue[] args, Dictionary<string, PyValue> kwargs, PyCallSite site)
            {
                // ExpandVarargs lets min([3, 1, 2]) and min(3, 1, 2) both give 1. min("cab") gives
                // "a", because a single string is split into characters.
                List<PyValue> src = ExpandVarargs(args, site);
                if (src.Count == 0) throw PyError.Type("min() 至少需要一个参数", site.Line);
                PyValue best = src[0];
                for (int i = 1; i < src.Count; i++)
                {
                    // The comparison is strict, so the first of several equal values is kept.
                    // Comparison rules, including mixed types, come from CompareValues.
                    if (PyInterpreter.CompareValues(src[i], best, site.Line) < 0) best = src[i];
                }
                return best;
            }));

            globals.SetLocal("max", Builtin("max", 1, delegate(PyValue[] args, Dictionary<string, PyValue> kwargs, PyCallSite site)
            {
                List<PyValue> src = ExpandVarargs(args, site);
                if (src.Count == 0) throw PyError.Type("max() 至少需要一个参数", site.Line);
                PyValue best = src[0];
                for (int i = 1; i < src.Count; i++)
                {
                    if (PyInterpreter.CompareValues(src[i], best, site.Line) > 0) best = src[i];
                }
                return best;
            }));

            globals.SetLocal("round", Builtin("round", 1, delegate(PyValue[] args, Dictionary<string, PyValue> kwargs, PyCallSite site)
            {
                double d = args[0].AsDouble();
                // digits is the optional second argument. mult scales the value so that rounding
                // to an integer rounds at that decimal place. For round(3.14159, 2): mult = 100,
                // 314.159 rounds to 314, and 314 / 100 gives 3.14.
                int digits = args.Length >= 2 ? (int)args[1].AsInt() : 0;
                double mult = Math.Pow(10, digits);
                // Math.Round uses banker's rounding by default, so round(2.5) gives 2 and
                // round(3.5) gives 4.
                double r = Math.Round(d * mult) / mult;
                // An int with no digits stays an int. With digits, an int becomes a float:
                // round(5, 1) gives 5.0.
                if (args[0].Type == PyType.Int && digits == 0) return PyValue.Int((long)Math.Round(d));
                if (digits != 0) return PyValue.Float(r);
                // A float rounded to zero digits comes back as an int, so round(2.7) gives 3
                // rather than 3.0.
                return PyValue.Int((long)r);
            }));

            globals.SetLocal("sum", Builtin("sum", 1, delegate(PyValue[] args, Dictionary<string, PyValue> kwargs, PyCallSite site)
            {
                List<PyValue> src = ExpandVarargs(args, site);
                // The total is kept in a double and allInt records whether every element was an
                // Int. sum([1, 2]) gives the int 3, sum([1, 2.5]) gives the float 3.5, and sum([])
                // gives the int 0.
                double sum = 0;
                bool allInt = true;
                for (int i = 0; i < src.Count; i++)
                {
                    if (src[i].Type != PyType.Int) allInt = false;
                    sum += src[i].AsDouble();
                }
                if (!allInt) return PyValue.Float(sum);
                return PyValue.Int((long)sum);
            }));

            globals.SetLocal("sorted", Builtin("sorted", 1, delegate(PyValue[] args, Dictionary<string, PyValue> kwargs, PyCallSite site)
            {
                // ExpandVarargs already returns a new list, and that list is copied again here, so
                // sorting never reorders the argument's own list. List.Sort is not stable, so
                // equal elements may change their relative order.
                List<PyValue> src = new List<PyValue>(ExpandVarargs(args, site));
                src.Sort(delegate(PyValue a, PyValue b) { return PyInterpreter.CompareValues(a, b, site.Line); });
                return PyValue.NewList(src);
            }));

            globals.SetLocal("list", Builtin("list", 1, delegate(PyValue[] args, Dictionary<string, PyValue> kwargs, PyCallSite site)
            {
                // With no argument this gives an empty list. Otherwise the first argument is
                // expanded: strings become characters, dicts become their keys, and lists or
                // tuples give their elements.
                if (args.Length == 0) return PyValue.NewList(null);
                return PyValue.NewList(ExpandVarargs(new PyValue[] { args[0] }, site));
            }));

            globals.SetLocal("tuple", Builtin("tuple", 1, delegate(PyValue[] args, Dictionary<string, PyValue> kwargs, PyCallSite site)
            {
                if (args.Length == 0) return PyValue.NewTuple(null);
                return PyValue.NewTuple(ExpandVarargs(new PyValue[] { args[0] }, site));
            }));

            globals.SetLocal("dict", Builtin("dict", 0, delegate(PyValue[] args, Dictionary<string, PyValue> kwargs, PyCallSite site)
            {
                PyValue d = PyValue.NewDict();
                // A dict argument is copied entry by entry into the new dict, so the original's
                // key set is not shared. The values themselves are the same objects.
                if (args.Length == 1 && args[0].Type == PyType.Dict)
                {
                    foreach (KeyValuePair<PyKey, PyValue> kv in args[0].DictValue) d.DictValue[kv.Key] = kv.Value;
                }
                else if (args.Length == 1 && (args[0].Type == PyType.List || args[0].Type == PyType.Tuple))
                {
                    // Each element must be a two-item list or tuple. dict([("a", 1), ("a", 2)])
                    // keeps the later value 2 for "a".
                    foreach (PyValue item in args[0].ListValue)
                    {
                        if (item.Type != PyType.Tuple && item.Type != PyType.List)
                            throw PyError.Type("dict() 的元素必须是键值对", site.Line);
                        if (item.ListValue.Count != 2)
                            throw PyError.Type("dict() 的键值对必须是 2 元", site.Line);
                        d.DictValue[PyKey.From(item.ListValue[0])] = item.ListValue[1];
                    }
                }
                else if (args.Length != 0)
                {
                    throw PyError.Type("dict() 参数形式不支持", site.Line);
                }
                // 关键字参数 -> dict：dict(a=1, b=2)
                if (kwargs != null)
                {
                    // Keyword pairs are applied after any positional source, so dict([("a", 1)],
                    // a=2) ends with a set to 2.
                    foreach (KeyValuePair<string, PyValue> kv in kwargs)
                        d.DictValue[PyKey.From(PyValue.Str(kv.Key))] = kv.Value;
                }
                return d;
            }));

            globals.SetLocal("enumerate", Builtin("enumerate", 1, delegate(PyValue[] args, Dictionary<string, PyValue> kwargs, PyCallSite site)
            {
                // The optional second argument sets the first index. enumerate(["x", "y"], 1)
                // gives [(1, "x"), (2, "y")] as a full list rather than a lazy iterator.
                long start = args.Length >= 2 ? args[1].AsInt() : 0;
                List<PyValue> lst = new List<PyValue>();
                long idx = start;
                List<PyValue> src = ExpandVarargs(new PyValue[] { args[0] }, site);
                foreach (PyValue v in src) lst.Add(PyValue.NewTuple(new PyValue[] { PyValue.Int(idx++), v }));
                return PyValue.NewList(lst);
            }));

            globals.SetLocal("zip", Builtin("zip", 2, delegate(PyValue[] args, Dictionary<string, PyValue> kwargs, PyCallSite site)
            {
                List<List<PyValue>> cols = new List<List<PyValue>>();
                // n is lowered to the shortest input's length, so zip([1, 2, 3], "ab") gives [(1,
                // "a"), (2, "b")]. Longer inputs are cut off without an error.
                int n = int.MaxValue;
                for (int i = 0; i < args.Length; i++)
                {
                    List<PyValue> l = ExpandVarargs(new PyValue[] { args[i] }, site);
                    cols.Add(l);
                    n = Math.Min(n, l.Count);
                }
                List<PyValue> res = new List<PyValue>();
                for (int r = 0; r < n; r++)
                {
                    List<PyValue> row = new List<PyValue>();
                    for (int c = 0; c < cols.Count; c++) row.Add(cols[c][r]);
                    res.Add(PyValue.NewTuple(row));
                }
                return PyValue.NewList(res);
            }));

            globals.SetLocal("type", Builtin("type", 1, delegate(PyValue[] args, Dictionary<string, PyValue> kwargs, PyCallSite site)
            {
                // The result is the TypeName string, not a type object, so type(x) == "list" is
                // the comparison scripts can use.
                return PyValue.Str(args[0].TypeName());
            }));

            globals.SetLocal("isinstance", Builtin("isinstance", 2, delegate(PyValue[] args, Dictionary<string, PyValue> kwargs, PyCallSite site)
            {
                // 第二个参数既可以是字符串类型名（"int"/"list"/...），也可以是内建类型对象
                string want;
                // A string names the type directly. A builtin such as int is matched by its
                // registered Name, so it only matches when TypeName returns that same text.
                if (args[1].Type == PyType.Str) want = args[1].StrValue;
                else if (args[1].Type == PyType.Builtin && args[1].BuiltinValue != null) want = args[1].BuiltinValue.Name;
                else throw PyError.Type("isinstance() 的第二个参数应是类型（int/float/str/list/dict）或其名字", site.Line);
                bool ok = args[0].TypeName() == want;
                // "number" and "sequence" are extra names that match any numeric value, or any
                // list, tuple or str.
                if (!ok && (want == "number") && args[0].IsNumeric) ok = true;
                if (!ok && (want == "sequence") && (args[0].Type == PyType.List || args[0].Type == PyType.Tuple || args[0].Type == PyType.Str)) ok = true;
                return PyValue.Bool(ok);
            }));

            globals.SetLocal("chr", Builtin("chr", 1, delegate(PyValue[] args, Dictionary<string, PyValue> kwargs, PyCallSite site)
            {
                // The integer is cast to a single UTF-16 char, so chr(65) gives "A".
                return PyValue.Str(((char)args[0].AsInt()).ToString());
            }));

            globals.SetLocal("ord", Builtin("ord", 1, delegate(PyValue[] args, Dictionary<string, PyValue> kwargs, PyCallSite site)
            {
                // ord needs exactly one UTF-16 code unit and returns that unit's value, so
                // ord("A") is 65.
                string s = args[0].AsStr();
                if (s.Length != 1) throw PyError.Type("ord() 需要单字符字符串", site.Line);
                return PyValue.Int(s[0]);
            }));
        }

        /// <summary>构造 math 模块值。</summary>
        public static PyValue MathModule()
        {
            PyModule m = new PyModule { Name = "math" };
            // pi and e are plain float members. The rest are callables built by Math1 or Math2,
            // named "math." plus the member name.
            m.Members["pi"] = PyValue.Float(Math.PI);
            m.Members["e"] = PyValue.Float(Math.E);
            m.Members["sin"] = Math1("sin", Math.Sin);
            m.Members["cos"] = Math1("cos", Math.Cos);
            m.Members["tan"] = Math1("tan", Math.Tan);
            m.Members["asin"] = Math1("asin", Math.Asin);
            m.Members["acos"] = Math1("acos", Math.Acos);
            m.Members["atan"] = Math1("atan", Math.Atan);
            m.Members["sqrt"] = Math1("sqrt", delegate(double x) { if (x < 0) throw PyError.Runtime("math.sqrt 定义域错误", 0); return Math.Sqrt(x); });
            m.Members["exp"] = Math1("exp", Math.Exp);
            m.Members["log"] = Math1("log", delegate(double x) { if (x <= 0) throw PyError.Runtime("math.log 定义域错误", 0); return Math.Log(x); });
            m.Members["log10"] = Math1("log10", delegate(double x) { if (x <= 0) throw PyError.Runtime("math.log10 定义域错误", 0); return Math.Log10(x); });
            // floor, ceil and trunc return floats here, so math.floor(2.7) gives 2.0, not 2.
            m.Members["floor"] = Math1("floor", Math.Floor);
            m.Members["ceil"] = Math1("ceil", Math.Ceiling);
            m.Members["fabs"] = Math1("fabs", Math.Abs);
            m.Members["trunc"] = Math1("trunc", Math.Truncate);
            m.Members["degrees"] = Math1("degrees", delegate(double x) { return x * 180.0 / Math.PI; });
            m.Members["radians"] = Math1("radians", delegate(double x) { return x * Math.PI / 180.0; });
            m.Members["atan2"] = Math2("atan2", Math.Atan2);
            m.Members["pow"] = Math2("pow", Math.Pow);
            // hypot squares and sums both values directly, so hypot(3, 4) gives 5.0.
            m.Members["hypot"] = Math2("hypot", delegate(double a, double b) { return Math.Sqrt(a * a + b * b); });
            // C#'s % keeps the sign of the dividend, so fmod(-7, 3) gives -1.0.
            m.Members["fmod"] = Math2("fmod", delegate(double a, double b) { return a % b; });
            return PyValue.NewModule(m);
        }

        private static PyValue Math1(string name, Func<double, double> fn)
        {
            return PyValue.NewBuiltin(new PyBuiltinFunc
            {
                Name = "math." + name, MinArgs = 1, MaxArgs = 1,
                Fn = delegate(PyValue[] args, Dictionary<string, PyValue> kwargs, PyCallSite site)
                {
                    // The single argument is converted with AsDouble, and the result is always
                    // wrapped as a float.
                    double v = args[0].AsDouble();
                    return PyValue.Float(fn(v));
                }
            });
        }

        private static PyValue Math2(string name, Func<double, double, double> fn)
        {
            return PyValue.NewBuiltin(new PyBuiltinFunc
            {
                Name = "math." + name, MinArgs = 2, MaxArgs = 2,
                Fn = delegate(PyValue[] args, Dictionary<string, PyValue> kwargs, PyCallSite site)
                {
                    // Both arguments go through AsDouble, so math.pow(2, 3) gives the float 8.0.
                    return PyValue.Float(fn(args[0].AsDouble(), args[1].AsDouble()));
                }
            });
        }

        // ---------------- str 方法 ----------------

        public static PyValue StrMethod(PyValue self, string name, int line)
        {
            // s is captured when the method is looked up, and every returned delegate works on
            // that string. Methods that change text return a new string.
            string s = self.StrValue;
            switch (name)
            {
                // The invariant culture makes case mapping independent of the machine's locale.
                case "upper": return Method("str.upper", 0, delegate { return PyValue.Str(s.ToUpperInvariant()); });
                case "lower": return Method("str.lower", 0, delegate { return PyValue.Str(s.ToLowerInvariant()); });
                // strip, lstrip and rstrip take no character set. Any arguments are ignored and
                // only whitespace is trimmed.
                case "strip": return Method("str.strip", 0, delegate { return PyValue.Str(s.Trim()); });
                case "lstrip": return Method("str.lstrip", 0, delegate { return PyValue.Str(s.TrimStart()); });
                case "rstrip": return Method("str.rstrip", 0, delegate { return PyValue.Str(s.TrimEnd()); });
                // startswith, endswith, find and count compare ordinally, character code by
                // character code, with no culture rules.
                case "startswith": return Method("str.startswith", 1, delegate(PyValue[] a, Dictionary<string, PyValue> k, PyCallSite site) { return PyValue.Bool(s.StartsWith(a[0].AsStr(), StringComparison.Ordinal)); });
                case "endswith": return Method("str.endswith", 1, delegate(PyValue[] a, Dictionary<string, PyValue> k, PyCallSite site) { return PyValue.Bool(s.EndsWith(a[0].AsStr(), StringComparison.Ordinal)); });
                case "isdigit":
                    return Method("str.isdigit", 0, delegate
                    {
                        // An empty string is not a digit string. char.IsDigit also accepts Unicode
                        // decimal digits from other scripts.
                        if (s.Length == 0) return PyValue.False;
                        for (int i = 0; i < s.Length; i++) if (!char.IsDigit(s[i])) return PyValue.False;
                        return PyValue.True;
                    });
                case "isalpha":
                    // An empty string gives False. Otherwise IsAllLetters checks every character.
                    return Method("str.isalpha", 0, delegate(PyValue[] a, Dictionary<string, PyValue> k, PyCallSite site) { return PyValue.Bool(s.Length > 0 && IsAllLetters(s)); });
                case "isalnum":
                    return Method("str.isalnum", 0, delegate(PyValue[] a, Dictionary<string, PyValue> k, PyCallSite site) { return PyValue.Bool(s.Length > 0 && IsAllLettersOrDigits(s)); });
                // find returns -1 when the substring is absent, because it passes IndexOf's result
                // straight through.
                case "find": return Method("str.find", 1, delegate(PyValue[] a, Dictionary<string, PyValue> k, PyCallSite site) { return PyValue.Int(s.IndexOf(a[0].AsStr(), StringComparison.Ordinal)); });
                case "count":
                    return Method("str.count", 1, delegate(PyValue[] a, Dictionary<string, PyValue> k, PyCallSite site)
                    {
                        string t = a[0].AsStr();
                        // An empty pattern gives 0, which also keeps the loop below from never
                        // advancing.
                        if (t.Length == 0) return PyValue.Int(0L);
                        int n = 0; int idx = 0;
                        // After each match the search skips past it, so matches never overlap:
                        // "aaaa".count("aa") gives 2.
                        while ((idx = s.IndexOf(t, idx, StringComparison.Ordinal)) >= 0) { n++; idx += t.Length; }
                        return PyValue.Int(n);
                    });
                case "split":
                    return Method("str.split", 0, delegate(PyValue[] a, Dictionary<string, PyValue> k, PyCallSite site)
                    {
                        // 可选参数：sep（分隔符，缺省则按空白字符切分并丢弃空段）、maxsplit（最多切几次）
                        string sep = a.Length >= 1 ? a[0].AsStr() : null;
                        int maxSplit = a.Length >= 2 ? (int)a[1].AsInt() : -1;
                        string[] parts;
                        if (sep == null)
                        {
                            // With no separator, the string splits on whitespace and empty pieces
                            // are dropped, so "  a  b ".split() gives ["a", "b"].
                            parts = s.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
                        }
                        else
                        {
                            // With an explicit separator, empty pieces are kept: "a,,b".split(",")
                            // gives ["a", "", "b"]. A maxsplit of n allows at most n + 1 pieces,
                            // so "a,b,c".split(",", 1) gives ["a", "b,c"].
                            if (maxSplit < 0) parts = s.Split(new string[] { sep }, StringSplitOptions.None);
                            else parts = s.Split(new string[] { sep }, maxSplit + 1, StringSplitOptions.None);
                        }
                        List<PyValue> l = new List<PyValue>();
                        for (int i = 0; i < parts.Length; i++) l.Add(PyValue.Str(parts[i]));
                        return PyValue.NewList(l);
                    });
                case "join":
                    return Method("str.join", 1, delegate(PyValue[] a, Dictionary<string, PyValue> k, PyCallSite site)
                    {
                        List<PyValue> src = a[0].AsList();
                        List<string> parts = new List<string>();
                        // Each element goes through ToStr, so non-strings are accepted:
                        // "-".join([1, 2]) gives "1-2".
                        foreach (PyValue v in src) parts.Add(v.ToStr());
                        return PyValue.Str(string.Join(s, parts.ToArray()));
                    });
                case "replace":
                    return Method("str.replace", 2, delegate(PyValue[] a, Dictionary<string, PyValue> k, PyCallSite site)
                    {
                        int cnt = -1; if (a.Length >= 3) cnt = (int)a[2].AsInt();
                        string oldS = a[0].AsStr(); string newS = a[1].AsStr();
                        // An empty old substring returns the text unchanged. A negative or missing
                        // count replaces every occurrence.
                        if (oldS.Length == 0) return PyValue.Str(s);
                        if (cnt < 0) return PyValue.Str(s.Replace(oldS, newS));
                        StringBuilder sb = new StringBuilder();
                        int idx = 0; int rep = 0;
                        // Occurrences are replaced left to right until count is used up, and the
                        // rest is copied as is. "aaa".replace("a", "b", 2) gives "bba".
                        while (idx < s.Length && rep < cnt)
                        {
                            int found = s.IndexOf(oldS, idx, StringComparison.Ordinal);
                            if (found < 0) break;
                            sb.Append(s, idx, found - idx);
                            sb.Append(newS);
                            idx = found + oldS.Length;
                            rep++;
                        }
                        sb.Append(s, idx, s.Length - idx);
                        return PyValue.Str(sb.ToString());
                    });
                case "format":
                    // Formatting is delegated to FormatBraces, with the call's positional
                    // arguments and keyword arguments.
                    return Method("str.format", 0, delegate(PyValue[] a, Dictionary<string, PyValue> k, PyCallSite site) { return PyValue.Str(FormatBraces(s, a, k, site.Line)); });
                default: throw PyError.Name("str 没有方法 '" + name + "'", line);
            }
        }

        // ---------------- list 方法 ----------------

        public static PyValue ListMethod(PyValue self, string name, int line)
        {
            // self 是主体列表（或 tuple 时是其 list_value）
            bool isTuple = self.Type == PyType.Tuple;
            // src is the receiver's live list, so append, sort and the other mutators change the
            // list seen through every reference to it.
            List<PyValue> src = self.ListValue;
            switch (name)
            {
                case "append":
                    // A tuple is rejected as soon as the mutating name is looked up, before any
                    // call is made.
                    if (isTuple) throw PyError.Type("tuple 不可变，不能 append", line);
                    return Method("list.append", 1, delegate(PyValue[] a, Dictionary<string, PyValue> k, PyCallSite site) { src.Add(a[0]); return PyValue.None; });
                case "extend":
                    if (isTuple) throw PyError.Type("tuple 不可变，不能 extend", line);
                    return Method("list.extend", 1, delegate(PyValue[] a, Dictionary<string, PyValue> k, PyCallSite site) { src.AddRange(a[0].AsList()); return PyValue.None; });
                case "insert":
                    if (isTuple) throw PyError.Type("tuple 不可变，不能 insert", line);
                    return Method("list.insert", 2, delegate(PyValue[] a, Dictionary<string, PyValue> k, PyCallSite site)
                    {
                        int idx = (int)a[0].AsInt();
                        // A negative index counts from the end and is clamped to 0. An index past
                        // the end appends. On [a, b], insert(-1, x) gives [a, x, b] and
                        // insert(100, x) gives [a, b, x].
                        if (idx < 0) idx = Math.Max(0, src.Count + idx);
                        if (idx > src.Count) idx = src.Count;
                        src.Insert(idx, a[1]);
                        return PyValue.None;
                    });
                case "remove":
                    if (isTuple) throw PyError.Type("tuple 不可变，不能 remove", line);
                    return Method("list.remove", 1, delegate(PyValue[] a, Dictionary<string, PyValue> k, PyCallSite site)
                    {
                        // Only the first element equal under ValuesEqual is removed. When no
                        // element matches, an error is raised.
                        for (int i = 0; i < src.Count; i++)
                        {
                            if (PyInterpreter.ValuesEqual(src[i], a[0]))
                            {
                                src.RemoveAt(i);
                                return PyValue.None;
                            }
                        }
                        throw PyError.Runtime("list.remove: 值不存在", site.Line);
                    });
                case "pop":
                    if (isTuple) throw PyError.Type("tuple 不可变，不能 pop", line);
                    return Method("list.pop", 0, delegate(PyValue[] a, Dictionary<string, PyValue> k, PyCallSite site)
                    {
                        if (src.Count == 0) throw PyError.Runtime("list.pop: 列表为空", site.Line);
                        // With no argument the last element is taken. A negative index counts from
                        // the end, so pop(-1) on [a, b, c] removes c.
                        int idx = a.Length >= 1 ? (int)a[0].AsInt() : src.Count - 1;
                        if (idx < 0) idx += src.Count;
                        if (idx < 0 || idx >= src.Count) throw PyError.Runtime("list.pop: 下标越界", site.Line);
                        PyValue v = src[idx];
                        src.RemoveAt(idx);
                        return v;
                    });
                case "clear":
                    if (isTuple) throw PyError.Type("tuple 不可变，不能 clear", line);
                    return Method("list.clear", 0, delegate { src.Clear(); return PyValue.None; });
                case "index":
                    return Method("list.index", 1, delegate(PyValue[] a, Dictionary<string, PyValue> k, PyCallSite site)
                    {
                        for (int i = 0; i < src.Count; i++)
                        {
                            // Returns the position of the first equal element and raises an error
                            // when there is none.
                            if (PyInterpreter.ValuesEqual(src[i], a[0])) return PyValue.Int(i);
                        }
                        throw PyError.Runtime("list.index: 值不存在", site.Line);
                    });
                case "count":
                    return Method("list.count", 1, delegate(PyValue[] a, Dictionary<string, PyValue> k, PyCallSite site)
                    {
                        int c = 0;
                        for (int i = 0; i < src.Count; i++) if (PyInterpreter.ValuesEqual(src[i], a[0])) c++;
                        return PyValue.Int(c);
                    });
                case "reverse":
                    if (isTuple) throw PyError.Type("tuple 不可变，不能 reverse", line);
                    return Method("list.reverse", 0, delegate { src.Reverse(); return PyValue.None; });
                case "copy":
                    return Method("list.copy", 0, delegate { return PyValue.NewList(src); });
                case "sort":
                    if (isTuple) throw PyError.Type("tuple 不可变，不能 sort", line);
                    return Method("list.sort", 0, delegate(PyValue[] a, Dictionary<string, PyValue> k, PyCallSite site)
                    {
                        // Sorts in place with the same CompareValues order as sorted(). The call
                        // returns None, not the list.
                        src.Sort(delegate(PyValue x, PyValue y) { return PyInterpreter.CompareValues(x, y, site.Line); });
                        return PyValue.None;
                    });
                default: throw PyError.Name(self.TypeName() + " 没有方法 '" + name + "'", line);
            }
        }

        // ---------------- dict 方法 ----------------

        public static PyValue DictMethod(PyValue self, string name, int line)
        {
            // map is the receiver's own dictionary, so pop, clear, update and setdefault change it
            // directly.
            Dictionary<PyKey, PyValue> map = self.DictValue;
            switch (name)
            {
                case "keys":
                    return Method("dict.keys", 0, delegate
                    {
                        List<PyValue> l = new List<PyValue>();
                        // Keys are stored as PyKey and turned back into values with ToValue. The
                        // result is a new list, built at call time.
                        foreach (PyKey k in map.Keys) l.Add(k.ToValue());
                        return PyValue.NewList(l);
                    });
                case "values":
                    return Method("dict.values", 0, delegate { return PyValue.NewList(map.Values); });
                case "items":
                    return Method("dict.items", 0, delegate
                    {
                        List<PyValue> l = new List<PyValue>();
                        foreach (KeyValuePair<PyKey, PyValue> kv in map) l.Add(PyValue.NewTuple(new PyValue[] { kv.Key.ToValue(), kv.Value }));
                        return PyValue.NewList(l);
                    });
                case "get":
                    return Method("dict.get", 1, delegate(PyValue[] a, Dictionary<string, PyValue> k, PyCallSite site)
                    {
                        PyValue v;
                        // A missing key returns the second argument when given, otherwise None.
                        // The dict is not changed.
                        if (map.TryGetValue(PyKey.From(a[0]), out v)) return v;
                        return a.Length >= 2 ? a[1] : PyValue.None;
                    });
                case "pop":
                    return Method("dict.pop", 1, delegate(PyValue[] a, Dictionary<string, PyValue> k, PyCallSite site)
                    {
                        PyKey key = PyKey.From(a[0]);
                        PyValue v;
                        // The value is removed only when found. Otherwise a supplied default is
                        // returned, and with no default an error is raised.
                        if (map.TryGetValue(key, out v))
                        {
                            map.Remove(key);
                            return v;
                        }
                        if (a.Length >= 2) return a[1];
                        throw PyError.Runtime("dict.pop: 键不存在", site.Line);
                    });
                case "clear":
                    return Method("dict.clear", 0, delegate { map.Clear(); return PyValue.None; });
                case "update":
                    return Method("dict.update", 1, delegate(PyValue[] a, Dictionary<string, PyValue> k, PyCallSite site)
                    {
                        // The argument is read through DictValue, so its entries overwrite equal
                        // keys in this dict.
                        foreach (KeyValuePair<PyKey, PyValue> kv in a[0].DictValue) map[kv.Key] = kv.Value;
                        return PyValue.None;
                    });
                case "copy":
                    return Method("dict.copy", 0, delegate
                    {
                        PyValue d = PyValue.NewDict();
                        // The result is a new dictionary with the same keys and the same value
                        // objects. Nested lists or dicts are shared, not duplicated.
                        foreach (KeyValuePair<PyKey, PyValue> kv in map) d.DictValue[kv.Key] = kv.Value;
                        return d;
                    });
                case "setdefault":
                    return Method("dict.setdefault", 2, delegate(PyValue[] a, Dictionary<string, PyValue> k, PyCallSite site)
                    {
                        PyKey key = PyKey.From(a[0]);
                        PyValue v;
                        // An existing value is returned without change. Otherwise the default is
                        // stored and then returned.
                        if (map.TryGetValue(key, out v)) return v;
                        PyValue dflt = a.Length >= 2 ? a[1] : PyValue.None;
                        map[key] = dflt;
                        return dflt;
                    });
                default: throw PyError.Name("dict 没有方法 '" + name + "'", line);
            }
        }

        // ---------------- vec3 属性/方法 ----------------

        /// <summary>
        /// vec3 的属性与方法。
        /// </summary>
        public static PyValue VecMethod(PyValue self, string name, int line)
        {
            PyVec3 v = self.VecValue;
            switch (name)
            {
                // x, y and z return float values directly rather than callables, so they are read
                // like attributes, as in v.x.
                case "x": return PyValue.Float(v.X);
                case "y": return PyValue.Float(v.Y);
                case "z": return PyValue.Float(v.Z);
                case "length":
                    return Method("vec3.length", 0, delegate { return PyValue.Float(v.Length); });
                case "normalized":
                    // Normalized comes from PyVec3, and the result is wrapped as a new vec3 value.
                    return Method("vec3.normalized", 0, delegate { return PyValue.Vec(v.Normalized); });
                case "dot":
                    return Method("vec3.dot", 1, delegate(PyValue[] a, Dictionary<string, PyValue> k, PyCallSite site)
                    {
                        // The argument must itself be a vec3. ToVec raises a type error otherwise.
                        return PyValue.Float(v.Dot(ToVec(a[0], site.Line)));
                    });
                case "cross":
                    return Method("vec3.cross", 1, delegate(PyValue[] a, Dictionary<string, PyValue> k, PyCallSite site)
                    {
                        return PyValue.Vec(v.Cross(ToVec(a[0], site.Line)));
                    });
                default: throw PyError.Name("vec3 没有属性 '" + name + "'", line);
            }
        }

        private static PyVec3 ToVec(PyValue v, int line)
        {
            // No conversion is tried: a list or tuple of three numbers is still rejected.
            if (v.Type == PyType.Vec3) return v.VecValue;
            throw PyError.Type("需要 vec3 参数", line);
        }

        // ---------------- % 与 format 格式化 ----------------

        /// <summary>C 风格 %：%s/%d/%f，可带宽度、零填充与小数精度。</summary>
        public static string FormatPercent(string format, PyValue arg, int line)
        {
            List<PyValue> items = new List<PyValue>();
            // A tuple supplies one item per conversion. Any other value, even a list, counts as a
            // single item.
            if (arg.Type == PyType.Tuple) items.AddRange(arg.ListValue);
            else items.Add(arg);
            int idx = 0;
            StringBuilder sb = new StringBuilder();
            for (int p = 0; p < format.Length; p++)
            {
                char c = format[p];
                if (c != '%') { sb.Append(c); continue; }
                p++;
                if (p >= format.Length) throw PyError.Syntax("格式串以 % 结尾", line);
                char d = format[p];
                // "%%" writes a literal percent sign and uses no argument.
                if (d == '%') { sb.Append('%'); continue; }
                bool left = false; bool zero = false;
                // Flags are read until a non-flag character. Only '-' (left-align) and '0' (zero
                // padding) change the output; '+' and ' ' are read and ignored.
                while (d == '-' || d == '0' || d == '+' || d == ' ')
                {
                    if (d == '-') left = true;
                    if (d == '0') zero = true;
                    p++; d = format[p];
                }
                int width = 0;
                // Width and precision are parsed digit by digit. For "%05.1f" % 3.14159, zero is
                // set, width is 5 and prec is 1, so the result is "003.1".
                while (char.IsDigit(d)) { width = width * 10 + (d - '0'); p++; d = format[p]; }
                int prec = -1;
                if (d == '.')
                {
                    p++; d = format[p];
                    prec = 0;
                    while (char.IsDigit(d)) { prec = prec * 10 + (d - '0'); p++; d = format[p]; }
                }
                char conv = d;
                // Each conversion uses the next item, and running out raises an error. Items left
                // over at the end are not reported.
                if (idx >= items.Count) throw PyError.Runtime("格式化参数不足", line);
                PyValue v = items[idx++];
                string text;
                switch (conv)
                {
                    case 's': text = v.ToStr(); break;
                    case 'd': case 'i': text = v.AsInt().ToString(CultureInfo.InvariantCulture); break;
                    case 'f': case 'F':
                        {
                            // Without a precision, six decimals are used, so "%f" % 1.5 gives
                            // "1.500000".
                            text = v.AsDouble().ToString(prec >= 0 ? "F" + prec.ToString() : "F6", CultureInfo.InvariantCulture);
                        }
                        break;
                    case 'g': case 'G':
                        // %g ignores any precision and uses PyValue.FormatFloat.
                        text = PyValue.FormatFloat(v.AsDouble());
                        break;
                    default: throw PyError.Syntax("不支持的格式符 %" + conv, line);
                }
                if (width > text.Length)
                {
                    // Padding is added only when the text is shorter than the width. Longer text
                    // is never truncated.
                    string pad = new string(zero ? '0' : ' ', width - text.Length);
                    text = left ? text + pad : pad + text;
                }
                sb.Append(text);
            }
            return sb.ToString();
        }

        /// <summary>str.format：支持 {} / {0} / {name} 替换与 {{ }} 转义。</summary>
        public static string FormatBraces(string format, PyValue[] args, Dictionary<string, PyValue> kwargs, int line)
        {
            StringBuilder sb = new StringBuilder();
            // auto advances only on empty fields, so numbered and automatic fields can be mixed:
            // "{} {0} {}".format("a", "b") gives "a a b".
            int auto = 0;
            for (int i = 0; i < format.Length; i++)
            {
                char c = format[i];
                if (c == '{')
                {
                    // "{{" writes one literal brace and skips the second.
                    if (i + 1 < format.Length && format[i + 1] == '{') { sb.Append('{'); i++; continue; }
                    // The field runs to the next '}', so no format spec is parsed. "{0:.2f}" is
                    // not a number and is then looked up as a keyword name, which fails.
                    int close = format.IndexOf('}', i + 1);
                    if (close < 0) throw PyError.Syntax("str.format 花括号不匹配", line);
                    string field = format.Substring(i + 1, close - i - 1);
                    PyValue v;
                    if (field.Length == 0)
                    {
                        if (auto >= args.Length) throw PyError.Runtime("str.format 参数不足", line);
                        v = args[auto++];
                    }
                    else
                    {
                        int num;
                        // An integer field selects a positional argument. Any other text is looked
                        // up among the keyword arguments.
                        if (int.TryParse(field, NumberStyles.Integer, CultureInfo.InvariantCulture, out num))
                        {
                            if (num < 0 || num >= args.Length) throw PyError.Runtime("str.format 位置参数越界: " + field, line);
                            v = args[num];
                        }
                        else if (kwargs == null || !kwargs.TryGetValue(field, out v))
                        {
                            throw PyError.Runtime("str.format 缺少关键字参数: " + field, line);
                        }
                    }
                    sb.Append(v.ToStr());
                    i = close;
                    continue;
                }
                if (c == '}')
                {
                    // "}}" writes one literal brace. A single '}' outside a field is a syntax
                    // error.
                    if (i + 1 < format.Length && format[i + 1] == '}') { sb.Append('}'); i++; continue; }
                    throw PyError.Syntax("str.format 花括号不匹配", line);
                }
                sb.Append(c);
            }
            return sb.ToString();
        }

        // ---------------- 工具 ----------------

        private static PyValue Builtin(string name, int minArgs, PyBuiltin fn)
        {
            // MinArgs is the smallest count accepted. MaxArgs is left at -1 for every global
            // builtin.
            return PyValue.NewBuiltin(new PyBuiltinFunc { Name = name, MinArgs = minArgs, MaxArgs = -1, Fn = fn });
        }
        private static PyValue Method(string name, int minArgs, PyBuiltin fn)
        {
            // Builds method values the same way as Builtin, with MaxArgs also at -1.
            return PyValue.NewBuiltin(new PyBuiltinFunc { Name = name, MinArgs = minArgs, MaxArgs = -1, Fn = fn });
        }
        private static string KwStr(Dictionary<string, PyValue> kwargs, string key, string fallback)
        {
            PyValue v;
            // Missing or null keyword dictionaries fall back to the default. A present value is
            // converted with ToStr, so print(1, sep=0) uses "0".
            if (kwargs != null && kwargs.TryGetValue(key, out v)) return v.ToStr();
            return fallback;
        }
        private static PyValue IntFromDouble(double d, int line)
        {
            // NaN and infinities have no integer value and are rejected before the cast.
            if (double.IsNaN(d) || double.IsInfinity(d)) throw PyError.Type("int() 无法转换 NaN / 无穷大", line);
            // The bound 9.223372036854776e18 is 2^63. Values at or beyond it in either direction
            // are rejected. The cast then truncates toward zero, so 1e19 raises an error and 2.9
            // becomes 2.
            if (d >= 9.223372036854776e18 || d <= -9.223372036854776e18)
                throw PyError.Type("int() 数值超出 64 位整数范围", line);
            return PyValue.Int((long)d);
        }

        /// <summary>把单个可迭代参数展开为元素序列，否则把参数本身当作序列。</summary>
        private static List<PyValue> ExpandVarargs(PyValue[] args, PyCallSite site)
        {
            // Only a single list, tuple, dict or str argument is expanded. Any other argument list
            // becomes the sequence itself, so max(4, 9) compares 4 and 9 and max([1, 2], [3])
            // compares the two lists.
            if (args.Length == 1)
            {
                if (args[0].Type == PyType.List || args[0].Type == PyType.Tuple ||
                    args[0].Type == PyType.Dict || args[0].Type == PyType.Str)
                {
                    // 字符串 → 字符迭代；dict → keys；list/tuple → 元素
                    PyValue v = args[0];
                    if (v.Type == PyType.Str)
                    {
                        List<PyValue> l = new List<PyValue>();
                        // A string becomes one single-character string per UTF-16 code unit.
                        for (int i = 0; i < v.StrValue.Length; i++) l.Add(PyValue.Str(v.StrValue[i].ToString()));
                        return l;
                    }
                    if (v.Type == PyType.Dict)
                    {
                        List<PyValue> l = new List<PyValue>();
                        // A dict contributes its keys, turned back into values, and never its
                        // values.
                        foreach (PyKey k in v.DictValue.Keys) l.Add(k.ToValue());
                        return l;
                    }
                    // List and tuple elements are copied into a new List, so callers such as
                    // sorted can reorder it without touching the argument.
                    return new List<PyValue>(v.ListValue);
                }
            }
            return new List<PyValue>(args);
        }

        private static bool IsAllLetters(string s)
        {
            // char.IsLetter is Unicode-aware, so letters from any script count. The caller
            // supplies the non-empty check.
            for (int i = 0; i < s.Length; i++) if (!char.IsLetter(s[i])) return false;
            return true;
        }

        private static bool IsAllLettersOrDigits(string s)
        {
            // Like IsAllLetters, but Unicode digits are also accepted.
            for (int i = 0; i < s.Length; i++) if (!char.IsLetterOrDigit(s[i])) return false;
            return true;
        }
    }
}
