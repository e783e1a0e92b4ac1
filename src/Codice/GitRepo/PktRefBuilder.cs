/*
 * Creates PktRef instances without running any constructor and sets their non-public Id and Name
 * fields by reflection. If a field with that name does not exist, GetField returns null and
 * SetValue throws.
 */
using System.Reflection;
using System.Runtime.Serialization;

using LibGit2Sharp;

namespace Codice.GitRepo
{
    internal static class PktRefBuilder
    {
        internal static PktRef CreatePktRef(ObjectId id, string name)
        {
            PktRef pktRef = (PktRef) FormatterServices.GetUninitializedObject(
                typeof(PktRef));
            SetValueToField(pktRef, "Id", id);
            SetValueToField(pktRef, "Name", name);
            return pktRef;
        }

        static void SetValueToField(PktRef reference, string name, object value)
        {
            FieldInfo fieldInfo = typeof(PktRef).GetField(name,
                BindingFlags.NonPublic | BindingFlags.Instance);

            fieldInfo.SetValue(reference, value);
        }
    }
}
