/*
 * Answers user and group questions on Windows through the NetWorkAPI wrappers. The working mode
 * chooses where to look: the name modes pass a null domain controller, which the Net functions
 * treat as the local computer, while ADWorkingMode uses the current domain controller and treats
 * SEID data as a SID. Most lookup failures come back as null, false or empty arrays rather than
 * exceptions, and unknown modes throw CmException. The process user's name is accepted without a
 * lookup in the name modes, and GetUsers adds it when the enumeration does not return it.
 */
using System;
using System.Collections;
using System.Runtime.InteropServices;
using System.Security.Principal;

using Codice.CM.Common;
using Codice.CM.SEIDInfo;
using Codice.LogWrapper;

namespace Codice.CM.Server.GroupInfo
{
	///<summary>
	///Accede a la informacion del servidor sobre el dominio
	///</summary>
	public class WinServerGroupInfo : IGroupInfo
	{
		public SEID GetKnownSEID(SEID seid,SEIDWorkingMode mode)
		{	
			// dc is resolved before the switch, so an unknown mode throws from
			// GetDomainControllerFromWorkingMode first.
			string dc=GetDomainControllerFromWorkingMode(mode);

			switch(mode)
			{
				case SEIDWorkingMode.NameWorkingMode:
					if (seid.Data== Environment.UserName)
                        return seid;
                    if (CheckName(seid.Data,dc))
						return seid;
					break;
				case SEIDWorkingMode.NameIDWorkingMode:
					// For example, "ann:1001" is checked as "ann".
					string name=GetCleanNameFromSEID(seid,mode);
					if (name== Environment.UserName)
                        return seid;
                    if (CheckName(name,dc))
						return seid;
					break;
				case SEIDWorkingMode.ADWorkingMode:
					if (CheckSEIDId(seid.Data,dc))
						return seid;
					break;
				default:
                    throw new CmException("INVALID_WORKING_MODE_WINSEID", new object[] { mode.ToString() });
			}
			return null;
		}

		public SEID[] GetSEIDGroups(SEID seid,SEIDWorkingMode mode)
		{
			// No group list is computed for a group SEID; an empty array is returned.
			if (seid.IsGroup)
				return new SEID[0];
			try
			{
				string name=GetCleanNameFromSEID(seid,mode);
				DomainUser user=new DomainUser(name);
				return GetUserGroups(user.DomainController,user.UserName,mode);
			}
			catch(Exception)
			{
				return new SEID[0];
			}
		}

		SEID[] GetUserGroups(string dc,string userName,SEIDWorkingMode mode)
		{
			try
			{
                return WinUserGroupsRetriever.GetUserGroups(dc, userName, mode);
			}
			catch(Exception ex)
			{
                log.Error(ex.Message);
				return new SEID[0];
			}
		}

		bool CheckSEIDId(string sid,string dc)
		{
			try
			{
                // If the lookup hands back the SID text unchanged, the SID counts as unresolved;
                // an exception also counts as unknown.
                return NetWorkAPI.GetNameFromSID(sid, dc) != sid;
			}
			catch(Exception ex)
			{
                log.Error(ex.Message);
				return false;
			}
		}

		string GetDomainControllerFromWorkingMode(SEIDWorkingMode mode)
		{
			switch(mode)
			{
				case SEIDWorkingMode.NameWorkingMode:
				case SEIDWorkingMode.NameIDWorkingMode:
					return null;
				case SEIDWorkingMode.ADWorkingMode:
					string dc=NetWorkAPI.Get().DomainController;
					return dc;
				default:
                    throw new CmException("INVALID_WORKING_MODE_WINSEID", new object[] { mode.ToString() });
			}
		}

		private bool CheckName(string name,string dc)
		{
			bool isGroup;
			return CheckName(name,dc,out isGroup);
		}

		private bool CheckName(string name,string dc,out bool isGroup)
		{
			isGroup=false;
			try
			{
                // A name is known when its SID lookup returns non-empty text; isGroup is set to
                // whatever the lookup reported.
                return !string.IsNullOrEmpty(NetWorkAPI.GetSIDFromName(name, dc, out isGroup));
			}
			catch(Exception ex)
			{
                log.Error(ex.Message);
				return false;
			}
		}

		static string GetCleanNameFromSEID(SEID seid,SEIDWorkingMode mode)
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
						string[] parts=seid.Data.Split(":".ToCharArray());
						name=parts[0];
					}
					catch(Exception)
					{
						return seid.Data;
					}
					break;

				case SEIDWorkingMode.ADWorkingMode:
					string seidDC;
					// Resolves the SID to an account name; when seidDC also comes back, the result
					// takes the "seidDC\name" form that DomainUser splits.
					string userName = NetWorkAPI.GetNameFromSID(seid.Data, NetWorkAPI.Get().DomainController, out seidDC);
					if (!string.IsNullOrEmpty(seidDC))
						name=string.Format("{0}\\{1}", seidDC, userName);
					else
                        name=userName;
					break;

				default:
                    throw new CmException("INVALID_WORKING_MODE_WINSEID", new object[] { mode.ToString() });
			}
			return name;
		}

		public SecurityMember[] GetSecurityMembers(string pattern,SEIDWorkingMode mode)
		{
			SecurityMember[] users=GetUsers(pattern,mode);
            SecurityMember[] groups = GetGroups(pattern,mode);

			ArrayList members=new ArrayList(users);
			members.AddRange(groups);

			return (SecurityMember[])members.ToArray(typeof(SecurityMember));
		}

		public SecurityMember[] GetUsers(string pattern, SEIDWorkingMode mode)
		{
			int entriesread;
			int totalentries;
			int resumehandle;	

			IntPtr bufptr=   IntPtr.Zero; 
			string dc = GetDomainControllerFromWorkingMode(mode);
			// Level 0 gives USER_INFO_0 name records, and a preferred length of -1 lets the
			// function size one buffer for all entries; entriesread decides how many records are
			// read.
			NetWorkAPI.NetUserEnum(dc,
				0,
				0,
				out bufptr,
				-1,
				out entriesread,
				out totalentries, 
				out resumehandle);

			ArrayList arrList=new ArrayList();
			bool hasMachineUser=false;
		if(entriesread>0)
			{
				NetWorkAPI.USER_INFO_0 curr;
				IntPtr current=bufptr;						
				for (int i=0;i<entriesread;i++)
				{
					curr=(NetWorkAPI.USER_INFO_0)Marshal.PtrToStructure(current,typeof(NetWorkAPI.USER_INFO_0));
					// Steps through the unmanaged array by adding the struct size to the pointer
					// for each record; the buffer is freed with NetApiBufferFree once every record
					// has been copied.
					current=(IntPtr)(ConvertIntPtr.ToInt(current)+Marshal.SizeOf(typeof(NetWorkAPI.USER_INFO_0)));

					// Both sides are lower-cased here, so the pattern match ignores case, unlike
					// in UnixServerGroupInfo.
					if (pattern==null || string.Compare(pattern,string.Empty)==0 || curr.usri0_name.ToLower().IndexOf(pattern.ToLower())>=0)
					{
						if (curr.usri0_name == Environment.UserName)
							hasMachineUser=true;
						arrList.Add(new SecurityMember(curr.usri0_name,false));
					}
				}
				NetWorkAPI.NetApiBufferFree (bufptr);
			}
			// The process user is added when the enumeration or the pattern left it out, even if
			// its name does not match the pattern.
			if (!hasMachineUser)
				arrList.Add(new SecurityMember(Environment.UserName,false));	
			return (SecurityMember[])arrList.ToArray(typeof(SecurityMember));
		}

		public SecurityMember[] GetGroups(string pattern, SEIDWorkingMode mode)
		{
			int entriesread;
			int totalentries;
			int resumehandle;	
			IntPtr bufptr;		
			string dc=GetDomainControllerFromWorkingMode(mode);

			// With no domain controller, local groups are listed; otherwise domain groups are
			// listed from that controller. Both use level 1 and are read as GROUP_INFO_1.
			if(dc==null)
                NetWorkAPI.NetLocalGroupEnum(dc,1,out bufptr,-1,out entriesread,out totalentries, out resumehandle);
			else
                NetWorkAPI.NetGroupEnum(dc,1,out bufptr,-1,out entriesread,out totalentries, out resumehandle);

			ArrayList arrList=new ArrayList();
		if(entriesread >0)
			{
				NetWorkAPI.GROUP_INFO_1[] groupArr=new NetWorkAPI.GROUP_INFO_1[entriesread];
				IntPtr current=bufptr;
				for (int i=0;i<entriesread;i++)
				{
					groupArr[i]=(NetWorkAPI.GROUP_INFO_1)Marshal.PtrToStructure(current,typeof(NetWorkAPI.GROUP_INFO_1));
					current=(IntPtr)(ConvertIntPtr.ToInt(current)+Marshal.SizeOf(typeof(NetWorkAPI.GROUP_INFO_1)));
					string name=groupArr[i].grpi1_name;
					
					if (pattern==null || string.Compare(pattern,string.Empty)==0 || name.ToLower().IndexOf(pattern.ToLower())>=0)
						arrList.Add(new SecurityMember(name,true));
				}
				NetWorkAPI.NetApiBufferFree (bufptr);
			}
			return (SecurityMember[])arrList.ToArray(typeof(SecurityMember));
		}

		public SecurityMember GetSecurityMemberFromName(string name,SEIDWorkingMode mode)
		{
			// The process user is always reported as a non-group member, without any lookup.
			if (name== Environment.UserName)
				return new SecurityMember(name,false);
			try
			{
				bool isGroup;
			
				// The isGroup value from the SID lookup decides the kind of member returned.
				if (CheckName(name,GetDomainControllerFromWorkingMode(mode),out isGroup))
					return new SecurityMember(name,isGroup);

				return null;
			}
			catch(Exception ex)
			{
                log.Error(ex.Message);
				return null;
			}
		}

		static readonly ILog log = LogManager.GetLogger(typeof(WinServerGroupInfo));
	}
}
