/*
 * Models path transformation rules as objects. An abstract base stores the source path and the
 * Transformations kind. The delete, make-root and move subclasses each fix that kind in their
 * constructor and render themselves as one text line of a prefix followed by paths.
 * ExtendedTransformerRule pairs a rule with the mount point and item it applies to.
 */
using Codice.Client.Commands.Mount;

namespace Codice.Client.Commands.TransformerRule
{
    public abstract class TransformerRule
    {
        public string Path
        {
            get { return mPath; }
        }

        public Transformations Transformation
        {
            get { return mTransformation; }
        }

        /// <summary>
        /// Protected, so rules are created only through subclasses, each of which passes its own
        /// kind.
        /// </summary>
        protected TransformerRule(string path, Transformations transformation)
        {
            mPath = path;
            mTransformation = transformation;
        }

        protected string mPath;
        protected Transformations mTransformation;
    }

    public class TransformerDeleteRule : TransformerRule
    {
        public const string PREFIX = "rm";

        public TransformerDeleteRule(string path)
            : base(path, Transformations.Delete)
        {
        }

        /// <summary>
        /// Renders as prefix, space, path; for example, path /src/a gives "rm /src/a".
        /// </summary>
        public override string ToString()
        {
            return string.Concat(PREFIX, " ", mPath);
        }
    }

    public class TransformerMakeRootRule : TransformerRule
    {
        public const string PREFIX = "makeroot";

        public TransformerMakeRootRule(string path)
            : base(path, Transformations.MakeRoot)
        {
        }

        /// <summary>
        /// For example, path /lib gives "makeroot /lib".
        /// </summary>
        public override string ToString()
        {
            return string.Concat(PREFIX, " ", mPath);
        }
    }

    public class TransformerMoveRule : TransformerRule
    {
        public const string PREFIX = "mv";

        public string Destination
        {
            get { return mDestination; }
        }

        public TransformerMoveRule(string path, string destination)
            : base(path, Transformations.Move)
        {
            mDestination = destination;
        }

        /// <summary>
        /// Source and destination are joined by single spaces; for example, /a and /b give "mv /a
        /// /b".
        /// </summary>
        public override string ToString()
        {
            return string.Concat(PREFIX, " ", mPath, " ", mDestination);
        }

        string mDestination;
    }

    public class ExtendedTransformerRule
    {
        public MountPointId MountId
        {
            get { return mMountId; }
        }

        /// <summary>
        /// Typed as object, so it holds whatever identifier the caller passes, unchanged.
        /// </summary>
        public object ItemId
        {
            get { return mItemId; }
        }

        public TransformerRule Rule
        {
            get { return mRule; }
        }

        public ExtendedTransformerRule(
            MountPointId mountId, object itemId,
            TransformerRule rule)
        {
            mMountId = mountId;
            mItemId = itemId;
            mRule = rule;
        }

        protected MountPointId mMountId;
        protected TransformerRule mRule;
        protected object mItemId;
    }
}
