/*
 * Opens Datadog tracing scopes for the backup scheduler's phases and tags a repository span with
 * its ids and size. The phases are building the daily schedule, writing a schedule file, one
 * workload batch and one repository. Each Start method activates a new span on the global tracer
 * with no explicit parent and returns its scope. Callers wrap the scope in using, so disposing it
 * closes the span.
 */
using System;
using Datadog.Trace;

namespace DatalayerFs.Backup.Scheduler
{
    internal static class BackupApm
    {
        internal static Scope StartDailyScheduleScope()
        {
            DateTime utcNow = DateTime.UtcNow;
            // The third argument is the service name, so daily-schedule spans report under
            // "backup.schedule" while the other phases use "backup".
            Scope scope = Tracer.Instance.StartActive("backup.createdailyschedule", null, "backup.schedule", DateTime.UtcNow);
            scope.Span.ResourceName = "backup.createdailyschedule: " + utcNow.Date.ToString();
            scope.Span.SetTag("dateTime", utcNow.ToString());

            return scope;
        }

        internal static Scope StartWriteScheduleScope()
        {
            DateTime utcNow = DateTime.UtcNow;
            Scope scope = Tracer.Instance.StartActive("backup.writedailyschedule", null, "backup", DateTime.UtcNow);
            scope.Span.ResourceName = "backup.writedailyschedule: " + utcNow.Date.ToString();

            return scope;
        }

        internal static Scope StartRepositoryBackupScope()
        {
            return Tracer.Instance.StartActive("backup.repository", null, "backup", DateTime.UtcNow);
        }

        internal static Scope StartWorkloadScope(int count, int degreeOfParalelism)
        {
            Scope scope = Tracer.Instance.StartActive("backup.queueworkload", null, "backup", DateTime.UtcNow);
            // Example: a count of 42 gives the resource name "backup.queueworkload: 42 repos".
            scope.Span.ResourceName = string.Format("backup.queueworkload: {0} repos", count.ToString());
            scope.Span.SetTag("repositoryCount", count.ToString());
            scope.Span.SetTag("degreeOfParalelism", degreeOfParalelism.ToString());
            scope.Span.SetTag("processorCount", Environment.ProcessorCount.ToString());

            return scope;
        }

        internal static void FillTelemetryContext(
            Datadog.Trace.Span span,
            Storage.BackupTarget backupTarget,
            RepositoryBackup.Progress progress)
        {
            span.Type = "custom";
            // The resource name groups spans per repository: org_ plus the org id, then /rep_ plus
            // the RepId's string form.
            span.ResourceName = string.Format("org_{0}/rep_{1}", backupTarget.OrgId, backupTarget.RepId);
            span.SetTag("orgId", backupTarget.OrgId.ToString());
            span.SetTag("repId", backupTarget.RepId.ToString());

            span.SetTag("totalSize", progress.TotalBytes.ToString());
        }
    }
}
