/*
 * View models for a users-and-groups listing. Users and Groups are lists: each user carries the
 * names of its groups, and each group carries its members. IsGroup tells whether a member is
 * itself a group, so group membership can nest.
 */
using System.Collections.Generic;

namespace WebAdmin.Configuration.Models
{
    public class UpConfigurationModel
    {
        #region Begin of class content generated from md

        public List<UserModel> Users { get; set; }
        
        public List<GroupModel> Groups { get; set; }

        #endregion End of class content generated from md
    }

    public class UserModel
    {
        #region Begin of class content generated from md
        public string Name { get; set; }
        public List<string> Groups { get; set; }
        #endregion End of class content generated from md
    }

    public class GroupModel
    {
        #region Begin of class content generated from md
        public string Name { get; set; }
        public List<MemberModel> Members { get; set; }
        #endregion End of class content generated from md
    }

    public class MemberModel
    {
        #region Begin of class content generated from md
        public string Name { get; set; }
        /// <summary>
        /// When IsGroup is true, Name refers to a group rather than a user.
        /// </summary>
        public bool IsGroup { get; set; }
        #endregion End of class content generated from md
    }
}
