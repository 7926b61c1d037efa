/*
 * Compiles a C# syntax tree with Roslyn into an in-memory assembly, loads it through an
 * AssemblyResolver and runs its entry point. The constructor registers each referenced assembly so
 * the script's dependencies resolve at load time. Compile errors are thrown as EmitException,
 * while failures inside the script come back in the ExecutionResult.
 */
namespace Innovation.Script
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Reflection;
    using Microsoft.CodeAnalysis;
    using Microsoft.CodeAnalysis.CSharp;

    /// <summary>
    /// 编译并运行脚本
    /// </summary>
    internal class ScriptExecutor : IDisposable
    {
        private ScriptOptions m_options;
        private AssemblyResolver m_resolver;

        public ScriptExecutor(ScriptOptions options)
        {
            m_options = options;
            m_resolver = AssemblyResolver.Create();
            foreach (var reference in options.References)
            {
                // A reference that yields no assembly is skipped instead of being registered.
                var assembly = m_resolver.LoadFromReference(reference);
                if (assembly != null)
                {
                    m_resolver.RegisterDependency(assembly);
                }
            }
        }

        public ExecutionResult Execute(CSharpSyntaxTree syntaxTree)
        {
            var compilation = CreateCompilation(syntaxTree);
            byte[] bytes;
            using (var stream = new MemoryStream())
            {
                var emit = compilation.Emit(stream);
                if (!emit.Success)
                {
                    // Emit diagnostics are thrown rather than returned, so callers must catch
                    // EmitException separately from runtime failures.
                    throw new EmitException(emit.Diagnostics);
                }
                bytes = stream.ToArray();
            }

            var assembly = m_resolver.LoadFromBytes(bytes);
            var entryPoint = compilation.GetEntryPoint(default);
            // Without an entry point nothing runs, and the result holds the loaded assembly and
            // its bytes with no value and no error.
            if (entryPoint == null)
            {
                return new ExecutionResult(null, assembly, bytes, null);
            }

            var type = assembly.GetType(entryPoint.ContainingType.MetadataName, true);
            var method = type.GetMethod(entryPoint.MetadataName, BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);
            object returnValue;
            try
            {
                // A script's entry takes the submission array and returns a Task of its value.
                var task = method.Invoke(null, new object[] { new object[2] }) as System.Threading.Tasks.Task;
                // GetResult blocks until the task completes and rethrows its exception, which the
                // catch blocks below wrap in a RuntimeException.
                task.GetAwaiter().GetResult();
                // The task's generic type is only known at runtime, so Result is read by
                // reflection.
                returnValue = task.GetType().GetProperty("Result").GetValue(task);
            }
            catch (TargetInvocationException e)
            {
                // Invoke wraps whatever the entry point throws, and unwrapping gives back the
                // script's own exception.
                return new ExecutionResult(null, assembly, bytes, new RuntimeException(e.InnerException ?? e));
            }
            catch (Exception e)
            {
                return new ExecutionResult(null, assembly, bytes, new RuntimeException(e));
            }
            return new ExecutionResult(returnValue, assembly, bytes, null);
        }

        private CSharpCompilation CreateCompilation(CSharpSyntaxTree syntaxTree)
        {
            var references = new List<MetadataReference>();
            foreach (var assembly in AppDomain.CurrentDomain.GetAssemblies())
            {
                // Dynamic and in-memory assemblies have no file location to reference, so they are
                // left out.
                if (!assembly.IsDynamic && !string.IsNullOrEmpty(assembly.Location))
                {
                    references.Add(MetadataReference.CreateFromFile(assembly.Location));
                }
            }
            foreach (var reference in m_options.References)
            {
                references.Add(reference.MetadataReference);
            }

            // The "N" format gives 32 hex digits with no dashes, so each compilation gets a fresh
            // assembly name.
            string name = "Script" + Guid.NewGuid().ToString("N");
            // Only script-kind trees get the configured usings; regular code is compiled as a
            // plain library without them.
            if (syntaxTree.Options.Kind == SourceCodeKind.Script)
            {
                var options = new CSharpCompilationOptions(OutputKind.DynamicallyLinkedLibrary,
                    usings: m_options.Usings, optimizationLevel: m_options.OptimizationLevel);
                return CSharpCompilation.CreateScriptCompilation(name, syntaxTree, references, options, returnType: typeof(object));
            }
            return CSharpCompilation.Create(name, new[] { syntaxTree }, references,
                new CSharpCompilationOptions(OutputKind.DynamicallyLinkedLibrary, optimizationLevel: m_options.OptimizationLevel));
        }

        public void Dispose()
        {
            var resolver = m_resolver;
            // Clearing the field before disposing makes a second Dispose a no-op.
            m_resolver = null;
            if (resolver != null)
            {
                resolver.Dispose();
            }
        }
    }
}
