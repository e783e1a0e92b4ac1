/*
 * Creates a repository's tables at the newest schema in one step. It covers object metadata,
 * items, revisions and their stored data, branches, changesets, attributes, links, merges, moves,
 * replication, access control, secured paths and code reviews. Tables that the MySQL upgrade steps
 * add or change appear here already in their final form, for example aclentry with its two
 * override columns, securedpath and securedpathbranchentry, and revisionmerge with its three
 * indexes. New and upgraded repositories end with the same tables only while this script and those
 * steps agree. No foreign keys are declared, and the fid columns are plain BIGINTs, many of them
 * indexed.
 */
namespace Codice.CM.Data.MySql
{
    /// <summary>
    /// MySQL DDL for one repository, mirroring SqlServer/Repository.cs. [MODULE] is the table
    /// prefix that MySqlDatabaseCreator rewrites per module, or removes for a plain repository.
    /// Ids are BIGINT and text columns use ucs2_bin, as the MySQL upgrade steps do; the whole
    /// script is sent as one multi-statement command.
    /// </summary>
    internal static class Repository
    {
        /// <summary>
        /// Only table names carry [MODULE]; primary key and index names are bare here, whereas the
        /// upgrade steps prefix them too. In MySQL this causes no clash between modules, because
        /// index names need only be unique within their table and a primary key is always named
        /// PRIMARY, whatever name the ALTER gives. On revisiondata, RD_OBJECT_SEGMENT serves
        /// lookups on object, type and segment together, RD_OBJECT serves lookups on the object
        /// alone, and RD_TYPE_SEGMENT serves lookups on type and segment.
        /// </summary>
        internal static string Sql = @"
            CREATE TABLE [MODULE]attribute (
                iobjid BIGINT NOT NULL,
                sname VARCHAR (100) COLLATE ucs2_bin);
            ALTER TABLE [MODULE]attribute ADD CONSTRAINT PK_attribute PRIMARY KEY (iobjid);


            CREATE TABLE [MODULE]attributerealizations (
                iobjid BIGINT NOT NULL,
                fidattribute BIGINT,
                fidsourceobject BIGINT,
                svalue VARCHAR (1000) COLLATE ucs2_bin);
            ALTER TABLE [MODULE]attributerealizations ADD CONSTRAINT PK_attributerealizations PRIMARY KEY (iobjid);
            CREATE INDEX ATTR_ATTRIBUTE_SRCOBJ ON [MODULE]attributerealizations (fidattribute, fidsourceobject);


            CREATE TABLE [MODULE]revisiondata (
                iobjid BIGINT NOT NULL,
                bdata LONGBLOB,
                icompression SMALLINT,
                fidobject BIGINT,
                isegment INT,
                slast CHAR(1) COLLATE ucs2_bin,
                itype SMALLINT);
            ALTER TABLE [MODULE]revisiondata ADD CONSTRAINT PK_revisiondata PRIMARY KEY (iobjid);
            CREATE INDEX RD_OBJECT_SEGMENT ON [MODULE]revisiondata (fidobject, itype, isegment);
            CREATE INDEX RD_OBJECT ON [MODULE]revisiondata (fidobject);
            CREATE INDEX RD_TYPE_SEGMENT ON [MODULE]revisiondata (itype, isegment);


            CREATE TABLE [MODULE]branch (
                iobjid BIGINT NOT NULL,
                sname VARCHAR (1000) COLLATE ucs2_bin,
                fidparent BIGINT,
                ssmart CHAR(1) COLLATE ucs2_bin,
                ichangesetid BIGINT);
            ALTER TABLE [MODULE]branch ADD CONSTRAINT PK_branch PRIMARY KEY (iobjid);
            CREATE INDEX BR_FIDPARENT ON [MODULE]branch (fidparent);


            CREATE TABLE [MODULE]item (
                iobjid BIGINT NOT NULL,
                itype SMALLINT);
            ALTER TABLE [MODULE]item ADD CONSTRAINT PK_item PRIMARY KEY (iobjid);

            CREATE TABLE [MODULE]link (
                iobjid BIGINT NOT NULL,
                sname VARCHAR (100) COLLATE ucs2_bin);
            ALTER TABLE [MODULE]link ADD CONSTRAINT PK_link PRIMARY KEY (iobjid);


            CREATE TABLE [MODULE]linkrealization (
                iobjid BIGINT NOT NULL,
                fidlink BIGINT,
                fidsourceobject BIGINT,
                fiddestinationobject BIGINT);
            ALTER TABLE [MODULE]linkrealization ADD CONSTRAINT PK_linkrealization PRIMARY KEY (iobjid);
            CREATE INDEX LNKREAL_FIDLINK ON [MODULE]linkrealization (fidlink);
            CREATE INDEX LNKREAL_FIDSOURCEOBJECT ON [MODULE]linkrealization (fidsourceobject);
            CREATE INDEX LNKREAL_FIDDESTINATIONOBJECT ON [MODULE]linkrealization (fiddestinationobject);
            CREATE INDEX LNKREAL_FIDSRC_FIDDST ON [MODULE]linkrealization (fidsourceobject,fiddestinationobject);


            CREATE TABLE [MODULE]revisionmerge (
                iobjid BIGINT NOT NULL,
                fidsourcerevision BIGINT,
                fiddestinationrevision BIGINT,
                itype SMALLINT,
                fiddestinationchangeset BIGINT,
                fidlinkrealization BIGINT);
            ALTER TABLE [MODULE]revisionmerge ADD CONSTRAINT PK_revisionmerge PRIMARY KEY (iobjid);
            CREATE INDEX REVISIONMERGE_FIDLINKREAL ON [MODULE]revisionmerge (fidlinkrealization);
            CREATE INDEX REVISIONMERGE_FIDDSTCSET ON [MODULE]revisionmerge (fiddestinationchangeset);
            CREATE INDEX REVISIONMERGE_FIDDSTREV ON [MODULE]revisionmerge (fiddestinationrevision);


            CREATE TABLE [MODULE]marker (
                iobjid BIGINT NOT NULL,
                sname VARCHAR (100) COLLATE ucs2_bin,
                fidchangeset BIGINT);
            ALTER TABLE [MODULE]marker ADD CONSTRAINT PK_marker PRIMARY KEY (iobjid);


            CREATE TABLE [MODULE]object (
                iobjid BIGINT NOT NULL,
                itype SMALLINT,
                scomment VARCHAR (1000) COLLATE ucs2_bin,
                dtimestamp DATETIME,
                sname VARCHAR (100) COLLATE ucs2_bin,
                fidacl BIGINT,
                fidowner BIGINT,
                iguidhigh BIGINT,
                iguidlow BIGINT,
                fidreplicationlog BIGINT);
            ALTER TABLE [MODULE]object ADD CONSTRAINT PK_object PRIMARY KEY (iobjid);
            CREATE INDEX OBJECT_GUID ON [MODULE]object (iguidhigh, iguidlow);
            CREATE INDEX OBJECT_ITYPE ON [MODULE]object (itype);
            CREATE INDEX OBJECT_DATE ON [MODULE]object (dtimestamp);

            CREATE TABLE [MODULE]revision (
                iobjid BIGINT NOT NULL,
                isize BIGINT,
                fiditem BIGINT,
                fidparentrevision BIGINT,
                fidbranch BIGINT,
                shash VARCHAR (30) COLLATE ucs2_bin,
                fidchangeset BIGINT,
                itype SMALLINT);
            ALTER TABLE [MODULE]revision ADD CONSTRAINT PK_revision PRIMARY KEY (iobjid);
            CREATE INDEX REV_FIDITEM ON [MODULE]revision (fiditem);
            CREATE INDEX REV_FIDPARENTREVISION ON [MODULE]revision (fidparentrevision);
            CREATE INDEX REV_FIDBRANCH ON [MODULE]revision (fidbranch);
            CREATE INDEX REV_FIDCHANGESET ON [MODULE]revision (fidchangeset);


            CREATE TABLE [MODULE]moverealization (
                iobjid BIGINT NOT NULL,
                fiditem BIGINT,
                fidsourcedirrev BIGINT,
                ssourcecmpath VARCHAR (1000) COLLATE ucs2_bin,
                fiddestinationdirrev BIGINT,
                sdestinationcmpath VARCHAR (1000) COLLATE ucs2_bin);
            ALTER TABLE [MODULE]moverealization ADD CONSTRAINT PK_move PRIMARY KEY (iobjid);
            CREATE INDEX MOVE_FIDITEM ON [MODULE]moverealization (fiditem);


            CREATE TABLE [MODULE]changeset (
                iobjid BIGINT NOT NULL,
                ichangesetid BIGINT,
                fidbranch BIGINT,
                fidrootrevision BIGINT,
                iparentid BIGINT,
                scomplete CHAR(1) COLLATE ucs2_bin
            );
            ALTER TABLE [MODULE]changeset ADD CONSTRAINT PK_changeset PRIMARY KEY (iobjid);
            CREATE INDEX CSET_ICSETID ON [MODULE]changeset (ichangesetid);
            CREATE INDEX CSET_FIDBRANCH ON [MODULE]changeset (fidbranch);
            CREATE INDEX CSET_FIDPARENT ON [MODULE]changeset (iparentid);


            CREATE TABLE [MODULE]replicationsource (
                iobjid BIGINT NOT NULL,
                iguidhigh BIGINT,
                iguidlow BIGINT,
                sserver VARCHAR (100) COLLATE ucs2_bin,
                srepository VARCHAR (100) COLLATE ucs2_bin
            );
            ALTER TABLE [MODULE]replicationsource ADD CONSTRAINT PK_replicationsource PRIMARY KEY (iobjid);


            CREATE TABLE [MODULE]replicationlog (
                iobjid BIGINT NOT NULL,
                dtimestamp DATETIME,
                fidowner BIGINT,
                fidreplicationsource BIGINT,
                spackage CHAR(1) COLLATE ucs2_bin
            );
            ALTER TABLE [MODULE]replicationlog ADD CONSTRAINT PK_replicationlog PRIMARY KEY (iobjid);


            CREATE TABLE [MODULE]databaseinfo (
                iobjid BIGINT NOT NULL,
                iversion INT,
                sdata VARCHAR (1000) COLLATE ucs2_bin,
                fidowner BIGINT);
            ALTER TABLE [MODULE]databaseinfo ADD CONSTRAINT PK_databaseinfo PRIMARY KEY (iobjid);


            CREATE TABLE [MODULE]acl (
                iaclid BIGINT NOT NULL,
                fidcreator BIGINT
            );
            ALTER TABLE [MODULE]acl ADD CONSTRAINT PK_acl PRIMARY KEY (iaclid);
            CREATE INDEX ACL_FIDCREATOR ON [MODULE]acl (fidcreator);


            CREATE TABLE [MODULE]aclentry (
                iaclentryid BIGINT NOT NULL,
                fidacl BIGINT,
                fidseid BIGINT,
                igranted INT,
                idenied INT,
                ioverridegranted INT,
                ioverridedenied INT
            );
            ALTER TABLE [MODULE]aclentry ADD CONSTRAINT PK_aclentry PRIMARY KEY (iaclentryid);
            CREATE INDEX aclentry_fidacl ON [MODULE]aclentry(fidacl);


            CREATE TABLE [MODULE]aclinhentry (
                iaclentryid BIGINT NOT NULL,
                fidacl BIGINT,
                iidaclinh BIGINT
            );
            ALTER TABLE [MODULE]aclinhentry ADD CONSTRAINT PK_aclinhentry PRIMARY KEY (iaclentryid);
            CREATE INDEX aclinhentry_fidacl ON [MODULE]aclinhentry(fidacl);


            CREATE TABLE [MODULE]securedpath (
                iobjid BIGINT NOT NULL,
                spath VARCHAR (1000) COLLATE ucs2_bin,
                stag VARCHAR (1000) COLLATE ucs2_bin
            );
            ALTER TABLE [MODULE]securedpath ADD CONSTRAINT PK_securedpath PRIMARY KEY (iobjid);


            CREATE TABLE [MODULE]securedpathbranchentry (
                ibranchentryid BIGINT NOT NULL,
                fidsecuredpath BIGINT,
                fidbranch BIGINT
            );
            ALTER TABLE [MODULE]securedpathbranchentry ADD CONSTRAINT PK_securedpathbranchentry PRIMARY KEY (ibranchentryid);


            CREATE TABLE [MODULE]permissionset (
                isetid BIGINT NOT NULL,
                sname VARCHAR (100) COLLATE ucs2_bin,
                igranted INT,
                idenied INT
            );
            ALTER TABLE [MODULE]permissionset ADD CONSTRAINT PK_permissionset PRIMARY KEY (isetid);


            CREATE TABLE [MODULE]seid (
                iseidid BIGINT NOT NULL,
                scode VARCHAR (100) COLLATE ucs2_bin,
                sgroup CHAR(1) COLLATE ucs2_bin,
                sactive CHAR(1) COLLATE ucs2_bin
            );
            ALTER TABLE [MODULE]seid ADD CONSTRAINT PK_seid PRIMARY KEY (iseidid);
            CREATE INDEX seid_sactive_sgroup ON [MODULE]seid(sactive,sgroup);


            CREATE TABLE [MODULE]review (
                iobjid BIGINT NOT NULL,
                stitle VARCHAR (1000) COLLATE ucs2_bin,
                fidtarget BIGINT,
                itargettype INT,
                istatus INT,
                dmodified DATETIME,
                slockedreviewers CHAR(1) COLLATE ucs2_bin,
                slockeddevelopers CHAR(1) COLLATE ucs2_bin
            );
            ALTER TABLE [MODULE]review ADD CONSTRAINT PK_review PRIMARY KEY (iobjid);
            CREATE INDEX review_targettype_targetid ON [MODULE]review(itargettype,fidtarget);


            CREATE TABLE [MODULE]reviewcomment (
                iobjid BIGINT NOT NULL,
                fidreview BIGINT NOT NULL,
                fidrevision BIGINT NOT NULL,
                slocationspec VARCHAR (200) COLLATE ucs2_bin,
                fidchangeset BIGINT,
                fidparentcomment BIGINT,
                itype SMALLINT,
                fidappliedinchangeset BIGINT
            );
            ALTER TABLE [MODULE]reviewcomment ADD CONSTRAINT PK_reviewcomment PRIMARY KEY (iobjid);
            CREATE INDEX reviewcomment_fidreview ON [MODULE]reviewcomment(fidreview);
            CREATE INDEX reviewcomment_fidrevision ON [MODULE]reviewcomment(fidrevision);


            CREATE TABLE [MODULE]reviewuser (
                iobjid BIGINT NOT NULL,
                fidreview BIGINT NOT NULL,
                fiduser BIGINT NOT NULL,
                itype SMALLINT NOT NULL,
                istatus SMALLINT
            );
            ALTER TABLE [MODULE]reviewuser ADD CONSTRAINT PK_reviewuser PRIMARY KEY (iobjid);
            CREATE INDEX reviewuser_fidreview ON [MODULE]reviewuser(fidreview);
            CREATE INDEX reviewuser_fiduser ON [MODULE]reviewuser(fiduser);


            CREATE TABLE [MODULE]reviewprogress (
                iobjid BIGINT NOT NULL,
                fidreview BIGINT NOT NULL,
                fiduser BIGINT NOT NULL,
                dtimestamp DATETIME NOT NULL,
                fidchangeset BIGINT,
                spending CHAR(1) COLLATE ucs2_bin
            );
            ALTER TABLE [MODULE]reviewprogress ADD CONSTRAINT PK_reviewprogress PRIMARY KEY (iobjid);
            CREATE INDEX reviewprogress_fidreview ON [MODULE]reviewprogress(fidreview);


            CREATE TABLE [MODULE]reviewprogressdetail (
                iobjid BIGINT NOT NULL,
                fidreview BIGINT NOT NULL,
                dtimestamp DATETIME NOT NULL,
                fidrevision BIGINT,
                spending CHAR(1) COLLATE ucs2_bin
            );
            ALTER TABLE [MODULE]reviewprogressdetail ADD CONSTRAINT PK_reviewprogressdetail PRIMARY KEY (iobjid);
            CREATE INDEX reviewprogressdetail_fidreview ON [MODULE]reviewprogressdetail(fidreview);
            ";
    }
}
