/*
 * Names a reference in another system together with the revision string it points at.
 * TagObjectReference adds an object id, and ForeignReferences groups tags and heads as lists of
 * the base type, so a tag list can hold both kinds.
 */
namespace Codice.Foreign
{
    public class ForeignReference
    {
        public string Name { get { return mName; } }
        public string Revision { get { return mRevision; } }

        public ForeignReference(
            string name,
            string rev)
        {
            mName = name;
            mRevision = rev;
        }

        string mName;
        string mRevision;
    }

    public class TagObjectReference : ForeignReference
    {
        public string ObjectId { get { return mObjectId; } }

        public TagObjectReference(
            string name,
            string objectId,
            string rev)
            : base(name, rev)
        {
            mObjectId = objectId;
        }

        string mObjectId;
    }

    public class ForeignReferences
    {
        /// <summary>
        /// These are public fields with no initializer, so both lists stay null until a caller
        /// assigns them.
        /// </summary>
        public System.Collections.Generic.IList<ForeignReference> Tags;
        public System.Collections.Generic.IList<ForeignReference> Heads;
    }
}
