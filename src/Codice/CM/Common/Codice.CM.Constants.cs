/*
 * Holds shared constants: the checked-out marker that RevisionInfo.ChangesetToString returns, and
 * two transaction GUIDs.
 */
using System;

namespace Codice.CM.Common
{
    public class Constants
    {
        public const string REVNO_CO = "CO";

        public static Guid NO_TRANSACTION = new Guid("{1c683ebb-28f8-47e6-becc-2037b00cd9d0}");
        public static Guid IMPLICIT_TRANSACTION = Guid.Empty;
    }
}
