using System;

namespace Codice.CM.Common
{
    /// <summary>
    /// It represent every identification in the security system, always a user
    /// or a group from several security sources, and also the well-known SEIDs.
    /// </summary>
    [Serializable]
    public class SEID : ICloneable
    {
        public SEID()
        {
        }

        /// <summary>
        /// A user (not a group) SEID.
        /// </summary>
        public SEID(string data)
            : this(data, false)
        {
        }

        public SEID(string data, bool bIsGroup)
        {
            mData = data;
            mbIsGroup = bIsGroup;
        }

        public SEID(string data, bool bIsGroup, string password)
        {
            mData = data;
            mbIsGroup = bIsGroup;
            mPassword = password;
        }

        public override bool Equals(System.Object obj)
        {
            if (obj is SEID)
            {
                SEID s = (SEID)obj;
                // Identity is data plus the group flag; the password is ignored, so hashing stays
                // stable when passwords differ.
                return s.mData == mData && s.mbIsGroup == mbIsGroup;
            }

            return false;
        }

        public bool EqualsWithPassword(System.Object obj)
        {
            // Equals runs first, so the cast only happens once obj is known to be a SEID.
            return this.Equals(obj) && ((SEID)obj).mPassword == mPassword;
        }

        public override int GetHashCode()
        {
            // The hash is cached after the first call. The fields are not serialized, so a
            // deserialized copy works it out again.
            if (!mbCalculatedHashCode)
            {
                // The "?" separator keeps the data and flag parts apart in the hashed string. For
                // example, "bob" as a user hashes "bob?False".
                mHashCode = (mData + "?" + mbIsGroup).GetHashCode();
                mbCalculatedHashCode = true;
            }

            return mHashCode;
        }

        /// <summary>
        /// Determines if the SEID identifies a group or a user.
        /// </summary>
        /// <returns>
        /// False if it is a simple user, true otherwise.
        /// </returns>
        public bool IsGroup
        {
            get { return mbIsGroup; }
        }

        /// <summary>
        /// Gets the identity data associated with the SEID.
        /// </summary>
        public string Data
        {
            get { return mData; }
        }

        public string Password
        {
            get { return mPassword; }
        }

        string mData;
        string mPassword = string.Empty;
        bool mbIsGroup;
        /// <summary>
        /// Cache fields are left out of serialization so a stale hash is never carried across
        /// processes.
        /// </summary>
        [NonSerialized]
        bool mbCalculatedHashCode;
        [NonSerialized]
        int mHashCode;

        public object Clone()
        {
            // The clone keeps the password and starts with an empty hash cache.
            SEID clone = new SEID(mData, mbIsGroup, mPassword);
            return clone;
        }
    }

    public class SEIDConsts
    {
        // !!! DO NOT TOUCH THIS AGAIN !!!
        // They are used directly by the list_acl.pl and they cannot
        // be changed, or they will break the plastic.mdb of all the
        // already deployed instances of Plastic.
        public static readonly SEID EVERYBODY_SEID = new SEID(EVERYBODY_SEID_DATA, false);
        /// <summary>
        /// These identity strings are stored in existing databases; changing them breaks stored
        /// ACLs.
        /// </summary>
        public static readonly SEID NOTGROUPED_USERS = new SEID("NOT_GROUPED_USERS", true);
        public static readonly SEID OWNER_SEID = new SEID("OWNER", false);

        /// <summary>
        /// Display names are localized once, when the type is first used, and do not follow later
        /// culture changes.
        /// </summary>
        public static readonly string EVERYBODY_SEID_NAME = Localization.GetString("EVERYBODY_KEY");
        public static readonly string EVERYBODY_SEID_SHORT_NAME = "all"; // Plastic.mdb
        private const string EVERYBODY_SEID_DATA = "EVERY_USER_OR_GROUP"; // Plastic.mdb
        public static readonly string NOTGROUPED_USERS_NAME = Localization.GetString("NOT_GROUPED_USERS_KEY");
        public static readonly string OWNER_SEID_NAME = Localization.GetString("OWNER_KEY");
        // !!! DO NOT TOUCH THIS AGAIN !!!
    }

    /// <summary>
    /// Translation table between OLD_SEIDs and NEW_SEIDs.
    /// </summary>
    [Serializable]
    public class SEIDTranslationTable
    {
        /// <summary>
        /// The translation entries.
        /// </summary>
        public SEIDTranslationEntry[] Entries;
    }

    /// <summary>
    /// Translation entry between an OLD_SEID and it's NEW_SEID.
    /// </summary>
    [Serializable]
    public class SEIDTranslationEntry
    {
        /// <summary>
        /// The OLD_SEID name. For example "Administrator@domain".
        /// </summary>
        public string OldName;

        /// <summary>
        /// The NEW_SEID name. For example "Administrator".
        /// </summary>
        public string NewName;
    }

    /// <summary>
    /// This structure identifies a cookie for the specified SEID. It contains the sid of the current
    /// process where that SEID is being used, and the working mode for that SEID. Having that,
    /// the datasrv is able to calculate the SEID object as it is being defined when required.
    /// </summary>
    [Serializable]
    public class Credentials
    {
        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="user">The user for this cookie.</param>
        /// <param name="mode">The working mode for that user.</param>
        public Credentials(SEID user, SEIDWorkingMode mode)
        {
            User = user;
            Mode = mode;
        }

        /// <summary>
        /// Current user seid.
        /// </summary>
        public SEID User;

        /// <summary>
        /// Current user security working mode.
        /// </summary>
        public SEIDWorkingMode Mode;
    }

    [Serializable]
    public class SecurityMember
    {
        public string Name;
        public bool IsGroup;

        public SecurityMember(string name, bool isGroup)
        {
            Name = name;
            IsGroup = isGroup;
        }

        public override bool Equals(object obj)
        {
            // Only the name is compared, case-sensitively; a user and a group with the same name
            // count as equal.
            if (obj is SecurityMember
                && string.Compare(Name, ((SecurityMember)obj).Name) == 0)
                return true;
            return false;
        }

        public override int GetHashCode()
        {
            // A null Name throws here, though Equals accepts null names.
            return Name.GetHashCode();
        }
    }
}
