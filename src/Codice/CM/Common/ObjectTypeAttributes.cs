/*
 * Maps attribute names to query attribute types for one object type and ignores case when matching
 * names. Lookups of unknown names throw a CmException, and the name list comes back sorted.
 */
using System;
using System.Collections.Generic;

namespace Codice.CM.Common
{
    public class ObjectTypeAttributes
    {
        /// <summary>
        /// Dictionary.Add throws on a name already present, compared ignoring case, so each name
        /// can be added only once.
        /// </summary>
        public void AddAttribute(string name, EnumQueryAttributeType type)
        {
            mAttributes.Add(name, type);
        }

        public EnumQueryAttributeType GetAttributeType(string name)
        {
            if (mAttributes.ContainsKey(name))
            {
                return mAttributes[name];
            }

            throw new CmException("FIND_ATTR_NOT_EXIST", name);
        }

        public List<string> GetAttributeList()
        {
            List<string> list = new List<string>(mAttributes.Keys);
            list.Sort();

            return list;
        }

        Dictionary<string, EnumQueryAttributeType> mAttributes = new
            Dictionary<string, EnumQueryAttributeType>(StringComparer.InvariantCultureIgnoreCase);
    }
}
