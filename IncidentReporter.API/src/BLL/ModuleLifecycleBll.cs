/*
 * Decides whether a closed module record may be renewed, and records each close so that the
 * renewal check has a deadline to test. Both operations share one MySQL connection through a
 * config repository and a lifecycle repository. MarkEntityClosedAsync upserts the closed date and
 * a renewal deadline. ValidateRenewalAsync reads that lifecycle row back and tests its renewal
 * flag, deadline and count against the module's config.
 */
using System;
using System.Data;
using System.Threading.Tasks;
using IncidentReporter.DAL.Models;
using IncidentReporter.DAL.Repositories;
using MySql.Data.MySqlClient;

namespace IncidentReporter.API.BLL
{
    public class ModuleLifecycleBll : BaseBLL
    {
        private readonly MySqlConnection _conn;
        private readonly ModuleLifecycleConfigRepo _configRepo;
        private readonly ModuleEntityLifecycleRepo _lifecycleRepo;

        public ModuleLifecycleBll(MySqlConnection conn)
        {
            _conn = conn;
            _configRepo = new ModuleLifecycleConfigRepo(conn);
            _lifecycleRepo = new ModuleEntityLifecycleRepo(conn);
        }

        /// <summary>
        /// Checks run in a fixed order and the first failing one sets the message. Whatever config
        /// and lifecycle were already loaded are attached to the result, so a caller can inspect
        /// them even on failure.
        /// </summary>
        public async Task<ModuleRenewalValidationResultDbo> ValidateRenewalAsync(int orgId, int moduleId, int entityId, int currentStateTypeId)
        {
            var config = await _configRepo.GetConfigAsync(orgId, moduleId).ConfigureAwait(false);
            if (config == null || !config.RenewalEnabled)
            {
                return Failed("Renewal is not configured for this module.", config, null);
            }

            // A record counts as closed only when its current state equals the module's auto-close
            // state, so with no auto-close state configured no record can be renewed.
            if (!config.AutoCloseToStateTypeId.HasValue || currentStateTypeId != config.AutoCloseToStateTypeId.Value)
            {
                return Failed("Only closed records can be renewed.", config, null);
            }

            var lifecycle = await _lifecycleRepo.GetByEntityAsync(orgId, moduleId, entityId).ConfigureAwait(false);
            if (lifecycle == null)
            {
                return Failed("Renewal lifecycle is not available for this record.", config, null);
            }

            if (lifecycle.IsRenewed)
            {
                return Failed("This record has already been renewed.", config, lifecycle);
            }

            // A missing deadline also counts as expired, and the comparison is against UTC now.
            if (!lifecycle.RenewalDeadline.HasValue || lifecycle.RenewalDeadline.Value < DateTime.UtcNow)
            {
                return Failed("Renewal window has expired.", config, lifecycle);
            }

            // With no MaxRenewals there is no cap. For example, MaxRenewals 2 with RenewalCount 2
            // fails, while RenewalCount 1 passes.
            if (config.MaxRenewals.HasValue && lifecycle.RenewalCount >= config.MaxRenewals.Value)
            {
                return Failed("Maximum renewal limit reached.", config, lifecycle);
            }

            return new ModuleRenewalValidationResultDbo
            {
                CanRenew = true,
                Config = config,
                Lifecycle = lifecycle
            };
        }

        /// <summary>
        /// Builds a complete lifecycle row from any existing one and upserts it, so repeated closes
        /// keep the renewal history (parent, root, count, renewed flag, creator) while refreshing
        /// the closed date and deadline. Passing tx lets the write join the caller's transaction.
        /// </summary>
        public async Task MarkEntityClosedAsync(int orgId, int moduleId, int entityId, OrgModuleLifecycleConfigDbo config, DateTime closedOn, int currentUserId, IDbTransaction tx = null)
        {
            var existing = await _lifecycleRepo.GetByEntityAsync(orgId, moduleId, entityId).ConfigureAwait(false);
            // A record seen for the first time becomes its own root, with count 0. The deadline is
            // closedOn plus RenewalWindowDays: closed on day 10 with a 30-day window gives day 40,
            // and a null config or window gives a deadline equal to closedOn.
            var lifecycle = new ModuleEntityLifecycleDbo
            {
                OrganisationId = orgId,
                ModuleId = moduleId,
                EntityId = entityId,
                ParentEntityId = existing?.ParentEntityId,
                RootEntityId = existing?.RootEntityId ?? entityId,
                RenewalCount = existing?.RenewalCount ?? 0,
                IsRenewed = existing?.IsRenewed ?? false,
                RenewedEntityId = existing?.RenewedEntityId,
                ClosedOn = closedOn,
                RenewalDeadline = closedOn.AddDays(config?.RenewalWindowDays ?? 0),
                CreatedOn = existing?.CreatedOn ?? closedOn,
                ModifiedOn = closedOn,
                CreatedBy = existing?.CreatedBy ?? currentUserId,
                ModifiedBy = currentUserId,
                Status = RecordStatus.Active
            };
            await _lifecycleRepo.UpsertClosedLifecycleAsync(lifecycle, tx).ConfigureAwait(false);
        }

        /// <summary>
        /// Builds a refusal carrying the message together with whatever config and lifecycle the
        /// caller had loaded.
        /// </summary>
        private ModuleRenewalValidationResultDbo Failed(string message, OrgModuleLifecycleConfigDbo config, ModuleEntityLifecycleDbo lifecycle)
        {
            return new ModuleRenewalValidationResultDbo
            {
                CanRenew = false,
                Message = message,
                Config = config,
                Lifecycle = lifecycle
            };
        }
    }
}
