using System.Collections.Generic;
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Application.Edit;

/// <summary>
/// How a site's users and their roles are edited.
/// </summary>
public static class CvUserEditRules
{
    /// <summary>The highest role a non-developer may assign.</summary>
    public const int HighestRole = 5;

    /// <summary>The Developer role.</summary>
    public const int DeveloperRole = 6;

    public const int GrantedRole = 3;

    /// <summary>Whether the table being edited is the user table.</summary>
    public static bool IsCvUserTable(string? tableRef)
    {
        return string.Equals((tableRef ?? "").Trim(), "A_User", System.StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// The sign-in a person's id stands for.
    ///
    /// An id that already names a directory is left alone; otherwise the
    /// directory of the caller's own sign-in is put in front of it.
    /// </summary>
    public static string SignInFor(string userId, string? callerAuthUser)
    {
        var id = (userId ?? "").Trim();
        if (id.Contains('\\'))
        {
            return id;
        }

        var caller = callerAuthUser ?? "";
        var slash = caller.IndexOf('\\');
        // A caller sign-in with no backslash, or one starting with it, leaves the id bare. For
        // example, caller "DOM\admin" and id "jsmith" give "DOM\jsmith".
        return slash > 0 ? caller[..(slash + 1)] + id : id;
    }

    /// <summary>
    /// Fixes a user payload for the role rules, or says what is wrong with it.
    ///
    /// Returns null when the payload may be saved.
    /// </summary>
    public static string? Apply(
        IDictionary<string, string> payload,
        int? storedRoleId,
        int? storedMaxRoleId,
        bool callerIsDeveloper)
    {
        var maximum = callerIsDeveloper ? DeveloperRole : HighestRole;

        if (!payload.TryGetValue("Auth_User", out var auth) || string.IsNullOrWhiteSpace(auth))
        {
            return "Enter the sign-in this person uses, such as DOMAIN\\name.";
        }

        if (!TryInt(payload, "RoleID", out var role))
        {
            return "Choose a role.";
        }

        // The client never sets these three. MaxRoleID comes back only through the rules below.
        payload.Remove("LastAccess");
        payload.Remove("Requested");
        payload.Remove("MaxRoleID");

        // An unchanged role skips the range check, so a non-developer can still save a row whose
        // stored role is above their maximum. RoleID is dropped so the stored value stands.
        if (role == storedRoleId)
        {
            payload.Remove("RoleID");
            // This only raises the grant, and never above the caller's maximum. For example,
            // stored max 2 and role 4 give MaxRoleID "4".
            if (role <= maximum && storedMaxRoleId is { } granted && granted < role)
            {
                payload["MaxRoleID"] = Text(role);
            }

            return null;
        }

        if (role < 0 || role > maximum)
        {
            return role == DeveloperRole
                ? "Only a developer can give the Developer role."
                : "Choose a role from the list.";
        }

        payload["RoleID"] = Text(role);
        // A new role also sets the grant to the same value.
        payload["MaxRoleID"] = Text(role);
        return null;
    }

    /// <summary>
    /// Takes the roles above what a non-developer may assign out of the role
    /// lookups, keeping the role the row already holds.
    /// </summary>
    public static string LimitRoleLists(string json, bool callerIsDeveloper)
    {
        if (callerIsDeveloper || string.IsNullOrEmpty(json))
        {
            return json;
        }

        JsonNode? node;
        try
        {
            node = JsonNode.Parse(json, new JsonNodeOptions { PropertyNameCaseInsensitive = true });
        }
        catch (JsonException)
        {
            return json;
        }

        if (node is not JsonObject root || root["formStructure"] is not JsonArray columns)
        {
            return json;
        }

        var data = root["recordData"] as JsonObject;
        var trimmed = false;
        foreach (var entry in columns)
        {
            if (entry is not JsonObject column
                || column["lookupOptions"] is not JsonArray options
                || column["Column"]?.ToString() is not { } roleLookup
                || !(roleLookup.Equals("roleid", System.StringComparison.OrdinalIgnoreCase)
                    || roleLookup.Equals("maxroleid", System.StringComparison.OrdinalIgnoreCase)))
            {
                continue;
            }

            var stored = data?[roleLookup]?.ToString();
            // The loop runs backwards so RemoveAt does not skip the next option.
            for (var i = options.Count - 1; i >= 0; i--)
            {
                var value = options[i]?["value"]?.ToString();
                if (int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var roleId)
                    && roleId > HighestRole
                    && value != stored)
                {
                    options.RemoveAt(i);
                    trimmed = true;
                }
            }
        }

        // When nothing was removed, the original text comes back unchanged.
        return trimmed ? root.ToJsonString() : json;
    }

    private static string Text(int value)
    {
        return value.ToString(CultureInfo.InvariantCulture);
    }

    private static bool TryInt(IDictionary<string, string> payload, string key, out int value)
    {
        value = 0;
        return payload.TryGetValue(key, out var text)
            && int.TryParse((text ?? "").Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out value);
    }
}
