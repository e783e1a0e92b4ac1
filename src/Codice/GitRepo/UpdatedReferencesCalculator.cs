/*
 * Turns the ref update commands of a git push into the lists the import needs, plus one result per
 * command. Refs under refs/heads/ go to the head lists and refs under refs/tags/ to the tag lists,
 * each as a PktRef for reading the pack and a ForeignReference with the short name and new SHA.
 * Any other ref gets a failed result, and accepted refs are marked Ok before any import runs.
 */
using System.Collections.Generic;

using LibGit2Sharp;

using Codice.Foreign;


namespace Codice.GitRepo
{
    static class UpdatedReferencesCalculator
    {
        internal static UpdatedReferences CalculateUpdatedReferences(
            IEnumerable<PktCommand> commands)
        {
            UpdatedReferences result = new UpdatedReferences();

            foreach (PktCommand command in commands)
            {
                // For example refs/heads/main goes to heads, refs/tags/v1 to tags, and
                // refs/notes/x gets a failed result; results keep the input order.
                if (IsHeadReference(command.Refname))
                {
                    ProcessHeadCommand(command, result);
                    continue;
                }

                if (IsTagReference(command.Refname))
                {
                    ProcessTagCommand(command, result);
                    continue;
                }

                result.ResultCommands.Add(
                    BuildNotSupportedReferenceCommandResult(command.Refname));
            }

            return result; 
        }

        static bool IsHeadReference(string refName)
        {
            return refName.StartsWith("refs/heads/");
        }

        static bool IsTagReference(string refName)
        {
            return refName.StartsWith("refs/tags/");
        }

        static void ProcessTagCommand(
            PktCommand command, UpdatedReferences result)
        {
            result.Tags.Add(PktRefBuilder.CreatePktRef(
                command.New, command.Refname));

            result.TagsRefs.Add(new ForeignReference(
                ReferenceMapper.GetTagName(command.Refname), command.New.Sha));

            result.ResultCommands.Add(BuildOkCommandResult(command.Refname));
        }

        static void ProcessHeadCommand(
            PktCommand command, UpdatedReferences result)
        {
            result.Heads.Add(PktRefBuilder.CreatePktRef(
                command.New, command.Refname));

            result.HeadsRefs.Add(new ForeignReference(
                ReferenceMapper.GetHeadName(command.Refname), command.New.Sha));

            result.ResultCommands.Add(BuildOkCommandResult(command.Refname));
        }

        static CommandResult BuildOkCommandResult(string refName)
        {
            return new CommandResult()
            {
                Ok = true,
                Refname = refName
            };
        }

        static CommandResult BuildNotSupportedReferenceCommandResult(string refName)
        {
            return new CommandResult()
            {
                Ok = false,
                Error = string.Format("The reference {0} is not supported", refName),
                Refname = refName
            };
        }

        /// <summary>
        /// ResultCommands has one entry per input command. The head and tag lists hold only
        /// supported refs, with PktRef and ForeignReference entries paired by index.
        /// </summary>
        internal class UpdatedReferences
        {
            internal List<CommandResult> ResultCommands = new List<CommandResult>();
            internal List<ForeignReference> HeadsRefs = new List<ForeignReference>();
            internal List<ForeignReference> TagsRefs = new List<ForeignReference>();
            internal List<PktRef> Heads = new List<PktRef>();
            internal List<PktRef> Tags = new List<PktRef>();
        }
    }
}
