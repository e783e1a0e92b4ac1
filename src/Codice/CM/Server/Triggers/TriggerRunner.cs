/*
 * Runs the triggers attached to one server operation and turns their failures into exceptions.
 * ExecuteServerSideTriggers orders the triggers by position and drops those whose filter misses
 * the block or that the caller may not run. It passes each remaining trigger to Run, which expands
 * the trigger variables, starts the process and reduces the outcome to null or an error text.
 * MatchesFilter makes its choice through GetInputPath and MatchesAny.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Text;
using System.Text.RegularExpressions;

using Codice.CM.Common;
using Codice.LogWrapper;

namespace Codice.CM.Server.Triggers
{
    /// <summary>
    /// Runs the triggers of one operation in position order. A failing before-trigger stops the
    /// operation with CmBeforeTriggerException; failing after-triggers are all run and then
    /// reported with CmAfterTriggerException.
    /// </summary>
    public static class TriggerRunner
    {
        /// <summary>
        /// Server runs every matching trigger; Cloud skips any trigger whose path is not a web
        /// trigger.
        /// </summary>
        public enum RunBy
        {
            Server,
            Cloud
        }

        public static void ExecuteServerSideTriggers(
            EnumTriggerEventType eventType,
            TriggerInfo[] triggers,
            TriggerExecutionBlock block,
            RunBy runBy)
        {
            if (triggers == null || triggers.Length == 0)
                return;

            // Sorts a copy, leaving the caller's array as it was; List.Sort is not stable, so
            // triggers sharing a Position may run in either order.
            List<TriggerInfo> sorted = new List<TriggerInfo>(triggers);
            sorted.Sort((a, b) => a.Position.CompareTo(b.Position));

            // Gets one line per failed after-trigger, so all of them run before a single exception
            // reports them.
            StringBuilder afterErrors = new StringBuilder();

            foreach (TriggerInfo trigger in sorted)
            {
                if (!MatchesFilter(trigger.Filter, block))
                    continue;

                // The cloud runs web triggers only.
                if (runBy == RunBy.Cloud && !TriggerProcess.IsWebTrigger(trigger.Path))
                    continue;

                string error = Run(trigger, block);

                if (error == null)
                    continue;

                // A before-trigger failure throws at once, so later triggers in the sorted list do
                // not run.
                if (eventType == EnumTriggerEventType.before)
                {
                    CmBeforeTriggerException ex = new CmBeforeTriggerException(
                        "BEFORE_TRIGGER_FAILED", trigger.Name, error);
                    ex.SetDefaultMessage(error);
                    throw ex;
                }

                afterErrors.AppendLine(error);
            }

            if (afterErrors.Length == 0)
                return;

            CmAfterTriggerException afterEx = new CmAfterTriggerException(
                "AFTER_TRIGGER_FAILED", afterErrors.ToString());
            // The exception argument keeps the text with its trailing new line, while the default
            // message is trimmed, so failures "A" and "B" give "A\nB".
            afterEx.SetDefaultMessage(afterErrors.ToString().Trim());
            throw afterEx;
        }

        /// <summary>
        /// Returns null when the trigger ran well, else the text that tells what failed.
        /// </summary>
        static string Run(TriggerInfo trigger, TriggerExecutionBlock block)
        {
            string command = ReplaceTriggerVariables(trigger.Path, block.TriggerVariables);

            TriggerProcess process = new TriggerProcess();

            try
            {
                process.Run(command, block.Variables, block.Input);
            }
            catch (Exception e)
            {
                // A process that cannot start counts as a failed trigger rather than ending the
                // loop.
                mLog.ErrorFormat("Trigger '{0}' ({1}) could not run: {2}",
                    trigger.Name, command, e.Message);
                return string.Format("Trigger '{0}' could not run: {1}", trigger.Name, e.Message);
            }

            mLog.DebugFormat("Trigger '{0}' ({1}) exited with {2}",
                trigger.Name, command, process.ExitCode);

            // Only exit code 0 succeeds; exit code 1 with output "denied" gives "Trigger 'x'
            // failed (exit code 1): denied".
            if (process.ExitCode == 0)
                return null;

            return string.Format("Trigger '{0}' failed (exit code {1}): {2}",
                trigger.Name, process.ExitCode, process.Output);
        }

        static string ReplaceTriggerVariables(
            string command, Dictionary<string, string> triggerVariables)
        {
            if (string.IsNullOrEmpty(command))
                return command;

            foreach (KeyValuePair<string, string> variable in triggerVariables)
            {
                // string.Replace throws on an empty search string, so empty keys are skipped; a
                // null value erases its key from the command.
                if (string.IsNullOrEmpty(variable.Key))
                    continue;

                command = command.Replace(variable.Key, variable.Value ?? string.Empty);
            }

            return command;
        }

        /// <summary>
        /// The filter holds wildcards (* and ?), several separated by commas. It is matched
        /// against the object name of the operation, or, when the operation names no object,
        /// against the paths of its input lines.
        /// </summary>
        static bool MatchesFilter(string filter, TriggerExecutionBlock block)
        {
            // An empty filter or a lone "*" matches without building any regex.
            if (string.IsNullOrEmpty(filter) || filter.Trim() == "*")
                return true;

            // With an object name, only that name is tested and the input lines are ignored.
            if (!string.IsNullOrEmpty(block.ObjectName))
                return MatchesAny(filter, block.ObjectName);

            // Non-string lines are skipped; if no line matches, the result is false.
            foreach (object line in block.Input)
            {
                string text = line as string;
                if (text == null)
                    continue;

                if (MatchesAny(filter, GetInputPath(text)))
                    return true;
            }

            return false;
        }

        /// <summary>
        /// Input lines are "path" or "path#spec" (add), or for check-ins "ST path[ DIR][ XLINK]#spec"
        /// (PathWithStatusUtils, then FillRevInfoBlock).
        /// </summary>
        static string GetInputPath(string line)
        {
            int idx = line.IndexOf('#');
            if (idx >= 0)
                line = line.Substring(0, idx);

            // For "CH /src/a.cs DIR#cs:5", the '#' cut leaves "CH /src/a.cs DIR", dropping
            // everything up to " /" gives "/src/a.cs DIR", and the suffix strip gives "/src/a.cs".
            idx = line.IndexOf(" /");
            if (!line.StartsWith("/") && idx >= 0)
                line = line.Substring(idx + 1);

            if (line.EndsWith(" XLINK"))
                line = line.Substring(0, line.Length - " XLINK".Length);

            if (line.EndsWith(" DIR"))
                line = line.Substring(0, line.Length - " DIR".Length);

            return line;
        }

        static bool MatchesAny(string filter, string value)
        {
            foreach (string pattern in filter.Split(','))
            {
                string trimmed = pattern.Trim();
                if (trimmed.Length == 0)
                    continue;

                // Regex.Escape turns * and ? into \* and \?, which are rewritten as .* and .;
                // "*.cs" becomes "^.*\.cs$" and, ignoring case, matches "/src/A.CS".
                string regex = "^" + Regex.Escape(trimmed)
                    .Replace("\\*", ".*").Replace("\\?", ".") + "$";

                if (Regex.IsMatch(value, regex, RegexOptions.IgnoreCase))
                    return true;
            }

            return false;
        }

        static readonly ILog mLog = LogManager.GetLogger("TriggerRunner");
    }
}
