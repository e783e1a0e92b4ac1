/*
 * Holds the script that builds one repository's tables inside a schema on Azure SQL. The script is
 * a template. SqlServerAzureDatabaseCreator returns it for the resource name "repository.ddl.sql"
 * and replaces each #COLUMN_COLLATION# with the collation that the data manager reports. It then
 * replaces each [SCHEMA] with the schema name and sends the whole text through
 * ExecuteNonTransactedNonQuery. The statements are separated only by semicolons, so the text runs
 * as one batch, and each index is created after its table within that batch.
 */
namespace Codice.CM.Data.SqlServerAzure
{
    /// <summary>
    /// A static holder with no methods, so callers read Sql directly. Each table gets an INT
    /// primary key, mostly named iobjid, and the ACL, permission and seid tables use their own id
    /// column names. Columns prefixed fid hold ids of rows in other tables, but the script declares
    /// no foreign keys, so links between tables are kept only by the code that writes them. Most
    /// secondary indexes carry INCLUDE columns. For example, a revisionmerge lookup by
    /// fiddestinationchangeset can return the source and destination revisions, type and link
    /// realization from the index alone, without reading the table rows.
    /// </summary>
    internal static class Repository
    {
        /// <summary>
        /// The token is matched together with its brackets, so the schema name replaces "[SCHEMA]"
        /// whole. For example, with schema s1 and collation Latin1_General_CI_AS, "CREATE TABLE
        /// [SCHEMA].branch (... sname NVARCHAR (1000) COLLATE #COLUMN_COLLATION#" becomes "CREATE
        /// TABLE s1.branch (... sname NVARCHAR (1000) COLLATE Latin1_General_CI_AS". The schema
        /// name therefore lands unquoted and must work as a bare identifier. Every text column
        /// carries the placeholder, so all columns get the same collation. Only the primary keys
        /// and some review columns are NOT NULL.
        /// </summary>
        internal static string Sql = @"
            CREATE TABLE [SCHEMA].attribute (
                iobjid INT NOT NULL,
                sname NVARCHAR (100) COLLATE #COLUMN_COLLATION#);
            ALTER TABLE [SCHEMA].attribute ADD CONSTRAINT PK_attribute PRIMARY KEY (iobjid);

            CREATE TABLE [SCHEMA].attributerealizations (
                iobjid INT NOT NULL,
                fidattribute INT,
                fidsourceobject INT,
                svalue NVARCHAR (1000) COLLATE #COLUMN_COLLATION#);
            ALTER TABLE [SCHEMA].attributerealizations ADD CONSTRAINT PK_attributerealizations PRIMARY KEY (iobjid);

            CREATE TABLE [SCHEMA].branch (
                iobjid INT NOT NULL,
                sname NVARCHAR (1000)  COLLATE #COLUMN_COLLATION#,
                fidparent INT,
                ssmart CHAR(1) COLLATE #COLUMN_COLLATION#,
                ichangesetid INT);
            ALTER TABLE [SCHEMA].branch ADD CONSTRAINT PK_branch PRIMARY KEY (iobjid);

            CREATE TABLE [SCHEMA].item (
                iobjid INT NOT NULL,
                itype SMALLINT);
            ALTER TABLE [SCHEMA].item ADD CONSTRAINT PK_item PRIMARY KEY (iobjid);

            CREATE TABLE [SCHEMA].link (
                iobjid INT NOT NULL,
                sname NVARCHAR (100) COLLATE #COLUMN_COLLATION#);
            ALTER TABLE [SCHEMA].link ADD CONSTRAINT PK_link PRIMARY KEY (iobjid);

            CREATE TABLE [SCHEMA].linkrealization (
                iobjid INT NOT NULL,
                fidlink INT,
                fidsourceobject INT,
                fiddestinationobject INT);
            ALTER TABLE [SCHEMA].linkrealization ADD CONSTRAINT PK_linkrealization PRIMARY KEY (iobjid);
            CREATE NONCLUSTERED INDEX LNKREAL_FIDLINK_FIDDST ON [SCHEMA].linkrealization (fidlink, fiddestinationobject) INCLUDE (fidsourceobject);

            CREATE TABLE [SCHEMA].revisionmerge (
                iobjid INT NOT NULL,
                fidsourcerevision INT,
                fiddestinationrevision INT,
                itype SMALLINT,
                fiddestinationchangeset INT,
                fidlinkrealization INT);
            ALTER TABLE [SCHEMA].revisionmerge ADD CONSTRAINT PK_revisionmerge PRIMARY KEY (iobjid);
            CREATE NONCLUSTERED INDEX REVISIONMERGE_FIDDSTCSET ON [SCHEMA].revisionmerge (fiddestinationchangeset) INCLUDE (fiddestinationrevision, fidlinkrealization, fidsourcerevision, itype);
            CREATE NONCLUSTERED INDEX REVISIONMERGE_FIDSRCREV_TYPE ON [SCHEMA].revisionmerge (itype, fidsourcerevision) INCLUDE (fiddestinationchangeset, fiddestinationrevision, fidlinkrealization);
            CREATE NONCLUSTERED INDEX REVISIONMERGE_FIDLINKREAL ON [SCHEMA].revisionmerge (fidlinkrealization) INCLUDE (fiddestinationrevision, fidsourcerevision, itype);

            CREATE TABLE [SCHEMA].marker (
                iobjid INT NOT NULL,
                sname NVARCHAR (100) COLLATE #COLUMN_COLLATION#,
                fidchangeset INT);
            ALTER TABLE [SCHEMA].marker ADD CONSTRAINT PK_marker PRIMARY KEY (iobjid);

            CREATE TABLE [SCHEMA].object (
                iobjid INT NOT NULL,
                itype SMALLINT,
                scomment NVARCHAR (4000) COLLATE #COLUMN_COLLATION#,
                dtimestamp DATETIME,
                sname NVARCHAR (100) COLLATE #COLUMN_COLLATION#,
                fidacl INT,
                fidowner INT,
                iguidhigh BIGINT,
                iguidlow BIGINT,
                fidreplicationlog INT);
            ALTER TABLE [SCHEMA].object ADD CONSTRAINT PK_object PRIMARY KEY (iobjid);
            CREATE INDEX OBJECT_GUID ON [SCHEMA].object (iguidhigh, iguidlow);
            CREATE INDEX OBJECT_DATE ON [SCHEMA].object (dtimestamp);
            CREATE NONCLUSTERED INDEX OBJECT_DATE_TYPE ON [SCHEMA].object (itype, dtimestamp) INCLUDE (fidacl, fidowner, fidreplicationlog, iguidhigh, iguidlow);

            CREATE TABLE [SCHEMA].revision (
                iobjid INT NOT NULL,
                isize BIGINT,
                fiditem INT,
                fidparentrevision INT,
                fidbranch INT,
                shash NVARCHAR(30) COLLATE #COLUMN_COLLATION#,
                fidchangeset INT,
                itype SMALLINT);
            ALTER TABLE [SCHEMA].revision ADD CONSTRAINT PK_revision PRIMARY KEY (iobjid);
            CREATE NONCLUSTERED INDEX REV_FIDBRANCH ON [SCHEMA].revision (fidbranch) INCLUDE (fiditem);
            CREATE NONCLUSTERED INDEX REV_FIDBRANCH_FIDITEM ON [SCHEMA].revision (fidbranch, fiditem);
            CREATE NONCLUSTERED INDEX REV_FIDITEM ON [SCHEMA].revision (fiditem);

            CREATE TABLE [SCHEMA].moverealization (
                iobjid INT NOT NULL,
                fiditem INT,
                fidsourcedirrev INT,
                ssourcecmpath NVARCHAR (1000) COLLATE #COLUMN_COLLATION#,
                fiddestinationdirrev INT,
                sdestinationcmpath NVARCHAR (1000) COLLATE #COLUMN_COLLATION#);
            ALTER TABLE [SCHEMA].moverealization ADD CONSTRAINT PK_move PRIMARY KEY (iobjid);
            CREATE NONCLUSTERED INDEX MOVE_FIDITEM_FIDDSTREV ON [SCHEMA].moverealization (fiditem, fiddestinationdirrev);

            CREATE TABLE [SCHEMA].changeset (
                iobjid INT NOT NULL,
                ichangesetid INT,
                fidbranch INT,
                fidrootrevision INT,
                iparentid INT,
                scomplete CHAR(1) COLLATE #COLUMN_COLLATION#
            );
            ALTER TABLE [SCHEMA].changeset ADD CONSTRAINT PK_changeset PRIMARY KEY (iobjid);
            CREATE INDEX CSET_ICSETID ON [SCHEMA].changeset (ichangesetid);
            CREATE INDEX CSET_FIDBRANCH ON [SCHEMA].changeset (fidbranch);

            CREATE TABLE [SCHEMA].replicationsource (
                iobjid INT NOT NULL,
                iguidhigh BIGINT,
                iguidlow BIGINT,
                sserver NVARCHAR(100) COLLATE #COLUMN_COLLATION#,
                srepository NVARCHAR(100) COLLATE #COLUMN_COLLATION#
            );
            ALTER TABLE [SCHEMA].replicationsource ADD CONSTRAINT PK_replicationsource PRIMARY KEY (iobjid);

            CREATE TABLE [SCHEMA].replicationlog (
                iobjid INT NOT NULL,
                dtimestamp DATETIME,
                fidowner INT,
                fidreplicationsource INT,
                spackage CHAR(1) COLLATE #COLUMN_COLLATION#
            );
            ALTER TABLE [SCHEMA].replicationlog ADD CONSTRAINT PK_replicationlog PRIMARY KEY (iobjid);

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

            CREATE TABLE [SCHEMA].aclentry (
                iaclentryid INT NOT NULL,
                fidacl INT,
                fidseid INT,
                igranted INT,
                idenied INT,
                ioverridegranted INT,
                ioverridedenied INT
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

            CREATE TABLE [SCHEMA].securedpath (
                iobjid INT NOT NULL,
                spath NVARCHAR (1000) COLLATE #COLUMN_COLLATION#,
                stag NVARCHAR (1000) COLLATE #COLUMN_COLLATION#
            );
            ALTER TABLE [SCHEMA].securedpath ADD CONSTRAINT PK_securedpath PRIMARY KEY (iobjid);

            CREATE TABLE [SCHEMA].securedpathbranchentry (
                ibranchentryid INT NOT NULL,
                fidsecuredpath INT,
                fidbranch INT
            );
            ALTER TABLE [SCHEMA].securedpathbranchentry ADD CONSTRAINT PK_securedpathbranchentry PRIMARY KEY (ibranchentryid);

            CREATE TABLE [SCHEMA].permissionset (
                isetid INT NOT NULL,
                sname NVARCHAR (100) COLLATE #COLUMN_COLLATION#,
                igranted INT,
                idenied INT
            );
            ALTER TABLE [SCHEMA].permissionset ADD CONSTRAINT PK_permissionset PRIMARY KEY (isetid);

            CREATE TABLE [SCHEMA].seid (
                iseidid INT NOT NULL,
                scode NVARCHAR (100) COLLATE #COLUMN_COLLATION#,
                sgroup CHAR(1) COLLATE #COLUMN_COLLATION#,
                sactive CHAR(1) COLLATE #COLUMN_COLLATION#
            );
            ALTER TABLE [SCHEMA].seid ADD CONSTRAINT PK_seid PRIMARY KEY (iseidid);

            CREATE TABLE [SCHEMA].review (
                iobjid INT NOT NULL,
                stitle NVARCHAR(1000) COLLATE #COLUMN_COLLATION#,
                fidtarget INT,
                itargettype INT,
                istatus INT,
                dmodified DATETIME,
                slockedreviewers CHAR(1) COLLATE #COLUMN_COLLATION#,
                slockeddevelopers CHAR(1) COLLATE #COLUMN_COLLATION#
            );
            ALTER TABLE [SCHEMA].review ADD CONSTRAINT PK_review PRIMARY KEY (iobjid);

            CREATE TABLE [SCHEMA].reviewcomment (
                iobjid INT NOT NULL,
                fidreview INT NOT NULL,
                fidrevision INT NOT NULL,
                slocationspec NVARCHAR(200) COLLATE #COLUMN_COLLATION#,
                fidchangeset INT,
                fidparentcomment INT,
                itype SMALLINT,
                fidappliedinchangeset INT
            );
            ALTER TABLE [SCHEMA].reviewcomment ADD CONSTRAINT PK_reviewcomment PRIMARY KEY (iobjid);

            CREATE TABLE [SCHEMA].reviewuser (
                iobjid INT NOT NULL,
                fidreview INT NOT NULL,
                fiduser INT NOT NULL,
                itype SMALLINT NOT NULL,
                istatus SMALLINT
            );
            ALTER TABLE [SCHEMA].reviewuser ADD CONSTRAINT PK_reviewuser PRIMARY KEY (iobjid);
            CREATE INDEX reviewuser_fidreview ON [SCHEMA].reviewuser(fidreview) INCLUDE (itype);
            CREATE INDEX reviewuser_fiduser ON [SCHEMA].reviewuser(fiduser) INCLUDE (itype);

            CREATE TABLE [SCHEMA].reviewprogress (
                iobjid INT NOT NULL,
                fidreview INT NOT NULL,
                fiduser INT NOT NULL,
                dtimestamp DATETIME NOT NULL,
                fidchangeset INT,
                spending CHAR(1) COLLATE #COLUMN_COLLATION#
            );
            ALTER TABLE [SCHEMA].reviewprogress ADD CONSTRAINT PK_reviewprogress PRIMARY KEY (iobjid);
            CREATE INDEX reviewprogress_fidreview ON [SCHEMA].reviewprogress(fidreview);

            CREATE TABLE [SCHEMA].reviewprogressdetail (
                iobjid INT NOT NULL,
                fidreview INT NOT NULL,
                dtimestamp DATETIME NOT NULL,
                fidrevision INT,
                spending CHAR(1) COLLATE #COLUMN_COLLATION#
            );
            ALTER TABLE [SCHEMA].reviewprogressdetail ADD CONSTRAINT PK_reviewprogressdetail PRIMARY KEY (iobjid);
            CREATE INDEX reviewprogressdetail_fidreview ON [SCHEMA].reviewprogressdetail(fidreview);
        ";
    }
}
