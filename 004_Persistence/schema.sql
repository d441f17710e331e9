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
-- Connector run log and staging: one row per run and endpoint; the staged JSON is a text array.
CREATE TABLE IF NOT EXISTS a_m365runlog (
    runid           uuid NOT NULL,
    endpoint        text NOT NULL,
    startedutc      timestamp,
    finishedutc     timestamp,
    success         boolean,
    rowcountout     int,
    error           text,
    progresscurrent int,
    progresstotal   int,
    source          text
);
CREATE TABLE IF NOT EXISTS stg_graphjson (
    runid     uuid NOT NULL,
    endpoint  text NOT NULL,
    jsonvalue text,
    UNIQUE (runid, endpoint)
);
-- Microsoft's licensing names (product, SKU part number, SKU guid and its service plans).
CREATE TABLE IF NOT EXISTS a_o365servicesfrendlynames (
    id2                                   serial PRIMARY KEY,
    product_display_name                  citext,
    string_id                             citext,
    guid                                  text,
    service_plan_name                     text,
    service_plan_id                       text,
    service_plans_included_friendly_names text
);
-- The M365 licence report, built from a run's staged endpoints.
CREATE TABLE IF NOT EXISTS o365_subscribedskus (
    runid uuid, skuid text, skupartnumber text, productname text,
    consumedunits int, enabledunits int, suspendedunits int, warningunits int, capabilitystatus text
);
CREATE TABLE IF NOT EXISTS o365_users (
    runid uuid, id text, userprincipalname citext, displayname text, createddatetime date
);
CREATE TABLE IF NOT EXISTS o365_licensedetails (
    runid uuid, msid text, skuid text, skupartnumber text
);
CREATE TABLE IF NOT EXISTS o365_activeuserdetail (
    runid uuid, userprincipalname citext, displayname text, isdeleted boolean, reportrefreshdate date,
    exchangelastactivitydate date, onedrivelastactivitydate date, sharepointlastactivitydate date,
    skypeforbusinesslastactivitydate date, yammerlastactivitydate date, teamslastactivitydate date
);
CREATE TABLE IF NOT EXISTS o365_appuserdetail (
    runid uuid, userprincipalname citext, reportrefreshdate date, lastactivitydate date, lastactivationdate date,
    windows boolean, mac boolean, mobile boolean, web boolean, outlook boolean, word boolean, excel boolean,
    powerpoint boolean, onenote boolean, teams boolean
);
-- Replaces the report with the run's staged rows, one numbered section per endpoint; each section
-- names itself in application_name ('M365 n/N label'), which the caller polls. Returns the sections.
CREATE OR REPLACE FUNCTION o365_processdata_fromstaging(p_runid uuid) RETURNS int LANGUAGE plpgsql AS $$
BEGIN
    PERFORM set_config('application_name', 'M365 1/5 subscribed SKUs', true);
    DELETE FROM o365_subscribedskus;
    INSERT INTO o365_subscribedskus
    SELECT p_runid, e->>'skuId', e->>'skuPartNumber',
           (SELECT f.product_display_name FROM a_o365servicesfrendlynames f WHERE f.guid = e->>'skuId' LIMIT 1),
           (e->>'consumedUnits')::int, (e#>>'{prepaidUnits,enabled}')::int,
           (e#>>'{prepaidUnits,suspended}')::int, (e#>>'{prepaidUnits,warning}')::int, e->>'capabilityStatus'
    FROM stg_graphjson s, jsonb_array_elements(s.jsonvalue::jsonb) e
    WHERE s.runid = p_runid AND s.endpoint = 'subscribedSkus';

    PERFORM set_config('application_name', 'M365 2/5 users', true);
    DELETE FROM o365_users;
    INSERT INTO o365_users
    SELECT p_runid, e->>'id', e->>'userPrincipalName', e->>'displayName', (e->>'createdDateTime')::date
    FROM stg_graphjson s, jsonb_array_elements(s.jsonvalue::jsonb) e
    WHERE s.runid = p_runid AND s.endpoint = 'users';

    PERFORM set_config('application_name', 'M365 3/5 licences assigned', true);
    DELETE FROM o365_licensedetails;
    INSERT INTO o365_licensedetails
    SELECT p_runid, e->>'msid', e->>'skuId', e->>'skuPartNumber'
    FROM stg_graphjson s, jsonb_array_elements(s.jsonvalue::jsonb) e
    WHERE s.runid = p_runid AND s.endpoint = 'licenseDetails';

    PERFORM set_config('application_name', 'M365 4/5 user activity', true);
    DELETE FROM o365_activeuserdetail;
    INSERT INTO o365_activeuserdetail
    SELECT p_runid, e->>'userPrincipalName', e->>'displayName', (e->>'isDeleted')::boolean,
           (e->>'reportRefreshDate')::date, (e->>'exchangeLastActivityDate')::date,
           (e->>'oneDriveLastActivityDate')::date, (e->>'sharePointLastActivityDate')::date,
           (e->>'skypeForBusinessLastActivityDate')::date, (e->>'yammerLastActivityDate')::date,
           (e->>'teamsLastActivityDate')::date
    FROM stg_graphjson s, jsonb_array_elements(s.jsonvalue::jsonb) e
    WHERE s.runid = p_runid AND s.endpoint = 'activeUserDetail';

    PERFORM set_config('application_name', 'M365 5/5 apps usage', true);
    DELETE FROM o365_appuserdetail;
    INSERT INTO o365_appuserdetail
    SELECT p_runid, e->>'userPrincipalName', (e->>'reportRefreshDate')::date, (e->>'lastActivityDate')::date,
           (e->>'lastActivationDate')::date, (d->>'windows')::boolean, (d->>'mac')::boolean,
           (d->>'mobile')::boolean, (d->>'web')::boolean, (d->>'outlook')::boolean, (d->>'word')::boolean,
           (d->>'excel')::boolean, (d->>'powerPoint')::boolean, (d->>'oneNote')::boolean, (d->>'teams')::boolean
    FROM stg_graphjson s, jsonb_array_elements(s.jsonvalue::jsonb) e
         LEFT JOIN LATERAL (SELECT e#>'{details,0}' AS d) x ON true
    WHERE s.runid = p_runid AND s.endpoint = 'appUserDetail';
    RETURN 5;
END $$;
-- Processes one connector run: builds the report from its staged rows.
CREATE OR REPLACE FUNCTION connector_processrun(p_runid uuid) RETURNS int LANGUAGE sql AS
$$ SELECT o365_processdata_fromstaging(p_runid) $$;

-- Azure usage: the daily cost rows of each subscription billing month, and their monthly roll-up.
CREATE TABLE IF NOT EXISTS azure_dailyusage (
    subscriptionid         text NOT NULL,
    subscriptionname       text,
    billingperiodstartdate date NOT NULL,
    date                   date,
    resourceid             text,
    resourcegroup          text,
    resourcelocation       text,
    metercategory          text,
    metersubcategory       text,
    metername              text,
    quantity               double precision,
    unitprice              double precision,
    cost                   double precision
);
CREATE TABLE IF NOT EXISTS azure_monthlyusage (
    subscriptionid         text,
    billingperiodstartdate date,
    resourceid             text,
    metercategory          text,
    quantity               double precision,
    cost                   double precision,
    days                   int
);
-- Rebuilds the monthly roll-up (per subscription month, resource and meter category) from the daily rows.
CREATE OR REPLACE FUNCTION azure_processdailyusage() RETURNS int LANGUAGE plpgsql AS $$
DECLARE n int;
BEGIN
    DELETE FROM azure_monthlyusage;
    INSERT INTO azure_monthlyusage
    SELECT subscriptionid, billingperiodstartdate, resourceid, metercategory,
           sum(quantity), sum(cost), count(DISTINCT date)::int
    FROM azure_dailyusage
    GROUP BY subscriptionid, billingperiodstartdate, resourceid, metercategory;
    GET DIAGNOSTICS n = ROW_COUNT;
    RETURN n;
END $$;





-- ================================================================ appgroup and application (issue 7)





-- ================================================================ bit conditions, bookmarks, clipboards (issue 8)





-- ================================================================ desktop (issue 9)





-- ================================================================ release agent, reference data, integrity (issue 10)





-- ================================================================ services no controller calls (issue 11)





-- ================================================================ repositories nothing calls (issue 12)



