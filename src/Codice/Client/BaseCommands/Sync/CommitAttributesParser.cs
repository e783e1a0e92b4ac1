/*
 * Turns the author and committer data of a Git commit into one pipe-separated string and back
 * again, so the data can be stored as text and restored later. ToString and Parse use the same
 * order of eight fields.
 */
using System;
using System.Text;

using Codice.Foreign;

namespace Codice.Client.BaseCommands.Sync
{
    internal static class CommitAttributesParser
    {
        /// <summary>
        /// Field order: author name, email, timestamp ticks and offset ticks, then the same four
        /// for the committer. Clock ticks and offset are stored apart so the original offset
        /// survives; +02:00, for example, is written as 72000000000.
        /// </summary>
        internal static string ToString(GitCommit commit)
        {
            StringBuilder attributeString = new StringBuilder();

            attributeString.Append(commit.AuthorInfo.Name);
            attributeString.Append(SEPARATOR);

            attributeString.Append(commit.AuthorInfo.Email);
            attributeString.Append(SEPARATOR);

            attributeString.Append(commit.AuthorInfo.Timestamp.Ticks);
            attributeString.Append(SEPARATOR);
            attributeString.Append(commit.AuthorInfo.Timestamp.Offset.Ticks);
            attributeString.Append(SEPARATOR);

            attributeString.Append(commit.CommitterInfo.Name);
            attributeString.Append(SEPARATOR);

            attributeString.Append(commit.CommitterInfo.Email);
            attributeString.Append(SEPARATOR);

            attributeString.Append(commit.CommitterInfo.Timestamp.Ticks);
            attributeString.Append(SEPARATOR);
            attributeString.Append(commit.CommitterInfo.Timestamp.Offset.Ticks);

            return attributeString.ToString();
        }

        internal static void Parse(string data, GitCommit commit)
        {
            string[] attributes = data.Split(SEPARATOR);

            // Data that does not split into exactly eight parts is ignored, and the commit is left
            // unchanged.
            if (attributes.Length != 8)
                return;

            commit.SetAuthorInfo(attributes[0], attributes[1],
                ParseDateTimeOffset(attributes[2], attributes[3]));

            commit.SetCommitterInfo(attributes[4], attributes[5],
                ParseDateTimeOffset(attributes[6], attributes[7]));
        }

        static DateTimeOffset ParseDateTimeOffset(string dateTimeTicks, string offsetTicks)
        {
            // Rebuilds the value from its clock ticks and offset ticks. Text that is not numeric
            // makes long.Parse throw.
            return new DateTimeOffset(long.Parse(dateTimeTicks), new TimeSpan(long.Parse(offsetTicks)));
        }

        const char SEPARATOR = '|';
    }
}
