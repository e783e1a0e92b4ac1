/*
 * Request and response shapes for code reviews and their comments. The create and update requests
 * mark the fields they need as Required and leave Assignee null by default. CodeReviewModel is the
 * response and nests a CodeReviewObject and its comments. StringEnumConverter writes the enums by
 * name and uses their EnumMember values, so ReworkRequired is sent as "Rework required".
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Runtime.Serialization;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace WebAdmin.WebApi.Models
{
    public class CreateCodeReviewModel
    {
        [Required]
        public CodeReviewObject Object { get; set; }
        [Required]
        public string Title { get; set; }
        /// <summary>
        /// Status is a value type, so an omitted Status binds to UnderReview (0) instead of failing
        /// the Required check.
        /// </summary>
        [JsonConverter(typeof(StringEnumConverter))]
        [Required]
        public CodeReviewModel.StatusEnum Status { get; set; }
        public string Assignee { get; set; } = null;
    }

    public class UpdateCodeReviewModel
    {
        [Required]
        public string Title { get; set; }
        [JsonConverter(typeof(StringEnumConverter))]
        [Required]
        public CodeReviewModel.StatusEnum Status { get; set; }
        public string Assignee { get; set; } = null;
    }

    public class CreateCodeReviewCommentModel
    {
        [Required]
        public long RevisionId { get; set; }

        [Required]
        public string LocationSpec { get; set; }

        [Required]
        public string CommentText { get; set; }
    }

    public class UpdateCodeReviewCommentModel
    {
        [Required]
        public string NewComment { get; set; }
    }

    public class CodeReviewModel
    {
        public long Id { get; set; }
        public CodeReviewObject Object { get; set; }
        public string Assignee { get; set; }
        public string Owner { get; set; }
        public DateTime Timestamp { get; set; }

        [JsonConverter(typeof(StringEnumConverter))]
        public StatusEnum Status { get; set; }
        public string Title { get; set; }
        public IEnumerable<CodeReviewCommentModel> Comments { get; set; }

        /// <summary>
        /// The numeric values 0 to 2 are fixed explicitly; the JSON carries the EnumMember text
        /// instead, and reading JSON expects that same text.
        /// </summary>
        public enum StatusEnum
        {
            [EnumMember(Value = "Under review")]
            UnderReview = 0,
            [EnumMember(Value = "Reviewed")]
            Reviewed = 1,
            [EnumMember(Value = "Rework required")]
            ReworkRequired = 2
        }
    }

    public class CodeReviewCommentModel
    {
        public long Id { get; set; }
        public string Owner { get; set; }
        public DateTime Timestamp { get; set; }
        public long ItemId { get; set; }
        public long RevisionId { get; set; }
        public string LocationSpec { get; set; }
        public string CommentText { get; set; }
    }

    public class CodeReviewObject
    {
        [JsonConverter(typeof(StringEnumConverter))]
        public TypeEnum Type { get; set; }

        public string Spec { get; set; }

        /// <summary>
        /// The JSON carries the names "Branch" and "Changeset", not the byte values 1 and 15.
        /// </summary>
        public enum TypeEnum : byte
        {
            Branch = 1,
            Changeset = 15,
        }
    }

}
