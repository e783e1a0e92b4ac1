/*
 * Holds the SQL Server DDL that builds a repository's tables as one string. Each CREATE TABLE is
 * followed by an ALTER TABLE that adds its primary key, and usually by CREATE INDEX statements on
 * the lookup columns. SqlServerDatabaseCreator.GetScriptContent returns this text for the name
 * repository.ddl.sql. ApplyColumnsCollation then swaps every #COLUMN_COLLATION# marker for the
 * configured column collation, and CreateTables runs the result. CreateTables first passes it
 * through ModuleQueryConverter.ConvertPrefixedTable whenever the connection's RepId is not
 * RepId.Invalid. The collation step leaves the [MODULE] prefix on each table and index target
 * untouched, so the text reaches that conversion with the prefix still in place.
 */
namespace Codice.CM.Data.SqlServer
{
    /// <summary>
    /// Holds nothing but the script text that the creator looks up by name. Every line of the
    /// script is indented, so no line starts with GO. CreateTables splits on ^GO, so the whole
    /// script comes out as a single batch and runs in one call. Putting GO at the very start of a
    /// line here would cut the script into separate batches at that point.
    /// </summary>
    internal static class Repository
    {
        /// <summary>
        /// Most tables key on iobjid INT NOT NULL. The ACL, secured-path branch entry,
        /// permission-set and seid tables key on their own id columns instead: iaclid, iaclentryid,
        /// ibranchentryid, isetid and iseidid. No FOREIGN KEY clause appears, so the database does
        /// not enforce the links held in the fid* columns. Every text column carries
        /// #COLUMN_COLLATION#, which is not valid SQL, so the string must pass through the
        /// collation replacement before it is executed. revisiondata stores bdata per fidobject and
        /// isegment, and SqlServerBlobStore's checker query reads it by those two columns.
        /// </summary>
        internal static string Sql = @"
            CREATE TABLE [MODULE]attribute (
                iobjid INT NOT NULL,
                sname NVARCHAR (100) COLLATE #COLUMN_COLLATION#);
            ALTER TABLE [MODULE]attribute ADD CONSTRAINT PK_attribute PRIMARY KEY (iobjid);


            CREATE TABLE [MODULE]attributerealizations (
                iobjid INT NOT NULL,
                fidattribute INT,
                fidsourceobject INT,
                svalue NVARCHAR (1000) COLLATE #COLUMN_COLLATION#);
            ALTER TABLE [MODULE]attributerealizations ADD CONSTRAINT PK_attributerealizations PRIMARY KEY (iobjid);
            CREATE INDEX ATTR_ATTRIBUTE_SRCOBJ ON [MODULE]attributerealizations (fidattribute, fidsourceobject);


            CREATE TABLE [MODULE]revisiondata (
                iobjid INT NOT NULL,
                bdata VARBINARY(max),
                icompression SMALLINT,
                fidobject INT,
                isegment INT,
                slast CHAR(1) COLLATE #COLUMN_COLLATION#,
                itype SMALLINT);
            ALTER TABLE [MODULE]revisiondata ADD CONSTRAINT PK_revisiondata PRIMARY KEY (iobjid);
            CREATE INDEX RD_OBJECT_SEGMENT ON [MODULE]revisiondata (fidobject, itype, isegment);
            CREATE INDEX RD_OBJECT ON [MODULE]revisiondata (fidobject);
            CREATE INDEX RD_TYPE_SEGMENT ON [MODULE]revisiondata (itype, isegment);


            CREATE TABLE [MODULE]branch (
                iobjid INT NOT NULL,
                sname NVARCHAR (1000) COLLATE #COLUMN_COLLATION#,
                fidparent INT,
                ssmart CHAR(1) COLLATE #COLUMN_COLLATION#,
                ichangesetid INT);
            ALTER TABLE [MODULE]branch ADD CONSTRAINT PK_branch PRIMARY KEY (iobjid);
            CREATE INDEX BR_FIDPARENT ON [MODULE]branch (fidparent);


            CREATE TABLE [MODULE]item (
                iobjid INT NOT NULL,
                itype SMALLINT);
            ALTER TABLE [MODULE]item ADD CONSTRAINT PK_item PRIMARY KEY (iobjid);

            CREATE TABLE [MODULE]link (
                iobjid INT NOT NULL,
                sname NVARCHAR (100) COLLATE #COLUMN_COLLATION#);
            ALTER TABLE [MODULE]link ADD CONSTRAINT PK_link PRIMARY KEY (iobjid);


            CREATE TABLE [MODULE]linkrealization (
                iobjid INT NOT NULL,
                fidlink INT,
                fidsourceobject INT,
                fiddestinationobject INT);
            ALTER TABLE [MODULE]linkrealization ADD CONSTRAINT PK_linkrealization PRIMARY KEY (iobjid);
            CREATE INDEX LNKREAL_FIDLINK ON [MODULE]linkrealization (fidlink);
            CREATE INDEX LNKREAL_FIDSOURCEOBJECT ON [MODULE]linkrealization (fidsourceobject);
            CREATE INDEX LNKREAL_FIDDESTINATIONOBJECT ON [MODULE]linkrealization (fiddestinationobject);
            CREATE INDEX LNKREAL_FIDSRC_FIDDST ON [MODULE]linkrealization (fidsourceobject,fiddestinationobject);


            CREATE TABLE [MODULE]revisionmerge (
                iobjid INT NOT NULL,
                fidsourcerevision INT,
                fiddestinationrevision INT,
                itype SMALLINT,
                fiddestinationchangeset INT,
                fidlinkrealization INT);
            ALTER TABLE [MODULE]revisionmerge ADD CONSTRAINT PK_revisionmerge PRIMARY KEY (iobjid);
            CREATE INDEX REVISIONMERGE_FIDLINKREAL ON [MODULE]revisionmerge (fidlinkrealization);
            CREATE INDEX REVISIONMERGE_FIDDSTCSET ON [MODULE]revisionmerge (fiddestinationchangeset);
            CREATE INDEX REVISIONMERGE_FIDDSTREV ON [MODULE]revisionmerge (fiddestinationrevision);


            CREATE TABLE [MODULE]marker (
                iobjid INT NOT NULL,
                sname NVARCHAR (100) COLLATE #COLUMN_COLLATION#,
                fidchangeset INT);
            ALTER TABLE [MODULE]marker ADD CONSTRAINT PK_marker PRIMARY KEY (iobjid);


            CREATE TABLE [MODULE]object (
                iobjid INT NOT NULL,
                itype SMALLINT,
                scomment NVARCHAR (1000) COLLATE #COLUMN_COLLATION#,
                dtimestamp DATETIME,
                sname NVARCHAR (100) COLLATE #COLUMN_COLLATION#,
                fidacl INT,
                fidowner INT,
                iguidhigh BIGINT,
                iguidlow BIGINT,
                fidreplicationlog INT);
            ALTER TABLE [MODULE]object ADD CONSTRAINT PK_object PRIMARY KEY (iobjid);
            CREATE INDEX OBJECT_GUID ON [MODULE]object (iguidhigh, iguidlow);
            CREATE INDEX OBJECT_ITYPE ON [MODULE]object (itype);
            CREATE INDEX OBJECT_DATE ON [MODULE]object (dtimestamp);

            CREATE TABLE [MODULE]revision (
                iobjid INT NOT NULL,
                isize BIGINT,
                fiditem INT,
                fidparentrevision INT,
                fidbranch INT,
                shash NVARCHAR(30) COLLATE #COLUMN_COLLATION#,
                fidchangeset INT,
                itype SMALLINT);
            ALTER TABLE [MODULE]revision ADD CONSTRAINT PK_revision PRIMARY KEY (iobjid);
            CREATE INDEX REV_FIDITEM ON [MODULE]revision (fiditem);
            CREATE INDEX REV_FIDPARENTREVISION ON [MODULE]revision (fidparentrevision);
            CREATE INDEX REV_FIDBRANCH ON [MODULE]revision (fidbranch);
            CREATE INDEX REV_FIDCHANGESET ON [MODULE]revision (fidchangeset);


            CREATE TABLE [MODULE]moverealization (
                iobjid INT NOT NULL,
                fiditem INT,
                fidsourcedirrev INT,
                ssourcecmpath NVARCHAR (1000) COLLATE #COLUMN_COLLATION#,
                fiddestinationdirrev INT,
                sdestinationcmpath NVARCHAR (1000) COLLATE #COLUMN_COLLATION#);
            ALTER TABLE [MODULE]moverealization ADD CONSTRAINT PK_move PRIMARY KEY (iobjid);
            CREATE INDEX MOVE_FIDITEM ON [MODULE]moverealization (fiditem);


            CREATE TABLE [MODULE]changeset (
                iobjid INT NOT NULL,
                ichangesetid INT,
                fidbranch INT,
                fidrootrevision INT,
                iparentid INT,
                scomplete CHAR(1) COLLATE #COLUMN_COLLATION#
            );
            ALTER TABLE [MODULE]changeset ADD CONSTRAINT PK_changeset PRIMARY KEY (iobjid);
            CREATE INDEX CSET_ICSETID ON [MODULE]changeset (ichangesetid);
            CREATE INDEX CSET_FIDBRANCH ON [MODULE]changeset (fidbranch);
            CREATE INDEX CSET_FIDPARENT ON [MODULE]changeset (iparentid);


            CREATE TABLE [MODULE]replicationsource (
                iobjid INT NOT NULL,
                iguidhigh BIGINT,
                iguidlow BIGINT,
                sserver NVARCHAR(100) COLLATE #COLUMN_COLLATION#,
                srepository NVARCHAR(100) COLLATE #COLUMN_COLLATION#
            );
            ALTER TABLE [MODULE]replicationsource ADD CONSTRAINT PK_replicationsource PRIMARY KEY (iobjid);


            CREATE TABLE [MODULE]replicationlog (
                iobjid INT NOT NULL,
                dtimestamp DATETIME,
                fidowner INT,
                fidreplicationsource INT,
                spackage CHAR(1) COLLATE #COLUMN_COLLATION#
            );
            ALTER TABLE [MODULE]replicationlog ADD CONSTRAINT PK_replicationlog PRIMARY KEY (iobjid);


            CREATE TABLE [MODULE]databaseinfo (
                iobjid INT NOT NULL,
                iversion INT,
                sdata NVARCHAR(1000) COLLATE #COLUMN_COLLATION#,
                fidowner INT);
            ALTER TABLE [MODULE]databaseinfo ADD CONSTRAINT PK_databaseinfo PRIMARY KEY (iobjid);


            CREATE TABLE [MODULE]acl (
                iaclid INT NOT NULL,
                fidcreator INT
            );
            ALTER TABLE [MODULE]acl ADD CONSTRAINT PK_acl PRIMARY KEY (iaclid);
            CREATE INDEX ACL_FIDCREATOR ON [MODULE]acl (fidcreator);


            CREATE TABLE [MODULE]aclentry (
                iaclentryid INT NOT NULL,
                fidacl INT,
                fidseid INT,
                igranted INT,
                idenied INT,
                ioverridegranted INT,
                ioverridedenied INT
            );
            ALTER TABLE [MODULE]aclentry ADD CONSTRAINT PK_aclentry PRIMARY KEY (iaclentryid);
            CREATE INDEX aclentry_fidacl ON [MODULE]aclentry(fidacl);


            CREATE TABLE [MODULE]aclinhentry (
                iaclentryid INT NOT NULL,
                fidacl INT,
                iidaclinh INT
            );
            ALTER TABLE [MODULE]aclinhentry ADD CONSTRAINT PK_aclinhentry PRIMARY KEY (iaclentryid);
            CREATE INDEX aclinhentry_fidacl ON [MODULE]aclinhentry(fidacl);


            CREATE TABLE [MODULE]securedpath (
                iobjid INT NOT NULL,
                spath NVARCHAR (1000) COLLATE #COLUMN_COLLATION#,
                stag NVARCHAR (1000) COLLATE #COLUMN_COLLATION#
            );
            ALTER TABLE [MODULE]securedpath ADD CONSTRAINT PK_securedpath PRIMARY KEY (iobjid);


            CREATE TABLE [MODULE]securedpathbranchentry (
                ibranchentryid INT NOT NULL,
                fidsecuredpath INT,
                fidbranch INT
            );
            ALTER TABLE [MODULE]securedpathbranchentry ADD CONSTRAINT PK_securedpathbranchentry PRIMARY KEY (ibranchentryid);


            CREATE TABLE [MODULE]permissionset (
                isetid INT NOT NULL,
                sname NVARCHAR (100) COLLATE #COLUMN_COLLATION#,
                igranted INT,
                idenied INT
            );
            ALTER TABLE [MODULE]permissionset ADD CONSTRAINT PK_permissionset PRIMARY KEY (isetid);


            CREATE TABLE [MODULE]seid (
                iseidid INT NOT NULL,
                scode NVARCHAR (100) COLLATE #COLUMN_COLLATION#,
                sgroup CHAR(1) COLLATE #COLUMN_COLLATION#,
                sactive CHAR(1) COLLATE #COLUMN_COLLATION#
            );
            ALTER TABLE [MODULE]seid ADD CONSTRAINT PK_seid PRIMARY KEY (iseidid);
            CREATE INDEX seid_sactive_sgroup ON [MODULE]seid(sactive,sgroup);


            CREATE TABLE [MODULE]review (
                iobjid INT NOT NULL,
                stitle NVARCHAR(1000) COLLATE #COLUMN_COLLATION#,
                fidtarget INT,
                itargettype INT,
                istatus INT,
                dmodified DATETIME,
                slockedreviewers CHAR(1) COLLATE #COLUMN_COLLATION#,
                slockeddevelopers CHAR(1) COLLATE #COLUMN_COLLATION#
            );
            ALTER TABLE [MODULE]review ADD CONSTRAINT PK_review PRIMARY KEY (iobjid);
            CREATE INDEX review_targettype_targetid ON [MODULE]review(itargettype,fidtarget);


            CREATE TABLE [MODULE]reviewcomment (
                iobjid INT NOT NULL,
                fidreview INT NOT NULL,
                fidrevision INT NOT NULL,
                slocationspec NVARCHAR(200) COLLATE #COLUMN_COLLATION#,
                fidchangeset INT,
                fidparentcomment INT,
                itype SMALLINT,
                fidappliedinchangeset INT
            );
            ALTER TABLE [MODULE]reviewcomment ADD CONSTRAINT PK_reviewcomment PRIMARY KEY (iobjid);
            CREATE INDEX reviewcomment_fidreview ON [MODULE]reviewcomment(fidreview);
            CREATE INDEX reviewcomment_fidrevision ON [MODULE]reviewcomment(fidrevision);


            CREATE TABLE [MODULE]reviewuser (
                iobjid INT NOT NULL,
                fidreview INT NOT NULL,
                fiduser INT NOT NULL,
                itype SMALLINT NOT NULL,
                istatus SMALLINT
            );
            ALTER TABLE [MODULE]reviewuser ADD CONSTRAINT PK_reviewuser PRIMARY KEY (iobjid);
            CREATE INDEX reviewuser_fidreview ON [MODULE]reviewuser(fidreview);
            CREATE INDEX reviewuser_fiduser ON [MODULE]reviewuser(fiduser);


            CREATE TABLE [MODULE]reviewprogress (
                iobjid INT NOT NULL,
                fidreview INT NOT NULL,
                fiduser INT NOT NULL,
                dtimestamp DATETIME NOT NULL,
                fidchangeset INT,
                spending CHAR(1) COLLATE #COLUMN_COLLATION#
            );
            ALTER TABLE [MODULE]reviewprogress ADD CONSTRAINT PK_reviewprogress PRIMARY KEY (iobjid);
            CREATE INDEX reviewprogress_fidreview ON [MODULE]reviewprogress(fidreview);


            CREATE TABLE [MODULE]reviewprogressdetail (
                iobjid INT NOT NULL,
                fidreview INT NOT NULL,
                dtimestamp DATETIME NOT NULL,
                fidrevision INT,
                spending CHAR(1) COLLATE #COLUMN_COLLATION#
            );
            ALTER TABLE [MODULE]reviewprogressdetail ADD CONSTRAINT PK_reviewprogressdetail PRIMARY KEY (iobjid);
            CREATE INDEX reviewprogressdetail_fidreview ON [MODULE]reviewprogressdetail(fidreview);
            ";
    }
}
