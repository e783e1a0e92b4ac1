namespace Codice.Audit
{
    // The audit levels that Log.Write takes: an entry is written when its level is not above
    // the configured one (server.conf AuditLogLevel). 0 logs nothing, 1 deletions, 2 access
    // denied, 3 added, edited or renamed objects, 4 read access to revisions.

    public static class AuditCategory
    {
        public const int DELETIONS = 1;
        public const int LABELS = 3;
    }

    public static class EnumLogEntry
    {
        public const int RepoDeleted = 1;
        public const int RepoChanged = 3;
    }

    public static class Events
    {
        public const int SecurityError = 2;
    }

    public static class AuditEvent
    {
        public const int UpdateAction = 3;
    }

    public static class OperationType
    {
        public const int Deletion = 1;
        public const int Creation = 3;
        public const int Update = 3;
    }

    /// <summary>
    /// Cast to Int32 by callers.
    /// </summary>
    public enum EnumAuditType
    {
        enDelObject = 1,
        enDelCs = 1,
        enCheckin = 3,
        enUpdateComment = 3,
        enDownloadFile = 4
    }
}
