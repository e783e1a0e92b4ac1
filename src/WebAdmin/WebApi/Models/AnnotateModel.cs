/*
 * Carries one line of an annotation, with the changeset, branch, owner, date and comment credited
 * for that line.
 */
using System;

namespace WebAdmin.WebApi.Models
{
    public class AnnotateModel
    {
        public int Line { get; set; }
        public string Owner { get; set; }
        public int Changeset { get; set; }
        public string Branch { get; set; }
        public DateTime Date { get; set; }
        public string Comment { get; set; }
    }
}
