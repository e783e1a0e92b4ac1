/*
 * Bit flags for the fields an annotation can show; combine them with | and test them with &, where
 * None is 0.
 */
using System;

namespace Codice.CM.Client.Gui
{
    [Flags]
    public enum AnnotateFields
    {
        None = 0,
        Author = 1,
        Changeset = 2,
        Branch = 4,
        Date = 8,
        LineAge = 16,
        ShowRevInMerge = 32,
    }
}
