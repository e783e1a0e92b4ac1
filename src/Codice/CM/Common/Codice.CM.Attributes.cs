using System;

namespace Codice.CM.Common
{
    [Serializable]
    public class AttributeInfo : RepObjectInfo
    {
        public string Name;

        /// <summary>
        /// The name alone is used when shown in text.
        /// </summary>
        public override string ToString()
        {
            return Name;
        }
    }

    /// <summary>
    /// An attribute value applied to one repository object.
    /// </summary>
    [Serializable]
    public class AttributeRealizationInfo : RepObjectInfo
    {
        /// <summary>
        /// The id of the attribute that describes this link.
        /// </summary>
        public long IdAttribute;

        public RepObjectInfo SourceObject;

        /// <remarks>
        /// The attribute name.
        /// </remarks>
        public string AttributeName;

        /// <summary>
        /// Value kept as text.
        /// </summary>
        public string Value;
    }
}
