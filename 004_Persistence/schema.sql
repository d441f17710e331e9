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


-- ================================================================ files (issue 5)





-- ================================================================ connector (issue 6) and Azure syncs (issue 13)





-- ================================================================ appgroup and application (issue 7)





-- ================================================================ bit conditions, bookmarks, clipboards (issue 8)
-- Collections (shared): classes, collections and their items. A clipboard is a collection of the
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
-- The release this database holds (one row, id 1): /desktop/content reads it, the release agent writes it.
CREATE TABLE a_releasestate (
    id             int PRIMARY KEY,
    appliedversion text,
    appliedgitsha  text,
    appliedutc     timestamp,
    appliedbybuild text
);





-- ================================================================ release agent, reference data, integrity (issue 10)
-- Shared with other areas (IF NOT EXISTS, so whichever section comes first makes the table).
CREATE TABLE IF NOT EXISTS sys_event (eventid serial PRIMARY KEY);
ALTER TABLE sys_event ADD COLUMN IF NOT EXISTS eventtype text,
    ADD COLUMN IF NOT EXISTS description text, ADD COLUMN IF NOT EXISTS sql text,
    ADD COLUMN IF NOT EXISTS targetcollectionref citext, ADD COLUMN IF NOT EXISTS lastrun timestamp,
    ADD COLUMN IF NOT EXISTS error text;
CREATE TABLE IF NOT EXISTS sys_agent (agentid serial PRIMARY KEY);
ALTER TABLE sys_agent ADD COLUMN IF NOT EXISTS lastrun timestamp;
CREATE TABLE IF NOT EXISTS a_tableedit (tableeditid serial PRIMARY KEY);
ALTER TABLE a_tableedit ADD COLUMN IF NOT EXISTS "table" citext, ADD COLUMN IF NOT EXISTS "column" citext,
    ADD COLUMN IF NOT EXISTS syncexception int;
CREATE TABLE IF NOT EXISTS appgroup (appgroupid serial PRIMARY KEY);
ALTER TABLE appgroup ADD COLUMN IF NOT EXISTS currentapplication citext DEFAULT '',
    ADD COLUMN IF NOT EXISTS currentapplicationfixed boolean DEFAULT false,
    ADD COLUMN IF NOT EXISTS onestate boolean DEFAULT false, ADD COLUMN IF NOT EXISTS risk int DEFAULT 0;
CREATE TABLE IF NOT EXISTS cmdb_status_map (statusmapid serial PRIMARY KEY);
CREATE TABLE IF NOT EXISTS jobson_object (jobson_objectid serial PRIMARY KEY);
ALTER TABLE jobson_object ADD COLUMN IF NOT EXISTS jref citext, ADD COLUMN IF NOT EXISTS "json" text;
CREATE TABLE IF NOT EXISTS a_lookup (lookupid serial PRIMARY KEY);
ALTER TABLE a_lookup ADD COLUMN IF NOT EXISTS "table" citext, ADD COLUMN IF NOT EXISTS "column" citext,
    ADD COLUMN IF NOT EXISTS "lookup" citext;
CREATE TABLE IF NOT EXISTS a_tablepermit ("table" citext PRIMARY KEY);
ALTER TABLE a_tablepermit ADD COLUMN IF NOT EXISTS valuecheck text, ADD COLUMN IF NOT EXISTS commenton boolean;
CREATE OR REPLACE FUNCTION try_to_int(p text) RETURNS int LANGUAGE plpgsql IMMUTABLE AS
$$ BEGIN RETURN p::int; EXCEPTION WHEN others THEN RETURN NULL; END $$;
-- The Microsoft fix catalogue that MsrcRepository loads.
CREATE TABLE ref_msrc_fix (
    document_id        citext NOT NULL,
    cve_id             citext NOT NULL,
    product_id         citext NOT NULL,
    product_name       citext,
    cpe                citext,
    release_line       citext,
    fixed_build        citext,
    fixed_revision     bigint,
    kb                 citext,
    restart_required   boolean,
    url                citext,
    supersedence       citext,
    impact             citext,
    severity           citext,
    exploited          boolean,
    publicly_disclosed boolean,
    exploit_status     citext,
    cvss_base          numeric,
    title              citext,
    document_release   timestamptz,
    document_published timestamptz,
    importedat         timestamptz DEFAULT now(),
    PRIMARY KEY (document_id, cve_id, product_id)
);





-- ================================================================ services no controller calls (issue 11)





-- ================================================================ repositories nothing calls (issue 12)



