/*
 * XML-serializable tree for a workspace selector: the workspace holds repository selectors, each
 * with a mount, a root and item selectors, and each item selector aims a path at a branch, label,
 * checkout or shelve selector.
 */
namespace Codice.CM.Common.Selectors
{
    public class BaseSelector
    {
        /// <summary>
        /// Writes name as an XML attribute instead of an element, and every selector inherits it.
        /// </summary>
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string name;
    }

    public class WorkspaceSelector
    {
        public RepositorySelector[] Selectors;
    }

    public class RepositorySelector : BaseSelector
    {
        public ItemSelector[] items;
        public string mount;
        public string root;
    }

    public class ItemSelector : BaseSelector
    {
        public string path;

        public BranchSelector branch;
        public LabelSelector label;

        /// <summary>
        /// Representing the checkout element.
        /// </summary>
        public CheckoutBranch checkout;

        /// <summary>
        /// Representing the shelve element.
        /// </summary>
        public ShelveSelector shelve;

        /// <summary>
        /// Recursive unless set otherwise.
        /// </summary>
        public bool recursive = true;
    }

    public class BranchSelector : BaseSelector
    {
        public string revno;
        public string changeset;
        public bool smart;
        public string cutInheritance;
    }

    public class LabelSelector : BaseSelector
    {
    }

    public class CheckoutBranch : BaseSelector
    {
    }

    public class ShelveSelector : BaseSelector
    {
    }
}
