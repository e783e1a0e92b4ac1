/*
 * Type and name of one parameter, compared by value.
 */
using System;

namespace Codice.Tree
{
   public class ParameterDeclaration
   {
      public string Type { get; private set; }
      public string Name { get; private set; }

      public ParameterDeclaration(string type, string name)
      {
         Type = type;
         Name = name;
      }

      public override bool Equals(object obj)
      {
         ParameterDeclaration parameter = obj as ParameterDeclaration;

         if (parameter == null)
         {
            return false;
         }

         // Both parts are compared ordinally and case-sensitively. A null Type or Name on this
         // instance throws here rather than returning false.
         if (!Type.Equals(parameter.Type))
         {
            return false;
         }

         return Name.Equals(parameter.Name);
      }
   }
}
