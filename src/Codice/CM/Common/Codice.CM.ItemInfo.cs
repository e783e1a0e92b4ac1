/*
 * Describes a repository item by name and kind; the full constructor also fills the inherited
 * RepId, Id and Comment, while the empty one leaves Id at the inherited -1.
 */
using System;

namespace Codice.CM.Common
{
    [Serializable]
    public class ItemInfo : RepObjectInfo
    {
        public string Name;

        /// <summary>
        /// The type of object.
        /// </summary>
        public EnumItemType Type;

        public ItemInfo() : base()
        {
        }

        public ItemInfo(RepId repId,
            long Id,
            string name,
            EnumItemType type,
            string comment)
        {
            this.RepId = repId;
            this.Id = Id;
            this.Name = name;
            this.Type = type;
            this.Comment = comment;
        }
    }
}
