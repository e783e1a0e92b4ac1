/*
 * Text-file edits used by the groups configuration, plus the Group holder type. Each edit reads
 * the whole file into memory through BuildStreamReader and closes the reader before rewriting the
 * same path, so reading and writing never overlap. The line-based edits drop every empty line as a
 * side effect and write the result with File.WriteAllLines.
 */
using System;
using System.Collections.Generic;
using System.IO;

using Codice.CM.Common;

namespace Codice.CM.Server.UpProvider
{
    internal static class FileOperations
    {
        /// <summary>
        /// Every line equal to lineToDelete is removed, not just the first; the comparison is
        /// case-sensitive.
        /// </summary>
        internal static void DeleteLineFromFile(
            string lineToDelete,
            string file)
        {
            List<string> fileLines = new List<string>();
            using (StreamReader sr = FileOperations.BuildStreamReader(file))
            {
                string line;
                while ((line = sr.ReadLine()) != null)
                {
                    if (string.IsNullOrEmpty(line) ||
                        String.Compare(lineToDelete, line, false) == 0)
                        continue;

                    fileLines.Add(line);
                }
            }

            // The file is rewritten only after the reader is disposed. WriteAllLines ends every
            // line, the last included, with a line break.
            File.WriteAllLines(file, fileLines);
        }

        /// <summary>
        /// Each line equal to oldLine (case-sensitive) becomes newLine and empty lines are dropped.
        /// Example: lines "a:", "", "b:" with oldLine "b:" and newLine "c:x:" are written back as
        /// "a:" and "c:x:".
        /// </summary>
        internal static void ReplaceLineInFile(
            string oldLine,
            string newLine,
            string file)
        {
            List<string> fileLines = new List<string>();
            using (StreamReader sr = FileOperations.BuildStreamReader(file))
            {
                string line;
                while ((line = sr.ReadLine()) != null)
                {
                    if (string.IsNullOrEmpty(line))
                        continue;

                    if (String.Compare(line, oldLine, false) == 0)
                        fileLines.Add(newLine);
                    else
                        fileLines.Add(line);
                }
            }

            File.WriteAllLines(file, fileLines);
        }

        /// <summary>
        /// Replaces every occurrence of oldInfo anywhere in the text, even across line breaks, with
        /// an ordinal string Replace; unlike the line methods, empty lines are kept.
        /// </summary>
        internal static void ReplaceInfoInFile(
            string oldInfo,
            string newInfo,
            string fileName)
        {
            string fileContents;
            using (StreamReader sr = FileOperations.BuildStreamReader(fileName))
            {
                fileContents = sr.ReadToEnd();
            }

            // bAppend false selects FileMode.Create, which truncates, so the new text fully
            // replaces the old.
            using (StreamWriter sw =
                FileOperations.BuildStreamWriter(fileName, false))
            {
                sw.Write(fileContents.Replace(oldInfo, newInfo));
            }
        }

        internal static StreamWriter BuildStreamWriter(
            string path, bool bAppend)
        {
            // Append starts writing at the end of an existing file or creates it; Create empties
            // an existing file or creates it.
            FileMode fMode = bAppend ? FileMode.Append : FileMode.Create;
            return new StreamWriter(new FileStream(
                path, fMode, FileAccess.Write));
        }

        /// <summary>
        /// FileMode.Open throws when the file does not exist, so every reading method here needs
        /// the file to be present.
        /// </summary>
        internal static StreamReader BuildStreamReader(string path)
        {
            return new StreamReader(new FileStream(
                path, FileMode.Open, FileAccess.Read));
        }
    }

    /// <summary>
    /// Class to store the information related to every group.
    /// </summary>
    public class Group
    {
        // Construction.
        public Group(string groupName)
        {
            GroupName = groupName;
        }

        // Public properties.
        public string GroupName
        {
            get { return mGroupName; }
            set { mGroupName = value; }
        }

        /// <summary>
        /// Only a getter is exposed: callers change the list's contents, not the list itself.
        /// </summary>
        public System.Collections.ArrayList Members
        {
            get { return mMembers; }
        }

        // Private members.
        private string mGroupName;
        private System.Collections.ArrayList mMembers =
            new System.Collections.ArrayList();
    }
}
