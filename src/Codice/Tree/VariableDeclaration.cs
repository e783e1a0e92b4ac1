/*
 * Identifier and value of one declared variable, compared by value.
 */
using System;

namespace Codice.Tree
{
   public class VariableDeclaration
   {
      public string Identifier { get; private set; }
      public string Value { get; private set; }

      public VariableDeclaration(string identifier, string value)
      {
         Identifier = identifier;
         Value = value;
      }

      public override bool Equals(object obj)
      {
         VariableDeclaration variable = obj as VariableDeclaration;

         if (variable == null)
         {
            return false;
         }

         // Identifier uses string.Equals and throws if this instance's identifier is null, while
         // Value uses ==, so two null values count as equal.
         if (!Identifier.Equals(variable.Identifier))
         {
            return false;
         }

         return Value == variable.Value;
      }
   }
}
