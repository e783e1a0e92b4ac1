/*
 * Holds the DDL for the shared repositories database as one static string. It covers the
 * repository list, databaseinfo, the acl, aclentry and aclinhentry tables, permissionset, seid and
 * triggeraction. Table names carry no [MODULE] placeholder, unlike the per-repository script, and
 * the script names no database, so it runs against whichever database the connection has open.
 * Each primary key is added by its own ALTER TABLE after the table is created.
 */
namespace Codice.CM.Data.MySql
{
    /// <summary>
    /// No foreign keys are declared, so fid columns such as fidacl or fidseid are not checked by
    /// the database. The aclentry table here has no ioverridegranted or ioverridedenied columns,
    /// because the 53-to-54 upgrade adds them only in repository databases. fidparentmodule is NOT
    /// NULL, which is how the 63-to-65 upgrade leaves it, so new and upgraded databases share that
    /// column.
    /// </summary>
    internal static class Repositories
    {
        /// <summary>
        /// MySQL creation script for the repositories database: the repository, access-control,
        /// user and trigger tables. It mirrors SqlServer/Repositories.cs, with BIGINT ids and
        /// ucs2_bin text columns as the MySQL upgrade steps use. The repository key is composite
        /// (iobjid, imoduleid), so one object id can appear under several modules.
        /// </summary>
        internal static string Sql = @"
            CREATE TABLE repository (
                iobjid BIGINT NOT NULL,
                imoduleid INT NOT NULL,
                fidparentmodule INT NOT NULL,
                sname VARCHAR (100) COLLATE ucs2_bin,
                fidowner BIGINT,
                iguidhigh BIGINT,
                iguidlow BIGINT,
                scomment VARCHAR (1000) COLLATE ucs2_bin);
            ALTER TABLE repository ADD CONSTRAINT PK_repository PRIMARY KEY (iobjid, imoduleid);


            CREATE TABLE databaseinfo (
                iobjid BIGINT NOT NULL,
                iversion INT,
                sdata VARCHAR (1000) COLLATE ucs2_bin,
                fidowner BIGINT);
            ALTER TABLE databaseinfo ADD CONSTRAINT PK_databaseinfo PRIMARY KEY (iobjid);

            CREATE TABLE acl (
                iaclid BIGINT NOT NULL,
                fidcreator BIGINT
            );
            ALTER TABLE acl ADD CONSTRAINT PK_acl PRIMARY KEY (iaclid);
            CREATE INDEX ACL_FIDCREATOR ON acl (fidcreator);


            CREATE TABLE aclentry (
                iaclentryid BIGINT NOT NULL,
                fidacl BIGINT,
                fidseid BIGINT,
                igranted INT,
                idenied INT
            );
            ALTER TABLE aclentry ADD CONSTRAINT PK_aclentry PRIMARY KEY (iaclentryid);
            CREATE INDEX aclentry_fidacl ON aclentry(fidacl);


            CREATE TABLE aclinhentry (
                iaclentryid BIGINT NOT NULL,
                fidacl BIGINT,
                iidaclinh BIGINT
            );
            ALTER TABLE aclinhentry ADD CONSTRAINT PK_aclinhentry PRIMARY KEY (iaclentryid);
            CREATE INDEX aclinhentry_fidacl ON aclinhentry(fidacl);


            CREATE TABLE permissionset (
                isetid BIGINT NOT NULL,
                sname VARCHAR (100) COLLATE ucs2_bin,
                igranted INT,
                idenied INT
            );
            ALTER TABLE permissionset ADD CONSTRAINT PK_permissionset PRIMARY KEY (isetid);


            CREATE TABLE seid (
                iseidid BIGINT NOT NULL,
                scode VARCHAR (100) COLLATE ucs2_bin,
                sgroup CHAR(1) COLLATE ucs2_bin,
                sactive CHAR(1) COLLATE ucs2_bin
            );
            ALTER TABLE seid ADD CONSTRAINT PK_seid PRIMARY KEY (iseidid);
            CREATE INDEX seid_sactive_sgroup ON seid(sactive,sgroup);


            CREATE TABLE triggeraction (
                iobjid BIGINT NOT NULL,
                iposition INT,
                sname VARCHAR (1000) COLLATE ucs2_bin,
                itype SMALLINT,
                isubtype SMALLINT,
                spath VARCHAR (1000) COLLATE ucs2_bin,
                sfilter VARCHAR (1000) COLLATE ucs2_bin,
                fidowner BIGINT,
                fidacl BIGINT
            );
            ALTER TABLE triggeraction ADD CONSTRAINT PK_triggeraction PRIMARY KEY (iobjid);
            ";
    }
}
