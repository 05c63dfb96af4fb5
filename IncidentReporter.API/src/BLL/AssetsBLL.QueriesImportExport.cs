/*
 * Serves the read, export and bulk-load asset endpoints. Most public methods start a BaseResponse
 * as Fail, check that the organisation or asset exists (404 otherwise), then fill Data from the
 * asset repository. The CSV export reads every matching asset, writes the file under the
 * application root and uploads it to S3 under the same relative path it returns. Both spreadsheet
 * imports read through ReadUploadedSheet and Cell, so columns are found by header name in any
 * order and errors cite worksheet row numbers. Asset import builds each record with
 * GetAssetDetails.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Web;
using IncidentReporter.API.Helpers;
using IncidentReporter.API.Models;
using IncidentReporter.DAL.Models;
using IncidentReporter.DAL.Repositories;
using OfficeOpenXml;
using ResponseStatus = IncidentReporter.API.Models.ResponseStatus;

namespace IncidentReporter.API.BLL
{
    /// <summary>
    /// The AssetsBLL members its other parts and AssetsController call: the organisation lookup,
    /// the asset record built from the asset form, the task details of an asset's tasks, and the controller's lists,
    /// type details, usage, stats, export/imports, maintenance modules and categories, and history.
    /// </summary>
    public partial class AssetsBLL
    {
        /// <summary>
        /// Each call creates a new OrganisationRepo on the shared connection; callers treat a null
        /// result as an unknown organisation.
        /// </summary>
        private Task<OrganisationDBO> GetOrganisation(int organisationId)
        {
            return new OrganisationRepo(_conn).GetOrgById(organisationId);
        }

        /// <summary>
        /// Leaves Status as the caller set it (Fail in every caller here) and only adds the message
        /// and 404. It returns the same object so callers can return it directly.
        /// </summary>
        private static BaseResponse OrganisationNotFound(BaseResponse response)
        {
            response.Message = "No Organisation found for given orgId";
            response.HttpStatusCode = 404;
            return response;
        }

        /// <summary>
        /// The asset record stored from the form's data: the form's fields in the organisation, its type resolved by
        /// name (created for the organisation when new) unless an id is given, by the current user.
        /// </summary>
        private AssetDBO GetAssetDetails(AssetDTO assetData, int organisationId)
        {
            // Name and UniqueAssetId are trimmed, so " Pump 1 " is stored as "Pump 1"; the other
            // text fields are kept as given. An explicit AssetTypeId wins, and only a null one
            // sends the AssetType name through GetAssetTypeId. CreatedBy and ModifiedBy both take
            // the current user.
            return new AssetDBO
            {
                Id = assetData.Id,
                OrganisationId = organisationId,
                UniqueAssetId = assetData.UniqueAssetId?.Trim(),
                Name = assetData.Name?.Trim(),
                Brand = assetData.Brand,
                Model = assetData.Model,
                Description = assetData.Description,
                AssetTypeId = assetData.AssetTypeId ?? GetAssetTypeId(assetData.AssetType, organisationId),
                StartDate = assetData.StartDate,
                EndDate = assetData.EndDate,
                CompanyId = assetData.CompanyId,
                Latitude = assetData.Latitude,
                Longitude = assetData.Longitude,
                Location = assetData.Location,
                LocationIds = GetLocationsList(organisationId, assetData.IncidentLocations),
                CreatedBy = _currentUserDetails.CurentUserId,
                ModifiedBy = _currentUserDetails.CurentUserId
            };
        }

        /// <summary>
        /// Completes each task's details for the asset's view: a task stored without a title is shown under the first
        /// line of its description.
        /// </summary>
        private static void ExtractTaskDetails(List<TaskDTO> tasks)
        {
            // A null list is treated as empty, so callers need not check it, and titles already
            // set are never replaced.
            foreach (var task in tasks ?? new List<TaskDTO>())
            {
                // Only the text before the first '\n' is used, and Trim also drops a trailing
                // '\r': "Replace filter\r\nCheck seals" gives the title "Replace filter". A
                // whitespace-only description leaves the title blank.
                if (string.IsNullOrWhiteSpace(task.TaskTitle) && !string.IsNullOrWhiteSpace(task.TaskDescription))
                    task.TaskTitle = task.TaskDescription.Split('\n').First().Trim();
            }
        }

        /// <summary>
        /// The type is looked up by organisation and id together, so a type of another organisation
        /// answers 404 like a missing one.
        /// </summary>
        public BaseResponse GetAssetTypeDetails(int orgId, int assetTypeId)
        {
            var response = new BaseResponse(ResponseStatus.Fail);
            var assetType = _repo.GetAssetTypeByOrgAndAssetTypeId(orgId, assetTypeId);
            if (assetType == null)
            {
                response.Message = "Asset type not found.";
                response.HttpStatusCode = 404;
                return response;
            }
            response.Status = ResponseStatus.Success;
            response.Data = new BaseResponseData { AssetType = assetType };
            return response;
        }

        public BaseResponse GetAssetUsageByOrgIdAssetId(int orgId, int id, AssetUsageFilter assetUsageFilter)
        {
            var response = new BaseResponse(ResponseStatus.Fail);
            // The asset must belong to orgId; only then are its usage rows read.
            if (_repo.GetAssetByOrgIdAssetId(orgId, id) == null)
            {
                response.Message = "Asset not found.";
                response.HttpStatusCode = 404;
                return response;
            }
            response.Status = ResponseStatus.Success;
            // A null filter sends page number 0 and page limit 0 to GetAssetUsage.
            response.Data = new BaseResponseData
            {
                AssetUsage = _repo.GetAssetUsage(orgId, id, assetUsageFilter?.PageNumber ?? 0, assetUsageFilter?.PageLimit ?? 0)
            };
            return response;
        }

        /// <summary>The monthly incident stats of the organisation's assets in the filter's month range, by month.</summary>
        public async Task<BaseResponse> GetAssetStatsReport(int orgId, int reportType, AssetStatReportFilter reportFilter)
        {
            var response = new BaseResponse(ResponseStatus.Fail);
            // The organisation is checked before the filter, so an unknown orgId answers 404 even
            // when the filter is missing.
            if (await GetOrganisation(orgId) == null)
                return OrganisationNotFound(response);
            // Both month fields must pass TryMonth, while the years are used as given. startMonth
            // and endMonth are read only on the path where the whole condition is false, which is
            // where they are assigned.
            if (reportFilter == null || !TryMonth(reportFilter.StartMonth, out int startMonth) || !TryMonth(reportFilter.EndMonth, out int endMonth))
            {
                response.Status = ResponseStatus.Error;
                response.Message = "StartMonth, StartYear, EndMonth and EndYear are required.";
                response.HttpStatusCode = 400;
                return response;
            }
            // Each bound is encoded as year*100+month so that one integer orders months across
            // years. Year y month 12 gives y*100+12, which is below (y+1)*100+1 for January of the
            // next year.
            var stats = _repo.GetAssetStats(orgId, reportFilter.AssetId, reportFilter.StartYear * 100 + startMonth, reportFilter.EndYear * 100 + endMonth);
            response.Status = ResponseStatus.Success;
            // Rows are grouped under a "year-month" key with the month padded to two digits, so
            // month 3 of year y becomes "y-03"; each key holds every stats row of that month.
            response.Data = new BaseResponseData
            {
                AssetStatsReport = stats.GroupBy(s => $"{s.Year}-{s.Month:00}").ToDictionary(g => g.Key, g => g.ToList())
            };
            return response;
        }

        /// <summary>
        /// Accepts a month as a number from 1 to 12, or as an English abbreviated or full name in
        /// the invariant culture ("Mar" or "March" give 3). A number outside the range, such as "0"
        /// or "13", fails at once without trying the name formats. Null or blank input fails.
        /// </summary>
        private static bool TryMonth(string month, out int number)
        {
            if (int.TryParse(month, out number)) return number >= 1 && number <= 12;
            if (!string.IsNullOrWhiteSpace(month) && DateTime.TryParseExact(month.Trim(), new[] { "MMM", "MMMM" }, CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime parsed))
            {
                number = parsed.Month;
                return true;
            }
            return false;
        }

        /// <summary>One page of the assets of the filter's organisations, with the total number of records.</summary>
        public BaseResponse Get(AssetsFilter assetsFilter)
        {
            var response = new BaseResponse(ResponseStatus.Fail);
            // A filter without any OrgId entries is refused before the repository is queried.
            if (assetsFilter?.OrgId == null || !assetsFilter.OrgId.Any())
            {
                response.Status = ResponseStatus.Error;
                response.Message = "OrgId is required.";
                response.HttpStatusCode = 400;
                return response;
            }
            var page = _repo.GetAssets(assetsFilter);
            // LocationIds are loaded with one repository call per asset on the page, and every
            // returned asset must have its Id set.
            foreach (var asset in page.Assets)
                asset.LocationIds = _repo.GetLocationsByAssetId(asset.Id.Value);
            response.Status = ResponseStatus.Success;
            response.Data = new BaseResponseData { Assets = page.Assets, TotalNumberOfRecords = page.Total };
            return response;
        }

        /// <summary>The filter's assets written to a CSV file under ASSETS_EXPORT_FOLDER; the answer names the file.</summary>
        public async Task<BaseResponse> ExportAssetsAsync(AssetsFilter assetsFilter)
        {
            var response = new BaseResponse(ResponseStatus.Fail);
            try
            {
                if (assetsFilter?.OrgId == null || !assetsFilter.OrgId.Any())
                {
                    response.Status = ResponseStatus.Error;
                    response.Message = "OrgId is required.";
                    response.HttpStatusCode = 400;
                    return response;
                }
                // Page number and limit are set to 0 on the caller's own filter object, so the
                // change stays visible to the caller after this call.
                assetsFilter.PageNumber = 0;
                assetsFilter.PageLimit = 0;
                var assets = _repo.GetAssets(assetsFilter).Assets;

                var csv = new StringBuilder();
                // The header fixes the column order that each row below follows. Asset Type comes
                // before Description here; the import reads columns by header name, so this order
                // does not bind it.
                csv.AppendLine("Asset ID,Name,Brand,Model,Asset Type,Description,Start Date,End Date");
                foreach (var a in assets)
                {
                    // Every value goes through CsvValue, so nulls become empty fields. Dates use
                    // the pattern dd-MMM-yyyy in the thread's current culture, so the month
                    // abbreviation follows that culture.
                    csv.AppendLine(string.Join(",", new[] { a.UniqueAssetId, a.Name, a.Brand, a.Model, a.AssetType, a.Description,
                        a.StartDate?.ToString("dd-MMM-yyyy"), a.EndDate?.ToString("dd-MMM-yyyy") }.Select(CsvValue)));
                }

                // The file name joins "Assets_" with the UTC time in the EXPORTED_FILE_DATE_FORMAT
                // pattern. The path stays relative, so the same string serves as the S3 key and as
                // the FilePath in the answer.
                string relativePath = Path.Combine(ConfigurationManager.AppSettings["ASSETS_EXPORT_FOLDER"],
                    $"Assets_{DateTime.UtcNow.ToString(ConfigurationManager.AppSettings["EXPORTED_FILE_DATE_FORMAT"])}.csv");
                // MapPath resolves the relative path under the application root, and the folder is
                // created when missing before the file is written.
                string filePath = HttpContext.Current.Server.MapPath(Path.Combine("~", relativePath));
                Directory.CreateDirectory(Path.GetDirectoryName(filePath));
                // Encoding.UTF8 writes a byte order mark ahead of the text. The S3 upload starts
                // only after the local write has completed and reads the same file.
                await Task.Run(() => File.WriteAllText(filePath, csv.ToString(), Encoding.UTF8));
                AttachmentsHelper.UploadFileToS3(filePath, relativePath);

                response.Status = ResponseStatus.Success;
                response.Data = new BaseResponseData { ExportResponse = new ExportResponse { FilePath = relativePath } };
            }
            catch (Exception ex)
            {
                // Unlike the imports, which return a fixed message, this returns the exception's
                // own message to the caller.
                response.Status = ResponseStatus.Error;
                response.Message = ex.Message;
                LogError(ex, null, nameof(ExportAssetsAsync));
            }
            return response;
        }

        /// <summary>
        /// Quotes a field only when it holds a comma, double quote, CR or LF, and doubles any inner
        /// quotes. Pump "A", north becomes "Pump ""A"", north", while plain text stays unquoted and
        /// null becomes an empty field.
        /// </summary>
        private static string CsvValue(string value)
        {
            value = value ?? "";
            return value.IndexOfAny(new[] { ',', '"', '\n', '\r' }) >= 0 ? "\"" + value.Replace("\"", "\"\"") + "\"" : value;
        }

        /// <summary>
        /// Reads the uploaded workbook's first sheet (a header row, then one asset a row: Asset ID, Name, Brand, Model,
        /// Description, Asset Type, Sites as comma separated site ids) and stores each valid row as an asset at its sites.
        /// A row without its mandatory values or with a site outside the organisation is refused with the module's
        /// messages; the answer lists the stored assets by row number.
        /// </summary>
        public BaseResponse ImportAssets(int orgId)
        {
            var response = new BaseResponse(ResponseStatus.Fail);
            try
            {
                // A null result means no file or an empty sheet, and fileError then holds the
                // reason. An empty dictionary (header row only) is not an error and ends with
                // Success and nothing imported.
                var rows = ReadUploadedSheet(out string fileError);
                if (rows == null)
                {
                    response.Status = ResponseStatus.Error;
                    response.Message = fileError;
                    response.HttpStatusCode = 400;
                    return response;
                }

                // Keyed by worksheet row number, so the answer ties each stored asset to its row
                // in the file.
                var imported = new Dictionary<long, AssetDBO>();
                var errors = new List<string>();
                foreach (var row in rows)
                {
                    // Cell matches headers ignoring case and returns trimmed text or null, so a
                    // blank cell counts as missing.
                    string uid = Cell(row.Value, "Asset ID"), name = Cell(row.Value, "Name"), sites = Cell(row.Value, "Sites");
                    if (string.IsNullOrWhiteSpace(uid) || string.IsNullOrWhiteSpace(name) || string.IsNullOrWhiteSpace(sites))
                    {
                        errors.Add($"Row {row.Key}: {AssetErrors["MISSING_MANDATORY_VALUES"]}");
                        continue;
                    }
                    // Each comma-separated entry is trimmed and parsed, and an entry that is not a
                    // number becomes 0: "3, 7" gives [3, 7] and "3,x" gives [3, 0]. The row passes
                    // only when every id, any 0 included, is among the ids GetLocationsList
                    // returns for the organisation.
                    var siteIds = sites.Split(',').Select(x => int.TryParse(x.Trim(), out int id) ? id : 0).ToList();
                    var validSites = GetLocationsList(orgId, siteIds);
                    if (siteIds.Any(id => !validSites.Contains(id)))
                    {
                        errors.Add($"Row {row.Key}: {AssetErrors["INVALID_SITES"]}");
                        continue;
                    }
                    // Rows are validated and stored one at a time, so this lookup for a later row
                    // runs after every earlier row of the sheet has been inserted.
                    if (_repo.GetAssetIdByUniqueAssetId(orgId, uid.Trim()).HasValue)
                    {
                        errors.Add($"Row {row.Key}: {AssetErrors["INVALID_ASSET_ID"]}");
                        continue;
                    }

                    // The DTO carries no AssetTypeId, so GetAssetDetails resolves the type by name
                    // from the Asset Type column. Dates, company and coordinates stay unset.
                    var asset = GetAssetDetails(new AssetDTO
                    {
                        UniqueAssetId = uid, Name = name, Brand = Cell(row.Value, "Brand"), Model = Cell(row.Value, "Model"),
                        Description = Cell(row.Value, "Description"), AssetType = Cell(row.Value, "Asset Type"), IncidentLocations = siteIds
                    }, orgId);
                    // The site links are written after the insert because they need the new
                    // asset's id. The asset is then read back so the answer shows it as stored.
                    int assetId = _repo.InsertAsset(asset);
                    foreach (int siteId in siteIds)
                        _repo.InsertIncidentLocationForAsset(siteId, assetId);
                    imported[row.Key] = _repo.GetAssetByOrgIdAssetId(orgId, assetId);
                }

                // Success when at least one row was stored or no row failed, so a partly failed
                // sheet still answers Success with the refused rows in Message, joined by "; ".
                // Error is returned only when rows failed and none was stored.
                response.Status = imported.Any() || !errors.Any() ? ResponseStatus.Success : ResponseStatus.Error;
                response.Message = errors.Any() ? string.Join("; ", errors) : null;
                response.Data = new BaseResponseData { ListOfAssetsImported = imported };
            }
            catch (Exception ex)
            {
                // An exception ends the loop; assets inserted before it remain, and the answer
                // carries no list of them.
                response.Status = ResponseStatus.Error;
                response.Message = "An unexpected error occurred.";
                LogError(ex, null, nameof(ImportAssets));
            }
            return response;
        }

        /// <summary>
        /// Reads the uploaded workbook's first sheet (a header row, then one reading a row: Asset ID, Usage, Unit,
        /// Recorded On) and stores each reading of an asset of the organisation in one of its usage units.
        /// </summary>
        public async Task<BaseResponse> ImportAssetUsage(int orgId)
        {
            var response = new BaseResponse(ResponseStatus.Fail);
            try
            {
                // The organisation is checked before the upload is read.
                if (await GetOrganisation(orgId) == null)
                    return OrganisationNotFound(response);
                var rows = ReadUploadedSheet(out string fileError);
                if (rows == null)
                {
                    response.Status = ResponseStatus.Error;
                    response.Message = fileError;
                    response.HttpStatusCode = 400;
                    return response;
                }

                // Usage units are read once and matched in memory for every row.
                var units = _repo.GetUsageUnitsByOrgId(orgId);
                var imported = new Dictionary<long, AssetsUsageDBO>();
                var errors = new List<string>();
                foreach (var row in rows)
                {
                    // Cell already trims, and a blank Asset ID reaches the lookup as null.
                    int? assetId = _repo.GetAssetIdByUniqueAssetId(orgId, Cell(row.Value, "Asset ID")?.Trim());
                    // Unit names match ignoring case, so "km" finds a unit stored as "KM"; the
                    // first match wins.
                    var unit = units.FirstOrDefault(u => u.Unit.Equals(Cell(row.Value, "Unit")?.Trim() ?? "", StringComparison.OrdinalIgnoreCase));
                    // Invariant culture with NumberStyles.Number accepts a thousands comma and a
                    // decimal point, so "1,250.5" reads as 1250.5. A blank cell fails the parse.
                    bool usageRead = decimal.TryParse(Cell(row.Value, "Usage"), NumberStyles.Number, CultureInfo.InvariantCulture, out decimal usage);
                    // Any one of the three checks failing refuses the row with one combined
                    // message, and the row is skipped.
                    if (assetId == null || unit == null || !usageRead)
                    {
                        errors.Add($"Row {row.Key}: Asset ID, Usage and Unit must name an asset, a number and a usage unit of the organisation");
                        continue;
                    }
                    // Recorded On is read from the cell's displayed text. Text that is blank or
                    // does not parse gives the current UTC time, and a time zone offset in the
                    // text is converted to UTC.
                    imported[row.Key] = new AssetsUsageDBO
                    {
                        AssetId = assetId.Value,
                        OrganisationId = orgId,
                        AssetUsage = usage,
                        UnitId = unit.Id,
                        RecordedOn = DateTime.TryParse(Cell(row.Value, "Recorded On"), CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal, out DateTime on)
                            ? on : DateTime.UtcNow
                    };
                }
                // All readings are stored in one call after the loop, so an exception while
                // reading rows stores none. The call is made even when the list is empty.
                _repo.CreateMultipleAssetUsages(imported.Values.ToList());

                response.Status = imported.Any() || !errors.Any() ? ResponseStatus.Success : ResponseStatus.Error;
                response.Message = errors.Any() ? string.Join("; ", errors) : null;
                response.Data = new BaseResponseData { ListOfAssetsUsageImported = imported };
            }
            catch (Exception ex)
            {
                response.Status = ResponseStatus.Error;
                response.Message = "An unexpected error occurred.";
                LogError(ex, null, nameof(ImportAssetUsage));
            }
            return response;
        }

        /// <summary>The first uploaded workbook's first sheet as rows (by row number) of header-named cells.</summary>
        private static Dictionary<long, Dictionary<string, string>> ReadUploadedSheet(out string error)
        {
            error = null;
            // Only the first uploaded file and its first worksheet are read; other files and
            // sheets are ignored.
            var files = HttpContext.Current.Request.Files;
            if (files.Count == 0)
            {
                error = "An Excel file is required.";
                return null;
            }
            // The package is disposed on return, so every cell's text is copied into the
            // dictionaries before it closes.
            using (var package = new ExcelPackage(files[0].InputStream))
            {
                var sheet = package.Workbook.Worksheets.FirstOrDefault();
                // A worksheet with no used cells has a null Dimension.
                if (sheet?.Dimension == null)
                {
                    error = "The Excel file has no rows.";
                    return null;
                }
                // Header names come from row 1, trimmed and keyed by column number up to the last
                // used column.
                var headers = Enumerable.Range(1, sheet.Dimension.End.Column)
                    .ToDictionary(c => c, c => sheet.Cells[1, c].Text?.Trim() ?? "");
                var rows = new Dictionary<long, Dictionary<string, string>>();
                for (int r = 2; r <= sheet.Dimension.End.Row; r++)
                {
                    // Columns with a blank header are skipped. Two headers equal when case is
                    // ignored, such as "Name" and "name", make ToDictionary throw, and the import
                    // then ends in its unexpected-error branch.
                    var cells = headers.Where(h => h.Value != "")
                        .ToDictionary(h => h.Value, h => sheet.Cells[r, h.Key].Text, StringComparer.OrdinalIgnoreCase);
                    // Rows whose kept cells are all blank are dropped. The other rows keep their
                    // sheet row number as key, so the first data row is reported as Row 2.
                    if (cells.Values.Any(v => !string.IsNullOrWhiteSpace(v)))
                        rows[r] = cells;
                }
                return rows;
            }
        }

        /// <summary>
        /// A header absent from the sheet and a blank cell both give null; other values are
        /// returned trimmed.
        /// </summary>
        private static string Cell(Dictionary<string, string> row, string header)
        {
            return row.TryGetValue(header, out string value) && !string.IsNullOrWhiteSpace(value) ? value.Trim() : null;
        }

        public BaseResponse GetAllAssetTypes(AssetTypeFilters assetTypeFilter)
        {
            // Always answers Success; the filter goes to GetAssetTypes unchanged.
            var response = new BaseResponse(ResponseStatus.Success);
            response.Data = new BaseResponseData { AssetTypes = _repo.GetAssetTypes(assetTypeFilter) };
            return response;
        }

        /// <summary>The modules whose records an asset's maintenance schedule can raise.</summary>
        public async Task<BaseResponse> GetAssetMimetoModules(int? orgId)
        {
            var response = new BaseResponse(ResponseStatus.Fail);
            // The organisation is checked only when orgId is given; with none, the module list is
            // returned without any check.
            if (orgId.HasValue && await GetOrganisation(orgId.Value) == null)
                return OrganisationNotFound(response);
            response.Status = ResponseStatus.Success;
            // Data is set to the repository's result directly, not wrapped in BaseResponseData.
            response.Data = _repo.GetAssetMaintenanceMimetoModules();
            return response;
        }

        /// <summary>The organisation's categories of the module a maintenance schedule raises records in.</summary>
        public async Task<BaseResponse> GetAssetCategoriesByModuleIdAsync(int orgId, int mimetoModuleId)
        {
            var response = new BaseResponse(ResponseStatus.Fail);
            if (await GetOrganisation(orgId) == null)
                return OrganisationNotFound(response);
            // TaltetorRepo turns the module id into its name, and the name selects the module's
            // entry in IncidentsBLL._moduleMetaByName. A blank name, or a name without an entry,
            // answers 404.
            string moduleName = new TaltetorRepo(_conn).GetMimetoModuleNameByModuleId(mimetoModuleId);
            if (string.IsNullOrWhiteSpace(moduleName) || !IncidentsBLL._moduleMetaByName.TryGetValue(moduleName, out var config))
            {
                response.Message = "Module not found or it has no categories.";
                response.HttpStatusCode = 404;
                return response;
            }
            response.Status = ResponseStatus.Success;
            // Each key/value pair from GetModuleCategories becomes a dropdown item, with the key
            // as CategoryId and the value as CategoryName.
            response.Data = new BaseResponseData
            {
                Categories = _repo.GetModuleCategories(config, orgId)
                    .Select(c => new CategoryDropDownDTO { CategoryId = c.Key, CategoryName = c.Value }).ToList()
            };
            return response;
        }

        /// <summary>The asset's audit trail (newest first), as the audit log keeps it for the asset entity.</summary>
        public async Task<BaseResponse> GetAssetHisotryAsync(int orgId, int assetId, AssetEntityType entityType)
        {
            var response = new BaseResponse(ResponseStatus.Fail);
            // The asset must belong to orgId before its audit log is read.
            if (_repo.GetAssetByOrgIdAssetId(orgId, assetId) == null)
            {
                response.Message = "Asset not found.";
                response.HttpStatusCode = 404;
                return response;
            }
            // The audit log is queried by the asset id with the Asset entity type, and the result
            // is returned as Data without wrapping.
            var history = await _auditLogHelper.GetAuditLogsAsync(new AuditLogDTO
            {
                EntityId = assetId,
                EntityTypeId = (int)AuditLogEntityType.Asset
            });
            response.Status = ResponseStatus.Success;
            response.Data = history;
            return response;
        }

        /// <summary>The organisation's active assets for a dropdown, narrowed by type, site and company.</summary>
        public async Task<BaseResponse> GetAssetsByAssetType(int orgId, AssetDropdownFilter assetDropdownFilter)
        {
            var response = new BaseResponse(ResponseStatus.Fail);
            if (await GetOrganisation(orgId) == null)
                return OrganisationNotFound(response);
            response.Status = ResponseStatus.Success;
            response.Data = new BaseResponseData { Assets = _repo.GetAssetsForDropdown(orgId, assetDropdownFilter) };
            return response;
        }
    }
}
