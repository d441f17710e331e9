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
-- Collections: classes, collections and their items. A clipboard is a collection of the
-- '_ClipBoards' class with an owner in auth_user; a bit condition keeps one collection (its group).
CREATE TABLE a_collectionclass (
    collectionclassid     serial PRIMARY KEY,
    name                  citext,
    classref              citext,
    description           text,
    defaultcollectionid   int,
    defaultcollectiontype citext
);
CREATE TABLE a_collection (
    collectionid      serial PRIMARY KEY,
    collectionclassid int,
    name              citext,
    cref              citext,
    auth_user         citext,
    itemcount         int DEFAULT 0,
    visible           boolean DEFAULT true,
    ignore            boolean DEFAULT false,
    colour            text,
    "order"           int DEFAULT 0,
    "type"            text,
    description       text
);
CREATE TABLE a_collectionitem (
    collectionid int NOT NULL,
    itemid       citext NOT NULL,
    PRIMARY KEY (collectionid, itemid)
);
-- Collection events: an event runs its sql; each run is logged in sys_eventlog.
CREATE TABLE sys_event (
    eventid             serial PRIMARY KEY,
    collectionid        int,
    eventtype           citext,
    active              boolean DEFAULT true,
    description         text,
    "order"             int,
    setref              citext,
    targetcollectionref citext,
    sql                 text,
    lastrun             timestamp,
    error               text
);
CREATE TABLE sys_eventlog (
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
CREATE TABLE a_pipe (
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
CREATE TABLE a_pipestep (
    pipestepid serial PRIMARY KEY,
    pipeid     int NOT NULL,
    position   int NOT NULL,
    targettype text DEFAULT 'E',
    targetid   int NOT NULL
);
-- Sticky alerts to a user, written by "alert-post".
CREATE TABLE a_alert (
    alertid    serial PRIMARY KEY,
    userid     citext,
    title      text,
    message    text,
    url        text,
    sticky     boolean DEFAULT false,
    created    timestamp DEFAULT localtimestamp,
    readon     timestamp
);
CREATE FUNCTION "alert-post"(p_userid text, p_title text, p_message text, p_url text, p_sticky boolean)
RETURNS void LANGUAGE sql AS $$
    INSERT INTO a_alert (userid, title, message, url, sticky) VALUES (p_userid, p_title, p_message, p_url, p_sticky)
$$;
CREATE TABLE a_lookup (
    lookupid serial PRIMARY KEY,
    "table"  citext,
    "column" citext,
    lookup   citext,
    label    text,
    "order"  int
);
CREATE TABLE a_tablepermit (
    "table"    citext PRIMARY KEY,
    valuecheck text,
    commenton  boolean
);
CREATE FUNCTION try_to_int(p text) RETURNS int LANGUAGE plpgsql IMMUTABLE AS
$$ BEGIN RETURN p::int; EXCEPTION WHEN others THEN RETURN NULL; END $$;

-- App groups and the managed catalogue: one row per application, with the group it is mapped to (0: none).
CREATE TABLE appgroup (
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
CREATE TABLE application (
    applicationid citext PRIMARY KEY,
    name          citext,
    version       citext,
    packageid     citext,
    appgroupid    int DEFAULT 0,
    component     boolean DEFAULT false,
    risk          int DEFAULT 0
);
-- The applications as discovered, with their vendors.
CREATE TABLE appasis (
    applicationid citext,
    vendor        citext,
    version       text
);
-- Installs: as they are (asis) and as they are to be (tobe), one row per device and application.
CREATE TABLE appastasis (
    assetid       citext,
    applicationid citext
);
CREATE TABLE appasttobe (
    assetid       citext,
    applicationid citext
);

-- Microsoft's licensing names (product, SKU part number, SKU guid and its service plans).
CREATE TABLE a_o365servicesfrendlynames (
    id2                                   serial PRIMARY KEY,
    product_display_name                  citext,
    string_id                             citext,
    guid                                  citext,
    service_plan_name                     citext,
    service_plan_id                       citext,
    service_plans_included_friendly_names citext
);
-- Dashboards, by reference.
CREATE TABLE brivelin_dashboard (
    brivelin_dashboardid serial PRIMARY KEY,
    "type"               citext,
    description          text,
    json                 text,
    title                citext,
    requestdata          text,
    reference            citext UNIQUE,
    "role"               text
);


-- ================================================================ files
-- File loads, their error logs and the archive folders that hold the loaded originals.
CREATE TABLE filestore (
    id            serial PRIMARY KEY,
    filename      citext,
    executiontime timestamp,
    status        boolean,
    tablename     citext,
    rowcount      int,
    sourcekey     text
);
CREATE TABLE upl_errorlog (
    errormsg  text,
    errordate timestamp,
    event     text
);
CREATE TABLE ad_errorlog (
    errormsg  text,
    errordate timestamp,
    event     text
);
INSERT INTO systemglobalproperties (propertyname, propertyvalue, propertytype, propertygroup) VALUES
    ('UploadCompletePath', '/var/tmp/cv/uploadcomplete', 'String', 'System'),
    ('UploadQueue', '/var/tmp/cv/uploadqueue', 'String', 'System')
ON CONFLICT (propertyname) DO NOTHING;

-- ================================================================ connector and Azure syncs
-- Connector run log and staging: one row per run and endpoint; the staged JSON is a text array.
CREATE TABLE a_m365runlog (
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
CREATE TABLE stg_graphjson (
    runid     uuid NOT NULL,
    endpoint  text NOT NULL,
    jsonvalue text,
    UNIQUE (runid, endpoint)
);
-- The M365 licence report, built from a run's staged endpoints.
CREATE TABLE o365_subscribedskus (
    runid uuid, skuid text, skupartnumber text, productname text,
    consumedunits int, enabledunits int, suspendedunits int, warningunits int, capabilitystatus text
);
CREATE TABLE o365_users (
    runid uuid, id text, userprincipalname citext, displayname text, createddatetime date
);
CREATE TABLE o365_licensedetails (
    runid uuid, msid text, skuid text, skupartnumber text
);
CREATE TABLE o365_activeuserdetail (
    runid uuid, userprincipalname citext, displayname text, isdeleted boolean, reportrefreshdate date,
    exchangelastactivitydate date, onedrivelastactivitydate date, sharepointlastactivitydate date,
    skypeforbusinesslastactivitydate date, yammerlastactivitydate date, teamslastactivitydate date
);
CREATE TABLE o365_appuserdetail (
    runid uuid, userprincipalname citext, reportrefreshdate date, lastactivitydate date, lastactivationdate date,
    windows boolean, mac boolean, mobile boolean, web boolean, outlook boolean, word boolean, excel boolean,
    powerpoint boolean, onenote boolean, teams boolean
);
-- Replaces the report with the run's staged rows, one numbered section per endpoint; each section
-- names itself in application_name ('M365 n/N label'), which the caller polls. Returns the sections.
CREATE FUNCTION o365_processdata_fromstaging(p_runid uuid) RETURNS int LANGUAGE plpgsql AS $$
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
CREATE FUNCTION connector_processrun(p_runid uuid) RETURNS int LANGUAGE sql AS
$$ SELECT o365_processdata_fromstaging(p_runid) $$;

-- Azure usage: the daily cost rows of each subscription billing month, and their monthly roll-up.
CREATE TABLE azure_dailyusage (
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
CREATE TABLE azure_monthlyusage (
    subscriptionid         text,
    billingperiodstartdate date,
    resourceid             text,
    metercategory          text,
    quantity               double precision,
    cost                   double precision,
    days                   int
);
-- Rebuilds the monthly roll-up (per subscription month, resource and meter category) from the daily rows.
CREATE FUNCTION azure_processdailyusage() RETURNS int LANGUAGE plpgsql AS $$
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





-- ================================================================ appgroup and application
CREATE TABLE a_appgrouptype (
    appgrouptype     int PRIMARY KEY,
    appgrouptypename citext,
    appgrouptypedesc text,
    style            text,
    maptobe          boolean DEFAULT false,
    "primary"        boolean DEFAULT false
);
CREATE TABLE licence (
    licenceid   serial PRIMARY KEY,
    appgroupid  int,
    name        citext,
    licences    int,
    valid       boolean DEFAULT true,
    cost        numeric,
    description text
);
-- The summary of the applications as discovered, with their vendors.
CREATE TABLE s_app_asis (
    applicationid citext PRIMARY KEY,
    vendor        citext
);
CREATE TABLE s_applicationtobeinstallcount (
    applicationid citext PRIMARY KEY,
    count         int,
    appgroupid    int,
    vendor        citext
);
-- Links between applications: the parent needs the child.
CREATE TABLE appdependency (
    parentapplicationid citext,
    childapplicationid  citext,
    relationship        citext,
    author              citext,
    created             timestamp DEFAULT localtimestamp,
    PRIMARY KEY (parentapplicationid, childapplicationid)
);
CREATE TABLE a_appcriteria (
    appcriteriaid    serial PRIMARY KEY,
    appgroupid       int,
    appcriteriatype  text,
    appcriteriaterm  text,
    altlogicgroup    int DEFAULT 0,
    nominate         text DEFAULT '',
    appcriteriascope text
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
CREATE FUNCTION rationalise_critera(p_appgroupid int) RETURNS text LANGUAGE sql STABLE AS $$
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
CREATE FUNCTION sys_rationalise_form(p_appgroupid int)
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
CREATE FUNCTION cv_risk_refresh_appgroup(p_appgroupid int) RETURNS text LANGUAGE plpgsql AS $$
DECLARE
    r int;
    n int;
BEGIN
    SELECT coalesce(max(a.risk), 0), count(*) INTO r, n FROM application a WHERE a.appgroupid = p_appgroupid;
    UPDATE appgroup SET risk = r WHERE appgroupid = p_appgroupid;
    RETURN format('App group %s: risk %s from %s application(s)', p_appgroupid, r, n);
END
$$;





-- ================================================================ bit conditions, bookmarks, clipboards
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





-- ================================================================ desktop
-- The release this database holds (one row, id 1): /desktop/content reads it, the release agent writes it.
CREATE TABLE a_releasestate (
    id             int PRIMARY KEY,
    appliedversion text,
    appliedgitsha  text,
    appliedutc     timestamp,
    appliedbybuild text
);





-- ================================================================ release agent, reference data, integrity
-- Tables the release applier keeps its own rules for (site columns, site rows, sync exceptions).
CREATE TABLE sys_agent (
    agentid serial PRIMARY KEY,
    lastrun timestamp
);
CREATE TABLE a_tableedit (
    tableeditid   serial PRIMARY KEY,
    "table"       citext,
    "column"      citext,
    syncexception int
);
CREATE TABLE cmdb_status_map (
    statusmapid serial PRIMARY KEY
);
-- Task and menu definitions, whose buttons the CREF check reads.
CREATE TABLE jobson_object (
    jobson_objectid serial PRIMARY KEY,
    jref            citext,
    "json"          text
);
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





-- ================================================================ services no controller calls
CREATE TABLE button (
    buttonid    serial PRIMARY KEY,
    buttontitle text,
    label       text,
    icon        text,
    class       text,
    url         text,
    batch       boolean,
    active      boolean,
    context     text,
    contextid   int,
    "type"      text,
    "order"     int
);
CREATE TABLE a_dashboard (
    dashboardid serial PRIMARY KEY,
    reference   citext
);
CREATE TABLE a_dashboarditem (
    dashboarditemid serial PRIMARY KEY,
    dashboardid     int,
    itemid          int,
    itemtype        citext
);
CREATE TABLE a_menuuserpin (
    menuuserpinid serial PRIMARY KEY,
    authuserid    citext,
    name          text,
    url           text
);
CREATE TABLE brivelin_dashboard_version (
    versionid            serial PRIMARY KEY,
    brivelin_dashboardid int,
    json                 text,
    summary              text,
    savedby              text,
    savedon              timestamp DEFAULT localtimestamp
);
CREATE TABLE brivelin_dashboard_draft (
    brivelin_dashboardid int PRIMARY KEY,
    json                 text,
    basehash             text
);
CREATE TABLE contact (
    contactid serial PRIMARY KEY,
    itemid    citext,
    itemtype  text
);
CREATE TABLE a_binarystore (
    binarystoreid serial PRIMARY KEY,
    "table"       citext,
    "type"        text,
    recordid      citext
);
-- Adds a dashboard (id 0) or changes one, and answers its id.
CREATE FUNCTION jobsondashboardaddeditdo(p_id int, p_type text, p_description text, p_json text,
    p_title text, p_requestdata text, p_reference text, p_role text) RETURNS int LANGUAGE plpgsql AS $$
BEGIN
    IF coalesce(p_id, 0) = 0 THEN
        INSERT INTO brivelin_dashboard ("type", description, json, title, requestdata, reference, "role")
        VALUES (p_type, p_description, p_json, p_title, p_requestdata, p_reference, p_role)
        RETURNING brivelin_dashboardid INTO p_id;
    ELSE
        UPDATE brivelin_dashboard SET "type" = p_type, description = p_description, json = p_json, title = p_title,
               requestdata = p_requestdata, reference = p_reference, "role" = p_role
        WHERE  brivelin_dashboardid = p_id;
    END IF;
    RETURN p_id;
END $$;

-- register
CREATE TABLE a_projectlogtype (
    projectlogtypeid serial PRIMARY KEY,
    name        citext,
    description text,
    colour      text,
    sortorder   int DEFAULT 0,
    active      boolean DEFAULT true,
    fields      jsonb
);
CREATE TABLE a_projectlog (
    projectlogid serial PRIMARY KEY,
    "type"      citext,
    project     citext,
    title       text,
    description text,
    owner       text,
    brag        text,
    createdate  date,
    externalid  text,
    metadata    jsonb
);
CREATE TABLE a_project (
    projectid     serial PRIMARY KEY,
    name          citext,
    tag           citext,
    dashboardid   int,
    createdby     citext,
    createdate    timestamp DEFAULT localtimestamp,
    brag          text,
    keymessage    text,
    progressstart date,
    progressend   date,
    targetfrom    numeric,
    targetto      numeric,
    progressfeeds jsonb
);
CREATE TABLE a_projecttask (
    taskid    serial PRIMARY KEY,
    projectid int,
    planid    citext,
    name      text,
    startdate date,
    enddate   date,
    progress  int DEFAULT 0,
    colour    text,
    sortorder int,
    dependson int[],
    milestone boolean DEFAULT false,
    sameline  boolean DEFAULT false,
    createdby text
);
CREATE TABLE a_projectprogress (
    projectid    int,
    collectionid int,
    recorddate   date,
    value        numeric,
    recordedby   text,
    recordedon   timestamp DEFAULT now(),
    UNIQUE (projectid, collectionid, recorddate)
);

-- generic record editor: a column's marks (DEVONLY, READONLY, ...) and sync exception, by form set
CREATE TABLE a_tablefield (
    "table"       citext NOT NULL,
    "column"      citext NOT NULL,
    property      text,
    syncexception int DEFAULT 0,
    setname       citext
);
-- the rows marked controlled, by table and identity value
CREATE TABLE a_controlled (
    "table"  citext NOT NULL,
    recordid citext NOT NULL,
    PRIMARY KEY ("table", recordid)
);

-- assets: as-is and to-be applications, their vulnerabilities, access log and model spec
CREATE TABLE asset (
    assetid citext PRIMARY KEY,
    make    citext,
    model   citext
);
CREATE TABLE appvulnerability (
    applicationid citext NOT NULL,
    cveid         citext NOT NULL,
    severity      text,
    title         text
);
CREATE TABLE assetaccesslog (
    assetid    citext NOT NULL,
    userid     citext,
    accessedon timestamp DEFAULT localtimestamp
);
CREATE TABLE modelspec (
    make          citext NOT NULL,
    model         citext NOT NULL,
    "type"        text,
    teckwh        numeric,
    dateavailable date,
    PRIMARY KEY (make, model)
);

-- startup adverts and who dismissed them
CREATE TABLE a_advert (
    advertid  serial PRIMARY KEY,
    title     text,
    body      text,
    url       text,
    active    boolean DEFAULT true,
    startdate date,
    enddate   date,
    "order"   int DEFAULT 0
);
CREATE TABLE a_advertdismissal (
    advertid    int NOT NULL,
    auth_user   citext NOT NULL,
    dismissedon timestamp DEFAULT localtimestamp,
    PRIMARY KEY (advertid, auth_user)
);

-- active external-threat scans: stored settings and authorized domains
CREATE TABLE externalthreat_activesetting (
    key   citext PRIMARY KEY,
    value text
);
CREATE TABLE externalthreat_authorizeddomain (
    domain citext PRIMARY KEY
);





-- ================================================================ repositories nothing calls
-- The collection items view and the menu.
CREATE VIEW v_collectionitem AS
    SELECT ci.collectionid, ci.itemid, c.cref, c.name, c.collectionclassid
    FROM a_collectionitem ci JOIN a_collection c ON c.collectionid = ci.collectionid;
CREATE TABLE a_menu (
    menuid   serial PRIMARY KEY,
    parentid int,
    name     citext,
    url      text,
    "order"  int,
    active   boolean
);

-- A new class gets its reference from its name: "Refresh OS" becomes REFRESH_OS.
CREATE FUNCTION cv_collectionclass_ref() RETURNS trigger LANGUAGE plpgsql AS $$
BEGIN
    IF coalesce(NEW.classref, '') = '' THEN
        NEW.classref := upper(btrim(regexp_replace(NEW.name::text, '[^A-Za-z0-9]+', '_', 'g'), '_'));
    END IF;
    RETURN NEW;
END $$;
CREATE TRIGGER a_collectionclass_ref BEFORE INSERT ON a_collectionclass
    FOR EACH ROW EXECUTE FUNCTION cv_collectionclass_ref();

-- exposures: the definitions, their live rows, exclusions, actions and rate overrides
CREATE TABLE exposure (
    cref               citext PRIMARY KEY,
    category           citext,
    "type"             citext,
    subtype            citext,
    name               citext,
    description        text,
    itemvalue          numeric,
    justification      text,
    sql_list           text,
    active             boolean DEFAULT true,
    "order"            int,
    informational      boolean,
    actively_exploited boolean,
    stated_savings     double precision,
    items_label        text,
    subject_noun       text,
    item_noun          text
);
-- A finding's own row has itemid = cref; a subject's row has itemid = cref || '_' || subject.
CREATE TABLE recommendations (
    recommendationid serial PRIMARY KEY,
    cref             citext,
    itemid           citext,
    priority         citext,
    savings          double precision,
    recommendation   text,
    json             text,
    dateadded        timestamp DEFAULT localtimestamp
);
CREATE TABLE exposure_suppression (
    suppressionid bigserial PRIMARY KEY,
    cref          citext NOT NULL,
    itemid        citext NOT NULL DEFAULT '',
    reason        text,
    auth_user     citext,
    savings       double precision,
    dateadded     timestamp NOT NULL DEFAULT localtimestamp,
    UNIQUE (cref, itemid)
);
CREATE TABLE exposure_actioned (
    actionid  bigserial PRIMARY KEY,
    cref      citext NOT NULL,
    itemid    citext NOT NULL DEFAULT '',
    reason    text,
    auth_user citext,
    savings   double precision,
    dateadded timestamp NOT NULL DEFAULT localtimestamp,
    UNIQUE (cref, itemid)
);
CREATE TABLE exposure_value_override (
    cref      citext PRIMARY KEY,
    itemvalue numeric,
    auth_user citext,
    updated   timestamp
);
-- One row per finding family (X_Summary and X_List share one), from the finding's own live row.
CREATE VIEW v_exposure_finding AS
    SELECT DISTINCT ON (regexp_replace(r.cref::text, '_(Summary|List)$', ''))
           r.cref, e.category, e."type", e.subtype,
           e."type"::text || ' - ' || regexp_replace(e.subtype::text, ' (Summary|List)$', '') AS finding,
           r.recommendation, r.priority, r.savings, e.stated_savings, e.informational, e.actively_exploited,
           coalesce((nullif(r.json, '')::jsonb ->> 'items')::bigint, (nullif(r.json, '')::jsonb ->> 'count')::bigint, 0) AS items,
           (SELECT count(*) FROM recommendations s WHERE s.cref = r.cref AND s.itemid <> s.cref) AS subjects,
           e.items_label, e.subject_noun, e.item_noun, r.dateadded
    FROM recommendations r JOIN exposure e ON e.cref = r.cref
    WHERE r.itemid = r.cref
    ORDER BY regexp_replace(r.cref::text, '_(Summary|List)$', ''), r.cref;

-- exposure assignments and the tasks sent from them (teams: a_collection of class -2326)
CREATE TABLE a_exposureassignment (
    assignmentid serial PRIMARY KEY,
    level        citext NOT NULL,
    category     citext NOT NULL DEFAULT '',
    "type"       citext NOT NULL DEFAULT '',
    cref         citext NOT NULL DEFAULT '',
    subject      citext NOT NULL DEFAULT '',
    assigneetype citext,
    assigneeref  citext,
    note         text,
    auth_user    citext,
    dateadded    timestamp DEFAULT localtimestamp,
    UNIQUE (level, category, "type", cref, subject)
);
CREATE TABLE a_exposuretask (
    taskid    serial PRIMARY KEY,
    cref      citext NOT NULL,
    subject   citext NOT NULL DEFAULT '',
    userid    citext NOT NULL,
    note      text,
    auth_user citext,
    sent      timestamp DEFAULT localtimestamp,
    closed    timestamp
);
-- Who holds a finding (or one subject of it): the subject rule, else the finding rule, else the
-- closest area rule. At most one row.
CREATE FUNCTION cv_exposure_assignee(p_cref text, p_subject text)
RETURNS TABLE (assignmentid int, level text, assigneetype text, assigneeref text, assigneename text)
LANGUAGE sql STABLE AS $$
    SELECT a.assignmentid, a.level::text, a.assigneetype::text, a.assigneeref::text,
           CASE a.assigneetype
                WHEN 'team' THEN (SELECT t.name::text FROM a_collection t
                                   WHERE t.collectionid = try_to_int(a.assigneeref::text) AND t.collectionclassid = -2326)
                ELSE coalesce((SELECT nullif(btrim(u.username::text), '') FROM "user" u
                                WHERE u.userid = a.assigneeref LIMIT 1), a.assigneeref::text)
           END
    FROM a_exposureassignment a
    WHERE (a.level = 'subject' AND coalesce(p_subject, '') <> '' AND a.subject = p_subject::citext
           AND a.cref = regexp_replace(p_cref, '_(Summary|List)$', '')::citext)
       OR (a.level = 'finding' AND a.cref = regexp_replace(p_cref, '_(Summary|List)$', '')::citext)
       OR (a.level = 'area' AND EXISTS (
              SELECT 1 FROM exposure e
              WHERE regexp_replace(e.cref::text, '_(Summary|List)$', '')::citext = regexp_replace(p_cref, '_(Summary|List)$', '')::citext
                AND (a.category = '' OR a.category = e.category) AND (a."type" = '' OR a."type" = e."type")))
    ORDER BY CASE a.level WHEN 'subject' THEN 0 WHEN 'finding' THEN 1 ELSE 2 END,
             (a.category = '')::int + (a."type" = '')::int, a.assignmentid
    LIMIT 1
$$;
CREATE FUNCTION cv_exposure_task_state(p_cref text, p_subject text)
RETURNS TABLE (opentasks int, lastsent timestamp, lastclosed timestamp)
LANGUAGE sql STABLE AS $$
    SELECT count(*) FILTER (WHERE t.closed IS NULL)::int, max(t.sent), max(t.closed)
    FROM a_exposuretask t
    WHERE t.cref = regexp_replace(p_cref, '_(Summary|List)$', '')::citext AND t.subject = coalesce(p_subject, '')::citext
$$;
-- Sends the task to each holder (the user, or every member of the team): "sent" when a task is
-- written, "open" when one is already open. No rows when nobody holds it; P0002 when no exposure
-- has that reference.
CREATE FUNCTION cv_exposure_task_send(p_cref text, p_subject text, p_note text, p_author text)
RETURNS TABLE (userid text, username text, outcome text)
LANGUAGE plpgsql AS $$
DECLARE
    v_cref text := regexp_replace(p_cref, '_(Summary|List)$', '');
    v_subject text := coalesce(p_subject, '');
    a record;
    u record;
BEGIN
    IF NOT EXISTS (SELECT 1 FROM exposure e
                   WHERE regexp_replace(e.cref::text, '_(Summary|List)$', '')::citext = v_cref::citext) THEN
        RAISE EXCEPTION 'There is no exposure %', p_cref USING ERRCODE = 'no_data_found';
    END IF;
    SELECT * INTO a FROM cv_exposure_assignee(v_cref, v_subject);
    IF a.assignmentid IS NULL THEN RETURN; END IF;
    FOR u IN
        SELECT x.userid::text AS id, x.username::text AS name FROM "user" x
        WHERE (a.assigneetype = 'user' AND x.userid = a.assigneeref::citext)
           OR (a.assigneetype = 'team' AND x.userid IN (
                  SELECT i.itemid FROM a_collectionitem i WHERE i.collectionid = try_to_int(a.assigneeref)))
        ORDER BY x.userid
    LOOP
        userid := u.id;
        username := u.name;
        IF EXISTS (SELECT 1 FROM a_exposuretask t WHERE t.cref = v_cref::citext AND t.subject = v_subject::citext
                     AND t.userid = u.id::citext AND t.closed IS NULL) THEN
            outcome := 'open';
        ELSE
            INSERT INTO a_exposuretask (cref, subject, userid, note, auth_user)
            VALUES (v_cref, v_subject, u.id, nullif(p_note, ''), p_author);
            outcome := 'sent';
        END IF;
        RETURN NEXT;
    END LOOP;
END $$;

-- flagged risks on a record
CREATE TABLE a_flaggedrisk (
    flaggedriskid serial PRIMARY KEY,
    "table"       citext NOT NULL,
    recordid      citext NOT NULL,
    "type"        citext NOT NULL,
    note          text,
    raisedby      citext,
    raised        timestamp DEFAULT localtimestamp,
    status        citext DEFAULT 'open',
    closedby      citext,
    closed        timestamp,
    closenote     text
);
CREATE VIEW v_flaggedrisk AS SELECT * FROM a_flaggedrisk;
CREATE FUNCTION cv_flaggedrisk_raise(p_table text, p_recordid text, p_type text, p_note text, p_author text)
RETURNS int LANGUAGE sql AS $$
    INSERT INTO a_flaggedrisk ("table", recordid, "type", note, raisedby)
    VALUES (p_table, p_recordid, p_type, p_note, p_author) RETURNING flaggedriskid
$$;
CREATE FUNCTION cv_flaggedrisk_close(p_table text, p_recordid text, p_id int, p_author text, p_note text)
RETURNS boolean LANGUAGE sql AS $$
    WITH c AS (
        UPDATE a_flaggedrisk SET status = 'closed', closedby = p_author, closed = localtimestamp, closenote = p_note
        WHERE flaggedriskid = p_id AND "table" = p_table::citext AND recordid = p_recordid::citext
        RETURNING 1)
    SELECT EXISTS (SELECT 1 FROM c)
$$;

-- M365 product prices
CREATE TABLE o365_products (
    id      text PRIMARY KEY,
    product citext,
    price   text,
    units   text,
    hide    boolean
);

-- gates
CREATE TABLE cv_gatable (
    gate_key    text PRIMARY KEY,
    parent_key  text,
    kind        text NOT NULL DEFAULT 'page',
    section     text,
    label       text NOT NULL DEFAULT '',
    mutating    boolean NOT NULL DEFAULT false,
    on_deny     text NOT NULL DEFAULT 'hidden',
    teaser_text text,
    menu_order  int,
    menu_id     int
);
CREATE TABLE cv_gate_access (
    gate_key  text NOT NULL,
    mode      text NOT NULL,
    role_slug text NOT NULL,
    visible   boolean NOT NULL DEFAULT true,
    PRIMARY KEY (gate_key, mode, role_slug)
);
CREATE TABLE cv_gate_requirement (
    gate_key text PRIMARY KEY,
    requires text NOT NULL DEFAULT '',
    strict   boolean NOT NULL DEFAULT false
);
CREATE TABLE cv_gate_version (
    singleton   int PRIMARY KEY DEFAULT 1,
    version     bigint NOT NULL DEFAULT 0,
    updated_utc timestamptz
);
INSERT INTO cv_gate_version (singleton, version, updated_utc) VALUES (1, 0, now());

-- settings: the OS lifecycle list and refresh target
CREATE TABLE os (
    os_id            serial PRIMARY KEY,
    buildnumber      text,
    os               citext,
    "version"        citext,
    insupport        boolean,
    releasedate      date,
    endofsupportdate date,
    newdevicesonly   boolean
);
-- The newest released build still in support.
CREATE FUNCTION cv_refresh_os_default_target() RETURNS int LANGUAGE sql STABLE AS $$
    SELECT os_id FROM os
    WHERE buildnumber ~ '^[0-9]{1,9}$' AND releasedate <= current_date AND coalesce(insupport, true)
    ORDER BY buildnumber::int DESC, releasedate DESC, os_id DESC LIMIT 1
$$;
-- The chosen target (RefreshOS:TargetOs) while it is on the list, else the default; no row when neither.
CREATE FUNCTION cv_refresh_os_target() RETURNS TABLE (target_os_id int, chosen boolean) LANGUAGE sql STABLE AS $$
    SELECT o.os_id, true FROM os o WHERE o.os_id = try_to_int(getglobalproperty('RefreshOS:TargetOs'))
    UNION ALL
    SELECT cv_refresh_os_default_target(), false
    WHERE cv_refresh_os_default_target() IS NOT NULL
      AND NOT EXISTS (SELECT 1 FROM os o WHERE o.os_id = try_to_int(getglobalproperty('RefreshOS:TargetOs')))
$$;
-- Devices the refresh has sorted into one of its collections.
CREATE VIEW v_refresh_os_device AS
    SELECT DISTINCT itemid FROM v_collectionitem
    WHERE cref IN ('REFRESH_OS_New', 'REFRESH_OS_Old', 'REFRESH_OS_Hardware', 'REFRESH_OS_Apps', 'REFRESH_OS_OOS');

-- view field patterns
CREATE TABLE a_fieldpattern (
    fieldpatternid serial PRIMARY KEY,
    fieldname      citext,
    style          citext,
    fieldpattern   text,
    fieldcondition text
);



