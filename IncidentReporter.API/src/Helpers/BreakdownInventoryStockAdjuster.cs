/*
 * Adjusts inventory physical stock to follow changes in the spare parts recorded on a breakdown
 * maintenance record, using the caller's MySQL connection and transaction. ApplyAsync reads
 * module-scoped preference flags and the stock field configuration, diffs the old and new spare
 * parts checks into a per-inventory-id quantity delta, then for each id locks the row, reads its
 * checks JSON, subtracts the delta and writes the checks and list-page checks back. Problems come
 * back as a result object rather than an exception, and the loop stops at the first failure,
 * leaving any rows already updated in the open transaction for the caller to commit or roll back.
 */
using IncidentReporter.DAL.Models;
using IncidentReporter.DAL.Repositories;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using MySql.Data.MySqlClient;
using System;
using System.Threading.Tasks;

namespace IncidentReporter.API.Helpers
{
    public static class BreakdownInventoryStockAdjuster
    {
        /// <summary>
        /// A result with IsSuccess true and WasSkipped true means no inventory row was touched;
        /// with IsSuccess false, ErrorMessage says why.
        /// </summary>
        public sealed class AdjustmentResult
        {
            public bool IsSuccess { get; set; }
            public string ErrorMessage { get; set; }
            /// <summary>
            /// Set to true only by the early returns that happen before any inventory row is locked
            /// or written; Fail leaves it false.
            /// </summary>
            public bool WasSkipped { get; set; }
        }

        public static async Task<AdjustmentResult> ApplyAsync(
            MySqlConnection conn,
            MySqlTransaction transaction,
            int orgId,
            int breakdownMaintenanceModuleId,
            int inventoryModuleId,
            int currentUserId,
            OrganisationPreferences preferences,
            JToken oldChecks,
            JToken newChecks)
        {
            // Every skip reports success, so missing preferences, a disabled flag, an unconfigured
            // stock field or no net change never block the breakdown save.
            if (preferences == null)
                return new AdjustmentResult { IsSuccess = true, WasSkipped = true };

            bool adjustmentEnabled = Utils.GetModuleScopedBooleanFlagFromPageFlags(
                preferences,
                breakdownMaintenanceModuleId,
                "EnableBreakdownInventoryStockAdjustment",
                false);

            if (!adjustmentEnabled)
                return new AdjustmentResult { IsSuccess = true, WasSkipped = true };

            var stockFieldConfig = InventoryStockHelper.ResolveStockFieldConfig(preferences, inventoryModuleId);
            if (!stockFieldConfig.IsConfigured)
                return new AdjustmentResult { IsSuccess = true, WasSkipped = true };

            var sparePartsSection = BreakdownSparePartsStockHelper.ResolveSectionConfig(preferences, breakdownMaintenanceModuleId);
            var oldConsumption = BreakdownSparePartsStockHelper.ExtractConsumptionByInventoryId(oldChecks, inventoryModuleId, sparePartsSection);
            var newConsumption = BreakdownSparePartsStockHelper.ExtractConsumptionByInventoryId(newChecks, inventoryModuleId, sparePartsSection);
            // Only inventory ids that appear in the resulting delta map are updated below, each
            // keyed by id with the quantity to subtract.
            var consumptionDelta = BreakdownSparePartsStockHelper.ComputeConsumptionDelta(oldConsumption, newConsumption);

            if (consumptionDelta.Count == 0)
                return new AdjustmentResult { IsSuccess = true, WasSkipped = true };

            bool allowNegativeStock = Utils.GetModuleScopedBooleanFlagFromPageFlags(
                preferences,
                inventoryModuleId,
                "AllowNegativeInventoryStock",
                false);

            var inventoryRepo = new InventoryRepo(conn);
            var now = DateTime.UtcNow;

            foreach (var entry in consumptionDelta)
            {
                int inventoryId = entry.Key;
                decimal consumedQuantity = entry.Value;

                // The lock is taken before reading so the read, subtract and write for this id
                // happen under the row lock inside the transaction; false means no record was
                // found for this organisation and id.
                bool recordLocked = await inventoryRepo.LockInventoryRecordAsync(orgId, inventoryId, transaction).ConfigureAwait(false);
                if (!recordLocked)
                    return Fail($"Inventory record {inventoryId} referenced in spare parts was not found.");

                var inventoryDbo = await inventoryRepo.GetInventoryChecksAsync(inventoryId, transaction).ConfigureAwait(false);
                if (inventoryDbo == null || string.IsNullOrWhiteSpace(inventoryDbo.Checks))
                    return Fail($"Inventory record {inventoryId} referenced in spare parts was not found.");

                var inventoryChecks = JsonConvert.DeserializeObject<JObject>(inventoryDbo.Checks);
                if (!InventoryStockHelper.TryGetStockQuantity(inventoryChecks, stockFieldConfig, out var currentStock))
                    return Fail($"Physical stock field was not found on inventory record {inventoryId}.");

                // A negative delta puts stock back: current 10 with consumed 2 gives 8, while
                // consumed -3 gives 13.
                var updatedStock = currentStock - consumedQuantity;
                // With current 4 and consumed 6, updated is -2 and the save fails unless negative
                // stock is allowed; the reported Required value is clamped to at least 0.
                if (!allowNegativeStock && updatedStock < 0)
                    return Fail($"Insufficient stock for inventory record {inventoryId}. Available: {currentStock}, Required: {(consumedQuantity > 0 ? consumedQuantity : 0)}.");

                if (!InventoryStockHelper.TrySetStockQuantity(inventoryChecks, stockFieldConfig, updatedStock))
                    return Fail("Failed to adjust inventory stock from breakdown spare parts.");

                var updatedChecksJson = inventoryChecks.ToString(Formatting.None);
                var checkName = stockFieldConfig.CheckName;
                // Tries patching the stock value into the existing list-page JSON first; if that
                // returns null, rebuilds it from the full checks; if that is also null, keeps the
                // old list-page value.
                var updatedListPageChecks = ListPageChecksHelper.UpdateListPageCheckValue(
                                                inventoryDbo.ListPageChecks,
                                                checkName,
                                                InventoryStockHelper.FormatStockValue(updatedStock))
                                            ?? ListPageChecksHelper.BuildListPageChecksJson(inventoryChecks)
                                            ?? inventoryDbo.ListPageChecks;

                // ActionChecks is carried over unchanged, Status is set to Active, and every row
                // written in this call shares the same ModifiedOn timestamp.
                var updatedInventoryDbo = new InventoryChecksDbo
                {
                    InventoryId = inventoryId,
                    OrganisationId = orgId,
                    Checks = updatedChecksJson,
                    ActionChecks = inventoryDbo.ActionChecks,
                    ListPageChecks = updatedListPageChecks,
                    ModifiedOn = now,
                    ModifiedBy = currentUserId,
                    Status = RecordStatus.Active
                };

                int updatedRows = await inventoryRepo.UpdateInventoryChecksAsync(updatedInventoryDbo, transaction).ConfigureAwait(false);
                // An update that affects no rows is treated as a failure, and the loop stops
                // there.
                if (updatedRows <= 0)
                    return Fail("Failed to adjust inventory stock from breakdown spare parts.");
            }

            return new AdjustmentResult { IsSuccess = true, WasSkipped = false };
        }

        /// <summary>
        /// WasSkipped stays at its default of false, so a failure is never reported as a skip.
        /// </summary>
        private static AdjustmentResult Fail(string message)
        {
            return new AdjustmentResult
            {
                IsSuccess = false,
                ErrorMessage = message
            };
        }
    }
}
