/*
 * Tests the Python-like interpreter that blocks run: the subset of the language it covers, the
 * line numbers in its errors, the lexer's indentation tokens, operator precedence, the step and
 * call-depth limits, and %-formatting. The Run helper parses the source once with PyParser and
 * runs the tree, collecting each print line into a list.
 */
using System.Collections.Generic;
using System.Linq;
using Innovation.OmniBlock;
using Xunit;

namespace Innovation.Tests.OmniBlock
{
    public class PyInterpreterTests
    {
        /// <summary>Runs a module as a block does: parsed once, then run, with print captured.</summary>
        private static List<string> Run(string code, PyInterpreter interpreter = null)
        {
            var output = new List<string>();
            interpreter = interpreter ?? new PyInterpreter();
            interpreter.OnPrint = output.Add;
            interpreter.Run(PyParser.Parse(code));
            return output;
        }

        [Fact]
        public void Runs_the_language_that_blocks_use()
        {
            const string code = @"
import math
a = 7 // 2
print(a, 7 % 3, 2 ** 10, 7 / 2)
s = 'ab' + 'cd' * 2
print(s, len(s), s.upper(), s[1:3])
print('%d-%s-%.2f %%' % (3, 'x', 3.14159))
print('{} and {}'.format(1, 'two'))
l = [3, 1, 2]
l.append(5)
print(sorted(l), l[-1], sum(l))
d = {'a': 1, 'b': 2}
d['c'] = 3
print(d, d.get('z', 0), len(d))
t = (1, 2, 3)
x, y, z = t
print(x + y + z, t)
def f(a, b=10, *rest):
    return a + b + len(rest)
print(f(1), f(1, 2), f(1, 2, 3, 4))
def pair():
    return 1, 'b'
print(pair(), -2.9999999999999996)
print(math.sqrt(16), min(3, 1), max([4, 9]), abs(-3), round(2.567, 1), int('7'), float('1.5'))
n = 0
while n < 5:
    n += 1
    if n == 2:
        continue
    elif n == 4:
        break
    else:
        print('n', n)
for i in range(3):
    if i == 1:
        print('i', i)

print('end')
";
            // Traces: 7 // 2 is 3 and 7 / 2 is 3.5; f(1) is 1 + 10 + 0 = 11 and f(1, 2, 3, 4) is 1
            // + 2 + 2 = 5; the while loop prints 1, skips 2, prints 3 and breaks at 4; the
            // dictionary prints in insertion order.
            Assert.Equal(new[]
            {
                "3 1 1024 3.5",
                "abcdcd 6 ABCDCD bc",
                "3-x-3.14 %",
                "1 and two",
                "[1, 2, 3, 5] 5 11",
                "{'a': 1, 'b': 2, 'c': 3} 0 3",
                "6 (1, 2, 3)",
                "11 3 5",
                "(1, 'b') -3.0",
                "4.0 1 9 3 2.6 7 1.5",
                "n 1",
                "n 3",
                "i 1",
                "end",
            }, Run(code));
        }

        [Fact]
        public void A_syntax_error_and_a_runtime_error_come_back_with_their_line()
        {
            PyError syntax = Assert.Throws<PyError>(() => Run("a = 1\nb = = 2\nc = 3\n"));
            // The formatted message begins with the line of the bad statement, the second one.
            Assert.StartsWith("第 2 行: 语法错误", syntax.Format());

            PyError runtime = Assert.ThrowsAny<PyError>(() => Run("a = 1\n\nb = undefined_name + a\n"));
            Assert.Equal(3, runtime.Line);
            Assert.Contains("undefined_name", runtime.Message);
        }

        [Fact]
        public void Lexer_emits_one_dedent_for_each_closed_block_and_refuses_uneven_indents()
        {
            List<PyToken> tokens = new PyLexer("if a:\n    if b:\n        c\nd\n").Tokenize();
            Assert.Equal(2, tokens.Count(t => t.Kind == PyTokenKind.Indent));
            Assert.Equal(2, tokens.Count(t => t.Kind == PyTokenKind.Dedent && t.Line == 4));
            Assert.Equal(PyTokenKind.Eof, tokens.Last().Kind);

            // An indent of 2 matches no open level (0 or 4), so the lexer rejects it.
            PyError e = Assert.Throws<PyError>(() => new PyLexer("if a:\n    b\n  c\n").Tokenize());
            Assert.Contains("缩进不一致", e.Message);
        }

        [Fact]
        public void Operators_bind_by_precedence()
        {
            // -2 ** 2 is -(2 ** 2); 2 ** 3 ** 2 groups to the right as 2 ** 9; 7 - 2 - 1 groups to
            // the left; comparisons chain, so 1 < 2 > 3 means 1 < 2 and 2 > 3.
            Assert.Equal(new[] { "-4 50 512 4 True True False 7" },
                Run("print(-2 ** 2, 2 + 3 * 4 ** 2, 2 ** 3 ** 2, 7 - 2 - 1, not 1 == 2, 1 < 2 < 3, 1 < 2 > 3, 1 + 2 * 3)"));
        }

        [Fact]
        public void Step_and_depth_limits_stop_a_runaway_script()
        {
            var interpreter = new PyInterpreter { MaxOps = 1000, MaxWallMs = 10000 };
            PyError steps = Assert.Throws<PyError>(() => Run("while True:\n    pass\n", interpreter));
            Assert.Contains("步数超限", steps.Message);
            // Adding a string to itself is charged by the length it builds.
            Assert.Contains("步数超限", Assert.Throws<PyError>(() => Run("s = 'ab'\nfor i in range(20):\n    s = s + s\n", interpreter)).Message);

            // This run uses a default interpreter, so the call-depth limit, not the 1000-step one,
            // stops the recursion.
            PyError depth = Assert.Throws<PyError>(() => Run("def r(n):\n    return r(n + 1)\nr(0)\n"));
            Assert.Contains("调用嵌套过深", depth.Message);
        }

        [Fact]
        public void Percent_formatting_pads_takes_a_single_value_and_reports_errors()
        {
            // %5d takes 42.9 as 42 padded to width 5, %-3s pads on the right, %03d pads with
            // zeros, %f gives six decimals and %s prints the list's repr.
            Assert.Equal(new[] { "[   42|y  |007|1.500000|[1, 2]]" },
                Run("print('[%5d|%-3s|%03d|%f|%s]' % (42.9, 'y', 7, 1.5, [1, 2]))"));
            // One value for two %d is too few; %x is refused as an unsupported conversion.
            Assert.Contains("格式化参数不足", Assert.Throws<PyError>(() => Run("print('%d %d' % (1,))")).Message);
            Assert.Contains("不支持的格式符 %x", Assert.Throws<PyError>(() => Run("print('%x' % 1)")).Message);
        }
    }
}
