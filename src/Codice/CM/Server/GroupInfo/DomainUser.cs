using System;
using System.Runtime;
using System.Security.Principal;

using Codice.CM.Common;
using Codice.CM.SEIDInfo;

namespace Codice.CM.Server.GroupInfo
{
	internal class DomainUser
	{
        public string UserName
        {
            get { return mUserName; }
        }

        public string DomainController
        {
            get { return mDomainController; }
        }

        public DomainUser(string userName)
        {
            // Only the first backslash splits the name. Everything after it becomes the user name.
            int backslash = userName.IndexOf('\\');
            if (backslash >= 0)
            {
                string domainName = userName.Substring(0, backslash);
                // The domain part is resolved to its domain controller when the object is built.
                mDomainController = NetWorkAPI.GetDomainController(domainName);
                mUserName = userName.Substring(backslash + 1);
            }
            else
            {
                mUserName = userName;
                mDomainController = null;
            }
        }

        string mUserName;
        string mDomainController;
	}
}
