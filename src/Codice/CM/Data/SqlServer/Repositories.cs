/*
 * Holds a SQL Server script that creates the repository, databaseinfo, acl, aclentry, aclinhentry,
 * permissionset, seid and triggeraction tables. Each table is followed by its primary key and, for
 * some, a secondary index.
 */
namespace Codice.CM.Data.SqlServer
{
    internal static class Repositories
    {
        /// <summary>
        /// Every text column has COLLATE #COLUMN_COLLATION#. That token is not valid T-SQL as
        /// written, so a collation name has to be substituted before the script is executed. The
        /// repository key is the pair (iobjid, imoduleid), so one iobjid can appear under several
        /// module ids; each other table is keyed by a single column. The seid index leads with
        /// sactive, so filters on sactive alone can also use it.
        /// </summary>
        internal static string Sql = @"
            CREATE TABLE repository (
                iobjid INT NOT NULL,
                imoduleid INT NOT NULL,
                fidparentmodule INT NOT NULL,
                sname NVARCHAR (100) COLLATE #COLUMN_COLLATION#,
                fidowner INT,
                iguidhigh BIGINT,
                iguidlow BIGINT,
                scomment NVARCHAR (1000) COLLATE #COLUMN_COLLATION#)
            ALTER TABLE repository ADD CONSTRAINT PK_repository PRIMARY KEY (iobjid, imoduleid);


            CREATE TABLE databaseinfo (
                iobjid INT NOT NULL,
                iversion INT,
                sdata NVARCHAR(1000) COLLATE #COLUMN_COLLATION#,
                fidowner INT);
            ALTER TABLE databaseinfo ADD CONSTRAINT PK_databaseinfo PRIMARY KEY (iobjid);

            CREATE TABLE acl (
                iaclid INT NOT NULL,
                fidcreator INT
            );
            ALTER TABLE acl ADD CONSTRAINT PK_acl PRIMARY KEY (iaclid);
            CREATE INDEX ACL_FIDCREATOR ON acl (fidcreator);


            CREATE TABLE aclentry (
                iaclentryid INT NOT NULL,
                fidacl INT,
                fidseid INT,
                igranted INT,
                idenied INT
            );
            ALTER TABLE aclentry ADD CONSTRAINT PK_aclentry PRIMARY KEY (iaclentryid);
            CREATE INDEX aclentry_fidacl ON aclentry(fidacl);


            CREATE TABLE aclinhentry (
                iaclentryid INT NOT NULL,
                fidacl INT,
                iidaclinh INT
            );
            ALTER TABLE aclinhentry ADD CONSTRAINT PK_aclinhentry PRIMARY KEY (iaclentryid);
            CREATE INDEX aclinhentry_fidacl ON aclinhentry(fidacl);


            CREATE TABLE permissionset (
                isetid INT NOT NULL,
                sname NVARCHAR (100) COLLATE #COLUMN_COLLATION#,
                igranted INT,
                idenied INT
            );
            ALTER TABLE permissionset ADD CONSTRAINT PK_permissionset PRIMARY KEY (isetid);


            CREATE TABLE seid (
                iseidid INT NOT NULL,
                scode NVARCHAR (100) COLLATE #COLUMN_COLLATION#,
                sgroup CHAR(1) COLLATE #COLUMN_COLLATION#,
                sactive CHAR(1) COLLATE #COLUMN_COLLATION#
            );
            ALTER TABLE seid ADD CONSTRAINT PK_seid PRIMARY KEY (iseidid);
            CREATE INDEX seid_sactive_sgroup ON seid(sactive,sgroup);


            CREATE TABLE triggeraction (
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
            ALTER TABLE triggeraction ADD CONSTRAINT PK_triggeraction PRIMARY KEY (iobjid);
            ";
    }
}
