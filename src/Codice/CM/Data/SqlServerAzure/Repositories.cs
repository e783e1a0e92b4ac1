/*
 * Holds the Azure SQL script that creates a repository schema's tables for repositories, database
 * info, ACLs and their entries, permission sets, seids and trigger actions. Each table gets a
 * primary key, and a few tables get lookup indexes.
 */
namespace Codice.CM.Data.SqlServerAzure
{
    internal static class Repositories
    {
        /// <summary>
        /// [SCHEMA] and #COLUMN_COLLATION# stay in the text as literal tokens and nothing here
        /// replaces them; the collation token has to be replaced before the script is valid T-SQL.
        /// The repository table is keyed on the pair (iobjid, imoduleid), not on iobjid alone.
        /// aclentry and aclinhentry are indexed on fidacl, acl on fidcreator, and seid on (sactive,
        /// sgroup). Column sizes cap repository names at 100 characters and repository comments at
        /// 4000.
        /// </summary>
        internal static string Sql =
@"
            CREATE TABLE [SCHEMA].repository (
                iobjid INT NOT NULL,
                imoduleid INT NOT NULL,
                fidparentmodule INT NOT NULL,
                sname NVARCHAR (100) COLLATE #COLUMN_COLLATION#,
                fidowner INT,
                iguidhigh BIGINT,
                iguidlow BIGINT,
                scomment NVARCHAR (4000) COLLATE #COLUMN_COLLATION#);
            ALTER TABLE [SCHEMA].repository ADD CONSTRAINT PK_repository PRIMARY KEY (iobjid, imoduleid);


            CREATE TABLE [SCHEMA].databaseinfo (
                iobjid INT NOT NULL,
                iversion INT,
                sdata NVARCHAR(1000) COLLATE #COLUMN_COLLATION#,
                fidowner INT);
            ALTER TABLE [SCHEMA].databaseinfo ADD CONSTRAINT PK_databaseinfo PRIMARY KEY (iobjid);

            CREATE TABLE [SCHEMA].acl (
                iaclid INT NOT NULL,
                fidcreator INT
            );
            ALTER TABLE [SCHEMA].acl ADD CONSTRAINT PK_acl PRIMARY KEY (iaclid);
            CREATE INDEX ACL_FIDCREATOR ON [SCHEMA].acl (fidcreator);


            CREATE TABLE [SCHEMA].aclentry (
                iaclentryid INT NOT NULL,
                fidacl INT,
                fidseid INT,
                igranted INT,
                idenied INT
            );
            ALTER TABLE [SCHEMA].aclentry ADD CONSTRAINT PK_aclentry PRIMARY KEY (iaclentryid);
            CREATE INDEX aclentry_fidacl ON [SCHEMA].aclentry(fidacl);


            CREATE TABLE [SCHEMA].aclinhentry (
                iaclentryid INT NOT NULL,
                fidacl INT,
                iidaclinh INT
            );
            ALTER TABLE [SCHEMA].aclinhentry ADD CONSTRAINT PK_aclinhentry PRIMARY KEY (iaclentryid);
            CREATE INDEX aclinhentry_fidacl ON [SCHEMA].aclinhentry(fidacl);


            CREATE TABLE [SCHEMA].permissionset (
                isetid INT NOT NULL,
                sname NVARCHAR (100) COLLATE #COLUMN_COLLATION#,
                igranted INT,
                idenied INT
            );
            ALTER TABLE [SCHEMA].permissionset ADD CONSTRAINT PK_permissionset PRIMARY KEY (isetid);


            CREATE TABLE [SCHEMA].seid (
                iseidid INT NOT NULL,
                scode NVARCHAR (100)  COLLATE #COLUMN_COLLATION#,
                sgroup CHAR(1) COLLATE #COLUMN_COLLATION#,
                sactive CHAR(1) COLLATE #COLUMN_COLLATION#
            );
            ALTER TABLE [SCHEMA].seid ADD CONSTRAINT PK_seid PRIMARY KEY (iseidid);
            CREATE INDEX seid_sactive_sgroup ON [SCHEMA].seid(sactive,sgroup);


            CREATE TABLE [SCHEMA].triggeraction (
                iobjid INT NOT NULL,
                iposition INT,
                sname NVARCHAR (1000) COLLATE #COLUMN_COLLATION#,
                itype SMALLINT,
                isubtype SMALLINT,
                spath NVARCHAR (1000) COLLATE #COLUMN_COLLATION#,
                sfilter NVARCHAR (1000) COLLATE #COLUMN_COLLATION#,
                fidowner INT,
                fidacl INT
            );
            ALTER TABLE [SCHEMA].triggeraction ADD CONSTRAINT PK_triggeraction PRIMARY KEY (iobjid);
            ";
    }
}
