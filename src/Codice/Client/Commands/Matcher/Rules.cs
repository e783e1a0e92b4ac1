/*
 * Holds the rules RuleExtractor produces, grouped by kind: full paths, names, extensions and
 * directory names sit in dictionaries used as sets, while starts-with paths, ends-with paths,
 * contains fragments and regexes sit in lists. Every add skips duplicates, using the path comparer
 * for strings and pattern text for regexes. The starts-with and ends-with lists are also built
 * lazily into DistributedStartWithRules and DistributedEndsWithRules objects, which stay cached
 * until a new rule of that kind arrives. AddRules merges another set into this one under the same
 * duplicate checks.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Text.RegularExpressions;


namespace Codice.Client.Commands.Matcher
{
   internal class Rules
   {
      /// <summary>
      /// The comparer keys all four dictionaries and drives the list duplicate checks; the
      /// comparison is used for the StartsWith tests here and is passed on to the distributed rule
      /// builders.
      /// </summary>
      internal Rules(
         IEqualityComparer<string> pathComparer,
         StringComparison pathComparison)
      {
         mPathComparer = pathComparer;
         mPathComparison = pathComparison;

         mExtensions = new Dictionary<string, object>(pathComparer);
         mNames = new Dictionary<string, object>(pathComparer);
         mFullPaths = new Dictionary<string, object>(pathComparer);
         mDirectoriesContentByName = new Dictionary<string, object>(pathComparer);

         mStartsWithPaths = new List<string>();
         mEndsWithPaths = new List<string>();
         mExpressions = new List<Regex>();
         mContainsFragments = new List<string>();
      }

      internal Dictionary<string, object> Extensions
      {
         get { return mExtensions; }
      }

      internal Dictionary<string, object> Names
      {
         get { return mNames; }
      }

      internal Dictionary<string, object> FullPaths
      {
         get { return mFullPaths; }
      }

      internal IList<Regex> Expressions
      {
         get { return mExpressions; }
      }

      internal Dictionary<string, object> DirectoriesContentByName
      {
         get { return mDirectoriesContentByName; }
      }

      internal bool ContainsEverythingRule
      {
         get { return mbContainsEverythingRule; }
      }

      internal List<string> ContainsFragments
      {
         get { return mContainsFragments; }
      }

      /// <summary>
      /// True only when no rule of any kind, including the everything flag, has been added;
      /// AddRules uses it to skip an empty set.
      /// </summary>
      internal bool IsEmpty
      {
         get
         {
            return (mFullPaths.Count == 0) &&
                   (mNames.Count == 0) &&
                   (mExtensions.Count == 0) &&
                   (mExpressions.Count == 0) &&
                   (mDirectoriesContentByName.Count == 0) &&
                   (mStartsWithPaths.Count == 0) &&
                   (mEndsWithPaths.Count == 0) && 
                   !mbContainsEverythingRule &&
                   (mContainsFragments.Count == 0);
         }
      }

      // this is a quick path to check a file:
      // if the file matches criteria, do not check all the patterns
      // since it won't change the result anyway :-)
      internal bool HasPathIndependentRules
      {
         get
         {
            // Full-path, starts-with and directory-contents rules do not count here.
            return mbContainsEverythingRule ||
                   mExpressions.Count > 0 ||
                   mContainsFragments.Count > 0 ||
                   mExtensions.Count > 0 ||
                   mNames.Count > 0 ||
                   mEndsWithPaths.Count > 0;
         }
      }

      public StringComparison PathComparison
      {
         get { return mPathComparison; }
      }

      /// <summary>
      /// Built on the first request from the current starts-with list and then cached;
      /// AddStartsWithRule and AddRules clear the cache so the next call rebuilds it.
      /// </summary>
      internal DistributedStartWithRules GetDistributedStartsWithPaths()
      {
         if (mDistributedStartsWithPaths == null)
            mDistributedStartsWithPaths = DistributedStartWithRules.Build(
                mStartsWithPaths, mPathComparer, mPathComparison);

         return mDistributedStartsWithPaths;
      }

      /// <summary>
      /// Same lazy build and reset as the starts-with version, over the ends-with list.
      /// </summary>
      internal DistributedEndsWithRules GetDistributedEndsWithPaths()
      {
         if (mDistributedEndsWithPaths == null)
            mDistributedEndsWithPaths = DistributedEndsWithRules.Build(
                mEndsWithPaths, mPathComparer, mPathComparison);

         return mDistributedEndsWithPaths;
      }

      /// <summary>
      /// Gives the path a trailing '/' and reports whether any full-path rule, or any starts-with
      /// rule other than the path itself, lies under it; 'src' becomes 'src/', so full path
      /// 'src/lib' gives true while starts-with 'src/' is skipped by the ordinal == test, and a
      /// null or empty path becomes '/'.
      /// </summary>
      internal bool HasPathRulesStartingWith(string path)
      {
         path = GetDirectoryPath(path);

         foreach (string fullPath in mFullPaths.Keys)
         {
            if (fullPath.StartsWith(path, mPathComparison))
               return true;
         }

         foreach (string startWithPath in mStartsWithPaths)
         {
            if (startWithPath == path)
               continue;

            if (startWithPath.StartsWith(path, mPathComparison))
               return true;
         }

         return false;
      }

      /// <summary>
      /// Merges under the same duplicate checks as single adds; the everything flag is OR-ed in,
      /// and each cached distributed set is dropped only if the incoming set brought rules of that
      /// kind.
      /// </summary>
      internal void AddRules(Rules rules)
      {
         if (rules.IsEmpty)
            return;

         mbContainsEverythingRule |= rules.mbContainsEverythingRule;

         AddNonDuplicatedRules(rules.mFullPaths, mFullPaths);
         AddNonDuplicatedRules(rules.mNames, mNames);
         AddNonDuplicatedRules(rules.mExtensions, mExtensions);
         AddNonDuplicatedRules(rules.mStartsWithPaths, mStartsWithPaths);
         AddNonDuplicatedRules(rules.mEndsWithPaths, mEndsWithPaths);
         AddNonDuplicatedRules(rules.mDirectoriesContentByName, mDirectoriesContentByName);
         AddNonDuplicatedRules(rules.mExpressions, mExpressions);
         AddNonDuplicatedRules(rules.mContainsFragments, mContainsFragments);

         if (rules.mEndsWithPaths.Count > 0)
            mDistributedEndsWithPaths = null;

         if (rules.mStartsWithPaths.Count > 0)
            mDistributedStartsWithPaths = null;
      }

      internal void AddEverythingRule()
      {
         mbContainsEverythingRule = true;
      }

      internal void AddFullPathRule(string path)
      {
         AddNonDuplicatedRule(path, mFullPaths);
      }

      internal void AddNameRule(string name)
      {
         AddNonDuplicatedRule(name, mNames);
      }

      internal void AddExtensionRule(string extension)
      {
         AddNonDuplicatedRule(extension, mExtensions);
      }

      internal void AddDirectoryContentByNameRule(string name)
      {
         AddNonDuplicatedRule(name, mDirectoriesContentByName);
      }

      internal void AddStartsWithRule(string rule)
      {
         AddNonDuplicatedRule(rule, mStartsWithPaths);
         mDistributedStartsWithPaths = null;
      }
                                              
      internal void AddEndsWithRule(string rule)
      {
         AddNonDuplicatedRule(rule, mEndsWithPaths);
         mDistributedEndsWithPaths = null;
      }

      internal void AddRegexRule(Regex exp)
      {
         AddNonDuplicatedRule(exp, mExpressions);
      }

      internal void AddContainsRule(string rule)
      {
         AddNonDuplicatedRule(rule, mContainsFragments);
      }

      /// <summary>
      /// Only the keys matter and every value is null; the lookup uses the comparer given to the
      /// constructor.
      /// </summary>
      void AddNonDuplicatedRule(
         string rule, Dictionary<string, object> rules)
      {
         if (rules.ContainsKey(rule))
            return;

         rules.Add(rule, null);
      }

      /// <summary>
      /// Linear scan with the path comparer, so adding n rules costs O(n²) comparisons, and the
      /// order of first insertion is kept.
      /// </summary>
      void AddNonDuplicatedRule(string rule, IList<string> rules)
      {
         foreach (string candidate in rules)
         {
            if (mPathComparer.Equals(candidate, rule))
               return;
         }

         rules.Add(rule);
      }

      /// <summary>
      /// Two regexes count as the same when their pattern text matches ordinally; options such as
      /// IgnoreCase are not compared.
      /// </summary>
      void AddNonDuplicatedRule(Regex rule, IList<Regex> rules)
      {
         string ruleDescription = rule.ToString();

         foreach (Regex candidate in rules)
         {
            if (candidate.ToString().Equals(ruleDescription))
               return;
         }

         rules.Add(rule);
      }


      void AddNonDuplicatedRules(
          Dictionary<string, object> rulesToAdd,
          Dictionary<string, object> rules)
      {
         foreach (string ruleToAdd in rulesToAdd.Keys)
            AddNonDuplicatedRule(ruleToAdd, rules);
      }

      void AddNonDuplicatedRules(IList<string> rulesToAdd, IList<string> rules)
      {
         foreach (string ruleToAdd in rulesToAdd)
            AddNonDuplicatedRule(ruleToAdd, rules);
      }

      void AddNonDuplicatedRules(IList<Regex> rulesToAdd, IList<Regex> rules)
      {
         foreach (Regex ruleToAdd in rulesToAdd)
            AddNonDuplicatedRule(ruleToAdd, rules);
      }

       /// <summary>
       /// Null or empty gives '/', and otherwise a trailing '/' is ensured, so 'a' gives 'a/' and
       /// 'a/' stays as it is.
       /// </summary>
       static string GetDirectoryPath(string path)
       {
           if (string.IsNullOrEmpty(path))
               return '/'.ToString();

           if (path[path.Length - 1] == '/')
               return path;

           return path + '/';
       }

      Dictionary<string, object> mExtensions;
      Dictionary<string, object> mNames;
      Dictionary<string, object> mFullPaths;
      Dictionary<string, object> mDirectoriesContentByName;

      List<string> mStartsWithPaths;
      List<string> mEndsWithPaths;
      IList<Regex> mExpressions;
      List<string> mContainsFragments;

      /// <summary>
      /// Cached built forms of the two lists; null means the next getter call rebuilds them.
      /// </summary>
      DistributedStartWithRules mDistributedStartsWithPaths;
      DistributedEndsWithRules mDistributedEndsWithPaths;

      bool mbContainsEverythingRule;

      IEqualityComparer<string> mPathComparer;
      StringComparison mPathComparison;
   }
}
