/*
 * Holds the alias strings that label C++ declarations and groups the finer-grained ones into
 * lists. Ten aliases are public constants. The rest are private and reachable only through
 * UsingAliases, FieldAliases, MethodAliases and MacroAliases, which CDTSyntaxTreeBuilder combines
 * into its move and rename restriction lists.
 */
using System;
using System.Collections.Generic;

namespace Codice.CM.SemanticMerge
{
    public static class CPlusPlusDeclarationAlias
    {
        public const string Union = "union";
        public const string Struct = "struct";
        public const string Class = "class";
        public const string Namespace = "namespace";
        public const string Typedef = "typedef";
        public const string Enum = "enum";
        public const string Operator = "operator";
        public const string ASM = "assembly declaration";
        public const string LinkageSpecification = "linkage specification";
        public const string IncludeDirective = "include";

        /// <summary>
        /// These constants are private, so outside code sees them only through the grouped lists
        /// below.
        /// </summary>
        const string Using = "using";
        const string UsingDeclaration = "using declaration";
        const string Field = "field";
        const string Variable = "var";
        const string Constructor = "constructor";
        const string Destructor = "destructor";
        const string Function = "function";
        const string ConversionOperator = "conversion operator";
        const string MacroExpansion = "macro expansion";
        const string DefineDirective = "define";
        const string UndefDirective = "undef";
        const string LineDirective = "line";
        const string WarnDirective = "warning";
        const string ErrorDirective = "error";
        const string PragmaDirective = "pragma";
        /// <summary>
        /// The six conditional-inclusion aliases share the prefix "conditional inclusion: "
        /// followed by the directive name.
        /// </summary>
        const string IfDirective = "conditional inclusion: if";
        const string IfndefDirective = "conditional inclusion: ifndef";
        const string IfdefDirective = "conditional inclusion: ifdef";
        const string ElifDirective = "conditional inclusion: elif";
        const string ElseDirective = "conditional inclusion: else";
        const string EndifDirective = "conditional inclusion: endif";

        /// <summary>
        /// Holds two entries each; CDTSyntaxTreeBuilder puts both using forms in its move and
        /// rename lists, but the field forms only in the move list.
        /// </summary>
        public static readonly List<string> UsingAliases = new List<string> { Using, UsingDeclaration };
        public static readonly List<string> FieldAliases = new List<string> { Field, Variable };
        /// <summary>
        /// CDTSyntaxTreeBuilder's move and rename lists don't include MethodAliases, so these four
        /// kinds appear in neither.
        /// </summary>
        public static readonly List<string> MethodAliases = new List<string> 
        { 
            Constructor, 
            Destructor, 
            Function, 
            ConversionOperator 
        };
        /// <summary>
        /// Holds all 13 preprocessor-related aliases, including macro expansion;
        /// CDTSyntaxTreeBuilder adds the whole list to both of its restriction lists.
        /// </summary>
        public static readonly List<string> MacroAliases = new List<string> 
        { 
            MacroExpansion,
            DefineDirective,
            UndefDirective,
            LineDirective,
            WarnDirective,
            ErrorDirective,
            PragmaDirective,
            IfDirective,
            IfndefDirective,
            IfdefDirective,
            ElifDirective,
            ElseDirective,
            EndifDirective
        };
    }
}
