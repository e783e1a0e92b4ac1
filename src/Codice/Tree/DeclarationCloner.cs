using System;
using System.Reflection;

namespace Codice.Tree
{
    /// <summary>
    /// Copies a declaration with its type, Id and values, so the copy can be renamed or re-texted
    /// without touching the original. Lists and the span are shared with the original.
    /// </summary>
    public static class DeclarationCloner
    {
        public static Declaration Clone(Declaration declaration)
        {
            if (declaration == null)
                return null;

            return (Declaration)mMemberwiseClone(declaration);
        }

        static readonly Func<object, object> mMemberwiseClone =
            (Func<object, object>)Delegate.CreateDelegate(
                typeof(Func<object, object>),
                typeof(object).GetMethod(
                    "MemberwiseClone", BindingFlags.Instance | BindingFlags.NonPublic));
    }
}
