/*
 * Holds immutable script-compilation settings built in one constructor call. Every parameter has a
 * default (Script kind, latest language version, Debug optimization), and null reference or using
 * lists become empty immutable arrays, so the array properties are never default-valued.
 */
using System.Collections.Generic;
using System.Collections.Immutable;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;

namespace Innovation.Script
{
    // 编译选项（适配/兜底层）。
    public class ScriptOptions
    {
        public SourceCodeKind SourceCodeKind { get; private set; }
        public LanguageVersion LanguageVersion { get; private set; }
        public OptimizationLevel OptimizationLevel { get; private set; }
        public ImmutableArray<AssemblyReference> References { get; private set; }
        public ImmutableArray<string> Usings { get; private set; }

        /// <summary>
        /// Shared instance built with every constructor default; its setter is private, so only
        /// this class can replace it.
        /// </summary>
        public static ScriptOptions Default { get; private set; } = new ScriptOptions();

        public ScriptOptions(
            SourceCodeKind sourceCodeKind = SourceCodeKind.Script,
            LanguageVersion languageVersion = LanguageVersion.Latest,
            OptimizationLevel optimizationLevel = OptimizationLevel.Debug,
            IEnumerable<AssemblyReference> references = null,
            IEnumerable<string> usings = null)
        {
            SourceCodeKind = sourceCodeKind;
            LanguageVersion = languageVersion;
            OptimizationLevel = optimizationLevel;
            // The input sequence is copied into an ImmutableArray, so later changes to the
            // caller's collection do not affect these options.
            References = references != null ? references.ToImmutableArray() : ImmutableArray<AssemblyReference>.Empty;
            Usings = usings != null ? usings.ToImmutableArray() : ImmutableArray<string>.Empty;
        }
    }
}
