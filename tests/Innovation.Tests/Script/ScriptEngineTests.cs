/*
 * Exercises ScriptEngine.Run, which returns an ExecutionResult instead of throwing. It checks
 * three things: an expression's value comes back in ReturnValue, the AssemblyBytes of one run can
 * be loaded as a reference by a later engine, and compile and runtime failures arrive in the
 * result's Exception. Each test makes its engine in a using block.
 */
using Innovation.Script;
using Microsoft.CodeAnalysis;
using Xunit;

namespace Innovation.Tests.Script
{
    public class ScriptEngineTests
    {
        [Fact]
        public void Runs_an_expression_and_returns_its_value()
        {
            using (var engine = new ScriptEngine(ScriptOptions.Default))
            {
                ExecutionResult result = engine.Run("1 + 2");
                Assert.Null(result.Exception);
                Assert.Equal(3, result.ReturnValue);
                // The compiled bytes are returned even for a plain expression, and the next test
                // builds a library from exactly these bytes.
                Assert.NotNull(result.AssemblyBytes);
            }
        }

        [Fact]
        public void A_script_uses_a_type_of_a_referenced_assembly()
        {
            byte[] library;
            // Regular source kind compiles an ordinary namespace and class file rather than a
            // script, so the emitted bytes form a library other code can call.
            using (var engine = new ScriptEngine(new ScriptOptions(SourceCodeKind.Regular)))
            {
                ExecutionResult built = engine.Run("namespace Lib { public static class Answer { public static int Get() { return 42; } } }");
                Assert.Null(built.Exception);
                library = built.AssemblyBytes;
            }
            // The library goes in as raw bytes, and "Lib" as an implicit using, so "Answer"
            // resolves unqualified and the script yields 42 + 1 = 43.
            var options = new ScriptOptions(references: new AssemblyReference[] { new AssemblyByteReference(library) }, usings: new[] { "Lib" });
            using (var engine = new ScriptEngine(options))
            {
                ExecutionResult result = engine.Run("Answer.Get() + 1");
                Assert.Null(result.Exception);
                Assert.Equal(43, result.ReturnValue);
            }
        }

        [Fact]
        public void A_compile_error_and_a_throwing_script_come_back_as_exceptions()
        {
            using (var engine = new ScriptEngine(ScriptOptions.Default))
            {
                // The missing operand is a compile error, reported as an EmitException whose
                // message carries the compiler diagnostic code.
                var emit = Assert.IsType<EmitException>(engine.Run("int x = ; x").Exception);
                Assert.Contains("CS1525", emit.Message);

                // A script that throws comes back as a RuntimeException, whose message is the
                // thrown type's full name, a colon and the original message.
                var runtime = Assert.IsType<RuntimeException>(engine.Run("throw new System.InvalidOperationException(\"boom\");").Exception);
                Assert.Equal("System.InvalidOperationException: boom", runtime.Message);
                engine.Dispose();
            }
        }
    }
}
