// Stands in for Novell.Directory.Ldap.LdapEntry, LdapAttributeSet and LdapAttribute (Novell LDAP
// client API, not served by any registry), built from a System.DirectoryServices.Protocols entry.
using System;
using System.Collections.Generic;
using System.Text;

using Protocols = System.DirectoryServices.Protocols;

namespace Novell.Directory.Ldap
{
    public class LdapEntry
    {
        internal LdapEntry(Protocols.SearchResultEntry entry)
        {
            Dn = entry.DistinguishedName;

            foreach (string name in entry.Attributes.AttributeNames)
            {
                Protocols.DirectoryAttribute attribute = entry.Attributes[name];
                byte[][] values = (byte[][])attribute.GetValues(typeof(byte[]));
                mAttributes[attribute.Name ?? name] = new LdapAttribute(attribute.Name ?? name, values);
            }
        }

        public string Dn { get; }

        public LdapAttributeSet GetAttributeSet()
        {
            return mAttributes;
        }

        readonly LdapAttributeSet mAttributes = new LdapAttributeSet();
    }

    /// <summary>
    /// The attributes of an entry by name; LDAP attribute names ignore case.
    /// </summary>
    public class LdapAttributeSet : Dictionary<string, LdapAttribute>
    {
        public LdapAttributeSet() : base(StringComparer.OrdinalIgnoreCase)
        {
        }
    }

    public class LdapAttribute
    {
        internal LdapAttribute(string name, byte[][] values)
        {
            Name = name;
            mValues = values ?? new byte[0][];
        }

        public string Name { get; }

        /// <summary>
        /// The first value as UTF-8 text, or null when the attribute has no value.
        /// </summary>
        public string StringValue
        {
            get { return mValues.Length == 0 ? null : Encoding.UTF8.GetString(mValues[0]); }
        }

        public string[] StringValueArray
        {
            get
            {
                string[] result = new string[mValues.Length];
                for (int i = 0; i < mValues.Length; i++)
                    result[i] = Encoding.UTF8.GetString(mValues[i]);
                return result;
            }
        }

        public byte[] ByteValue
        {
            get { return mValues.Length == 0 ? null : mValues[0]; }
        }

        readonly byte[][] mValues;
    }
}
