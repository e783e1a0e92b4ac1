/*
 * Serializable tree node that describes an item to add: its name, item type, file-system
 * protection value and initial revision type. Child nodes are collected through Add.
 */
using System;
using System.Collections;

namespace Codice.CM.Common
{
    [Serializable]
    public class AddInfo
    {
        public string Name;
        public EnumItemType ItemType;
        public int ItemFSProtection;
        public EnumRevisionType InitialRevisionType;
        public IList Children;
        public RevisionInfo RevInfo;

        public AddInfo()
        {
        }

        public AddInfo(
            string name,
            EnumItemType type,
            int ItemFSProtection,
            EnumRevisionType revType)
        {
            Name = name;
            ItemType = type;
            this.ItemFSProtection = ItemFSProtection;
            InitialRevisionType = revType;
        }

        public void Add(AddInfo child)
        {
            // Children stays null until the first Add, so a leaf node has no list and readers must
            // handle null.
            if (Children == null)
                Children = new ArrayList();

            Children.Add(child);
        }
    }
}
