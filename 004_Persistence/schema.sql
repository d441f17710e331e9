-- The database objects that the project's SQL uses, in their plainest working form (PostgreSQL 15).
-- Applied to an empty database by db/setup.sh (and .ci/run).
CREATE EXTENSION IF NOT EXISTS citext;

-- ---------------------------------------------------------------- global properties
CREATE TABLE systemglobalproperties (
    propertyid    serial PRIMARY KEY,
    propertyname  citext NOT NULL UNIQUE,
    propertyvalue text,
    propertygroup text,
    propertytype  text,
    sp            int DEFAULT 0
);
CREATE FUNCTION getglobalproperty(p_name text) RETURNS text LANGUAGE sql STABLE AS
$$ SELECT propertyvalue FROM systemglobalproperties WHERE propertyname = p_name::citext LIMIT 1 $$;
CREATE FUNCTION fnglobalproperty(p_name text) RETURNS text LANGUAGE sql STABLE AS
$$ SELECT propertyvalue FROM systemglobalproperties WHERE propertyname = p_name::citext LIMIT 1 $$;
CREATE FUNCTION setglobalproperty(p_name text, p_value text, p_type text DEFAULT 'String', p_group text DEFAULT 'System')
RETURNS void LANGUAGE sql AS $$
    INSERT INTO systemglobalproperties (propertyname, propertyvalue, propertytype, propertygroup)
    VALUES (p_name, p_value, p_type, p_group)
    ON CONFLICT (propertyname) DO UPDATE SET propertyvalue = excluded.propertyvalue
$$;
CREATE FUNCTION getglobalstatus(p_name text) RETURNS text LANGUAGE sql STABLE AS
$$ SELECT propertyvalue FROM systemglobalproperties WHERE propertyname = p_name::citext LIMIT 1 $$;

-- ---------------------------------------------------------------- sign-in, roles, licence
CREATE TABLE a_role (
    roleid int PRIMARY KEY,
    name   citext,
    rank   int
);
INSERT INTO a_role (roleid, name, rank) VALUES
    (0, 'End User', 0), (1, 'Read Only', 1), (2, 'Viewer', 2), (3, 'Team', 3),
    (4, 'Editor', 4), (5, 'Administrator', 5), (6, 'Developer', 6);
CREATE TABLE a_user (
    userid     serial PRIMARY KEY,
    auth_user  citext NOT NULL,
    barea      text,
    granted    boolean DEFAULT false,
    name       citext,
    email      citext,
    roleid     int,
    maxroleid  int,
    actor      boolean DEFAULT false,
    requested  date,
    lastaccess timestamp,
    note       text
);
CREATE TABLE "user" (
    userid   citext PRIMARY KEY,
    username citext,
    email    citext
);
CREATE TABLE a_licence (
    licenceid  serial PRIMARY KEY,
    site       citext,
    server     citext,
    licencekey text,
    expirydate date,
    createdon  timestamp
);
CREATE TABLE a_entitlement (
    siteref     citext PRIMARY KEY,
    installid   text,
    tier        text,
    addons      text,
    status      text,
    period_end  date,
    grace_days  int,
    issued_utc  timestamptz,
    updated_utc timestamp,
    doc         text,
    sig         text
);
CREATE TABLE a_userkey (
    auth_user    citext NOT NULL,
    kind         text NOT NULL,
    issued_by    text,
    issued_utc   timestamptz,
    expires_utc  timestamptz,
    revoked_utc  timestamptz,
    reverted_utc timestamptz,
    payload_b64  text,
    sig_b64      text,
    UNIQUE (auth_user, kind)
);
CREATE TABLE a_devkeynonce (
    nonce      text PRIMARY KEY,
    auth_user  citext,
    site_ref   text,
    issued_utc text,
    spent_utc  timestamptz
);
CREATE TABLE sys_setup (
    "contact email" text
);

-- ---------------------------------------------------------------- comments
CREATE TABLE a_comments (
    commentid   serial PRIMARY KEY,
    "table"     citext,
    recordid    citext,
    "type"      citext,
    author      citext,
    "timestamp" timestamp DEFAULT localtimestamp,
    comment     text
);
CREATE VIEW v_comment AS SELECT * FROM a_comments;
CREATE FUNCTION cv_comment_add(p_table text, p_recordid text, p_type text, p_author text, p_comment text)
RETURNS int LANGUAGE sql AS $$
    INSERT INTO a_comments ("table", recordid, "type", author, comment)
    VALUES (p_table, p_recordid, p_type, p_author, p_comment) RETURNING commentid
$$;


-- ================================================================ shared by several areas
-- '_ClipBoards' class with an owner in auth_user; a bit condition keeps one collection (its group).
CREATE TABLE IF NOT EXISTS a_collectionclass (
    collectionclassid serial PRIMARY KEY,
    name              citext,
    classref          citext
);
CREATE TABLE IF NOT EXISTS a_collection (
    collectionid      serial PRIMARY KEY,
    collectionclassid int,
    name              citext,
    cref              citext,
    auth_user         citext,
    itemcount         int DEFAULT 0,
    visible           boolean DEFAULT true,
    ignore            boolean DEFAULT false,
    colour            text,
    "order"           int DEFAULT 0
);
CREATE TABLE IF NOT EXISTS a_collectionitem (
    collectionid int NOT NULL,
    itemid       citext NOT NULL,
    PRIMARY KEY (collectionid, itemid)
);


-- ================================================================ files (issue 5)
-- Collection events: an event runs its sql; each run is logged in sys_eventlog (shared with issues 6, 7, 10).
CREATE TABLE IF NOT EXISTS sys_event (
    eventid             serial PRIMARY KEY,
    collectionid        int,
    eventtype           citext,
    active              boolean DEFAULT true,
    description         text,
    "order"             int,
    setref              citext,
    targetcollectionref text,
    sql                 text,
    lastrun             timestamp,
    error               text
);
CREATE TABLE IF NOT EXISTS sys_eventlog (
    eventlogid serial PRIMARY KEY,
    eventid    int,
    trigger    text,
    author     text,
    runutc     timestamp,
    success    boolean,
    error      text,
    durationms int
);
-- Pipes: a load target (sourcetable, uploadcolumns, targetlabel) and ordered steps, each an event (E) or a collection's events (C).
CREATE TABLE IF NOT EXISTS a_pipe (
    pipeid        serial PRIMARY KEY,
    name          citext,
    pipetype      citext,
    active        boolean DEFAULT true,
    sourcetable   citext,
    uploadcolumns text,
    targetlabel   citext,
    priority      int DEFAULT 0,
    description   text
);
CREATE TABLE IF NOT EXISTS a_pipestep (
    pipestepid serial PRIMARY KEY,
    pipeid     int NOT NULL,
    position   int NOT NULL,
    targettype text DEFAULT 'E',
    targetid   int NOT NULL
);





-- ================================================================ connector (issue 6) and Azure syncs (issue 13)





-- ================================================================ appgroup and application (issue 7)
CREATE TABLE IF NOT EXISTS a_appgrouptype (
    appgrouptype     int PRIMARY KEY,
    appgrouptypename citext,
    appgrouptypedesc text,
    style            text,
    maptobe          boolean DEFAULT false,
    "primary"        boolean DEFAULT false
);
CREATE TABLE IF NOT EXISTS appgroup (
    appgroupid              int PRIMARY KEY,
    appgroupname            citext UNIQUE,
    appgrouptype            int DEFAULT 0,
    autogenerated           boolean DEFAULT false,
    currentapplication      citext DEFAULT '',
    currentapplicationfixed boolean DEFAULT false,
    onestate                boolean DEFAULT false,
    risk                    int DEFAULT 0,
    licencetype             citext,
    licencetracking         citext
);
CREATE TABLE IF NOT EXISTS licence (
    licenceid   serial PRIMARY KEY,
    appgroupid  int,
    name        citext,
    licences    int,
    valid       boolean DEFAULT true,
    cost        numeric,
    description text
);
-- The managed catalogue: one row per application, with the group it is mapped to (0: none).
CREATE TABLE IF NOT EXISTS application (
    applicationid citext PRIMARY KEY,
    name          citext,
    version       citext,
    packageid     citext,
    appgroupid    int DEFAULT 0,
    component     boolean DEFAULT false,
    risk          int DEFAULT 0
);
-- The applications as discovered, and the summary of them, with their vendors.
CREATE TABLE IF NOT EXISTS appasis (
    applicationid citext,
    vendor        citext
);
CREATE TABLE IF NOT EXISTS s_app_asis (
    applicationid citext PRIMARY KEY,
    vendor        citext
);
-- Installs: as they are (asis) and as they are to be (tobe), one row per device and application.
CREATE TABLE IF NOT EXISTS appastasis (
    assetid       citext,
    applicationid citext
);
CREATE TABLE IF NOT EXISTS appasttobe (
    assetid       citext,
    applicationid citext
);
CREATE TABLE IF NOT EXISTS s_applicationtobeinstallcount (
    applicationid citext PRIMARY KEY,
    count         int,
    appgroupid    int,
    vendor        citext
);
-- Links between applications: the parent needs the child.
CREATE TABLE IF NOT EXISTS appdependency (
    parentapplicationid citext,
    childapplicationid  citext,
    relationship        citext,
    author              citext,
    created             timestamp DEFAULT localtimestamp,
    PRIMARY KEY (parentapplicationid, childapplicationid)
);
CREATE TABLE IF NOT EXISTS a_appcriteria (
    appcriteriaid    serial PRIMARY KEY,
    appgroupid       int,
    appcriteriatype  text,
    appcriteriaterm  text,
    altlogicgroup    int DEFAULT 0,
    nominate         text DEFAULT '',
    appcriteriascope text
);
CREATE TABLE IF NOT EXISTS a_lookup (
    "table"  citext,
    "column" citext,
    lookup   text,
    label    text,
    "order"  int
);
-- Match types: {X} stands for the term.
INSERT INTO a_lookup ("table", "column", lookup, label, "order") VALUES
    ('A_Appcriteria', 'AppCriteriaType', 'like N''%{X}%'' ', 'Contains', 1),
    ('A_Appcriteria', 'AppCriteriaType', 'like N''{X}%'' ', 'Starts with', 2),
    ('A_Appcriteria', 'AppCriteriaType', '= N''{X}''', 'Equals', 3),
    ('A_Appcriteria', 'AppCriteriaType', 'not like N''%{X}%'' ', 'Does not contain', 4),
    ('A_Appcriteria', 'AppCriteriaType', '<> N''{X}''', 'Does not equal', 5);

-- A group's criteria as one where clause over a."applicationid" and a."vendor": the rules of a
-- branch (altlogicgroup) joined with AND, the branches with OR; nominated rules are left out.
-- '' when the group has none.
CREATE OR REPLACE FUNCTION rationalise_critera(p_appgroupid int) RETURNS text LANGUAGE sql STABLE AS $$
    SELECT coalesce(' ( ' || string_agg(branch, ' OR ' ORDER BY alg) || ' ) ', '')
    FROM (
        SELECT coalesce(c.altlogicgroup, 0) AS alg,
               '( 1=1 ' || string_agg(
                   ' and a."' || CASE WHEN c.appcriteriascope = 'Vendor' THEN 'vendor' ELSE 'applicationid' END || '" '
                   || replace(c.appcriteriatype, '{X}', replace(coalesce(c.appcriteriaterm, ''), '''', ''''''))
                   || CASE WHEN c.appcriteriatype ILIKE '%like%' THEN ' ESCAPE ''\'' ' ELSE '' END,
                   '' ORDER BY c.appcriteriaid) || ' )' AS branch
        FROM   a_appcriteria c
        WHERE  c.appgroupid = p_appgroupid AND coalesce(c.nominate, '') = ''
        GROUP  BY 1
    ) b
$$;

-- The applications a group's criteria match, with their group, vendor and install count, most
-- installed first.
CREATE OR REPLACE FUNCTION sys_rationalise_form(p_appgroupid int)
RETURNS TABLE (applicationid citext, packageid citext, appgroupid int, vendor citext, installcount int)
LANGUAGE plpgsql STABLE AS $$
DECLARE
    w text := rationalise_critera(p_appgroupid);
BEGIN
    IF coalesce(w, '') = '' THEN RETURN; END IF;
    RETURN QUERY EXECUTE
        'SELECT a.applicationid, a.packageid, a.appgroupid, a.vendor, a.installcount
         FROM (SELECT ap.applicationid,
                      coalesce(ap.packageid, '''')::citext AS packageid,
                      coalesce(ap.appgroupid, 0)          AS appgroupid,
                      coalesce((SELECT max(s.vendor) FROM appasis s WHERE s.applicationid = ap.applicationid), '''')::citext AS vendor,
                      (SELECT count(DISTINCT x.assetid) FROM appastasis x WHERE x.applicationid = ap.applicationid)::int AS installcount
               FROM application ap) AS a
         WHERE ' || w || '
         ORDER BY a.installcount DESC, a.applicationid';
END
$$;

-- Sets a group's risk to the highest risk of its members; returns what it did.
CREATE OR REPLACE FUNCTION cv_risk_refresh_appgroup(p_appgroupid int) RETURNS text LANGUAGE plpgsql AS $$
DECLARE
    r int;
    n int;
BEGIN
    SELECT coalesce(max(a.risk), 0), count(*) INTO r, n FROM application a WHERE a.appgroupid = p_appgroupid;
    UPDATE appgroup SET risk = r WHERE appgroupid = p_appgroupid;
    RETURN format('App group %s: risk %s from %s application(s)', p_appgroupid, r, n);
END
$$;





-- ================================================================ bit conditions, bookmarks, clipboards (issue 8)
-- Collections (shared): classes, collections and their items. A clipboard is a collection of the
INSERT INTO a_collectionclass (name, classref)
SELECT 'Clipboards', '_ClipBoards' WHERE NOT EXISTS (SELECT 1 FROM a_collectionclass WHERE classref = '_ClipBoards');

CREATE TABLE a_bookmark (
    bookmarkid serial PRIMARY KEY,
    auth_user  citext NOT NULL,
    title      text NOT NULL DEFAULT '',
    url        text NOT NULL DEFAULT '',
    marker     boolean NOT NULL DEFAULT false,
    created    timestamp NOT NULL DEFAULT now()
);
-- A bit condition: sql lists the ids (first column) of the objects it holds for; a run makes the
-- items of collection collectionid (the group) exactly those.
CREATE TABLE a_bitcondition (
    bitconditionid serial PRIMARY KEY,
    name           citext NOT NULL,
    description    text NOT NULL DEFAULT '',
    active         boolean NOT NULL DEFAULT true,
    collectionid   int NOT NULL,
    sql            text NOT NULL
);
CREATE TABLE a_bitconditionrun (
    runid          serial PRIMARY KEY,
    bitconditionid int NOT NULL,
    auth_user      citext NOT NULL,
    ranat          timestamp NOT NULL DEFAULT clock_timestamp(),
    success        boolean NOT NULL,
    added          int NOT NULL DEFAULT 0,
    removed        int NOT NULL DEFAULT 0,
    message        text NOT NULL DEFAULT ''
);





-- ================================================================ desktop (issue 9)





-- ================================================================ release agent, reference data, integrity (issue 10)





-- ================================================================ services no controller calls (issue 11)





-- ================================================================ repositories nothing calls (issue 12)



