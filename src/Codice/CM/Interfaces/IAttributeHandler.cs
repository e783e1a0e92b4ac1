/*
 * Declares attribute management per repository: create, rename and delete attribute definitions,
 * attach values to objects or remove them, and query definitions and realizations by id, name,
 * object or value.
 */
using System.Collections;
using System.Collections.Generic;

using Codice.CM.Common;
using Codice.CM.Common.Serialization;

namespace Codice.CM.Interfaces
{
    public interface IAttributeHandler
    {
        AttributeInfo CreateAttribute(RepId repId, AttributeInfo attrInfo);

        void DeleteAttribute(RepId repId, long attributeId);

        void RenameAttribute(RepId repId, long attributeId, string newName);

        void AddAttributesToObjects(RepId repId, long attributeId, LongArray objectIds, string[] attributeValues);

        void DeleteAttributeFromObject(RepId repId, long objectId, long attributeId);

        AttributeInfo GetAttributeInfo(RepId repId, long attributeId);

        AttributeInfo GetAttributeInfoByName(RepId repId, string attributeName);

        /// <summary>
        /// Comes in two overloads. The non-generic one takes object ids as an IList with no
        /// attribute filter; the generic one narrows the result to one attribute name and returns
        /// AttributeRealizationInfo items.
        /// </summary>
        IList GetAttributeRealizationForObjects(RepId repId, IList objIds);

        IList<AttributeRealizationInfo> GetAttributeRealizationForObjects(RepId repId, string attribute, IList<long> objIds);

        IList<AttributeRealizationInfo> GetAttributeRealizationForValues(RepId repId, string attribute, IList<string> values);

        IList GetValuesForAttribute(RepId repId, string attributeName);
    }
}
