/*
 * Answers user and group questions from the local Unix user and group databases through Mono.Unix.
 * SEIDs are matched by name, or by "name:id" text in NameIDWorkingMode. Group membership is found
 * by scanning each local group's member names for the user name taken from the SEID. Member
 * listings put users first and then groups, filtered by a substring pattern, and a lookup by name
 * scans that full list for an exact match.
 */
using System;
using System.Collections;

using Codice.CM.Common;
using Mono.Unix;

namespace Codice.CM.Server.GroupInfo
{
	public class UnixServerGroupInfo : IGroupInfo
	{
		///<summary>
		///Compara los datos que envian con la estructura UnixUserInfo
		///</summary>
        public SEID GetKnownSEID(SEID seid, SEIDWorkingMode mode)
		{
			// Returns the SEID instance passed in when some local user matches it, and null
			// otherwise.
			UnixUserInfo[] users=UnixUserInfo.GetLocalUsers();
			foreach(UnixUserInfo user in users)
				if (Compare(seid,user,mode))
					return seid;
			return null;
		}

        public SEID[] GetSEIDGroups(SEID seid, SEIDWorkingMode mode)
		{
			ArrayList arrGroup=new ArrayList();
			string name = GetCleanNameFromSEID(seid,mode);

			UnixGroupInfo[] groups=UnixGroupInfo.GetLocalGroups();
			foreach(UnixGroupInfo group in groups)
			{
				string[] entrees=group.GetMemberNames();
				foreach(string user in entrees)
					if (user.CompareTo(name)==0)
					{
						arrGroup.Add(GetSEIDFromUnixGroupInfo(group,mode));
						// Stops scanning this group once the user is found, so each matching group
						// is added only once.
						break;
					}
			}
			return (SEID[])arrGroup.ToArray(typeof(SEID));
		}

		///<summary>
		///Compara los datos de la info con los que introduce el usuario
		///</summary>
        bool Compare(SEID seid, UnixUserInfo user, SEIDWorkingMode mode)
		{
			string userName=user.UserName;
			if (mode==SEIDWorkingMode.NameIDWorkingMode)
                userName += ":" + user.UserId.ToString();

			return seid.Data.CompareTo(userName)==0;
		}

		///<summary>
		///dado el nombre del usuario devuele un string sin informacion adiccional
		///</summary>
        static string GetCleanNameFromSEID(SEID seid, SEIDWorkingMode mode)
		{
			string name=string.Empty;

			switch(mode)
			{
				case SEIDWorkingMode.NameWorkingMode:
					name=seid.Data;
					break;

				case SEIDWorkingMode.NameIDWorkingMode:
					try
					{
						// Keeps the text before the first colon, so "ann:1001" gives "ann", and
						// data without a colon comes back whole.
						string[] parts = seid.Data.Split(":".ToCharArray());
						name=parts[0];
					}
					catch(Exception)
					{
						return seid.Data;
					}
					break;

				default:
                    // Any other mode, ADWorkingMode included, is rejected with a CmException.
                    throw new CmException("INVALID_WORKING_MODE_WINSEID", new object[] { mode.ToString() });
			}
			return name;
		}

		///<summary>
		///Dado un objeto UnixGroupInfo devuelve un SEID con la informacion del objeto
		///</summary>
        SEID GetSEIDFromUnixGroupInfo(UnixGroupInfo group, SEIDWorkingMode mode)
		{
			string name=group.GroupName;

			if (mode==SEIDWorkingMode.NameIDWorkingMode)
				name+=":"+group.GroupId.ToString();
			
			return new SEID(name,true);
		}

		public Codice.CM.Common.SecurityMember[] GetSecurityMembers(string pattern, SEIDWorkingMode mode)
		{
			SecurityMember[] users=GetUsers(pattern,mode);
			SecurityMember[] groups=GetGroups(pattern,mode);

			ArrayList members=new ArrayList(users);
			members.AddRange(groups);

			return (SecurityMember[])members.ToArray(typeof(SecurityMember));
		}

		public SecurityMember[] GetUsers(string pattern, SEIDWorkingMode mode)
		{
			ArrayList arrUsers=new ArrayList();
			UnixUserInfo[] users=UnixUserInfo.GetLocalUsers();
			foreach(UnixUserInfo user in users)
			{
				// A null or empty pattern keeps every user; otherwise the name must contain the
				// pattern, and case matters.
				if (pattern==null || string.Compare(pattern,string.Empty)==0 || user.UserName.IndexOf(pattern)>=0)
					arrUsers.Add(
						new SecurityMember(user.UserName,false));
			}
			return (SecurityMember[])arrUsers.ToArray(typeof(SecurityMember));
		}

		public SecurityMember[] GetGroups(string pattern, SEIDWorkingMode mode)
		{
			ArrayList arrGroups=new ArrayList();
			UnixGroupInfo[] groups=UnixGroupInfo.GetLocalGroups();
			foreach(UnixGroupInfo group in groups)
			{
				if (pattern==null || string.Compare(pattern,string.Empty)==0 || group.GroupName.IndexOf(pattern)>=0)
					arrGroups.Add(
						new SecurityMember(group.GroupName,true));
			}
			return (SecurityMember[])arrGroups.ToArray(typeof(SecurityMember));
		}

		public SecurityMember GetSecurityMemberFromName(string name, SEIDWorkingMode mode)
		{
			// The empty pattern lists all users and groups, and the first exact match is returned,
			// so a user wins over a group with the same name.
			SecurityMember[] members=GetSecurityMembers(string.Empty,mode);

			foreach(SecurityMember member in members)
				if (member.Name.CompareTo(name)==0)
					return member;
			return null;
		}
	}
}
