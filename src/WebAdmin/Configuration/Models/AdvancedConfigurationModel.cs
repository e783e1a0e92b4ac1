/*
 * Holds the form values for advanced server settings, plus an editable list of trigger variables.
 * Display attributes supply the field labels. Range attributes give the limits that model
 * validation checks on a posted form: zero or more for the thread, timeout, build number and blob
 * buffer fields, and at least 8 for the buffer size.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.Collections.Generic;

namespace WebAdmin.Configuration.Models
{
    public class AdvancedConfigurationModel
    {
        [Display(Name = "Force client build number")]
        public bool ForceClientBuildNumber { get; set; }

        [Display(Name = "Min build number")]
        [Range(0, Int32.MaxValue, ErrorMessage = "Min build number must be a positive number")]
        public string MinClientBuildNumber {get; set;}

        [Display(Name = "Abort request if socket closes")]
        public bool AbortRequestIfSocketCloses { get; set; }

        [Display(Name = "Transaction timeout (seconds)")]
        [Range(0, Int32.MaxValue, ErrorMessage = "Transaction timeout must be a positive number")]
        public int TransactionTimeout { get; set; }

        [Display(Name = "FIPS compliance")]
        public bool FIPSCompliance { get; set; }

        [Display(Name = "Enforce secured paths")]
        public bool EnforceSecuredPaths { get; set; }

        /// <summary>
        /// Has no Display or Range attribute, so it gets no label or limit check; it carries a
        /// figure shown alongside MaxThreads rather than an edited setting.
        /// </summary>
        public int RecommendedMaxThreads { get; set; }

        [Display(Name = "Max threads")]
        [Range(0, Int32.MaxValue, ErrorMessage = "Max threads must be a positive number")]
        public int MaxThreads { get; set; }

        [Display(Name = "Min threads")]
        [Range(0, Int32.MaxValue, ErrorMessage = "Min threads must be a positive number")]
        public int MinThreads { get; set; }

        /// <summary>
        /// The lower limit is 8, so a posted value of 4 fails validation with the message below.
        /// </summary>
        [Display(Name = "Max buffer size (in MB)")]
        [Range(8, Int32.MaxValue, ErrorMessage = "Max buffer size must be at least 8 MB")]
        public int MaxBufferSizeInMB { get; set; }

        [Display(Name = "Number of Blob buffers")]
        [Range(0, Int32.MaxValue, ErrorMessage = "Number of Blob buffers must be a positive number")]
        public int BlobBuffersCount { get; set; }

        /// <summary>
        /// Each row is a name/value pair; Name is required, and IsDeleted marks a row to drop
        /// instead of removing it from the posted list.
        /// </summary>
        public List<TriggerVariableModel> TriggerVariables { get; set; }
    }

    public class TriggerVariableModel
    {
        [Required]
        [Display(Name = "Name")]
        public string Name { get; set; }

        [Display(Name = "Value")]
        public string Value { get; set; }

        public bool IsDeleted { get; set; }
    }
}
