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
    priority      int,
    description   text
);
CREATE TABLE IF NOT EXISTS a_pipestep (
    pipestepid serial PRIMARY KEY,
    pipeid     int NOT NULL,
    position   int NOT NULL,
    targettype text DEFAULT 'E',
    targetid   int NOT NULL
);





-- File loads, their error logs and the archive folders that hold the loaded originals.
CREATE TABLE IF NOT EXISTS filestore (
    id            serial PRIMARY KEY,
    filename      citext,
    executiontime timestamp,
    status        boolean,
    tablename     citext,
    rowcount      int,
    sourcekey     text
);
CREATE TABLE IF NOT EXISTS upl_errorlog (
    errormsg  text,
    errordate timestamp,
    event     text
);
CREATE TABLE IF NOT EXISTS ad_errorlog (
    errormsg  text,
    errordate timestamp,
    event     text
);
INSERT INTO systemglobalproperties (propertyname, propertyvalue, propertytype, propertygroup) VALUES
    ('UploadCompletePath', '/var/tmp/cv/uploadcomplete', 'String', 'System'),
    ('UploadQueue', '/var/tmp/cv/uploadqueue', 'String', 'System')
ON CONFLICT (propertyname) DO NOTHING;
-- Sticky alerts to a user (shared with issues 6 and 11).
CREATE TABLE IF NOT EXISTS a_alert (
    alertid    serial PRIMARY KEY,
    auth_user  citext,
    title      text,
    message    text,
    url        text,
    sticky     boolean DEFAULT false,
    created    timestamp DEFAULT localtimestamp,
    read       boolean DEFAULT false
);
CREATE OR REPLACE FUNCTION "alert-post"(p_user text, p_title text, p_message text, p_url text, p_sticky boolean)
RETURNS int LANGUAGE sql AS $$
    INSERT INTO a_alert (auth_user, title, message, url, sticky)
    VALUES (p_user, p_title, p_message, p_url, p_sticky) RETURNING alertid
$$;

-- ================================================================ connector (issue 6) and Azure syncs (issue 13)





-- ================================================================ appgroup and application (issue 7)





-- ================================================================ bit conditions, bookmarks, clipboards (issue 8)





-- ================================================================ desktop (issue 9)





-- ================================================================ release agent, reference data, integrity (issue 10)





-- ================================================================ services no controller calls (issue 11)





-- ================================================================ repositories nothing calls (issue 12)



