/*
 * Holds the lower-case alias names of PHP declarations and groups them into four lists:
 * include-like statements, field-like ones, methods and directives. Only use, namespace, interface
 * and class are public on their own; the rest are reachable only through the lists.
 * PHPSyntaxTreeBuilder combines these into the aliases that may not be moved or renamed.
 */
using System.Collections.Generic;

namespace Codice.CM.SemanticMerge
{
    public static class PHPDeclarationAlias
    {
        /// <summary>
        /// The PHP builder adds Use and Namespace one at a time. Interface and Class belong to no
        /// list here.
        /// </summary>
        public const string Use = "use";
        public const string Namespace = "namespace";

        public const string Interface = "interface";
        public const string Class = "class";

        const string Constant = "constant";
        const string Assign = "assign";
        const string Global = "global";
        const string Concat = "concat";
        const string Properties = "properties";

        const string Include = "include";
        const string IncludeOne = "include_once";
        const string Require = "require";
        const string RequireOnce = "require_once";

        const string PrintDirective = "print";
        const string DieDirective = "die";
        const string EchoDirective = "echo";
        const string ExitDirective = "exit";
        const string UnsetDirective = "unset";
        const string HaltCompilerDirective = "halt_compiler";
        const string CallFunctionDirective = "call_function";
        const string CallStaticDirective = "call_static";
        const string LabelDirective = "label";
        const string GoToDirective = "goto";
        const string TernaryDirective = "ternary";
        const string InlineTextDirective = "inline_text";

        const string IfDirective = "if";
        const string ForDirective = "for";
        const string ForEachDirective = "foreach";
        const string SwitchDirective = "switch";
        const string DoDirective = "do";
        const string WhileDirective = "while";
        const string TryDirective = "try";
        const string CatchDirective = "catch";
        const string FinallyDirective = "finally";

        const string Method = "method";
        const string Function = "function";

        /// <summary>
        /// Four include forms: the plain and once-only variants of include and require.
        /// </summary>
        public static readonly List<string> IncludeAliases = new List<string>() { Include, IncludeOne,
            Require, RequireOnce };
        public static readonly List<string> FieldAliases = new List<string>() { Constant, Assign,
            Global, Concat, Properties};
        /// <summary>
        /// Method and function aliases. The PHP builder puts these in neither restricted list.
        /// </summary>
        public static readonly List<string> MethodAliases = new List<string>() {
            Method, Function };

        /// <summary>
        /// Twenty-one aliases covering output and exit statements, calls, jumps, inline text and
        /// every control-flow statement. The PHP builder adds all of them to both the move list and
        /// the rename list.
        /// </summary>
        public static readonly List<string> DirectiveAliases = new List<string>() { PrintDirective, DieDirective,
            EchoDirective, ExitDirective, UnsetDirective, HaltCompilerDirective, CallFunctionDirective,
            CallStaticDirective, LabelDirective, GoToDirective, TernaryDirective, InlineTextDirective, IfDirective,
            ForDirective, ForEachDirective, SwitchDirective, DoDirective, WhileDirective, TryDirective,
            CatchDirective, FinallyDirective};
    }
}
