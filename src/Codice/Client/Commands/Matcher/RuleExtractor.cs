/*
 * Turns one textual pattern into entries of a Rules object, using the plainest rule kind that
 * fits. ExtractRule tries the shapes in a fixed order: a ^...$ regular expression, a
 * match-everything pattern, an extension, then, after a lone leading or trailing '*' is widened to
 * '**', contains, starts-with and ends-with shapes, and finally an exact path or name. Each step
 * returns as soon as it adds something, so earlier shapes win. Text that PathValidator does not
 * accept as a plain name or path falls back to regexes built by PatternGenerator from the wildcard
 * text. Only '/' is read as a separator.
 */
using System;
using System.Text.RegularExpressions;


namespace Codice.Client.Commands.Matcher
{
   internal class RuleExtractor
   {
      /// <summary>
      /// PathValidator decides which pieces are plain names, paths or extensions; the case flag
      /// only affects the regex rules built here.
      /// </summary>
      internal RuleExtractor(bool matchIgnoringCase)
      {
         mPathValidator = new PathValidator();
         mbMatchIgnoringCase = matchIgnoringCase;
      }

      internal void ExtractRule(string rule, Rules rules)
      {
         if (IsRegularExpressionPatternRule(rule))
         {
            AddRuleAsRegexPatternRule(
                rule, mbMatchIgnoringCase, rules);
            return;
         }

         if (IsEverythingRule(rule))
         {
            AddEverythingRule(rules);
            return;
         }

         if (ExtractExtensionRule(rule, mPathValidator, rules))
            return;

         // Widening runs after the extension check, so '*.cs' stays an extension, while '*abc'
         // becomes '**abc' and 'abc*' becomes 'abc**' for the shapes below.
         rule = ExpandLeadingAsterisk(rule);

         rule = ExpandTrailingAsterisk(rule);

         if (ExtractContainsRule(rule, 
            mPathValidator, mbMatchIgnoringCase, rules))
            return;

         if (ExtractStartsWithRule(rule, 
            mPathValidator, mbMatchIgnoringCase, rules))
            return;

         if (ExtractEndsWithRule(rule,
            mPathValidator, mbMatchIgnoringCase, rules))
            return;

         // Reached only for patterns shorter than three characters or with no '**' at either end,
         // since each extractor above returns true once its asterisk test passes.
         ExtractMatchRule(rule, 
            mPathValidator, mbMatchIgnoringCase, rules);
      }

      /// <summary>
      /// Only text wrapped in both '^' and '$' is a raw regex; '^abc' alone falls through to the
      /// wildcard shapes.
      /// </summary>
      static bool IsRegularExpressionPatternRule(string rule)
      {
         return (rule.Length >= 2) && (rule[0] == '^') && (rule[rule.Length - 1] == '$');
      }

      /// <summary>
      /// The pattern text is compiled as it stands, so an invalid expression throws from the Regex
      /// constructor here.
      /// </summary>
      static void AddRuleAsRegexPatternRule(
          string pattern, bool bMacthIgnoringCase, Rules rules)
      {
         Regex exp = new Regex(pattern,
                               bMacthIgnoringCase ? RegexOptions.IgnoreCase : RegexOptions.None);

         rules.AddRegexRule(exp);
      }

      static bool IsEverythingRule(string rule)
      {
         switch (rule.Length)
         {
            case 1:
               return (rule[0] == '*') || (rule[0] == DIR_SEPARATOR);

            case 2:
               if (rule[0] == '*')
                  return (rule[1] == '*') || (rule[1] == DIR_SEPARATOR);

               return (rule[0] == DIR_SEPARATOR) && 
                  (rule[1] == '*');

            case 3:
               if (rule[0] == DIR_SEPARATOR)
                  return (rule[1] == '*') && 
                     (rule[2] == '*');

               if (rule[0] != '*')
                  return false;

               if (rule[1] == '*')
                  return (rule[2] == DIR_SEPARATOR);

               return (rule[1] == DIR_SEPARATOR)
                  && (rule[2] == '*');

            case 5:
               return (rule[0] == '*') && (rule[1] == '*') 
                  && (rule[2] == DIR_SEPARATOR) && (rule[3] == '*') 
                  && (rule[4] == '*');

            default:
               return false;
         }
      }

      static void AddEverythingRule(Rules rules)
      {
         rules.AddEverythingRule();
      }

      static bool ExtractExtensionRule(
         string rule, PathValidator pathValidator, Rules rules)
      {
         if (rule.Length == 1)
            return false;

         if (rule[0] == '.')
            return ExtractExtensionRule(
               rule, 0, pathValidator, rules);

         if (rule.Length < 3 || rule[0] != '*')
            return false;

         if (rule[1] == '.')
            return ExtractExtensionRule(
               rule, 1, pathValidator, rules);

         if (rule.Length < 4 || rule[1] != '*')
            return false;

         if (rule[2] == '.')
            return ExtractExtensionRule(
               rule, 2, pathValidator, rules);

         if (rule.Length < 6 || rule[2] != DIR_SEPARATOR || 
            rule[3] != '*' || rule[4] != '.')
            return false;

         return ExtractExtensionRule(
            rule, 4, pathValidator, rules);
      }

      /// <summary>
      /// Validation starts just past the dot, and the stored rule always keeps the dot, so '*.cs'
      /// and '.cs' both store '.cs'; if PathValidator rejects the extension, false lets ExtractRule
      /// try the other shapes.
      /// </summary>
      static bool ExtractExtensionRule(
         string rule, int extensionStart, 
         PathValidator pathValidator, Rules rules)
      {
         if (!pathValidator.IsValidExtension(
             rule, extensionStart + 1))
            return false;

         if (extensionStart == 0)
         {
            rules.AddExtensionRule(rule);
            return true;
         }

         rules.AddExtensionRule(
            rule.Substring(extensionStart));
         return true;
      }

      /// <summary>
      /// '*abc' becomes '**abc' so one leading star is read like two; text already starting with
      /// '**', or of length one, is returned unchanged.
      /// </summary>
      static string ExpandLeadingAsterisk(string rule)
      {
         if (rule.Length == 1)
            return rule;

         if (rule[0] != '*')
            return rule;

         if (rule[1] == '*')
            return rule;

         return '*' + rule;
      }

      /// <summary>
      /// 'abc*' becomes 'abc**'; together with the leading step, '*abc*' becomes '**abc**', a
      /// contains pattern.
      /// </summary>
      static string ExpandTrailingAsterisk(string rule)
      {
         if (rule.Length == 1)
            return rule;

         if (rule[rule.Length - 1] != '*')
            return rule;

         if (rule[rule.Length - 2] == '*')
            return rule;

         return rule + "*";
      }

      /// <summary>
      /// Handles text that both starts and ends with '**'; the minimum length of five leaves at
      /// least one character between them, and once that test passes it always returns true, using
      /// a regex when no plainer rule fits.
      /// </summary>
      static bool ExtractContainsRule(
         string rule, PathValidator pathValidator, 
         bool bMatchIgnoringCase, Rules rules)
      {
         if (rule.Length < 5)
            return false;

         if (rule[0] != '*' || rule[1] != '*' ||
             rule[rule.Length - 2] != '*' || 
             rule[rule.Length - 1] != '*')
             return false;

         // **/name/** case
         if (rule.Length > 6 && 
             rule[2] == DIR_SEPARATOR && 
             rule[rule.Length - 3] == DIR_SEPARATOR &&
             pathValidator.IsValidName(rule, 3, rule.Length - 6))
         {
             rules.AddDirectoryContentByNameRule(
                 rule.Substring(3, rule.Length - 6));
             return true;
         }
          
         // '**abc**' stores the fragment 'abc', the text between the two '**' pairs.
         if (pathValidator.IsValidPath(rule, 2, rule.Length - 4))
         {
             rules.AddContainsRule(rule.Substring(2, rule.Length - 4));
             return true;
         }

         if (rule.Length > 6 &&
             rule[2] == DIR_SEPARATOR && rule[3] == '*' &&
             pathValidator.IsValidPath(rule, 4, rule.Length - 6))
         {
             rules.AddContainsRule(rule.Substring(4, rule.Length - 6));
             return true;
         }

         // Any other middle part becomes a single wildcard regex.
         AddRuleAsRegexPatternRule(
            PatternGenerator.GetPatternFromWildCardPath(rule), 
            bMatchIgnoringCase, rules);
         return true;
      }

      /// <summary>
      /// Handles text ending in '**' that ExtractContainsRule did not take, and always returns true
      /// once the suffix test passes.
      /// </summary>
      static bool ExtractStartsWithRule(
         string rule, PathValidator pathValidator,
         bool bMatchIgnoringCase, Rules rules)
      {
         if (rule.Length < 3)
            return false;

         if (rule[rule.Length - 1] != '*' || 
             rule[rule.Length - 2] != '*')
            return false;

         if (!pathValidator.IsValidPath(rule, 0, rule.Length - 2))
         {
            int separatorIndex = rule.IndexOf(DIR_SEPARATOR, 0, rule.Length - 3);

            if (separatorIndex == -1 &&
                rule.IndexOf("**", 0, rule.Length - 2) == -1)
            {
               // hello** -> **/hello**

               rule = "**" + DIR_SEPARATOR + rule;
            }

            AddRuleAsRegexPatternRule(
               PatternGenerator.GetPatternFromWildCardPath(rule),
               bMatchIgnoringCase, rules);
            return true;
         }

         // abc/**
         if (rule[rule.Length - 3] == DIR_SEPARATOR
             && pathValidator.IsValidName(rule, 0, rule.Length - 3))
         {
             rules.AddDirectoryContentByNameRule(
                 rule.Substring(0, rule.Length - 3));
             return true;
         }

         // abc**
         if (pathValidator.IsValidName(rule, 0, rule.Length - 2))
         {
             // 'abc**' becomes the contains fragment '/abc', with the separator placed before the
             // name.
             rules.AddContainsRule(
                 DIR_SEPARATOR + rule.Substring(0, rule.Length - 2));
             return true;
         }

         rules.AddStartsWithRule(rule.Substring(0, rule.Length - 2));
         return true;
      }

      static bool ExtractEndsWithRule(
         string rule, PathValidator pathValidator,
         bool bMatchIgnoringCase, Rules rules)
      {
         if (rule.Length < 3)
            return false;

         if (rule[0] != '*' || rule[1] != '*')
            return false;

         // **/abc
         if ((rule.Length > 4) && (rule[2] == DIR_SEPARATOR)
            && pathValidator.IsValidName(rule, 3))
         {
            string ruleEndName = rule.Substring(3);

            rules.AddNameRule(ruleEndName);
            rules.AddDirectoryContentByNameRule(ruleEndName);
            return true;
         }

         // **/abc/
         if ((rule.Length > 5) && (rule[2] == DIR_SEPARATOR) &&
            (rule[rule.Length - 1] == DIR_SEPARATOR)
            && pathValidator.IsValidName(
                rule, 3, rule.Length - 4))
         {
             string ruleChildrenByName =
                 rule.Substring(3, rule.Length - 4);

             rules.AddDirectoryContentByNameRule(ruleChildrenByName);
             return true;
         }

         if (pathValidator.IsValidPath(rule, 2))
         {
            AddEndsWithPathRule(rule.Substring(2), rules);
            return true;
         }

         if (rule.Length > 5
             && rule[2] == DIR_SEPARATOR && rule[3] == '*'
             && pathValidator.IsValidPath(rule, 4))
         {
            AddEndsWithPathRule(rule.Substring(4), rules);
            return true;
         }

         AddRuleAsRegexPatternRule(
             PatternGenerator.GetPatternFromWildCardPath(rule),
             bMatchIgnoringCase, rules);

         AddRuleAsRegexPatternRule(
             PatternGenerator.GetPatternFromWildCardPath(
                 rule + DIR_SEPARATOR + "**"),
             bMatchIgnoringCase, rules);

         return true;
      }

      /// <summary>
      /// Stores a contains fragment with '/' ensured on both sides, plus the text itself as an
      /// ends-with rule unless it already ends in '/'; '/a/b' gives fragment '/a/b/' and ends-with
      /// '/a/b', while 'a/b/' gives only '/a/b/'. The text must be non-empty, because the first and
      /// last characters are read.
      /// </summary>
      static void AddEndsWithPathRule(
          string cleanEndWithPathRule, Rules rules)
      {
         if (cleanEndWithPathRule[cleanEndWithPathRule.Length - 1] == DIR_SEPARATOR)
         {
            rules.AddContainsRule(
                cleanEndWithPathRule[0] == DIR_SEPARATOR ?
                    cleanEndWithPathRule : DIR_SEPARATOR + cleanEndWithPathRule);
            return;
         }

         rules.AddContainsRule(
             cleanEndWithPathRule[0] == DIR_SEPARATOR ?
                 cleanEndWithPathRule + DIR_SEPARATOR :
                 DIR_SEPARATOR + cleanEndWithPathRule + DIR_SEPARATOR);

         rules.AddEndsWithRule(cleanEndWithPathRule);
      }

      static void ExtractMatchRule(
         string rule, PathValidator pathValidator,
         bool bMatchIgnoringCase, Rules rules)
      {
         if (!pathValidator.IsValidPath(rule, 0))
         {
             if (rule.IndexOf(DIR_SEPARATOR) == -1
                 && rule.IndexOf("**") == -1)
                 rule = "**" + DIR_SEPARATOR + rule;

             AddRuleAsRegexPatternRule(
               PatternGenerator.GetPatternFromWildCardPath(rule),
               bMatchIgnoringCase, rules);

             AddRuleAsRegexPatternRule(
                 PatternGenerator.GetPatternFromWildCardPath(
                     rule + DIR_SEPARATOR + "**"),
                 bMatchIgnoringCase, rules);
             return;
         }

         if (pathValidator.IsValidName(rule, 0))
         {
             // A single name such as 'bin' matches an item with that name and the contents of
             // directories with that name.
             rules.AddDirectoryContentByNameRule(rule);
             rules.AddNameRule(rule);
             return;
         }

          // path/ pattern, it will start with path/
         if (rule[rule.Length - 1] == DIR_SEPARATOR)
         {
             // 'bin/' matches only the contents of directories named 'bin'; a longer path ending
             // in '/' is stored as written in a starts-with rule.
             if (pathValidator.IsValidName(rule, 0, rule.Length - 1))
             {
                 rules.AddDirectoryContentByNameRule(
                     rule.Substring(0, rule.Length - 1));
                 return;
             }

            rules.AddStartsWithRule(rule);
            return;
         }

         // 'src/lib' becomes starts-with 'src/lib/' for its contents plus a full-path rule for the
         // item itself.
         rules.AddStartsWithRule(rule + DIR_SEPARATOR);
         rules.AddFullPathRule(rule);
      }

      PathValidator mPathValidator;
      bool mbMatchIgnoringCase;

      const Char DIR_SEPARATOR = '/';
   }
}
