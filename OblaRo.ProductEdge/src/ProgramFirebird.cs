using OblaRo.ProductEdge;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Extensions;

namespace OblaRo.ProductEdge;

public partial class Program
{
    private sealed partial class FirebirdEndpoints
    {
        public EdgeDatabase database = null!;
        public FirebirdConnectionProfileStore firebirdProfiles = null!;
        public LegacyFirebirdPathResolver legacyPathResolver = null!;
        public FirebirdDepartmentPreviewService firebirdPreview = null!;
        public LegacyFirebirdCoordinator legacyCoordinator = null!;
        public LanDiscoveryService lanDiscovery = null!;
        public FirebirdItemService firebirdItems = null!;
        public FirebirdSectionService firebirdSections = null!;
        public FirebirdCategoryService firebirdCategories = null!;
        public FirebirdSimpleMaintenanceService firebirdSimpleMaintenances = null!;
        public FirebirdMixMatchService firebirdMixMatches = null!;
        public FirebirdDivisionService firebirdDivisions = null!;
        public FirebirdGroupService firebirdGroups = null!;
        public FirebirdVendorService firebirdVendors = null!;

#if REPEATED_ROUTE // Out: repeats a route Program.Run.cs maps.
        /// <summary>
        /// Finishes first-time setup. The guards run cheapest first: remote callers, then bootstrap
        /// state, then the completed flag, then the stored profile and preview. No node
        /// configuration is written unless every guard passes.
        /// </summary>
        internal async Task<IResult> CompleteInitialSetupAsync(HttpRequest request, string organizationId, string storeId, FirebirdSetupCompleteWrite input)
        {
            // Setup completion is a write, so a request that RejectRemoteWriteRequest refuses is
            // turned away before any database read.
            if (RejectRemoteWriteRequest(request) is { } denied) return denied;
            if (await RejectCompletedSetupBootstrapAsync() is { } rejected) return rejected;
            // This check is separate from the bootstrap guard above and returns its own Conflict
            // message, so a second completion cannot overwrite the saved store identity.
            if (await database.IsInitialSystemSetupCompletedAsync())
                return Results.Conflict(new { error = "Initial Product Edge setup is already complete." });
            // A stored connection profile is a precondition. Without it, setup would finish with
            // no Firebird source for the later read and refresh endpoints.
            var profile = await firebirdProfiles.ReadViewAsync(organizationId, storeId, request.HttpContext.RequestAborted);
            if (profile == null)
                return Results.Conflict(new { error = "Test and analyze the Firebird connection before completing setup." });
            var preview = await firebirdPreview.ReadAsync(storeId, request.HttpContext.RequestAborted);
            // An empty DPTO preview blocks completion. This holds whether the mapping found no
            // rows or analysis was never run, so the caller is sent back to review the mapping.
            if (preview.Count == 0)
                return Results.Conflict(new { error = "DPTO preview is empty. Review the mapping before completing setup." });
            // The current configuration is read first so the fields this request does not supply
            // keep their stored values. These are workstation name, discovery flag and legacy
            // database path.
            var current = await database.GetSystemNodeConfigurationAsync();
            var saved = await database.SaveSystemNodeConfigurationAsync(new SystemNodeConfigurationWrite(
                current.WorkstationName,
                "primary",
                current.DiscoveryEnabled,
                input.StoreName,
                input.StoreCode,
                current.LegacyDatabasePath), organizationId, storeId);
            return Results.Ok(saved);
        }
#endif

        /// <summary>
        /// This is the pre-setup inspection route, and it takes no organization or store
        /// authorization. It is limited to requests that pass RejectRemoteWriteRequest and closes
        /// once setup is complete.
        /// </summary>
        internal async Task<IResult> InspectSetupDatabaseAsync(LegacyFirebirdInspectionRequest input, HttpRequest request)
        {
            if (RejectRemoteWriteRequest(request) is { } denied) return denied;
            if (await database.IsInitialSystemSetupCompletedAsync())
                return Results.Conflict(new { error = "Initial Product Edge setup is already complete." });
            return Results.Ok(await legacyCoordinator.InspectAsync(input, request.HttpContext.RequestAborted));
        }

#if REPEATED_ROUTE // Out: repeats a route Program.Run.cs maps.
        /// <summary>
        /// This handler never saves anything. Before setup it always returns Conflict, pointing the
        /// caller to the PELRAVEL.DAT and Firebird validation flow, and after setup it returns a
        /// different Conflict.
        /// </summary>
        internal async Task<IResult> SaveSetupNodeConfigurationAsync(SystemNodeConfigurationWrite input)
        {
            if (await database.IsInitialSystemSetupCompletedAsync())
                return Results.Conflict(new { error = "The initial Product Edge setup has already been completed." });
            return Results.Conflict(new { error = "Select the installed OblaRo PELRAVEL.DAT and validate Firebird before completing the local server setup." });
        }
#endif

#if REPEATED_ROUTE // Out: repeats a route Program.Run.cs maps.
        internal async Task<IResult> GetNodeConfigurationAsync(HttpRequest request, string organizationId, string storeId)
        {
            if (await Authorize(request, organizationId, storeId) is { } denied) return denied;
            return Results.Ok(await database.GetSystemNodeConfigurationAsync());
        }
#endif

#if REPEATED_ROUTE // Out: repeats a route Program.Run.cs maps.
        /// <summary>
        /// After setup, node configuration is saved directly from the caller's input, including the
        /// role. This differs from CompleteInitialSetupAsync, which forces "primary".
        /// </summary>
        internal async Task<IResult> SaveNodeConfigurationAsync(HttpRequest request, string organizationId, string storeId, SystemNodeConfigurationWrite input)
        {
            if (await Authorize(request, organizationId, storeId) is { } denied) return denied;
            return Results.Ok(await database.SaveSystemNodeConfigurationAsync(input, organizationId, storeId));
        }
#endif

        internal async Task<IResult> GetLanPeersAsync(HttpRequest request, string organizationId, string storeId)
        {
            if (await Authorize(request, organizationId, storeId) is { } denied) return denied;
            return Results.Ok(lanDiscovery.GetPeers());
        }

        internal async Task<IResult> DiscoverLegacyDatabaseAsync(HttpRequest request, string organizationId, string storeId, string? databasePath)
        {
            if (await Authorize(request, organizationId, storeId) is { } denied) return denied;
            var discovery = await legacyPathResolver.DiscoverAsync(databasePath, request.HttpContext.RequestAborted);
            return Results.Ok(discovery);
        }

        internal async Task<IResult> InspectLegacyDatabaseAsync(HttpRequest request, string organizationId, string storeId, LegacyFirebirdInspectionRequest input)
        {
            if (await Authorize(request, organizationId, storeId) is { } denied) return denied;
            var manifest = await legacyCoordinator.InspectAsync(input, request.HttpContext.RequestAborted);
            return Results.Ok(manifest);
        }

        internal async Task<IResult> SaveLegacyDatabaseSelectionAsync(HttpRequest request, string organizationId, string storeId, LegacyDatabaseSelectionWrite input)
        {
            if (await Authorize(request, organizationId, storeId) is { } denied) return denied;
            var saved = await database.SaveLegacyDatabaseSelectionAsync(input.DatabasePath);
            return Results.Ok(saved);
        }

#if REPEATED_ROUTE // Out: repeats a route Program.Run.cs maps.
        /// <summary>
        /// Profile read, save, detection and analysis are bootstrap-only. Each one calls
        /// RejectCompletedSetupBootstrapAsync after authorization.
        /// </summary>
        internal async Task<IResult> GetFirebirdProfileAsync(HttpRequest request, string organizationId, string storeId)
        {
            if (await Authorize(request, organizationId, storeId) is { } denied) return denied;
            if (await RejectCompletedSetupBootstrapAsync() is { } rejected) return rejected;
            var view = await firebirdProfiles.ReadViewAsync(organizationId, storeId, request.HttpContext.RequestAborted);
            return view != null ? Results.Ok(view) : Results.NotFound();
        }
#endif

        /// <summary>
        /// The remote-write check runs before Authorize, so a remote caller is refused before any
        /// authorization work. The null argument leaves the resolver's second input unset.
        /// </summary>
        internal async Task<IResult> DetectLegacyConfigurationAsync(HttpRequest request, string organizationId, string storeId, LegacyPelravelDiscoveryRequest input)
        {
            if (RejectRemoteWriteRequest(request) is { } denied) return denied;
            if (await Authorize(request, organizationId, storeId) is { } authorization) return authorization;
            if (await RejectCompletedSetupBootstrapAsync() is { } rejected) return rejected;
            var detection = await legacyPathResolver.DetectOblaRoConfigurationAsync(input.PelravelDatPath, null, request.HttpContext.RequestAborted);
            return Results.Ok(detection);
        }

        internal async Task<IResult> SaveFirebirdProfileAsync(HttpRequest request, string organizationId, string storeId, FirebirdConnectionProfileWrite input)
        {
            if (await Authorize(request, organizationId, storeId) is { } denied) return denied;
            if (await RejectCompletedSetupBootstrapAsync() is { } rejected) return rejected;
            var view = await firebirdProfiles.SaveAsync(organizationId, storeId, input, request.HttpContext.RequestAborted);
            return Results.Ok(view);
        }

        /// <summary>
        /// AnalyzeFirebirdAsync and RefreshFirebirdAnalysisAsync have the same body. Both call
        /// AnalyzeAsync on the preview service.
        /// </summary>
        internal async Task<IResult> AnalyzeFirebirdAsync(HttpRequest request, string organizationId, string storeId)
        {
            if (await Authorize(request, organizationId, storeId) is { } denied) return denied;
            if (await RejectCompletedSetupBootstrapAsync() is { } rejected) return rejected;
            var preview = await firebirdPreview.AnalyzeAsync(organizationId, storeId, request.HttpContext.RequestAborted);
            return Results.Ok(preview);
        }

        internal async Task<IResult> RefreshFirebirdAnalysisAsync(HttpRequest request, string organizationId, string storeId)
        {
            if (await Authorize(request, organizationId, storeId) is { } denied) return denied;
            if (await RejectCompletedSetupBootstrapAsync() is { } rejected) return rejected;
            var preview = await firebirdPreview.AnalyzeAsync(organizationId, storeId, request.HttpContext.RequestAborted);
            return Results.Ok(preview);
        }

#if REPEATED_ROUTE // Out: repeats a route Program.Run.cs maps.
        /// <summary>
        /// The read endpoints need only the domain permission. They skip the bootstrap guard, so
        /// they keep serving stored data once setup is complete.
        /// </summary>
        internal async Task<IResult> GetDepartmentsAsync(HttpRequest request, string organizationId, string storeId)
        {
            if (await Authorize(request, organizationId, storeId, "inventory.departments") is { } denied) return denied;
            var read = await firebirdPreview.ReadAsync(storeId, request.HttpContext.RequestAborted);
            return Results.Ok(read);
        }
#endif

        /// <summary>
        /// The refresh endpoints pass false and return only the matching collection from
        /// the service result. Each also runs the bootstrap guard after the permission check.
        /// </summary>
        internal async Task<IResult> RefreshDepartmentsAsync(HttpRequest request, string organizationId, string storeId)
        {
            if (await Authorize(request, organizationId, storeId, "inventory.departments") is { } denied) return denied;
            if (await RejectCompletedSetupBootstrapAsync() is { } rejected) return rejected;
            var result = await firebirdPreview.RefreshAsync(organizationId, storeId, false, request.HttpContext.RequestAborted);
            return Results.Ok(result.Departments);
        }

        internal async Task<IResult> ExpireDepartmentRecordAsync(HttpRequest request, string organizationId, string storeId, string recordId)
        {
            if (await Authorize(request, organizationId, storeId, "inventory.departments") is { } denied) return denied;
            if (await RejectCompletedSetupBootstrapAsync() is { } rejected) return rejected;
            // A department record is expired with a 30-second TimeSpan, and the endpoint reports
            // whether expiry happened along with the id it was given.
            var expired = await firebirdPreview.ExpireRecordAsync(storeId, recordId, TimeSpan.FromSeconds(30), request.HttpContext.RequestAborted);
            return Results.Ok(new { expired, recordId });
        }

        /// <summary>
        /// Unlike the department version, item expiry has no bootstrap guard, and it passes
        /// organizationId to the service.
        /// </summary>
        internal async Task<IResult> ExpireItemRecordAsync(HttpRequest request, string organizationId, string storeId, string recordId)
        {
            if (await Authorize(request, organizationId, storeId, "inventory.items") is { } denied) return denied;
            var expired = await firebirdItems.ExpireRecordAsync(organizationId, storeId, recordId, TimeSpan.FromSeconds(30), request.HttpContext.RequestAborted);
            return Results.Ok(new { expired, recordId });
        }

#if REPEATED_ROUTE // Out: repeats a route Program.Run.cs maps.
        internal async Task<IResult> GetSectionsAsync(HttpRequest request, string organizationId, string storeId)
        {
            if (await Authorize(request, organizationId, storeId, "inventory.sections") is { } denied) return denied;
            var sections = await firebirdSections.ReadAsync(storeId, request.HttpContext.RequestAborted);
            return Results.Ok(sections);
        }
#endif

        internal async Task<IResult> RefreshSectionsAsync(HttpRequest request, string organizationId, string storeId)
        {
            if (await Authorize(request, organizationId, storeId, "inventory.sections") is { } denied) return denied;
            if (await RejectCompletedSetupBootstrapAsync() is { } rejected) return rejected;
            var result = await firebirdSections.RefreshAsync(organizationId, storeId, false, request.HttpContext.RequestAborted);
            return Results.Ok(result.Sections);
        }

#if REPEATED_ROUTE // Out: repeats a route Program.Run.cs maps.
        internal async Task<IResult> GetCategoriesAsync(HttpRequest request, string organizationId, string storeId)
        {
            if (await Authorize(request, organizationId, storeId, "inventory.categories") is { } denied) return denied;
            var categories = await firebirdCategories.ReadAsync(storeId, request.HttpContext.RequestAborted);
            return Results.Ok(categories);
        }
#endif

        internal async Task<IResult> RefreshCategoriesAsync(HttpRequest request, string organizationId, string storeId)
        {
            if (await Authorize(request, organizationId, storeId, "inventory.categories") is { } denied) return denied;
            if (await RejectCompletedSetupBootstrapAsync() is { } rejected) return rejected;
            var result = await firebirdCategories.RefreshAsync(organizationId, storeId, false, request.HttpContext.RequestAborted);
            return Results.Ok(result.Categories);
        }

#if REPEATED_ROUTE // Out: repeats a route Program.Run.cs maps.
        internal async Task<IResult> GetTareWeightsAsync(HttpRequest request, string organizationId, string storeId)
        {
            if (await Authorize(request, organizationId, storeId, "inventory.tare_weight") is { } denied) return denied;
            // Tare weights and container deposits share one service. The first argument selects
            // the record kind, so these string keys must match what
            // FirebirdSimpleMaintenanceService accepts.
            var records = await firebirdSimpleMaintenances.ReadAsync("tare_weights", storeId, request.HttpContext.RequestAborted);
            return Results.Ok(records);
        }
#endif

        internal async Task<IResult> RefreshTareWeightsAsync(HttpRequest request, string organizationId, string storeId)
        {
            if (await Authorize(request, organizationId, storeId, "inventory.tare_weight") is { } denied) return denied;
            if (await RejectCompletedSetupBootstrapAsync() is { } rejected) return rejected;
            var result = await firebirdSimpleMaintenances.RefreshAsync(
                "tare_weights", organizationId, storeId, false, request.HttpContext.RequestAborted);
            return Results.Ok(result.Records);
        }

#if REPEATED_ROUTE // Out: repeats a route Program.Run.cs maps.
        internal async Task<IResult> GetContainerDepositsAsync(HttpRequest request, string organizationId, string storeId)
        {
            if (await Authorize(request, organizationId, storeId, "inventory.container_deposits") is { } denied) return denied;
            var records = await firebirdSimpleMaintenances.ReadAsync("container_deposits", storeId, request.HttpContext.RequestAborted);
            return Results.Ok(records);
        }
#endif

        internal async Task<IResult> RefreshContainerDepositsAsync(HttpRequest request, string organizationId, string storeId)
        {
            if (await Authorize(request, organizationId, storeId, "inventory.container_deposits") is { } denied) return denied;
            if (await RejectCompletedSetupBootstrapAsync() is { } rejected) return rejected;
            var result = await firebirdSimpleMaintenances.RefreshAsync(
                "container_deposits", organizationId, storeId, false, request.HttpContext.RequestAborted);
            return Results.Ok(result.Records);
        }

#if REPEATED_ROUTE // Out: repeats a route Program.Run.cs maps.
        /// <summary>
        /// Mix-and-match promotions are gated by the "inventory.items" permission rather than a
        /// permission of their own.
        /// </summary>
        internal async Task<IResult> GetMixMatchesAsync(HttpRequest request, string organizationId, string storeId)
        {
            if (await Authorize(request, organizationId, storeId, "inventory.items") is { } denied) return denied;
            var payload = await firebirdMixMatches.ReadAsync(storeId, request.HttpContext.RequestAborted);
            return Results.Ok(payload);
        }
#endif

        internal async Task<IResult> RefreshMixMatchesAsync(HttpRequest request, string organizationId, string storeId)
        {
            if (await Authorize(request, organizationId, storeId, "inventory.items") is { } denied) return denied;
            if (await RejectCompletedSetupBootstrapAsync() is { } rejected) return rejected;
            var result = await firebirdMixMatches.RefreshAsync(organizationId, storeId, false, request.HttpContext.RequestAborted);
            return Results.Ok(result.Records);
        }

#if REPEATED_ROUTE // Out: repeats a route Program.Run.cs maps.
        internal async Task<IResult> GetDivisionsAsync(HttpRequest request, string organizationId, string storeId)
        {
            if (await Authorize(request, organizationId, storeId, "inventory.divisions") is { } denied) return denied;
            var divisions = await firebirdDivisions.ReadAsync(storeId, request.HttpContext.RequestAborted);
            return Results.Ok(divisions);
        }
#endif

        internal async Task<IResult> RefreshDivisionsAsync(HttpRequest request, string organizationId, string storeId)
        {
            if (await Authorize(request, organizationId, storeId, "inventory.divisions") is { } denied) return denied;
            if (await RejectCompletedSetupBootstrapAsync() is { } rejected) return rejected;
            var result = await firebirdDivisions.RefreshAsync(organizationId, storeId, false, request.HttpContext.RequestAborted);
            return Results.Ok(result.Divisions);
        }

#if REPEATED_ROUTE // Out: repeats a route Program.Run.cs maps.
        internal async Task<IResult> GetGroupsAsync(HttpRequest request, string organizationId, string storeId)
        {
            if (await Authorize(request, organizationId, storeId, "inventory.groups") is { } denied) return denied;
            var groups = await firebirdGroups.ReadAsync(storeId, request.HttpContext.RequestAborted);
            return Results.Ok(groups);
        }
#endif

        internal async Task<IResult> RefreshGroupsAsync(HttpRequest request, string organizationId, string storeId)
        {
            if (await Authorize(request, organizationId, storeId, "inventory.groups") is { } denied) return denied;
            if (await RejectCompletedSetupBootstrapAsync() is { } rejected) return rejected;
            var result = await firebirdGroups.RefreshAsync(organizationId, storeId, false, request.HttpContext.RequestAborted);
            return Results.Ok(result.Groups);
        }

#if REPEATED_ROUTE // Out: repeats a route Program.Run.cs maps.
        internal async Task<IResult> GetVendorsAsync(HttpRequest request, string organizationId, string storeId)
        {
            // Vendors are checked against "purchasing.vendors", which is the only permission here
            // outside the "inventory." prefix.
            if (await Authorize(request, organizationId, storeId, "purchasing.vendors") is { } denied) return denied;
            var vendors = await firebirdVendors.ReadAsync(storeId, request.HttpContext.RequestAborted);
            return Results.Ok(vendors);
        }
#endif

        internal async Task<IResult> RefreshVendorsAsync(HttpRequest request, string organizationId, string storeId)
        {
            if (await Authorize(request, organizationId, storeId, "purchasing.vendors") is { } denied) return denied;
            if (await RejectCompletedSetupBootstrapAsync() is { } rejected) return rejected;
            var result = await firebirdVendors.RefreshAsync(organizationId, storeId, false, request.HttpContext.RequestAborted);
            return Results.Ok(result.Vendors);
        }
    }
}
