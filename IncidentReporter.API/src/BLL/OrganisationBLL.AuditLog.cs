/*
 * Partial-class members that load per-organisation privileges, store uploaded static files and
 * build the organisation audit trail. Privileges come from the user's role mappings in the
 * repository; each role is then fetched from the access-control API, and its module privileges are
 * merged to the highest level. The audit helpers turn page-flag and PTW-preference JSON into flat
 * key/value dictionaries and compare old and new versions into readable comment lines. Those
 * lines, with package additions, are stored as organisation history comments. The last two methods
 * add a module's privileges to roles and an "Areas" entry to organisation preferences.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using System.Web;
using IncidentReporter.API.Helpers;
using IncidentReporter.API.Models;
using IncidentReporter.DAL.Repositories;
using IncidentReporter.DAL.Models;
using MySql.Data.MySqlClient;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace IncidentReporter.API.BLL
{
    public partial class OrganisationBLL : BaseBLL
    {
        /// <summary>
        /// Sets MimetoRoleIds and Privileges on each organisation for the current user. The role
        /// mappings for all organisations are read in one repository call. The privilege lookups
        /// then run one organisation at a time, because each call is awaited inside the loop.
        /// </summary>
        private async Task PopulatePrivilegesAsync(List<OrganisationDBO> organisations)
        {
            // Id.Value throws InvalidOperationException for an organisation whose Id is null.
            var orgIds = organisations.Select(o => o.Id.Value).ToList();
            var roleMappings = _repo.GetUserOrgRoleMappings(orgIds, _currentUserDetails.CurentUserId);

            // Groups the mappings into organisation id → role ids, so each organisation's roles
            // can be found with one lookup in the loop.
            var orgRoleMap = roleMappings
                .GroupBy(r => r.OrganisationId)
                .ToDictionary(g => g.Key, g => g.Select(x => x.RoleId).ToList());

            var apiUrl = ConfigurationManager.AppSettings["TALTETOR_API_URL"];
            foreach (var org in organisations)
            {
                // An organisation with no mapping gets an empty role list, so its privilege list
                // is empty and no API call is made for it.
                if (!orgRoleMap.TryGetValue(org.Id.Value, out var roleIds))
                    roleIds = new List<int>();
                org.MimetoRoleIds = roleIds;
                org.Privileges = await GetMergedPrivilegesAsync(roleIds, apiUrl);
            }
        }

        /// <summary>
        /// Makes one sequential GET per role against the access-control endpoint and merges every
        /// successful response. A response that is not Success or has no Data is skipped, not
        /// treated as an error. No roles gives an empty list.
        /// </summary>
        private static async Task<List<ModulePrivileges>> GetMergedPrivilegesAsync(List<int> roleIds, string apiUrl)
        {
            var privilegeMap = new Dictionary<string, ModulePrivileges>();

            foreach (int roleId in roleIds)
            {
                var response = await TaltetorApiHelper.GetAsync<MimetoBaseResponse<RoleModulePrivilegeDTO>>($"{apiUrl}/api/access-control/roles/{roleId}");
                if (response.Status == ResponseStatus.Success && response.Data != null)
                    MergePrivileges(privilegeMap, response.Data.ModulesPrivileges);
            }

            return privilegeMap.Values.ToList();
        }

        /// <summary>
        /// The first ModulePrivileges seen for a module is stored in the map itself. Each later one
        /// for the same module raises its Create, Read and Update to the maximum of the two. For
        /// example, Read 1 from one role and Read 2 from another leave Read 2. Because of this, the
        /// first role's object is changed in place.
        /// </summary>
        private static void MergePrivileges(Dictionary<string, ModulePrivileges> map, List<ModulePrivileges> privileges)
        {
            foreach (var privilege in privileges)
            {
                // Modules are keyed by MimetoModuleName with ordinal, case-sensitive matching, so
                // names differing only in case are kept as separate entries.
                if (!map.ContainsKey(privilege.MimetoModuleName))
                {
                    map[privilege.MimetoModuleName] = privilege;
                }
                else
                {
                    var existing = map[privilege.MimetoModuleName];
                    // .Value throws if either side's level is null, which ends the whole privilege
                    // load.
                    existing.Create = Math.Max(existing.Create.Value, privilege.Create.Value);
                    existing.Read = Math.Max(existing.Read.Value, privilege.Read.Value);
                    existing.Update = Math.Max(existing.Update.Value, privilege.Update.Value);
                }
            }
        }
        /// <summary>
        /// Validates every multipart file before anything is written. It then checks the base64
        /// files, creates the folder and writes both kinds through AttachmentsHelper. It returns
        /// the stored file names and URLs. The first failed check returns Fail with a message and
        /// writes nothing.
        /// </summary>
        public async Task<BaseResponse> UploadStaticImage(int orgId, HttpRequest request)
        {
            var response = new BaseResponse(ResponseStatus.Fail);

            try
            {
                var safeFileNames = new List<string>();

                var organisationRepo = new OrganisationRepo(_conn);
                // Size limits come from the settings of the current user's organisation, not from
                // the orgId parameter.
                OrganisationSettings organisationSettings = await organisationRepo.GetOrganisationSettings(_currentUserDetails.OrgId);
                var config = ConfigurationManager.AppSettings;
                var folder = config["STATIC_IMAGE_ATTACHMENTS_FOLDER"];
                // A missing folder setting returns Fail with no message.
                if (string.IsNullOrWhiteSpace(folder))
                {
                    return response;
                }
                // The setting is a format string; orgId fills {0}, so for example "uploads/{0}"
                // with orgId 7 gives "uploads/7".
                var relativeFolder = string.Format(folder, orgId);
                var uploadFolder = Path.Combine(HttpContext.Current.Server.MapPath("~/" + relativeFolder));

                for (int i = 0; i < HttpContext.Current.Request.Files.Count; i++)
                {
                    var attachment = AttachmentsHelper.ConvertToAttachment(HttpContext.Current.Request.Files[i]);

                    if (attachment == null || !attachment.AttachmentType.HasValue)
                    {
                        response.Message = "Upload request contains invalid attachment.";
                        return response;
                    }

                    if (!AttachmentsHelper.ValidateFileSize(attachment.AttachmentType.Value, attachment.FileSize, organisationSettings))
                    {
                        response.Message = "File size exceeds the allowed limit";
                        return response;
                    }

                    // The extension is lower-cased without its dot, so "Photo.JPG" gives "jpg". A
                    // name with no extension gives "", and the "bin" fallback is not in the list
                    // either, so both are rejected.
                    var originalExtension = Path.GetExtension(HttpContext.Current.Request.Files[i].FileName)?.ToLowerInvariant()?.TrimStart('.') ?? "bin";
                    if (!new[] {
                        "png", "jpg", "jpeg", "mp4",
                        "pdf", "doc", "xls", "ppt",
                        "heic", "heif", "zip","csv","txt","m4a","pptx"
                    }.Contains(originalExtension))
                    {
                        response.Message = "File extension is not supported";
                        return response;
                    }
                    // The stored name is a new GUID with the checked extension, so the client's
                    // file name never reaches the disk. The names are collected in file order for
                    // ProcessUploadedFiles.
                    var safeFileName = $"{Guid.NewGuid():N}.{originalExtension}";
                    safeFileNames.Add(safeFileName);
                }
                // The base64 files of the form are written too, so they take the same checks.
                var base64Error = AttachmentsHelper.ValidateBase64Files(request, organisationSettings);
                if (base64Error != null)
                {
                    response.Message = base64Error;
                    return response;
                }

                // The folder is created only after all checks pass. CreateDirectory does nothing
                // if the folder already exists.
                Directory.CreateDirectory(uploadFolder);

                var fileDetails = new List<object>();

                // Process as multipart/form-data
                AttachmentsHelper.ProcessUploadedFiles(request, uploadFolder, relativeFolder, fileDetails, safeFileNames);

                // Process as application/json (base64)
                AttachmentsHelper.ProcessBase64Files(request, uploadFolder, relativeFolder, fileDetails);

                var values = new List<object>();
                // The helpers fill fileDetails with objects whose type is not known here, so the
                // "Value" property is read by reflection. Items without it, or with an empty
                // value, are left out of the response.
                foreach (var item in fileDetails)
                {
                    var property = item.GetType().GetProperty("Value");
                    string originalUrl = property?.GetValue(item)?.ToString();

                    if (!string.IsNullOrEmpty(originalUrl))
                    {
                        // The URL's last segment is returned as fileName, which is the GUID-based
                        // name, not the client's.
                        string fileName = Path.GetFileName(originalUrl);
                        values.Add(new
                        {
                            fileName = fileName,
                            url = originalUrl
                        });
                    }
                }

                response.Status = ResponseStatus.Success;
                response.Data =  new {Message = "Files uploaded successfully",
                    StaticImageFiles = values };
            }
            catch (Exception ex)
            {
                response.Message = "File upload process failed";
                LogError(ex, null, "UploadStaticImage");
            }

            return response;
        }

        /// <summary>
        /// Builds the snapshot that audit logging compares for an organisation: dashboard fields,
        /// packages, module visibility from the preferences JSON and the PTW preferences. It
        /// returns null when the organisation is not found.
        /// </summary>
        public async Task<OrganisationAuditLogDTO> SetOrganisationAuditLogDetailsAsync(int orgId)
        {
            var data = _repo.GetOrgByIdForDashboard(orgId);

            if (data == null)
                return null;

            // Get packages for the organisation

            var packages = _repo.getOrgPackages(orgId);

           
            var rawPreferences = await _repo.GetOrganisationPreferences(orgId);
                var orgModules = new Dictionary<string, int>();

        if (rawPreferences != null && !string.IsNullOrEmpty(rawPreferences.Preferences))
        {
            var deserialized = JsonConvert.DeserializeObject<List<Modules>>(rawPreferences.Preferences);
            if (deserialized != null)
            {
                // Each module becomes a key like "Incidents IsVisible" mapped to its IsVisible
                // value. Entries with blank names are dropped. Two names that are equal after
                // trimming make ToDictionary throw ArgumentException.
                orgModules = deserialized
                    .Where(m => !string.IsNullOrWhiteSpace(m.ModuleName))
                    .OrderBy(m => m.ModuleName)
                    .ToDictionary(
                        m => $"{m.ModuleName.Trim()} IsVisible",
                        m => m.IsVisible
                    );
            }
        }

            return new OrganisationAuditLogDTO
            {
                OrganisationId = data.OrganisationId?.ToString(),
                OrganisationName = data.OrganisationName,
                OrganisationType = data.IndustryType,
                Packages = packages,
                EnabledPayments = data.EnablePayments ? "Yes" : "No",
                EnableSMSNotifications = data.AllowSms ? "Yes" : "No",
                EnableCallOut = data.CallOut ? "Yes" : "No",
                OrganisationModules = orgModules,
                PtwPreferences = data.PtwPreferences
            };
        }

        /// <summary>
        /// Records one audit entry for a change. It asks AuditLogHelper to log old against new with
        /// the current user's id and name, turns the result into a comment, adds the optional extra
        /// text and stores it as an organisation history comment.
        /// </summary>
        private async Task LogAuditAsync(
            int entityId,
            AuditLogEntityType entityType,
            AuditLogChangeType changeType,
            object oldValue,
            object newValue,
            string additionalComment = null)
        {
            // Retrieve current user id and name
            var currentUserId = _currentUserDetails.CurentUserId;
            var currentUserName = new UsersRepo(_connectionString)
                .GetDashboardUserNameById(currentUserId);
            var userData = new AuditLogUser(currentUserId, currentUserName);

            var auditLogResponse = await new AuditLogHelper().LogAuditAsync(
                entityId,
                entityType,
                changeType,
                oldValue,
                newValue,
                userData); // Add user details

            // Use enhanced comment generation
            var comment = new AuditLogHelper().GenerateAuditComment(auditLogResponse);
            if (!string.IsNullOrWhiteSpace(additionalComment))
            {
                // Trim runs after joining, so when the generated comment is empty the result is
                // just the extra text without a leading newline.
                comment = comment + "\n" + additionalComment;
                comment = comment.Trim();
            }

            // Log comment in history
            AddOrganisationHistoryComment(entityId, comment);
        }

        // Flattens the PageFlags JSON structure into a dictionary.
        private Dictionary<string, string> BuildPageFlagsAuditDictionary(string pageFlagsJson)
        {
            // Empty or whitespace input gives an empty dictionary, so comparing against it reports
            // every key of the other side as set or removed.
            var result = new Dictionary<string, string>();
            if (string.IsNullOrWhiteSpace(pageFlagsJson))
            {
                return result;
            }

            // Parse the JSON array containing application module objects.
            var array = JArray.Parse(pageFlagsJson);
            foreach (var item in array)
            {
                // Every element must be a JSON object; any other element makes the cast throw.
                var appModule = (JObject)item;
                // A missing mimetoModuleId becomes 0, so the keys read "Module 0 ..."; entries from
                // several such modules can overwrite each other.
                var mimetoModuleId = appModule["mimetoModuleId"] != null ? appModule["mimetoModuleId"].Value<int>() : 0;
                // Loop over each child property (except mimetoModuleId)
                foreach (var prop in appModule.Properties())
                {
                    if (prop.Name == "mimetoModuleId")
                        continue;

                    // Compose a key that includes the mimetoModuleId and the child property name.
                    string keyPrefix = $"Module {mimetoModuleId} {prop.Name}";
                    // Recursively flatten nested structures.
                    FlattenPageFlagToken(prop.Value, keyPrefix, result);
                }
            }
            return result;
        }

        // Recursively converts JSON tokens to dictionary entries with descriptive keys.
        private void FlattenPageFlagToken(JToken token, string prefix, Dictionary<string, string> result)
        {
            // Handles one token: primitive and null values are stored under the prefix, arrays are
            // joined into one value, and objects recurse with each property name added to the key.
            // Later writes to the same key replace earlier ones.
            if (token == null)
                return;

            // For primitive values store them directly using Value's ToString property.
            if (token.Type == JTokenType.Integer || token.Type == JTokenType.Float ||
                token.Type == JTokenType.String || token.Type == JTokenType.Boolean ||
                token.Type == JTokenType.Null)
            {
                // A JSON null gives an empty string here, which NormalizeValue later turns into
                // "null".
                result[prefix] = token.ToString();
            }
            // If the token is an array, join its values in one string.
            else if (token.Type == JTokenType.Array)
            {
                var elements = new List<string>();
                foreach (var child in (JArray)token)
                {
                    // If the item is an object, serialize it as a JSON string.
                    if (child.Type == JTokenType.Object)
                        elements.Add(JsonConvert.SerializeObject(child, Formatting.None));
                    else
                        elements.Add(child.ToString());
                }
                // Example: [1, 2, {"a":1}] is stored as 1, 2, {"a":1}. An empty array stores an
                // empty string.
                result[prefix] = string.Join(", ", elements);
            }
            // For objects, process each child property recursively.
            else if (token.Type == JTokenType.Object)
            {
                foreach (var prop in ((JObject)token).Properties())
                {
                    FlattenPageFlagToken(prop.Value, prefix + " " + prop.Name, result);
                }
            }
        }

        // Resolves module names once per module id found in keys of the form "Module {id} ..."
        private Dictionary<int, string> BuildModuleNameMap(IEnumerable<string> keys)
        {
            var map = new Dictionary<int, string>();
            var repo = new TaltetorRepo(_connectionString);

            foreach (var key in keys)
            {
                if (!key.StartsWith("Module "))
                    continue;

                // 7 is the length of "Module ". So "Module 12 show" leaves "12 show", and the text
                // before the first space, "12", is the id.
                string afterPrefix = key.Substring(7);
                int spaceIdx = afterPrefix.IndexOf(' ');
                if (spaceIdx <= 0)
                    continue;

                if (int.TryParse(afterPrefix.Substring(0, spaceIdx), out int id) && !map.ContainsKey(id))
                {
                    var name = repo.GetMimetoModuleNameByModuleId(id);
                    map.Add(id, string.IsNullOrWhiteSpace(name) ? "Module" : name);
                }
            }

            return map;
        }

        // Compare two flattened page flag dictionaries and generate comment lines.
        private List<string> GeneratePageFlagsAuditComments(Dictionary<string, string> oldDict, Dictionary<string, string> newDict)
        {
            var comments = new List<string>();

            if (oldDict == null)
                oldDict = new Dictionary<string, string>();
            if (newDict == null)
                newDict = new Dictionary<string, string>();

            // Keys are sorted with the default string comparer, so the comment lines come out in a
            // stable order.
            var allKeys = oldDict.Keys.Union(newDict.Keys).Distinct().OrderBy(k => k).ToList();

            // Resolve module names once per module id
            var moduleMap = BuildModuleNameMap(allKeys);

            foreach (var key in allKeys)
            {
                string resolvedKey = ReplaceModuleWithName(key, moduleMap);

                string oldVal = null;
                string newVal = null;
                bool inOld = oldDict.TryGetValue(key, out oldVal);
                bool inNew = newDict.TryGetValue(key, out newVal);

                // Missing, empty and whitespace values all become "null" before comparison and
                // output.
                oldVal = NormalizeValue(oldVal);
                newVal = NormalizeValue(newVal);

                if (!inOld && inNew)
                {
                    comments.Add($"{resolvedKey} set to {newVal}");
                }
                else if (inOld && !inNew)
                {
                    comments.Add($"{resolvedKey} removed (previous value: {oldVal})");
                }
                else if (inOld && inNew && !string.Equals(oldVal, newVal, StringComparison.OrdinalIgnoreCase))
                {
                    // Example: old "1" and new "2" for "Module 3 visible", with module 3 named
                    // Reports, gives "Reports (3) visible changed from 1 to 2".
                    comments.Add($"{resolvedKey} changed from {oldVal} to {newVal}");
                }
            }

            return comments;
        }

        /// <summary>
        /// Rewrites "Module {id} rest" as "{name} ({id}) rest", for example "Module 12 show" with
        /// 12 → Reports gives "Reports (12) show". A key that does not match the pattern, or whose
        /// id is not in the map, is returned unchanged.
        /// </summary>
        private string ReplaceModuleWithName(string key, Dictionary<int, string> moduleMap)
        {
            if (!key.StartsWith("Module "))
                return key;

            string withoutModule = key.Substring(7);
            int firstSpaceIndex = withoutModule.IndexOf(' ');
            if (firstSpaceIndex <= 0)
                return key;

            var idToken = withoutModule.Substring(0, firstSpaceIndex);
            if (!int.TryParse(idToken, out int moduleId))
                return key;

            string rest = withoutModule.Substring(firstSpaceIndex + 1);

            return moduleMap.TryGetValue(moduleId, out string moduleName)
                ? $"{moduleName} ({moduleId}) {rest}"
                : key;
        }

        private string NormalizeValue(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
                return "null";
            return value.Trim();
        }
/// <summary>
/// Flattens a PTW preferences JSON object into dotted paths such as "a.b[0].c". The top level must
/// be an object, or JObject.Parse throws. Blank input gives an empty dictionary.
/// </summary>
private Dictionary<string, string> BuildPtwPreferencesAuditDictionary(string ptwPreferencesJson)
        {
            if (string.IsNullOrWhiteSpace(ptwPreferencesJson))
            {
                return new Dictionary<string, string>();
            }
            var result = new Dictionary<string, string>();

            // Parse the JSON into a JObject
            var jsonObject = JObject.Parse(ptwPreferencesJson);

            // Recursively flatten the JSON tokens into dotted paths.
            FlattenJToken(jsonObject, result, null);

            return result;
        }

        /// <summary>
        /// Object properties add ".name" to the path and array items add "[index]". Values are
        /// stored as their string form. A nested empty object adds no entry.
        /// </summary>
        private void FlattenJToken(JToken token, Dictionary<string, string> dictionary, string parentPath)
        {
            if (token == null)
                return;

            if (token.Type == JTokenType.Object)
            {
                foreach (var property in token.Children<JProperty>())
                {
                    string childPath = string.IsNullOrEmpty(parentPath)
                        ? property.Name
                        : $"{parentPath}.{property.Name}";
                    FlattenJToken(property.Value, dictionary, childPath);
                }
            }
            else if (token.Type == JTokenType.Array)
            {
                int index = 0;
                foreach (var item in token.Children())
                {
                    string childPath = $"{parentPath}[{index}]";
                    FlattenJToken(item, dictionary, childPath);
                    index++;
                }
                // An empty array is stored as "[]", so emptying a list shows up as a change
                // instead of the key disappearing.
                if (!token.HasValues)
                {
                    dictionary[parentPath] = "[]";
                }
            }
            else
            {
                // For value types (String, Boolean, Integer, etc.), store the value as a string.
                dictionary[parentPath] = token.ToString();
            }
        }

        // Generate audit comments that detail the differences between two ptw_preferences JSON strings.
        private List<string> GeneratePtwPreferenceDifferences(string oldPtwPreferencesJson, string newPtwPreferencesJson)
        {
            var oldDict = BuildPtwPreferencesAuditDictionary(oldPtwPreferencesJson);
            var newDict = BuildPtwPreferencesAuditDictionary(newPtwPreferencesJson);

            var differences = new List<string>();
            // Union of keys from both dictionaries.
            foreach (var key in oldDict.Keys.Union(newDict.Keys).ToList())
            {
                oldDict.TryGetValue(key, out string oldValue);
                newDict.TryGetValue(key, out string newValue);
                
                if (oldValue != newValue)
                {
                    // Regardless of whether the key existed before, we capture the value difference.
                    differences.Add($"{key} changed from {oldValue ?? "null"} to {newValue ?? "null"}");
                }
                
            }

            return differences;
        }
        
        /// <summary>
        /// Lists only packages whose PackageId is not among the old ones; packages that were
        /// removed or changed produce nothing. It returns null when there are no new packages, so
        /// the caller can skip the comment.
        /// </summary>
        private string GenerateNewPackageComment(List<PackageDBO> oldPackages, List<PackageDBO> newPackages)
        {
            if (newPackages == null || newPackages.Count == 0)
                return null;

            oldPackages = oldPackages ?? new List<PackageDBO>();

            var oldIds = new HashSet<int>(oldPackages.Select(p => p.PackageId));

            var comments = new List<string>();

            foreach (var package in newPackages)
            {
                if (!oldIds.Contains(package.PackageId))
                {
                    // Ids that are defined in the Package enum use the enum name; other ids print
                    // as "PackageId {id}".
                    string packageName = Enum.IsDefined(typeof(Package), package.PackageId)
                        ? ((Package)package.PackageId).ToString()
                        : $"PackageId {package.PackageId}";

                    // Dates are printed as day, abbreviated month and year with dashes. The
                    // closing parenthesis is added after the optional Comments part.
                    string commentLine = $"{packageName} Package Added (StartDate: {package.StartDate:dd-MMM-yyyy}, EndDate: {package.EndDate:dd-MMM-yyyy}";

                    if (!string.IsNullOrWhiteSpace(package.Comments))
                    {
                        commentLine += $", Comments: {package.Comments}";
                    }

                    commentLine += ")";

                    comments.Add(commentLine);
                }
            }

            if (comments.Count == 0)
                return null;

            return string.Join(", ", comments);
        }

        /// <summary>
        /// Returns the organisation's history comments. A missing organisation gives Error status
        /// with a message, and any exception gives Error with a generic message.
        /// </summary>
        public async Task<BaseResponse> GetOrganisationCommentsAsync(int orgId)
        {
            var response = new BaseResponse(ResponseStatus.Fail);

            try
            {
                var orgRepo = new OrganisationRepo(_conn);
                // Fetch organisation details
                var org = await orgRepo.GetOrgById(orgId);
                if (org == null)
                {
                    response.Message = "No Organisation found for given orgId";
                    response.Status = ResponseStatus.Error;
                    return response;
                }

                // Fetch organisation comments from repository
                var result = _repo.GetOrganisationHistoryByEntityId(orgId);

                response.Status = ResponseStatus.Success;
                response.Data = new { orgId = orgId, comments = result };
            }
            catch (Exception ex)
            {
                response.Status = ResponseStatus.Error;
                response.Message = "An unexpected error occurred.";
                LogError(ex, null, "GetOrganisationCommentsAsync");
            }
            return response;
        }

        /// <summary>
        /// Blank comments are skipped, so a change with nothing to report adds no history row. The
        /// current user is recorded as creator, modifier and commenter, with UTC times.
        /// </summary>
        private void AddOrganisationHistoryComment(int entityId, string comment)
        {
            if (string.IsNullOrWhiteSpace(comment))
            {
                return; // Do not insert empty comments
            }

            var commentEntry = new OrganisationHistoryDBO
            {
                EntityId = entityId,
                Comments = comment,
                CreatedBy = _currentUserDetails.CurentUserId,
                CreatedOn = DateTime.UtcNow,
                ModifiedBy = _currentUserDetails.CurentUserId,
                ModifiedOn = DateTime.UtcNow,
                Status = RecordStatus.Active,
                CommentedBy = _currentUserDetails.CurentUserId
            };

            _repo.InsertOrganisationComment(commentEntry);
        }

        /// <summary>
        /// Gives every role that has no privilege row for the module a new row. Admin roles of
        /// active organisations get level 2 and all other roles get 0. Roles that already have a
        /// row are left as they are, so running it again inserts nothing.
        /// </summary>
        private static void UpdateRolePrivileges(TaltetorRepo repo,
            OrganisationRepo organisationRepo, int moduleId)
        {
            var adminOrgIds = organisationRepo.GetAllActiveOrganisations();
            var adminRoleIds = repo.GetAdminRoleIdsForOrganisations(adminOrgIds);

            foreach (var roleId in repo.GetAllRoleIds())
            {
                    const int NoPrivilege = 0;
                    const int AllPrivilege = 2;
                    int privilegeLevel = adminRoleIds.Contains(roleId) ? AllPrivilege : NoPrivilege;

                if (!repo.CheckIfRoleHasModulePrivileges(roleId, moduleId))
                    repo.InsertModulePrivilegesForRole(roleId, moduleId, privilegeLevel);
            }
        }
        /// <summary>
        /// Makes sure each active organisation's preferences contain an "Areas" module with the
        /// given id, hidden, not mandatory, at position 0 and with no app modules. An existing
        /// "Areas" entry is overwritten with these values; the name match is exact and
        /// case-sensitive.
        /// </summary>
        private void UpdateOrganisationPreferences(TaltetorRepo repo,
            OrganisationRepo organisationRepo, int moduleId)
        {
            foreach (int orgId in organisationRepo.GetAllActiveOrganisations())
            {
                OrganisationPreferences orgPreferences =
                    repo.GetOrgPreferencesByOrgId(orgId);

                // Missing or blank preferences start from an empty list, so the organisation ends
                // up with only the "Areas" entry.
                var preferences = (string.IsNullOrWhiteSpace(orgPreferences?.Preferences))
                    ? new List<Modules>()
                    : JsonConvert.DeserializeObject<List<Modules>>(orgPreferences.Preferences);

                var existing = preferences.FirstOrDefault(m => m.ModuleName == "Areas");
                if (existing == null)
                {
                    preferences.Add(new Modules
                    {
                        Id = moduleId,
                        ModuleName = "Areas",
                        IsMandatory = 0,
                        IsVisible = 0,
                        AppModuleIds = new List<int>(),
                        Position = 0
                    });
                }
                else
                {
                    existing.Id = moduleId;
                    existing.IsMandatory = 0;
                    existing.IsVisible = 0;
                    existing.AppModuleIds = new List<int>();
                    existing.Position = 0;
                }

                string updatedPreferences = JsonConvert.SerializeObject(preferences);

                // Organisations with no preferences row get a new row inserted; the others are
                // updated in place.
                if (orgPreferences != null)
                {
                    orgPreferences.Preferences = updatedPreferences;
                    repo.UpdateOrganisationPreference(orgPreferences);
                }
                else
                {
                    repo.InsertOrganisationPreference(new OrganisationPreferences
                    {
                        OrgId = orgId,
                        Preferences = updatedPreferences
                    });
                }
            }
        }
    }
}
