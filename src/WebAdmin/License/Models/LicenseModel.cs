/*
 * View model filled by LicenseConfiguration.Load. The Display names label its fields in views.
 */
using System;
using System.ComponentModel.DataAnnotations;

using Codice.CM.Common;

namespace WebAdmin.License.Models
{
    public class LicenseModel
    {
        public bool IsTrialLicense { get; set; }
        public bool IsExtendedTrialLicense { get; set; }
        public bool IsExpired { get; set; }

        [Display(Name = "Product")]
        public Edition Product { get; set; }

        [Display(Name = "Licensed to")]
        public string LicensedTo { get; set; }

        [Display(Name = "Licensed users")]
        public int LicensedUsers { get; set; }

        [Display(Name = "Licensed type")]
        public LicenseType LicenseType { get; set; }

        [Display(Name = "Expiration")]
        public DateTime ExpirationDate { get; set; }

        [Display(Name = "License token to autorenew")]
        public string LicenseToken {get;set;}

        /// <summary>
        /// RemainingDays depends on the time passed to Load; DurationInDays comes from the license
        /// data alone.
        /// </summary>
        public int DurationInDays { get; set; }
        public int RemainingDays { get; set; }
    }
}
