/*
 * Holds static lookup tables, keyed by staging-table name, that turn the column headers of
 * imported files into a shared vocabulary of lowercase field names. Alongside that translation it
 * keeps further per-table header sets, sets of canonical field names, and display labels for
 * canonical fields. Both levels of every table compare keys with ordinal, case-insensitive
 * matching, so "tmp_asset" and "TMP_Asset" find the same entry. There are no methods and no call
 * order to respect; everything is plain data read through the four public fields.
 */
namespace Application.Common.Helper;

/// <summary>
/// The class is static and holds only static readonly fields with inline initializers, so all four
/// tables are built when the type is initialised, before any field is first read. Each field is
/// exposed through a read-only interface (IReadOnlyDictionary or IReadOnlySet). A table name
/// missing from one of the outer maps simply has no entry there, so every lookup has to handle a
/// miss.
/// </summary>
public static class KnownSourceAliases
{
    /// <summary>
    /// Maps a table name to a dictionary from raw header text to a canonical field name. Many
    /// spellings collapse onto one target: under TMP_Asset, "LASTSEEN", "Last seen" and "Last
    /// check-in" all resolve to "heartbeat". The targets are chosen per table, so one header can
    /// resolve differently by table. "Display name" gives "displayname" in TMP_Visio_Activity,
    /// "username" in TMP_User_AD and "applicationname" in TMP_Application. These indexer-style
    /// initializers overwrite instead of throwing on a repeated key. A new alias that differs from
    /// an existing one only in letter case would therefore silently replace the earlier target.
    /// </summary>
    public static readonly IReadOnlyDictionary<string, IReadOnlyDictionary<string, string>> BySourceTable =
        new Dictionary<string, IReadOnlyDictionary<string, string>>(StringComparer.OrdinalIgnoreCase)
        {
            ["TMP_Visio_Activity"] = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
            {
                ["User name"] = "userprincipalname",
                ["Username"] = "userprincipalname",
                ["User Principal Name"] = "userprincipalname",
                ["Display name"] = "displayname",
                ["Last activity date"] = "lastactivitydate",
                ["Last activity date (UTC)"] = "lastactivitydate",
                ["Desktop"] = "useddesktop",
                ["Web"] = "usedweb",
                ["Report Refresh Date"] = "reportrefreshdate",
                ["Report Period"] = "reportperiod"
            },

            ["TMP_Project_Activity"] = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
            {
                ["User name"] = "userprincipalname",
                ["Username"] = "userprincipalname",
                ["User Principal Name"] = "userprincipalname",
                ["Display name"] = "displayname",
                ["Last activity date"] = "lastactivitydate",
                ["Last activity date (UTC)"] = "lastactivitydate",
                ["Projects visited (Desktop)"] = "visiteddesktop",
                ["Projects visited (Web)"] = "visitedweb",
                ["Tasks created (Web)"] = "taskscreatedweb",
                ["Tasks edited (Web)"] = "taskseditedweb",
                ["Other"] = "other",
                ["Report Refresh Date"] = "reportrefreshdate",
                ["Report Period"] = "reportperiod"
            },

            ["TMP_Stock_Local"] = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
            {
                ["Asset ID"] = "assetid",
                ["Serial"] = "serialnumber",
                ["Serial Number"] = "serialnumber",
                ["StockRoom"] = "site",
                ["Stock Room"] = "site",
                ["Service tag"] = "serialnumber",
                ["Storeroom"] = "site",
                ["Store room"] = "site",
                ["Location"] = "site",
                ["Type"] = "category",
                ["Item type"] = "category",
                ["Device type"] = "category",
                ["Asset type"] = "category",
                ["Warranty"] = "warrantydate",
                ["Warranty End"] = "warrantydate",
                ["Warranty End Date"] = "warrantydate",
                ["Warranty Expiry"] = "warrantydate",
                ["Warranty Expiry Date"] = "warrantydate"
            },

            ["TMP_Stock"] = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
            {
                ["Serial"] = "serialnumber",
                ["Serial Number"] = "serialnumber",
                ["Stock Status"] = "status",
                ["Asset Status"] = "status",
                ["Scanned"] = "scanneddate",
                ["Scan Date"] = "scanneddate"
            },

            ["TMP_Stock_Order"] = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
            {
                ["PO"] = "externalid",
                ["PO Number"] = "externalid",
                ["Purchase Order"] = "externalid",
                ["External ID"] = "externalid",
                ["Delivery Date"] = "deliverydate",
                ["Goods Received"] = "goodsreceived"
            },

            ["TMP_Stock_Peripheral"] = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
            {
                ["Use Per Week"] = "useperweek",
                ["Usage Per Week"] = "useperweek",
                ["Weekly Use"] = "useperweek",
                ["Min"] = "minimum",
                ["Minimum Stock"] = "minimum",
                ["Last Counted"] = "scanneddate"
            },

            ["TMP_alm_asset"] = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
            {
                ["asset_tag"] = "assetid",
                ["Asset tag"] = "assetid",
                ["install_status"] = "status",
                ["Install status"] = "status",
                ["State"] = "status",
                ["location"] = "site",
                ["Hostname"] = "assetid",
                ["Device name"] = "assetid",
                ["Computer name"] = "assetid"
            },

            ["TMP_Asset_AD"] = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
            {
                ["Name"] = "assetid",
                ["Computer name"] = "assetid",
                ["Hostname"] = "assetid",
                ["IPv4Address"] = "ip",
                ["IPAddress"] = "ip",
                ["LastLogonDate"] = "heartbeat",
                ["Last logon"] = "heartbeat",
                ["Last logon date"] = "heartbeat",
                ["OperatingSystemVersion"] = "buildnumber",
                ["Operating system version"] = "buildnumber",
                ["OS version"] = "buildnumber",
                ["osbuildnumber"] = "buildnumber"
            },

            ["TMP_Warranty"] = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
            {
                ["Service tag"] = "serialnumber",
                ["S/N"] = "serialnumber",
                ["End date"] = "warrantydate",
                ["Expiry date"] = "warrantydate"
            },

            ["TMP_Manager"] = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
            {
                ["User principal name"] = "userid",
                ["UPN"] = "userid",
                ["Username"] = "userid",
                ["User name"] = "userid",
                ["Employee"] = "userid",
                ["Reports to"] = "manager"
            },

            ["TMP_Asset"] = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
            {
                // Intune admin center: All Devices → Export CSV
                // https://endpoint.microsoft.com/#view/Microsoft_Intune/DevicesMenu/~/allDevices
                // https://learn.microsoft.com/en-us/mem/intune-service/fundamentals/troubleshoot-export-reports
                ["Device name"] = "assetid",
                ["Serial number"] = "serialnumber",
                ["Manufacturer"] = "make",
                ["Model"] = "model",
                ["OS version"] = "buildnumber",
                ["osbuildnumber"] = "buildnumber",           // seen in Intune device exports in the wild
                ["OS build number"] = "buildnumber",
                ["Last check-in"] = "heartbeat",                // Intune device JSON property: lastSyncDateTime
                ["Primary user email address"] = "userid",
                ["Compliance"] = "compliancestate",
                ["Compliance state"] = "compliancestate",
                ["Compliance status"] = "compliancestate",

                ["Hostname"] = "assetid",
                ["Host name"] = "assetid",
                ["Computer name"] = "assetid",
                ["ComputerName"] = "assetid",
                ["Machine name"] = "assetid",
                ["PC name"] = "assetid",
                ["Service tag"] = "serialnumber",
                ["S/N"] = "serialnumber",
                ["Device model"] = "model",
                ["System model"] = "model",
                ["Operating system version"] = "buildnumber",
                ["OSVersion"] = "buildnumber",
                ["User name"] = "userid",
                ["Username"] = "userid",
                ["User principal name"] = "userid",
                ["UPN"] = "userid",
                ["Primary user"] = "userid",
                ["Assigned to"] = "userid",
                ["Assigned user"] = "userid",
                ["Last logged on user"] = "userid",
                ["Last seen"] = "heartbeat",
                ["LastSeen"] = "heartbeat",
                ["Last checkin"] = "heartbeat",
                ["Last check in"] = "heartbeat",
                ["Last contact"] = "heartbeat",
                ["Last sync"] = "heartbeat",
                ["Last active"] = "heartbeat",
                ["Last logon"] = "heartbeat",
                ["Last logon date"] = "heartbeat",
                ["LastLogonDate"] = "heartbeat",
                ["Location"] = "site",

                // WMI (Configuration Manager)
                ["Name0"] = "assetid",
                ["User_Name0"] = "userid",
                ["Build01"] = "buildnumber",
                ["Last_Logon_Timestamp0"] = "heartbeat",
                ["SerialNumber0"] = "serialnumber",
                ["Serial_Number0"] = "serialnumber",
                ["Manufacturer0"] = "make",
                ["Model0"] = "model",
                ["IP_Addresses0"] = "ipaddress"
            },

            // endpoint.microsoft.com → Intune → All applications → Export CSV
            // https://endpoint.microsoft.com/#view/Microsoft_Intune/SettingsMenu/~/discoveredApps
            // https://endpoint.microsoft.com/#view/Microsoft_Intune/ReportsMenu/~/appInstall
            ["TMP_Application"] = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
            {
                ["ProductName0"] = "applicationname",
                ["DisplayName0"] = "applicationname",
                ["ProductVersion0"] = "version",
                ["Publisher0"] = "vendor",
                ["Netbios_Name0"] = "assetid",
                ["DeviceName"] = "assetid",
                ["ApplicationName"] = "applicationname",
                ["ApplicationVersion"] = "version",
                ["ApplicationPublisher"] = "vendor",
                ["Device name"] = "assetid",
                ["Computer name"] = "assetid",
                ["ComputerName"] = "assetid",
                ["Hostname"] = "assetid",
                ["Host name"] = "assetid",
                ["App name"] = "applicationname",
                ["Software name"] = "applicationname",
                ["Product name"] = "applicationname",
                ["Display name"] = "applicationname",
                ["DisplayName"] = "applicationname",
                ["Application version"] = "version",
                ["Software version"] = "version",
                ["Publisher"] = "vendor"
            },

            // intune-application-install-summary.csv (and equivalent Graph/portal reports)
            // device management > apps > install summary
            // https://intune.microsoft.com/#view/Microsoft_Intune/ReportsMenu/~/appInstall
            ["TMP_AppSummary"] = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
            {
                // Portal / Graph appInstall report columns
                // https://learn.microsoft.com/en-us/mem/intune/apps/intune-apps-reporting
                ["Application name"] = "applicationid",
                ["App name"] = "applicationid",
                ["Name"] = "applicationid",
                ["Application version"] = "version",
                ["App version"] = "version",
                ["Version"] = "version",
                ["Publisher"] = "vendor",
                ["Devices"] = "installcount",
                ["Device count"] = "installcount",
                ["Installs"] = "installcount",
                ["ApplicationName"] = "applicationid",
                ["ApplicationVersion"] = "version",
                ["ApplicationPublisher"] = "vendor",
                ["DeviceCount"] = "installcount",
                ["Software name"] = "applicationid",
                ["Product name"] = "applicationid",
                ["Software version"] = "version",
                ["Installations"] = "installcount",
                ["Number of installs"] = "installcount",
                ["Number of devices"] = "installcount"
            },

            ["TMP_User_AD"] = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
            {
                ["User principal name"] = "userid",
                ["Display name"] = "username",
                ["SamAccountName"] = "userid",
                ["DisplayName"] = "username",
                ["Mail"] = "email",
                ["EmailAddress"] = "email",
                ["LastLogonDate"] = "heartbeat",
                ["UPN"] = "userid",
                ["User logon name"] = "userid",
                ["Logon name"] = "userid",
                ["Full name"] = "username",
                ["Primary email"] = "email",
                ["Dept"] = "department",
                ["Reports to"] = "manager",
                ["Last logon"] = "heartbeat",
                ["Last logon date"] = "heartbeat",
                ["Last login"] = "heartbeat",
                ["Last sign-in"] = "heartbeat",
                ["Last sign in"] = "heartbeat"
            },

            ["TMP_User_Entra"] = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
            {
                ["User principal name"] = "userid",
                ["Display name"] = "username",
                ["Job title"] = "jobtitle",
                ["Mobile phone"] = "mobile",
                ["Phone number"] = "mobile",
                ["userPrincipalName"] = "userid",
                ["UPN"] = "userid",
                ["displayName"] = "username",
                ["Preferred language"] = "language",
                ["preferredLanguage"] = "language",
                ["Last sign-in"] = "heartbeat",
                ["Last sign-in date"] = "heartbeat",
                ["lastSignInDateTime"] = "heartbeat",
                ["Last interactive sign-in time"] = "heartbeat"
            },

            // Get-MgDevice -All ... | Select-Object
            ["TMP_Entra_Device"] = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
            {
                ["displayName"] = "assetid",
                ["Display name"] = "assetid",
                ["Device name"] = "assetid",
                ["operatingSystemVersion"] = "buildnumber",
                ["OS version"] = "buildnumber",
                ["osbuildnumber"] = "buildnumber",     // often mixed-case in MDM exports
                ["owner"] = "userid",
                ["approximateLastSignInDateTime"] = "heartbeat",
                ["Approximate last sign-in"] = "heartbeat",
                ["accountEnabled"] = "enabled",
                ["Account enabled"] = "enabled",
                ["Join type"] = "trusttype",
                ["Trust type"] = "trusttype",
                ["MDM"] = "mdm"
            }
        };

    /// <summary>
    /// Maps a table name to a set of raw header names, matched without regard to case, in the same
    /// header vocabulary as the keys of BySourceTable, such as "ApplicationId" or
    /// "registrationDateTime". Only TMP_AppSummary, TMP_Application, TMP_Asset and TMP_Entra_Device
    /// have sets here, and other tables have no entry. The sets are separate from the alias map:
    /// "OSVersion" is listed for TMP_Application while TMP_Asset maps the same header to
    /// "buildnumber". Membership for one table says nothing about another.
    /// </summary>
    public static readonly IReadOnlyDictionary<string, IReadOnlySet<string>> IgnoredBySourceTable =
        new Dictionary<string, IReadOnlySet<string>>(StringComparer.OrdinalIgnoreCase)
        {
            ["TMP_AppSummary"] = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
            {
                "ApplicationId",
                "ApplicationKey",
                "ApplicationShortVersion",
                "Platform"
            },
            ["TMP_Application"] = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
            {
                "ApplicationId",
                "ApplicationKey",
                "ApplicationShortVersion",
                "Platform",
                "DeviceId",
                "OSVersion",
                "OSDescription",
                "UserId",
                "UserName",
                "EmailAddress"
            },
            ["TMP_Asset"] = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
            {
                "Compliance grace period expiration"
            },
            ["TMP_Entra_Device"] = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
            {
                "deviceId",
                "registrationDateTime"
            }
        };

    /// <summary>
    /// Maps a table name to a set of canonical, lowercase field names rather than raw headers,
    /// again matched without regard to case. Only TMP_Asset and TMP_Application have entries.
    /// Nothing in this class cross-checks these sets against BySourceTable: "make" and "ipaddress"
    /// appear here for TMP_Asset and also as alias targets under TMP_Asset, so a change to either
    /// table needs the other checked by hand.
    /// </summary>
    public static readonly IReadOnlyDictionary<string, IReadOnlySet<string>> NotOfferedBySourceTable =
        new Dictionary<string, IReadOnlySet<string>>(StringComparer.OrdinalIgnoreCase)
        {
            ["TMP_Asset"] = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
            {
                "assettag",
                "ipaddress",
                "make",
                "type"
            },
            ["TMP_Application"] = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
            {
                "applicationid"
            }
        };

    /// <summary>
    /// Maps a table name to a dictionary from canonical field name to a label string. The inner
    /// keys match without regard to case, but the comparer applies only to keys, so labels keep
    /// their exact casing ("AssetID", "Compliance"). For example, looking up "TMP_Asset" and then
    /// "BuildNumber" returns "osbuildnumber". Only four tables and five field names have labels.
    /// Any other table or field has no entry here, so each lookup has to handle a miss.
    /// </summary>
    public static readonly IReadOnlyDictionary<string, IReadOnlyDictionary<string, string>> DisplayNameBySourceTable =
        new Dictionary<string, IReadOnlyDictionary<string, string>>(StringComparer.OrdinalIgnoreCase)
        {
            ["TMP_Asset"] = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
            {
                ["buildnumber"] = "osbuildnumber",
                ["compliancestate"] = "Compliance"
            },
            ["TMP_Asset_AD"] = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
            {
                ["buildnumber"] = "osbuildnumber"
            },
            ["TMP_Entra_Device"] = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
            {
                ["buildnumber"] = "osbuildnumber"
            },
            ["TMP_alm_asset"] = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
            {
                ["assetid"] = "AssetID"
            }
        };
}
