/*
 * Builds a session temporary table holding one BIGINT iobjid row per revision id, keyed on iobjid,
 * for revision reads to join against. The ids are written to a newline-separated file in the temp
 * directory, bulk-loaded with LOAD DATA LOCAL INFILE, and the file is deleted whether or not the
 * load succeeds; elapsed time and id count are logged.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Codice.CM.Common;
using Codice.Utils;

namespace Codice.CM.Data.MySql
{
	internal static class MySqlRevisionsTmpTableBuilder
	{
		internal static void BuildTmpTable(
			CmConnection conn,
			RepId repId,
			ICollection<long> revIds,
			string tmpTableName,
			MySqlDataConnection dataConn)
		{
			int startTime = System.Environment.TickCount;

			dataConn.CreateTmpTable(
				conn, tmpTableName,
				REVISIONS_TMP_TABLE_FIELDS,
				REVISIONS_TMP_TABLE_INDEX_FIELDS);

			FillTmpTable(conn, tmpTableName, revIds, dataConn);

            ReadRevisions.TreeNodeReaderLogger.LogMessage(
			    "ReadPendingRevisions-TmpInsert",
                revIds.Count, startTime, repId);
		}

		static void FillTmpTable(
			CmConnection conn, string tmpTableName,
			ICollection<long> revIds, MySqlDataConnection dataConn)
		{
			string filePath = GenerateRevisionsIdsInFile(tmpTableName, revIds);

			try
			{
				string insertQuery = string.Format(
					REVISIONS_TMP_INSERT_QUERY,
					dataConn.GetStringEscaped(filePath.Replace('\\', '/')), tmpTableName);

				dataConn.ExecuteNonQuery(conn, insertQuery);
			}
			finally
			{
				File.Delete(filePath);
			}
		}

		static string GenerateRevisionsIdsInFile(
			string tmpTableName, ICollection<long> revIds)
		{
			// The file name reuses the unique table name, so concurrent builds write separate
			// files.
			string filePath = Path.Combine(
				TempPath.GetTempPath(), tmpTableName + "_data.txt");

			using (StreamWriter writer = new StreamWriter(filePath))
			{
				foreach (long revId in revIds)
				{
					writer.Write(revId.ToString() + DATA_FILE_LINE_SEPARATOR);
				}
			}

			return filePath;
		}

		const string REVISIONS_TMP_TABLE_FIELDS =
            "iobjid BIGINT";
		const string REVISIONS_TMP_TABLE_INDEX_FIELDS =
            "iobjid";

		const string REVISIONS_TMP_INSERT_QUERY = 
            "LOAD DATA LOCAL INFILE '{0}' INTO TABLE {1} LINES TERMINATED BY '\n'";

		const string DATA_FILE_LINE_SEPARATOR = "\n";
	}
}
