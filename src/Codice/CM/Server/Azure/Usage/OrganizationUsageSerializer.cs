/*
 * Writes and reads two binary usage records with BinaryWriter and BinaryReader. One holds
 * organization totals and a list of per-repository counters; the other pairs user names with
 * per-user counters. Each Serialize writes a version and an entry count before the entries. The
 * matching Deserialize reads the same fields in the same order and types, so a field added to or
 * moved in one method has to be matched in the other. Neither reader uses the version it reads.
 */
using System.IO;

using Codice.CM.Common;

namespace Codice.CM.Server.Azure.Usage
{
    /// <summary>
    /// Binary form of usage.dat: a version, the organization-wide values, then one record per
    /// repository.
    /// </summary>
    public static class OrganizationUsagePerRepositorySerializer
    {
        /// <summary>
        /// The writer belongs to the caller: it is neither flushed nor closed here.
        /// </summary>
        public static void Serialize(OrganizationUsagePerRepository usage, BinaryWriter writer)
        {
            writer.Write(VERSION);
            writer.Write(usage.RepositoriesDatabaseSize);
            writer.Write(usage.NoRepositoryRelatedSentBytes);
            writer.Write(usage.NoRepositoryRelatedReceivedBytes);

            // The count comes before the records so the reader knows how many to read; with zero,
            // nothing follows it.
            writer.Write(usage.RepositoryUsages.Count);
            foreach (RepositoryUsage rep in usage.RepositoryUsages)
            {
                // As Deserialize reads it, each record is 100 bytes: two 4-byte id parts, four
                // 8-byte sizes, eleven 4-byte counts and two 8-byte byte totals.
                writer.Write(rep.RepId.Id);
                writer.Write(rep.RepId.ModuleId);
                writer.Write(rep.DatabaseSize);
                writer.Write(rep.CompleteTreesSize);
                writer.Write(rep.PartialTreesSize);
                writer.Write(rep.DataSize);
                writer.Write(rep.CheckinsCount);
                writer.Write(rep.PushesCount);
                writer.Write(rep.PullsCount);
                writer.Write(rep.DiffsCount);
                writer.Write(rep.MergesCount);
                writer.Write(rep.BranchExplorersCount);
                writer.Write(rep.DeletedChangesetsCount);
                writer.Write(rep.BranchesCount);
                writer.Write(rep.ChangesetsCount);
                writer.Write(rep.RevisionsCount);
                writer.Write(rep.FilesOver100MBCount);
                writer.Write(rep.SentBytes);
                writer.Write(rep.ReceivedBytes);
            }
        }

        public static OrganizationUsagePerRepository Deserialize(byte[] bytes)
        {
            OrganizationUsagePerRepository result = new OrganizationUsagePerRepository();

            // Disposing the reader also disposes the MemoryStream; a buffer that ends early makes
            // BinaryReader throw an EndOfStreamException.
            using (BinaryReader reader = new BinaryReader(new MemoryStream(bytes)))
            {
                // The version is read only to step past its 4 bytes; its value changes nothing
                // below.
                reader.ReadInt32();
                // After the version come three 8-byte values and a 4-byte count, so the first
                // record starts at byte 32.
                result.RepositoriesDatabaseSize = reader.ReadUInt64();
                result.NoRepositoryRelatedSentBytes = reader.ReadUInt64();
                result.NoRepositoryRelatedReceivedBytes = reader.ReadUInt64();

                int count = reader.ReadInt32();
                for (int i = 0; i < count; i++)
                {
                    RepositoryUsage rep = new RepositoryUsage();
                    // The two id parts are read in the order Serialize writes them: Id, then
                    // ModuleId.
                    rep.RepId = new RepId(reader.ReadUInt32(), reader.ReadUInt32());
                    rep.DatabaseSize = reader.ReadUInt64();
                    rep.CompleteTreesSize = reader.ReadUInt64();
                    rep.PartialTreesSize = reader.ReadUInt64();
                    rep.DataSize = reader.ReadUInt64();
                    rep.CheckinsCount = reader.ReadUInt32();
                    rep.PushesCount = reader.ReadUInt32();
                    rep.PullsCount = reader.ReadUInt32();
                    rep.DiffsCount = reader.ReadUInt32();
                    rep.MergesCount = reader.ReadUInt32();
                    rep.BranchExplorersCount = reader.ReadUInt32();
                    rep.DeletedChangesetsCount = reader.ReadUInt32();
                    rep.BranchesCount = reader.ReadUInt32();
                    rep.ChangesetsCount = reader.ReadUInt32();
                    rep.RevisionsCount = reader.ReadUInt32();
                    rep.FilesOver100MBCount = reader.ReadUInt32();
                    rep.SentBytes = reader.ReadUInt64();
                    rep.ReceivedBytes = reader.ReadUInt64();
                    result.RepositoryUsages.Add(rep);
                }
            }

            return result;
        }

        const int VERSION = 1;
    }

    /// <summary>
    /// Binary form of userusage.dat: a version, then one record per user.
    /// </summary>
    public static class OrganizationUsagePerUserSerializer
    {
        public static void Serialize(OrganizationUsagePerUser usage, BinaryWriter writer)
        {
            writer.Write(VERSION);
            writer.Write(usage.Users.Count);

            // Names and counters sit in two lists matched by index, so UserUsages needs at least
            // as many entries as Users.
            for (int i = 0; i < usage.Users.Count; i++)
            {
                UserUsage user = usage.UserUsages[i];
                // BinaryWriter throws on a null string, so a missing name is written as empty and
                // reads back as empty, not null.
                writer.Write(usage.Users[i] ?? string.Empty);
                // As Deserialize reads them, each name is followed by 44 bytes: seven 4-byte
                // counts and two 8-byte byte totals.
                writer.Write(user.CheckinsCount);
                writer.Write(user.PushesCount);
                writer.Write(user.PullsCount);
                writer.Write(user.DiffsCount);
                writer.Write(user.MergesCount);
                writer.Write(user.BranchExplorersCount);
                writer.Write(user.DeletedChangesetsCount);
                writer.Write(user.SentBytes);
                writer.Write(user.ReceivedBytes);
            }
        }

        public static OrganizationUsagePerUser Deserialize(Stream stream)
        {
            OrganizationUsagePerUser result = new OrganizationUsagePerUser();

            // The reader is not disposed, so the caller's stream stays open; reading starts at the
            // stream's current position.
            BinaryReader reader = new BinaryReader(stream);
            reader.ReadInt32();

            int count = reader.ReadInt32();
            for (int i = 0; i < count; i++)
            {
                // ReadString reads the length-prefixed form that BinaryWriter.Write(string)
                // produces.
                result.Users.Add(reader.ReadString());

                UserUsage user = new UserUsage();
                user.CheckinsCount = reader.ReadUInt32();
                user.PushesCount = reader.ReadUInt32();
                user.PullsCount = reader.ReadUInt32();
                user.DiffsCount = reader.ReadUInt32();
                user.MergesCount = reader.ReadUInt32();
                user.BranchExplorersCount = reader.ReadUInt32();
                user.DeletedChangesetsCount = reader.ReadUInt32();
                user.SentBytes = reader.ReadUInt64();
                user.ReceivedBytes = reader.ReadUInt64();
                result.UserUsages.Add(user);
            }

            return result;
        }

        const int VERSION = 1;
    }
}
