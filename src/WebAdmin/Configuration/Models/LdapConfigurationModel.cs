/*
 * Holds the LDAP connection settings form. Server, domain, user name and password are required.
 * The port must be between 1 and 65535, and the timeout in seconds must be zero or more. The last
 * three flags control user reloading and which group source applies.
 */
using System;
using System.ComponentModel.DataAnnotations;

using Codice.CM.SEIDInfo;

namespace WebAdmin.Configuration.Models
{
    public class LdapConfigurationModel
    {
        [Required]
        [Display(Name = "Server name")]
        public string Server { get; set; }

        /// <summary>
        /// 389 passes the range check; 0 and 70000 fail with "Invalid port number".
        /// </summary>
        [Required]
        [Display(Name = "Port")]
        [Range(1, 65535, ErrorMessage="Invalid port number")]
        public int Port { get; set; }

        [Required]
        [Display(Name = "Domain")]
        public string Domain { get; set; }

        [Display(Name = "Server type")]
        public TypeOfLDAPServer ServerType { get; set; }

        [Required]
        [Display(Name = "User name")]
        public string UserName { get; set; }

        [Required]
        [Display(Name = "Password")]
        public string Password { get; set; }

        [Display(Name = "Token encryption key")]
        public string TokenEncryptionKey { get; set; }

        [Display(Name = "User display name")]
        public string UserDisplayName { get; set; }

        [Display(Name = "Timeout (seconds)")]
        [Range(0, Int32.MaxValue, ErrorMessage = "Invalid timeout")]
        public int Timeout { get; set; }

        [Display(Name = "Disable user reload")]
        public bool DisableUserReload { get; set; }

        /// <summary>
        /// Has no Display attribute, unlike the flag below it, so a view labels it some other way.
        /// </summary>
        public bool UsePlasticGroups { get; set; }

        [Display(Name = "Ignore LDAP groups and use only Plastic SCM ones")]
        public bool IgnoreLDAPGroups { get; set; }
    }
}
