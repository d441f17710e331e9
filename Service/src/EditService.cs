/*
 * Loads and saves generic edit forms held as JSON, and adds table-specific rules on top of the
 * common repository. Loading fetches the form JSON and then narrows it in steps: a simpler form
 * for new collection records, limited role lists for user accounts, developer-only columns
 * removed, and controlled records marked read-only. Saving reads control keys from the flat
 * payload and handles DELETE and CANCEL. Any other operation checks user-account and collection
 * fields, strips keys the caller may not write, sends the payload to the repository as JSON, and
 * notes role changes. Development mode comes in as a callback, so it is only asked where a rule
 * needs it; the result then picks a redirect, a PIN, or neither.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Threading.Tasks;
using Application.Dtos;
using Application.Edit;
using Application.RepositoryInterfaces;
using Application.ServiceInterfaces;
using Application.UnitOfWorkInterfaces;

namespace Service
{
    public class EditService : IEditService
    {
        private readonly ICVUnitOfWork _uow;
        /// <summary>
        /// User-account repository, used alongside the unit of work for stored roles, sign-in clash
        /// checks and role-change notes.
        /// </summary>
        private readonly ICvUserRepository _cvUsers;

        public EditService(ICVUnitOfWork uow, ICvUserRepository cvUsers)
        {
            _uow = uow;
            _cvUsers = cvUsers;
        }

        /// <summary>
        /// Each step below replaces the JSON only when its Try method reports a change, so a rule
        /// that does not apply leaves the previous step's JSON in place.
        /// </summary>
        public async Task<string?> GetEditDataAsync(
            string refId, string recordId, string userId, int roleId,
            Func<Task<bool>> isDevMode,
            string? setName = null)
        {
            var json = await _uow.Common.GetEditJsonAsync(refId, recordId, userId, roleId, setName);

            // A new collection record opens with a simplified form, unless a named set was asked for.
            if (string.IsNullOrWhiteSpace(setName)
                && NewCollectionRules.IsCollectionTable(refId)
                && NewCollectionRules.IsNewRecord(recordId)
                && NewCollectionRules.TrySimplifyForm(json, out var simpler))
            {
                json = simpler;
            }

            if (CvUserEditRules.IsCvUserTable(refId))
            {
                // The user-account rules need development mode as a plain flag, so the callback is
                // called here whether or not the later steps call it too.
                var callerIsDeveloper = await isDevMode();
                json = CvUserEditRules.LimitRoleLists(json, callerIsDeveloper);
            }

            // Columns held back to developers are taken out of the form outright.
            // Lazy, so development mode is only asked when it matters.
            var developer = new Lazy<Task<bool>>(isDevMode);
            // The same Lazy serves the controlled-record check below, so those two steps share one
            // call to isDevMode.
            if (DevOnlyFields.TryHideFromForm(json, out var visible)
                && !await developer.Value)
            {
                json = visible;
            }

            // A controlled record opens read-only outside development mode.
            if (ControlledRowEditRules.IsControlledId(recordId)
                && !await developer.Value)
            {
                // The stored row is fetched by _IdentityValue alone. If no controlled row is
                // found, or marking changes nothing, the JSON from the earlier steps is returned.
                var controlledRow = await _uow.Common.GetControlledRowAsync(refId,
                    new Dictionary<string, string> { { "_IdentityValue", recordId } });
                if (controlledRow != null
                    && ControlledRowEditRules.TryMarkReadOnly(json, controlledRow, out var marked,
                        ControlledRowEditRules.HiddenColumns(refId)))
                {
                    json = marked;
                }
            }

            return json;
        }

        /// <summary>
        /// Switches the controlled marker on an item.
        /// </summary>
        public Task<int> MakeControlledItemAsync(string tableRef, string recordId, bool controlled) =>
            _uow.Common.MakeControlledItemAsync(tableRef, recordId, controlled);

        /// <summary>
        /// Marks every item in a table controlled.
        /// </summary>
        public Task MakeControlledTableItemsAsync(string tableRef) =>
            _uow.Common.MakeControlledTableItemsAsync(tableRef);

        /// <summary>
        /// Saves an edit form's payload. _Operation picks DELETE, CANCEL or a save, and the
        /// result says where to go next.
        /// </summary>
        public async Task<EditSaveResult> SaveAsync(Dictionary<string, string> payload, Func<Task<bool>> isDevMode)
        {
            // A missing _Operation means UPDATE; trimming and upper-casing lets " delete " match
            // DELETE.
            var operation = (payload.GetValueOrDefault("_Operation") ?? "UPDATE").Trim().ToUpperInvariant();
            var pinRaw    = payload.GetValueOrDefault("PIN") ?? "";
            var menuId    = payload.GetValueOrDefault("_M") ?? "";
            var referrer  = payload.GetValueOrDefault("REFERRER") ?? "";
            var tableRef  = payload.GetValueOrDefault("REF") ?? "";
            // _IdentityValue wins over ID. With neither, the id is empty, which the later "-1" and
            // whole-number checks treat as no match.
            var recordId  = payload.GetValueOrDefault("_IdentityValue") ?? payload.GetValueOrDefault("ID") ?? "";

            // DELETE and ordinary saves write to the database; CANCEL writes nothing and goes
            // straight to the redirect choice below.
            if (operation == "DELETE")
            {
                // A controlled item cannot be deleted outside development mode.
                var identity = new Dictionary<string, string>
                {
                    { "_IdentityField", payload.GetValueOrDefault("_IdentityField") ?? "" },
                    { "_IdentityValue", recordId },
                };
                // The controlled lookup runs first, so isDevMode is called only when a controlled
                // row exists.
                if (await _uow.Common.GetControlledRowAsync(tableRef, identity) != null
                    && !await isDevMode())
                {
                    return new EditSaveResult
                    {
                        Operation = operation,
                        Error = "A controlled item is part of the product and cannot be deleted. "
                            + "Its editable fields can still be changed.",
                    };
                }

                var identityField = payload.GetValueOrDefault("_IdentityField") ?? "";
                await _uow.Common.DeleteEditRecordAsync(tableRef, identityField, recordId);
            }
            else if (operation != "CANCEL")
            {
                // Stays null for every other table, so the role-change notes after the write are
                // skipped for them.
                CvUserSave? cvUser = null;
                if (CvUserEditRules.IsCvUserTable(tableRef))
                {
                    // A validation or sign-in error returns before anything is written.
                    var cvUserCheck = await CheckCvUserAsync(payload, recordId, await isDevMode());
                    if (cvUserCheck.Error != null)
                    {
                        return new EditSaveResult { Operation = operation, Error = cvUserCheck.Error };
                    }
                    cvUser = cvUserCheck.Save;
                }

                if (NewCollectionRules.IsCollectionTable(tableRef))
                {
                    // The payload is completed in place with cref and order; a non-null string is
                    // an error shown to the user and stops the save.
                    var defaulted = await ApplyCollectionRulesAsync(payload);
                    if (defaulted != null)
                    {
                        return new EditSaveResult { Operation = operation, Error = defaulted };
                    }
                }

                // Both strip steps remove keys from the same dictionary, so only keys that survive
                // both are serialized.
                await StripDevOnlyAsync(payload, tableRef, isDevMode);

                // On an update, fields a controlled item may not change are withheld.
                if (IsUpdate(operation))
                {
                    await StripControlledAsync(payload, tableRef, isDevMode);
                }

                // The whole remaining payload, control keys such as _Operation included, goes to
                // the repository as one JSON object.
                var json = JsonSerializer.Serialize(payload);
                await _uow.Common.ExecuteEditAsync(json);

                // Role changes on a user account are noted once the record is written.
                if (cvUser?.Id is { } userId && cvUser.Stored is { } was)
                {
                    var author = payload.GetValueOrDefault("_author") ?? "";
                    // A role is noted only when a new value parsed and differs from the stored
                    // one. A new account with no positive id, or one with no stored roles, gets no
                    // note.
                    if (cvUser.NewRole is { } newRole && newRole != was.RoleId)
                    {
                        await _cvUsers.NoteRoleChangeAsync(userId, "Role", was.RoleId, newRole, author);
                    }
                    if (cvUser.NewMaxRole is { } newMax && newMax != was.MaxRoleId)
                    {
                        await _cvUsers.NoteRoleChangeAsync(userId, "Highest role", was.MaxRoleId, newMax, author);
                    }
                }
            }

            // A new collection class (record "-1") always goes to the collection editor, even
            // after CANCEL or DELETE, because this check comes before any operation check.
            if (tableRef.Equals("A_COLLECTIONCLASS", StringComparison.OrdinalIgnoreCase) && recordId == "-1")
            {
                return new EditSaveResult { Operation = operation, RedirectUrl = "/Admin/CollectionEditor.asp" };
            }

            // A plain SAVE keeps the user on the form: no redirect and no PIN.
            if (operation == "SAVE")
            {
                return new EditSaveResult { Operation = operation };
            }

            // A collection goes back to its class's collection page.
            if (tableRef.Equals("A_Collection", StringComparison.OrdinalIgnoreCase))
            {
                // The class id may arrive under either column name. A missing, non-numeric or
                // non-positive id, or a class with no ref, falls through to the menu and PIN
                // choices.
                var classIdRaw = payload.GetValueOrDefault("CollectionClassID")
                    ?? payload.GetValueOrDefault("D_CollectionClassID") ?? "";
                if (int.TryParse(classIdRaw, out var classId) && classId > 0)
                {
                    var classRef = await _uow.Collections.GetClassRefAsync(classId);
                    if (!string.IsNullOrWhiteSpace(classRef))
                    {
                        return new EditSaveResult
                        {
                            Operation = operation,
                            RedirectUrl = "/admin/collection?classRef=" + Uri.EscapeDataString(classRef),
                        };
                    }
                }
            }

            // Precedence from here is menu id, then a positive PIN, then the referrer; with _M=12
            // and PIN=5 the result is /frame/?_M=12 and the PIN is ignored.
            if (!string.IsNullOrWhiteSpace(menuId))
            {
                return new EditSaveResult
                {
                    Operation = operation,
                    RedirectUrl = "/frame/?_M=" + Uri.EscapeDataString(menuId),
                };
            }

            // PIN values such as 0, -3 or text are ignored and fall through to the referrer.
            if (int.TryParse(pinRaw, out var pin) && pin > 0)
            {
                return new EditSaveResult { Operation = operation, Pin = pin };
            }

            // Everything else goes back to the referrer, falling back to the front page.
            return new EditSaveResult { Operation = operation, RedirectUrl = LocalPath(referrer) };
        }

        /// <summary>
        /// The referrer as a path on this site, or the front page when it names none.
        /// </summary>
        private static string LocalPath(string referrer)
        {
            if (string.IsNullOrWhiteSpace(referrer))
            {
                return "/";
            }

            var value = referrer.Trim();
            if (Uri.TryCreate(value, UriKind.Absolute, out var absolute)
                && (absolute.Scheme == Uri.UriSchemeHttp || absolute.Scheme == Uri.UriSchemeHttps))
            {
                value = absolute.PathAndQuery + absolute.Fragment;
            }

            // Only a single leading slash passes. "//x" would be read as a link to host x, "/\x"
            // is refused as well, and text with control characters is turned away. Relative text
            // such as "page.asp" also ends at "/".
            if (value.StartsWith('/')
                && !value.StartsWith("//", StringComparison.Ordinal)
                && !value.StartsWith("/\\", StringComparison.Ordinal)
                && !value.Any(char.IsControl))
            {
                return value;
            }

            return "/";
        }

        /// <summary>
        /// Reads the two role columns off a user account save and leaves everything else to it.
        /// </summary>
        private async Task<(string? Error, CvUserSave? Save)> CheckCvUserAsync(
            Dictionary<string, string> payload, string? recordId, bool callerIsDeveloper)
        {
            // Only a positive whole number counts as an existing account; "0", "-1" or empty give
            // null, meaning a new account with no stored roles.
            int? id = int.TryParse(recordId, out var parsed) && parsed > 0 ? parsed : null;

            CvUserRolesDto? stored = id is { } idValue
                ? await _cvUsers.GetRolesAsync(idValue) : null;

            // The rule gets the stored roles (nulls for a new account) and the caller's developer
            // flag; a non-null result is the error shown to the user.
            var error = CvUserEditRules.Apply(
                payload, stored?.RoleId, stored?.MaxRoleId, callerIsDeveloper);
            if (error != null)
            {
                return (error, null);
            }

            // One account per sign-in
            var signIn = payload["Auth_User"].Trim();
            if (await _cvUsers.SignInTakenAsync(signIn, id))
            {
                return ("Another ClearVisibility user already signs in as " + signIn
                    + ". Open that record instead.", null);
            }

            // A role column that is absent or not a whole number gives null, which SaveAsync
            // treats as nothing to note.
            int? newRole    = payload.TryGetValue("RoleID", out var r) && int.TryParse(r, out var role) ? role : null;
            int? newMaxRole = payload.TryGetValue("MaxRoleID", out var m) && int.TryParse(m, out var max) ? max : null;
            return (null, new CvUserSave(id, stored, newRole, newMaxRole));
        }

        /// <summary>
        /// Fills in the cref and order a new collection is saved without.
        /// </summary>
        private async Task<string?> ApplyCollectionRulesAsync(Dictionary<string, string> payload)
        {
            // Saves that WillInsert rejects go only through KeepStoredOrder and never fail here;
            // the checks below apply to inserts.
            if (!NewCollectionRules.WillInsert(payload))
            {
                NewCollectionRules.KeepStoredOrder(payload);
                return null;
            }

            // The name is checked first because the default cref is derived from it.
            if (NewCollectionRules.IsBlank(payload, "name"))
            {
                return "Give the collection a name.";
            }

            var needsCref  = NewCollectionRules.IsBlank(payload, "cref");
            var needsOrder = !NewCollectionRules.HasWholeNumber(payload, "order");
            // When both cref and a whole-number order were supplied, no database lookup is made.
            if (!needsCref && !needsOrder)
            {
                return null;
            }

            var name = payload.First(
                p => string.Equals(p.Key, "name", StringComparison.OrdinalIgnoreCase)).Value;
            // One repository call returns both defaults; each is written only if its field was
            // missing, so a supplied cref is kept even when the order is filled in.
            var (order, cref) = await _uow.Collections.GetNewCollectionDefaultsAsync(
                NewCollectionRules.ClassId(payload), NewCollectionRules.CrefFromName(name));

            if (needsCref)
            {
                NewCollectionRules.Set(payload, "cref", cref);
            }
            if (needsOrder)
            {
                // Invariant culture keeps the order a plain integer string whatever the server
                // locale.
                NewCollectionRules.Set(payload, "order", order.ToString(
                    System.Globalization.CultureInfo.InvariantCulture));
            }
            return null;
        }

        /// <summary>
        /// Only reached for operations other than DELETE and CANCEL, so a name such as INSERT
        /// counts as not an update and skips the controlled strip.
        /// </summary>
        private static bool IsUpdate(string operation) =>
            operation == "UPDATE" || operation == "SAVE";

        /// <summary>
        /// Removes anything a controlled record may not be given, unless in development mode.
        /// </summary>
        private async Task StripControlledAsync(Dictionary<string, string> payload, string tableRef,
            Func<Task<bool>> isDevMode)
        {
            if (string.IsNullOrWhiteSpace(tableRef))
            {
                return;
            }

            // The controlled row is looked up from the payload's own fields. When none is found,
            // or the caller is a developer, the payload is left whole, and isDevMode is asked only
            // once a row exists.
            var row = await _uow.Common.GetControlledRowAsync(tableRef, payload);
            if (row == null || await isDevMode())
            {
                return;
            }

            foreach (var key in ControlledRowEditRules.KeysToStrip(payload.Keys, row))
            {
                payload.Remove(key);
            }
        }

        /// <summary>
        /// Removes any development-only column of the table, unless in development mode.
        /// </summary>
        private async Task StripDevOnlyAsync(Dictionary<string, string> payload, string tableRef,
            Func<Task<bool>> isDevMode)
        {
            if (string.IsNullOrWhiteSpace(tableRef))
            {
                return;
            }

            // The developer-only columns are fetched for every named table, but isDevMode is asked
            // only when at least one of them is in the payload.
            var devOnly = await _uow.Common.GetDevOnlyColumnsAsync(tableRef);
            var keys = DevOnlyFields.KeysToStrip(payload.Keys, devOnly);
            if (keys.Count == 0 || await isDevMode())
            {
                return;
            }

            foreach (var key in keys)
            {
                payload.Remove(key);
            }
        }

        /// <summary>
        /// A user account's two role fields out of a save and what the account held before.
        /// </summary>
        private sealed record CvUserSave(int? Id, CvUserRolesDto? Stored, int? NewRole, int? NewMaxRole);
    }
}
