/*
 * Gives the label shown for each of the five AuditLevel cases, each prefixed with its level
 * number. AuditLevelSelectListItemHelper uses these labels as drop-down text.
 */
using WebAdmin.Configuration.Models;

namespace WebAdmin.Configuration.Helpers
{
    public static class LevelDescription
    {
        #region Begin of class content generated from md
        public static string GeDescription(AuditLevel level)
        {
            switch (level)
            {
                case AuditLevel.Level0:
                    return "0. Do not log anything on the audit log";
                case AuditLevel.Level1:
                    return "1. Log deleted objects";
                case AuditLevel.Level2:
                    return "2. Log access denied to objects";
                case AuditLevel.Level3:
                    return "3. Log Added/Edited/Renamed objects";
                case AuditLevel.Level4:
                    return "4. Log read access to revisions";
                // Any other value gets an empty string instead of an exception, so a drop-down
                // item for it would show blank text.
                default:
                    return string.Empty;
            }
        }
        #endregion End of class content generated from md
    }
}
