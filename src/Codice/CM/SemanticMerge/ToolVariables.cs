/*
 * Substitutes named values into an external tool command line. Variables are written as @name or
 * #name: every # in the text is first turned into @, then each stored pair replaces its @name
 * occurrences.
 */
using System;
using System.Collections;


namespace Codice.CM.SemanticMerge
{
    public abstract class ToolVariables
    {
        public abstract void AddPair(string Var, string Value);
        public abstract string ReplaceVars(string s);
    }

    public class DiffVariables : ToolVariables
    {
        public const string SOURCE = "sourcefile";
        public const string DESTINATION = "destinationfile";
        public const string SOURCESYMBOLIC = "sourcesymbolic";
        public const string DESTINATIONSYMBOLIC = "destinationsymbolic";
        public const string FILETYPE = "filetype";
        public const string COMPARATIONMETHOD = "comparationmethod";
        public const string DEFAULTENCODING = "fileencoding";

        /// <summary>
        /// Hashtable.Add throws ArgumentException for a key already added, so each variable can be
        /// set only once per instance.
        /// </summary>
        public override void AddPair(string Var, string Value)
        {
            mValues.Add(Var, Value);
        }

        public override string ReplaceVars(string s)
        {
            string replaceResult = GetExternalToolCommand(s);

            foreach (string key in mValues.Keys)
                replaceResult = replaceResult.Replace(
                    "@" + key,
                    (string)mValues[key]);
            return replaceResult;
        }

        static string GetExternalToolCommand(string command)
        {
            return command.Replace('#', '@');
        }

        Hashtable mValues = new Hashtable();
    }

    public class MergeVariables : DiffVariables
    {
        public const string BASE = "basefile";
        public const string OUTPUT = "output";
        public const string BASESYMBOLIC = "basesymbolic";
        public const string BASEHASH = "basehash";
        public const string RESULTENCODING = "resultencoding";

        public override string ReplaceVars(string s)
        {
            string replaceResult = base.ReplaceVars(s);
            return RemoveResultEncodingVarIfNeeded(replaceResult);
        }

        string RemoveResultEncodingVarIfNeeded(string command) 
        {
            string shortenVariable = string.Format("-re=\"@{0}\"", RESULTENCODING);
            return command.Replace(shortenVariable, string.Empty);
        }
    }
}
