/*
 * Keeps spreadsheet import sessions on disk in one folder per organization, store and import,
 * turns a reviewed column mapping into a row-by-row plan against a catalog snapshot, and applies
 * that plan in resumable batches through an ISpreadsheetImportTarget. Every JSON checkpoint goes
 * through Durable, which writes a pending file with write-through and then replaces or moves it
 * into place; ReadDurable reads under the same static lock. CreateAsync stores the source bytes
 * and session, ReviewAsync reads a fresh catalog, runs Plan and saves the plan into session.json,
 * and ApplyAsync requires that plan's revision. ApplyAsync records progress.json before and after
 * each write, so an interrupted write stays in "writing" or "needs-review" and blocks later runs.
 * Row omissions found while applying are saved as separate evidence files, which OmissionsAsync
 * pages through.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.Extensions.Options;
namespace OblaRo.ProductEdge;

/// <summary>
/// The instance keeps only the most recently created, read or reviewed session in cached, so a call
/// for any other scope reads from disk and then replaces the cache.
/// </summary>
public sealed class SpreadsheetImportStore(IOptions<EdgeOptions> options, ISpreadsheetImportTarget target)
{
    private readonly IOptions<EdgeOptions> options = options;
    private readonly ISpreadsheetImportTarget target = target;
    /// <summary>
    /// Computed once at construction: DataDirectory/protected/spreadsheet-imports, under which
    /// Folder adds organization, store and import GUID segments.
    /// </summary>
    private readonly string directory = Path.Combine(options.Value.DataDirectory, "protected", "spreadsheet-imports");
    /// <summary>
    /// Allows one holder at a time for this instance; ReviewAsync and ApplyAsync each hold it for
    /// their whole call, so a review cannot replace a plan while a batch of that instance is
    /// applying it.
    /// </summary>
    private readonly SemaphoreSlim gate = new(1, 1);
    /// <summary>
    /// Web defaults give camelCase property names on write and case-insensitive matching on read,
    /// so every checkpoint file uses that shape.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    /// <summary>
    /// Static, so it is shared by every instance in the process and serializes all checkpoint
    /// writes and reads, including those of different imports.
    /// </summary>
    private static readonly SemaphoreSlim checkpointIo = new(1, 1);
    /// <summary>
    /// Only the last session touched; ReadAsync returns it without disk access when all three scope
    /// strings match exactly.
    /// </summary>
    private ImportSession? cached;
    /// <summary>
    /// The row-omissions folder whose file names are currently held in omissionFiles; a different
    /// folder forces a fresh directory listing.
    /// </summary>
    private string? omissionFolder;
    /// <summary>
    /// File names (not paths) of omission evidence already saved, used by ApplyAsync to replay a
    /// recorded omission instead of re-evaluating the row.
    /// </summary>
    private HashSet<string> omissionFiles = [];
    /// <summary>
    /// Rejects any segment that is not a GUID before building a path, then re-formats each one in
    /// "D" form, so "{ABCD...}" and "abcd..." resolve to the same lowercase hyphenated folder and
    /// no separator or ".." can reach Path.Combine.
    /// </summary>
    private string Folder(string org, string store, string id)
    {
        if (!Guid.TryParse(org, out _) || !Guid.TryParse(store, out _) || !Guid.TryParse(id, out _))
            throw new InvalidOperationException("Invalid import scope.");
        return Path.Combine(directory, Guid.Parse(org).ToString("D"), Guid.Parse(store).ToString("D"), Guid.Parse(id).ToString("D"));
    }
    internal string JobPath(string org, string store, string id) => Path.Combine(Folder(org, store, id), "job.json");

    /// <summary>
    /// Serializes value to "&lt;path&gt;.pending" with write-through and a forced disk flush, then
    /// publishes it over path, all while holding checkpointIo so a reader in this process sees
    /// either the old file or the complete new one.
    /// </summary>
    internal static async Task Durable(string path, object value, CancellationToken ct)
    {
        await checkpointIo.WaitAsync(ct);
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            string pending = path + ".pending";
            await using (var stream = new FileStream(pending, FileMode.Create, FileAccess.Write, FileShare.None, 8192, FileOptions.WriteThrough))
            {
                // Passing the runtime type writes every member of the actual record instead of
                // serializing it as a bare object.
                await JsonSerializer.SerializeAsync(stream, value, value.GetType(), Json, ct);
                // Flush(true) asks the operating system to flush its buffers to the device before
                // the file is published; the using block closes the handle first, so the rename
                // does not hit an open file.
                stream.Flush(true);
            }
            await PublishCheckpointAsync(pending, path, ct);
        }
        finally { checkpointIo.Release(); }
    }
    /// <summary>
    /// The low 16 bits of an IOException HResult carry the operating system error code; only the
    /// three codes listed here are treated as transient.
    /// </summary>
    internal static bool RetryableCheckpointError(IOException error)
    {
        int code = error.HResult & 0xFFFF;
        return code is 32 or 33 or 1175;
    }
    /// <summary>
    /// Swaps the pending file into place, replacing an existing target without a backup or moving
    /// it when the target is absent; a caller may pass publish to replace that step.
    /// </summary>
    internal static async Task PublishCheckpointAsync(string pending, string path, CancellationToken ct, Action<string, string>? publish = null)
    {
        // Attempts 0 through 7 may be retried after 10, 20, 40 … 1280 ms (2550 ms in total); a
        // failure on attempt 8 fails the filter and propagates.
        for (int attempt = 0; ; attempt++)
        {
            try
            {
                if (publish is not null)
                {
                    publish(pending, path);
                }
                else if (File.Exists(path))
                {
                    File.Replace(pending, path, null);
                }
                else
                {
                    File.Move(pending, path);
                }
                return;
            }
            catch (IOException error) when (attempt < 8
                && RetryableCheckpointError(error)
                && File.Exists(pending)
                && ((error.HResult & 0xFFFF) != 1175 || File.Exists(path)))
            {
                // The filter retries only listed codes while the pending file still exists; code
                // 1175 is retried only if the target also still exists, otherwise it propagates
                // instead of falling into the Move branch on the next attempt.
                await Task.Delay(10 * (1 << attempt), ct);
            }
        }
    }
    /// <summary>
    /// Returns null only when the file does not exist; a file whose JSON deserializes to null
    /// throws, so callers can tell "never written" from "written but unreadable".
    /// </summary>
    internal static async Task<T?> ReadDurable<T>(string path, CancellationToken ct) where T : class
    {
        await checkpointIo.WaitAsync(ct);
        try
        {
            if (!File.Exists(path)) return null;
            // Read and delete sharing lets other handles read the file while it is open, and lets
            // it be deleted or renamed.
            await using var file = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Delete);
            return await JsonSerializer.DeserializeAsync<T>(file, Json, ct) ?? throw new InvalidOperationException("Original import evidence is unreadable; preserve it for review.");
        }
        finally { checkpointIo.Release(); }
    }
    /// <summary>
    /// Parses the workbook before touching the disk, so unreadable bytes throw before any folder is
    /// created; then it stores the original bytes and the initial session.json and caches the new
    /// session.
    /// </summary>
    public async Task<ImportSession> CreateAsync(string org, string store, byte[] bytes, string name, CancellationToken ct)
    {
        var workbook = SpreadsheetImportWorkbook.Read(bytes, name);
        string id = Guid.NewGuid().ToString();
        string folder = Folder(org, store, id);
        var session = new ImportSession(id, org, store, workbook);
        Directory.CreateDirectory(folder);
        // CreateNew throws if a source file already exists; the extension is lower-cased, so
        // "Items.XLSX" is stored as "source.xlsx".
        await using var file = new FileStream(Path.Combine(folder, "source" + Path.GetExtension(name).ToLowerInvariant()), FileMode.CreateNew, FileAccess.Write, FileShare.None, 8192, FileOptions.WriteThrough);
        await file.WriteAsync(bytes, ct); file.Flush(true);
        await Durable(Path.Combine(folder, "session.json"), session, ct);
        cached = session; return session;
    }
    /// <summary>
    /// Folder runs first so an invalid scope throws even on a cache hit.
    /// </summary>
    public async Task<ImportSession> ReadAsync(string org, string store, string id, CancellationToken ct)
    {
        _ = Folder(org, store, id);
        if (cached is { } c && c.OrganizationId == org && c.StoreId == store && c.Id == id) return c;
        var read = await ReadDurable<ImportSession>(Path.Combine(Folder(org, store, id), "session.json"), ct)
            ?? throw new InvalidOperationException("Import session unavailable.");
        // Ordinal comparison against the caller's strings, so the same GUID given in different
        // letter case or with braces reaches the right folder through Folder but throws here.
        if (read.OrganizationId != org || read.StoreId != store || read.Id != id) throw new InvalidOperationException("Import scope mismatch.");
        return cached = read;
    }

    /// <summary>
    /// Static and without I/O: it merges parsed rows with the review choices and the catalog
    /// snapshot into one ImportPlannedRow per row, each carrying its action, the resolved
    /// department, section and vendor, the final payload, errors and notices.
    /// </summary>
    public static ImportPlan Plan(ImportSession session, ImportReviewRequest review, ImportCatalog catalog)
    {
        review = NormalizeReview(review);
        // Bounds the review: mode must be add, update or both, at most 10,000 classification
        // entries and 50,000 excluded rows.
        if ((review.Mode is not ("add" or "update" or "both")) || review.Classifications.Length > 10_000 || review.ExcludedRows.Length > 50_000)
            throw new InvalidOperationException("Invalid import review.");
        var parsed = SpreadsheetImportWorkbook.Parse(session.Workbook, review.Mapping, review.UseDefaults);
        var rows = new List<ImportPlannedRow>();
        // Finds source lookup IDs used with more than one description. Names are
        // whitespace-collapsed and upper-cased, so "Dairy" and "DAIRY" agree, but department 5
        // with "Dairy" in one row and "Dairy Foods" in another puts "department|5" in the set,
        // which flags every row using it.
        var conflictingLookups = parsed.SelectMany(row => (row.LookupNames ?? new Dictionary<string, string>())
                .Select(pair => new
                {
                    Id = LookupId(row, pair.Key),
                    Name = string.Join(' ', pair.Value.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries)).ToUpperInvariant()
                }))
            .Where(pair => pair.Id is not null)
            .GroupBy(pair => pair.Id!, StringComparer.OrdinalIgnoreCase)
            .Where(group => group.Select(pair => pair.Name).Distinct().Count() > 1)
            .Select(group => group.Key).ToHashSet(StringComparer.OrdinalIgnoreCase);
        var excludedRows = review.ExcludedRows.ToHashSet();
        // Code "0" marks "no vendor" in payloads, so it is excluded from the codes that count as
        // existing vendors.
        var realVendorCodes = (catalog.Vendors ?? []).Select(v => v.Code).Where(code => code != "0").ToHashSet(StringComparer.Ordinal);
        // Collected only when the review asks for a GENERAL vendor; more than one match later
        // becomes a row error.
        var generalVendors = review.UseGeneralVendor
            ? (catalog.Vendors ?? []).Where(v => v.Code != "0" && Same(v.Name, "GENERAL")).ToArray()
            : [];
        // Catalog entries with code "1" supply the names used when a row falls back to reserved ID
        // 1.
        var reservedDepartment = catalog.Departments.FirstOrDefault(row => row.Code == "1");
        var reservedSection = catalog.Sections.FirstOrDefault(row => row.Code == "1");
        var reservedVendor = (catalog.Vendors ?? []).FirstOrDefault(row => row.Code == "1");
        foreach (var row in parsed)
        {
            // Parser errors and warnings seed the row's lists, so they survive into the plan
            // alongside the checks below.
            var errors = new List<string>(row.Errors);
            var notices = new List<string>(row.Warnings ?? []);
            foreach (var lookup in (row.LookupNames ?? new Dictionary<string, string>()).Keys)
            {
                string? conflictId = LookupId(row, lookup);
                if (conflictId is not null && conflictingLookups.Contains(conflictId))
                    errors.Add($"Conflicting descriptions for the same source {lookup} ID; correct these rows before creating the relationship.");
            }
            // Review entries match the row's source department and section by exact ordinal
            // equality; two matches add an error but the first is still applied.
            var assignments = review.Classifications.Where(c => c.SourceDepartment == row.Department && c.SourceSection == row.Section).ToArray();
            if (assignments.Length > 1) errors.Add("Duplicate classification review.");
            var assignment = assignments.FirstOrDefault();
            var department = assignment?.Department.Trim() ?? row.Department;
            var section = assignment?.Section.Trim() ?? row.Section;
            // These flags say whether the row ends up without a usable department or section;
            // later steps clear them (description lookup) or set them (GENERAL fallback), and they
            // decide whether reserved ID 1 is used.
            bool missingDepartment = string.IsNullOrWhiteSpace(department) || SpreadsheetImportWorkbook.IsNotApplicable(department);
            bool missingSection = string.IsNullOrWhiteSpace(section) || SpreadsheetImportWorkbook.IsNotApplicable(section);
            if (review.UseDefaults)
            {
                // The fallback renames to GENERAL but leaves the missing flag set, so the reserved
                // ID 1 handling further down can still take over.
                if (SpreadsheetImportWorkbook.IsNotApplicable(department)) { notices.Add($"Department '{department}' not applicable; assigned to GENERAL."); department = "GENERAL"; }
                if (SpreadsheetImportWorkbook.IsNotApplicable(section)) { notices.Add($"Section '{section}' not applicable; assigned to GENERAL."); section = "GENERAL"; }
            }
            // The barcode is normalized with the same routine that later normalizes the upc text
            // field, so the catalog lookup uses the form that would be stored.
            string barcode = FirebirdItemWriteBackService.NormalizeText("upc", row.Values["upc"]?.ToString() ?? "");
            var matches = catalog.Items.GetValueOrDefault(barcode) ?? [];
            bool auxiliaryBarcode = catalog.AuxiliaryBarcodes?.Contains(barcode) ?? false;
            if (matches.Length > 1) errors.Add("Barcode matches multiple Firebird items; choose one in maintenance first.");
            var match = matches.FirstOrDefault();
            if (match?.Archived == true) errors.Add("This barcode belongs to an archived item. Review it in maintenance first.");
            if (match?.IdentityConflict == true) errors.Add("This item has multiple local synchronization identities. Review them before updating it.");
            if (match?.PendingWrite == true) errors.Add("This item already has an unconfirmed write. Reconcile the original operation before importing changes.");
            // For an existing item in a flat (non-grouped) layout with no reviewed assignment, an
            // unmapped and empty department or section is taken from the item's current keys; an
            // unknown key yields "" and later fails the length check unless generic
            // classifications apply.
            if (match is not null && !review.Mapping.GroupedReport && assignments.Length == 0)
            {
                if (!review.Mapping.Columns.ContainsKey("department") && string.IsNullOrWhiteSpace(department))
                    department = catalog.Departments.FirstOrDefault(d => d.Code == match.Payload["department_key"]?.ToString())?.Name ?? "";
                if (!review.Mapping.Columns.ContainsKey("section") && string.IsNullOrWhiteSpace(section))
                    section = catalog.Sections.FirstOrDefault(s => s.Code == match.Payload["section_key"]?.ToString())?.Name ?? "";
            }
            // Description lookups only apply when missing lookups may be created; a description
            // replaces the source value and clears the missing flag, and a non-null lookup
            // disables the numeric-code resolution below.
            string? lookupDepartment = review.Mapping.CreateMissingLookups ? row.LookupNames?.GetValueOrDefault("department") : null;
            string? lookupSection = review.Mapping.CreateMissingLookups ? row.LookupNames?.GetValueOrDefault("section") : null;
            if (!string.IsNullOrWhiteSpace(lookupDepartment))
            {
                notices.Add($"DPTO source value '{department}' related by description '{lookupDepartment}'; new IDs use the native counter.");
                department = lookupDepartment;
                missingDepartment = false;
            }
            if (!string.IsNullOrWhiteSpace(lookupSection))
            {
                notices.Add($"SUBDPTO source value '{section}' related by description '{lookupSection}' within its department; new IDs use the native counter.");
                section = lookupSection;
                missingSection = false;
            }

            // A mapped numeric department is treated as a catalog code: "007" parses to 7 and
            // matches code "7". An unknown code becomes GENERAL with the missing flag set when
            // defaults or reserved ID 1 are enabled, and is an error otherwise.
            if (assignments.Length == 0 && lookupDepartment is null && review.Mapping.Columns.ContainsKey("department") && int.TryParse(department, out int departmentCode))
            {
                var by = catalog.Departments.FirstOrDefault(d => d.Code == departmentCode.ToString(System.Globalization.CultureInfo.InvariantCulture));
                if (by is null && (review.UseDefaults || review.UseReservedCatalogOne))
                {
                    if (!review.UseReservedCatalogOne) notices.Add($"Department code '{department}' not found; assigned to GENERAL.");
                    department = "GENERAL"; missingDepartment = true;
                }
                else if (by is null) errors.Add("Department code does not exist in Firebird. Choose a reviewed department name.");
                else department = by.Name;
            }
            if (assignments.Length == 0 && lookupSection is null && review.Mapping.Columns.ContainsKey("section") && int.TryParse(section, out int sectionCode))
            {
                // A section code only counts inside the resolved department, matched by name; when
                // reserved ID 1 is in use and the department is missing, it must belong to
                // department "1" instead.
                var by = catalog.Sections.FirstOrDefault(s => s.Code == sectionCode.ToString(System.Globalization.CultureInfo.InvariantCulture)
                    && (review.UseReservedCatalogOne && missingDepartment
                        ? s.Department == "1"
                        : catalog.Departments.Any(d => d.Code == s.Department && Same(d.Name, department))));
                if (by is null && (review.UseDefaults || review.UseReservedCatalogOne))
                {
                    if (!review.UseReservedCatalogOne) notices.Add($"Section code '{section}' not found in the department; assigned to GENERAL.");
                    section = "GENERAL"; missingSection = true;
                }
                else if (by is null) errors.Add("Section code does not belong to the selected Firebird department. Review the classification.");
                else section = by.Name;
            }
            // Collapses runs of whitespace and trims, so "  FROZEN   FOOD " becomes "FROZEN FOOD"
            // before the length limits are checked.
            department = string.Join(' ', department.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries));
            section = string.Join(' ', section.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries));
            // With generic classifications, an empty or over-long name becomes GENERAL instead of
            // an error; the notice is suppressed when reserved ID 1 will report the change itself.
            if (review.GenericClassifications)
            {
                if (department.Length is > 30 or 0)
                {
                    if (!review.UseReservedCatalogOne) notices.Add($"Department '{department}' assigned to GENERAL; original classification retained.");
                    department = "GENERAL";
                    missingDepartment = true;
                }
                if (section.Length is > 25 or 0)
                {
                    if (!review.UseReservedCatalogOne) notices.Add($"Section '{section}' assigned to GENERAL; original classification retained.");
                    section = "GENERAL";
                    missingSection = true;
                }
            }
            // Limits apply after whitespace collapsing, so a 31-character department or an empty
            // section becomes an error here.
            if (department.Length is > 30 or 0 || section.Length is > 25 or 0) errors.Add("Department: 1–30 characters; section: 1–25 characters.");
            System.Text.Encoding.RegisterProvider(System.Text.CodePagesEncodingProvider.Instance);
            // Exception fallbacks make GetBytes throw on any character that code page 1251 cannot
            // represent, instead of silently substituting one.
            var legacyEncoding = System.Text.Encoding.GetEncoding(1251, System.Text.EncoderFallback.ExceptionFallback, System.Text.DecoderFallback.ExceptionFallback);
            // The combined string is checked first; only on failure are the two parts tested
            // separately, so only the part that fails is replaced by GENERAL when defaults are on.
            try { legacyEncoding.GetBytes(department + section); }
            catch (System.Text.EncoderFallbackException)
            {
                if (review.UseDefaults)
                {
                    foreach (var part in new[] { ("department", department), ("section", section) })
                    {
                        try { legacyEncoding.GetBytes(part.Item2); }
                        catch (System.Text.EncoderFallbackException)
                        {
                            if (!review.UseReservedCatalogOne) notices.Add($"{part.Item1} '{part.Item2}' cannot be encoded; assigned to GENERAL.");
                            if (part.Item1 == "department") { department = "GENERAL"; missingDepartment = true; }
                            else { section = "GENERAL"; missingSection = true; }
                        }
                    }
                }
                else errors.Add("Department or section contains characters unsupported by the legacy database.");
            }
            // Reserved ID 1 fallbacks apply only to rows that would be added as new items in add
            // mode, excluding auxiliary barcodes and rows excluded by the user.
            bool reservedCatalog = review.UseReservedCatalogOne && match is null && review.Mode == "add"
                && !auxiliaryBarcode
                && !excludedRows.Contains(row.Row);
            // A reserved slot replaces the department or section only when the row still lacks one
            // after every step above.
            bool fixedDepartment = reservedCatalog && missingDepartment;
            bool fixedSection = reservedCatalog && missingSection;
            if (fixedDepartment)
            {
                if (catalog.UnavailableReservedSlots?.Contains("DPTO") == true)
                    errors.Add("DPTO ID 1 is archived or unavailable; it will not be overwritten.");
                // The reserved department keeps its current catalog name; "GENERIC" is used only
                // when no department with code "1" exists.
                department = reservedDepartment?.Name ?? "GENERIC";
                notices.Add("Missing department uses ID 1 (" + department + ").");
            }
            // Fixed rows match by code "1"; others match by whitespace- and case-insensitive name,
            // and more than one match is an error.
            var departments = catalog.Departments.Where(d => fixedDepartment ? d.Code == "1" : Same(d.Name, department)).ToArray();
            if (departments.Length > 1) errors.Add("Ambiguous department name in Firebird.");
            // Sections are limited to the matched departments, so with no matched department this
            // array is empty and ApplyAsync will create the section.
            var sections = catalog.Sections.Where(s => (fixedSection ? s.Code == "1" : Same(s.Name, section))
                && departments.Any(d => d.Code == s.Department)).ToArray();
            if (fixedSection)
            {
                section = reservedSection?.Name ?? "GENERIC";
                // The target department is "1" for a fixed department, the single matched
                // department's code, or null when the match is ambiguous or empty.
                string? targetDepartment = fixedDepartment ? "1" : departments.Length == 1 ? departments[0].Code : null;
                if (catalog.UnavailableReservedSlots?.Contains("SECTION") == true)
                    errors.Add("SECTION ID 1 is archived or unavailable; it will not be overwritten.");
                // With no code "1" section in the catalog, it is treated as belonging to
                // department "1".
                if (targetDepartment is null || targetDepartment != (reservedSection?.Department ?? "1"))
                    errors.Add("SECTION ID 1 does not belong to the selected department. Map a valid section for that department.");
                notices.Add("Missing section uses ID 1 (" + section + ") when it belongs to the selected department.");
            }
            if (sections.Length > 1) errors.Add("Ambiguous section name in Firebird.");
            // Excluded rows and auxiliary barcodes skip first. In add mode a new barcode adds and
            // an existing one skips; in both mode an existing one updates; update mode only
            // updates existing items.
            var action = excludedRows.Contains(row.Row) || auxiliaryBarcode ? "skip"
                : match is null && review.Mode is "add" or "both" ? "add"
                : match is not null && review.Mode is "update" or "both" ? "update"
                : "skip";
            // The omission text explains every skip; an add-mode row whose barcode already exists
            // gets a specific message, and rows that will be written get null.
            string? omission = excludedRows.Contains(row.Row) ? "Excluded by user."
                : auxiliaryBarcode ? "Barcode already exists as an auxiliary code (ITEMS_AUX); product and auxiliary codes retained unchanged."
                : action == "skip" ? match is not null && review.Mode == "add"
                    ? "Barcode already exists; existing product retained unchanged." : "Not included by the selected add/update mode."
                : null;
            // Existing items start from a deep copy of their current payload, so the catalog
            // snapshot is never modified; new items start from NewItem defaults plus the matched
            // department's defaults when exactly one department matched.
            var payload = match?.Payload.DeepClone().AsObject() ?? NewItem(catalog);
            if (match is null && departments.Length == 1 && departments[0].Defaults is { } defaults)
                foreach (var setting in defaults) payload[setting.Key] = setting.Value?.DeepClone();
            // Snapshot taken before the row's values are applied, so notices and text fallbacks
            // can report and restore the pre-import value.
            var fallbackPayload = payload.DeepClone().AsObject();
            foreach (var setting in row.DefaultedFields ?? [])
                notices.Add($"{setting.Field}: source '{setting.Source}' replaced with {(match is null ? "new-item default" : "existing value")} '{fallbackPayload[setting.Field]}'; original source retained.");
            foreach (var set in row.Values) payload[set.Key] = set.Value?.DeepClone();
            // A vendor description is used only when lookups may be created; it takes precedence
            // over a numeric source vendor code.
            string? vendorName = review.Mapping.CreateMissingLookups ? row.LookupNames?.GetValueOrDefault("vendor_key") : null;
            bool generatedGeneral = review.UseGeneralVendor && action == "add";
            bool installedGeneralCatalog = false;
            bool installedReservedVendor = false;
            if (!string.IsNullOrWhiteSpace(vendorName))
            {
                if (!catalog.VendorsAvailable)
                {
                    errors.Add("VENDOR table is unavailable; no vendor or item can be created for this row.");
                }
                // The description is whitespace-collapsed and upper-cased; it must be 1–40
                // characters and encodable, otherwise it is dropped and the key is set to "0".
                vendorName = string.Join(' ', vendorName.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries)).ToUpperInvariant();
                bool importable = vendorName.Length is > 0 and <= 40;
                var legacy = System.Text.Encoding.GetEncoding(1251, System.Text.EncoderFallback.ExceptionFallback, System.Text.DecoderFallback.ExceptionFallback);
                try { legacy.GetBytes(vendorName); } catch (System.Text.EncoderFallbackException) { importable = false; }
                if (!importable)
                {
                    notices.Add("VENDOR description '" + vendorName + "' is unusable. Original source retained.");
                    vendorName = null;
                    payload["vendor_key"] = "0";
                }
                else
                {
                    // A single name match reuses that vendor's code. None keeps the description
                    // and sets the key to "0", so ApplyAsync creates the vendor before the item;
                    // with a GENERAL vendor requested, code "0" entries never match.
                    var vendorMatches = (catalog.Vendors ?? []).Where(v => Same(v.Name, vendorName)
                        && (!review.UseGeneralVendor || v.Code != "0")).ToArray();
                    if (vendorMatches.Length > 1) errors.Add("Ambiguous vendor description in Firebird.");
                    payload["vendor_key"] = vendorMatches.Length == 1 ? vendorMatches[0].Code : "0";
                    notices.Add(vendorMatches.Length == 1
                        ? $"VENDOR '{vendorName}' related to existing ID {vendorMatches[0].Code}; existing vendor unchanged."
                        : $"VENDOR '{vendorName}' will be created with its native counter and related before the product is added.");
                }
            }
            else if (row.Values.TryGetPropertyValue("vendor_key", out var vendor) && vendor?.ToString() is { } sourceVendor && sourceVendor != "0"
                && !realVendorCodes.Contains(sourceVendor))
            {
                // A source vendor code missing from the catalog becomes "0" with a notice when any
                // fallback applies, and is an error otherwise.
                if (review.UseDefaults || generatedGeneral || reservedCatalog)
                {
                    payload["vendor_key"] = "0";
                    notices.Add($"VENDOR: source '{sourceVendor}' was not found in Firebird. Original source retained.");
                }
                else errors.Add($"VENDOR {sourceVendor} was not found in Firebird. Review the vendor or choose optional defaults.");
            }
            // A reserved-catalog row without a vendor description whose key is not an existing
            // vendor code is pointed at vendor ID 1.
            if (reservedCatalog && string.IsNullOrWhiteSpace(vendorName))
            {
                if (!realVendorCodes.Contains(payload["vendor_key"]?.ToString() ?? ""))
                {
                    installedReservedVendor = true;
                    vendorName = reservedVendor?.Name ?? "GENERIC";
                    // Marks the vendor as an existing catalog entry only when a code "1" vendor
                    // was found in the snapshot.
                    installedGeneralCatalog = reservedVendor is not null;
                    if (!catalog.VendorsAvailable || catalog.UnavailableReservedSlots?.Contains("VENDOR") == true)
                        errors.Add("VENDOR ID 1 is archived or unavailable; it will not be overwritten.");
                    payload["vendor_key"] = "1";
                    notices.Add($"Missing vendor uses ID 1 ({vendorName}).");
                }
            }
            // For added rows that still have no real vendor, the single GENERAL vendor supplies
            // the key; zero or several leave the key at "0", and several also add an error.
            if (generatedGeneral && string.IsNullOrWhiteSpace(vendorName))
            {
                if (!realVendorCodes.Contains(payload["vendor_key"]?.ToString() ?? ""))
                {
                    vendorName = "GENERAL";
                    var generalVendor = generalVendors;
                    if (!catalog.VendorsAvailable)
                        errors.Add("VENDOR table is unavailable; the product requires a related vendor.");
                    else if (generalVendor.Length > 1)
                        errors.Add("Multiple GENERAL vendors exist in Firebird. Resolve the duplicate before importing this row.");
                    installedGeneralCatalog = generalVendor.Length == 1;
                    payload["vendor_key"] = installedGeneralCatalog ? generalVendor[0].Code : "0";
                    notices.Add(installedGeneralCatalog
                        ? $"Missing or unusable vendor assigned to GENERAL (ID {generalVendor[0].Code})."
                        : "Missing or unusable vendor needs GENERAL. If there is no active GENERAL vendor, creating it requires vendor maintenance permission.");
                }
            }
            // Sums the rates of the enabled tax slots: with tax1 and tax3 set and rates [7, 0, 5,
            // 0, 0], tax is 12. Any enabled slot with a missing five-entry table or a rate outside
            // 0–100 is an error.
            decimal tax = 0;
            for (int slot = 1; slot <= 5; slot++)
                if (payload["tax" + slot]?.GetValue<bool>() == true)
                {
                    var rates = catalog.TaxRates;
                    if (rates is not { Length: 5 } || rates[slot - 1] is < 0 or > 100)
                        errors.Add("Verify TAXTABLE setup before importing taxable prices.");
                    else tax += rates[slot - 1];
                }
            for (int plu = 1; plu <= 5; plu++)
            {
                // Existing items keep their stored prices with tax unless the row maps that price
                // or any tax flag.
                if (match is not null && !row.Values.ContainsKey("price" + plu) && !Enumerable.Range(1, 5).Any(i => row.Values.ContainsKey("tax" + i))) continue;
                decimal price = decimal.Parse(payload["price" + plu]!.ToString(), System.Globalization.CultureInfo.InvariantCulture);
                // Example: price 9.99 with tax 12 gives 9.99 × 1.12 = 11.1888, rounded to 11.19;
                // an exact midpoint such as 0.125 rounds up to 0.13.
                payload["vprice" + plu] = decimal.Round(price * (1 + tax / 100), 2, MidpointRounding.AwayFromZero);
            }
            // Uses the local date in yyyy-MM-dd form.
            payload["date_updated"] = DateTime.Today.ToString("yyyy-MM-dd");
            // Every text field is normalized, length-checked against the catalog column length
            // (fallbacks: 16 for upc, 50 for description, otherwise no limit) and encoding-checked
            // before it is written back into the payload.
            foreach (var field in FirebirdItemWriteBackService.Fields.Where(f => f.Kind == FirebirdItemWriteBackService.ItemFieldKind.Text))
            {
                string source = payload[field.Json]?.ToString() ?? "";
                string normalized = FirebirdItemWriteBackService.NormalizeText(field.Json, source);
                int limit = catalog.TextLengths.GetValueOrDefault(field.Column, field.Json == "upc" ? 16 : field.Json == "description" ? 50 : int.MaxValue);
                // With defaults on, a mapped text field other than upc or description that is too
                // long or not encodable reverts to its pre-import value; upc and description are
                // never replaced, only reported.
                if (review.UseDefaults && field.Json is not ("upc" or "description") && row.Values.ContainsKey(field.Json)
                    && (normalized.Length > limit || !Encodable(normalized)))
                {
                    normalized = FirebirdItemWriteBackService.NormalizeText(field.Json, fallbackPayload[field.Json]?.ToString() ?? "");
                    notices.Add($"{field.Column}: source '{source}' replaced with {(match is null ? "new-item default" : "existing value")} '{normalized}'; original source retained.");
                }
                if (field.Json is "upc" or "description" && normalized.Length == 0)
                    errors.Add(field.Column + " cannot be empty after legacy normalization.");
                if (normalized.Length > limit) errors.Add($"{field.Column} exceeds {limit} characters.");
                System.Text.Encoding.RegisterProvider(System.Text.CodePagesEncodingProvider.Instance);
                try { System.Text.Encoding.GetEncoding(1251, System.Text.EncoderFallback.ExceptionFallback, System.Text.DecoderFallback.ExceptionFallback).GetBytes(normalized); }
                catch (System.Text.EncoderFallbackException) { errors.Add(field.Column + " contains characters unsupported by the legacy database."); }
                payload[field.Json] = normalized;
            }
            // Payload validation failures become row errors instead of aborting the plan.
            try { SpreadsheetImportTarget.ValidateItemPayload(payload); }
            catch (InvalidOperationException error) { errors.Add(error.Message); }
            // With the skip option, any row that would be written but has errors becomes a skip,
            // and its omission text points to those errors.
            if (action != "skip" && errors.Count > 0 && review.SkipInvalidRows)
            { action = "skip"; omission = "Cannot import safely; omitted by the selected option. See row errors."; }
            // Existing items keep their record ID; new ones get an ID derived from the session ID
            // and the row number, such as "<session>|item|12".
            var id = match?.RecordId ?? SpreadsheetImportTarget.StableId($"{session.Id}|item|{row.Row}");
            // Duplicate errors and notices are removed, keeping their first-seen order.
            rows.Add(new(row.Row, barcode, payload["description"]?.ToString() ?? "", department, section, action, id, payload, match?.Checksum, [.. errors.Distinct()], row.Department, row.Section, [.. notices.Distinct()], omission, vendorName, installedGeneralCatalog, fixedDepartment, fixedSection, installedReservedVendor));
        }
        // Same exception-fallback check as above, used for the text-field fallback decision.
        bool Encodable(string value)
        {
            try { System.Text.Encoding.GetEncoding(1251, System.Text.EncoderFallback.ExceptionFallback, System.Text.DecoderFallback.ExceptionFallback).GetBytes(value); return true; }
            catch (System.Text.EncoderFallbackException) { return false; }
        }
        // Each call produces a new revision GUID; ApplyAsync refuses any revision other than the
        // one stored with the plan.
        return new(Guid.NewGuid().ToString(), review, rows.ToArray(), catalog, DateTimeOffset.UtcNow);
    }
    /// <summary>
    /// In cost-only mode a case_cost mapping is removed, along with any function entry whose key is
    /// no longer a mapped column; otherwise the review is returned unchanged.
    /// </summary>
    private static ImportReviewRequest NormalizeReview(ImportReviewRequest review)
    {
        if (!review.CostOnly || !review.Mapping.Columns.ContainsKey("case_cost")) return review;
        var columns = new Dictionary<string, int>(review.Mapping.Columns);
        columns.Remove("case_cost");
        var functions = review.Mapping.Functions is { } source
            ? source.Where(p => columns.ContainsKey(p.Key)).ToDictionary(p => p.Key, p => p.Value) : null;
        return review with { Mapping = review.Mapping with { Columns = columns, Functions = functions } };
    }
    /// <summary>
    /// Compares after collapsing whitespace, ignoring case: "General  Goods" equals "GENERAL
    /// GOODS".
    /// </summary>
    private static bool Same(string a, string b) => string.Equals(
        string.Join(' ', a.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries)),
        string.Join(' ', b.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries)),
        StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Vendor code "0" is the placeholder for a new record; ApplyAsync changes it to "1" when
    /// reserved vendor ID 1 must be created.
    /// </summary>
    internal static JsonObject NewVendor(string name) => new()
    {
        ["code"] = "0", ["name"] = name, ["vendor_type"] = "1", ["status"] = "1", ["terms"] = "1",
        ["interface_id"] = 0, ["credit_limit"] = 0m, ["date_created"] = DateTime.Today.ToString("yyyy-MM-dd")
    };

    /// <summary>
    /// Sets a default for every write-back field by kind (empty text, false, "0" for code and key
    /// fields, today for dates, 0 otherwise), then applies catalog column defaults of the form
    /// DEFAULT value.
    /// </summary>
    internal static JsonObject NewItem(ImportCatalog? catalog = null)
    {
        var item = new JsonObject();
        foreach (var field in FirebirdItemWriteBackService.Fields)
        {
            item[field.Json] = field.Kind switch
            {
                FirebirdItemWriteBackService.ItemFieldKind.Text => field.Json == "unit_name1" ? "UNIT EA" : "",
                FirebirdItemWriteBackService.ItemFieldKind.Boolean => false,
                FirebirdItemWriteBackService.ItemFieldKind.Integer when field.Json == "code" || field.Json.EndsWith("_key", StringComparison.Ordinal) => "0",
                FirebirdItemWriteBackService.ItemFieldKind.Date => DateTime.Today.ToString("yyyy-MM-dd"),
                _ => 0,
            };
            if (field.Kind == FirebirdItemWriteBackService.ItemFieldKind.Date) continue;
            // Date fields keep today's date; a missing expression, or one not starting with
            // DEFAULT, leaves the kind default.
            string? type = catalog?.DefaultExpressions?.GetValueOrDefault(field.Column);
            if (type is null) continue;
            string value = type.Trim();
            if (!value.StartsWith("DEFAULT", StringComparison.OrdinalIgnoreCase)) continue;
            // Drops the 7 letters of "DEFAULT", strips one pair of parentheses and unquotes with
            // doubled quotes undone: "DEFAULT ('It''s')" becomes "It's".
            value = value[7..].Trim();
            if (value.StartsWith('(') && value.EndsWith(')')) value = value[1..^1].Trim();
            bool quoted = value.Length >= 2 && value[0] == '\'' && value[^1] == '\'';
            if (quoted) value = value[1..^1].Replace("''", "'");
            // Text columns only accept quoted defaults; booleans accept 0/1 or FALSE/TRUE; code
            // and key integers are stored as strings, other integers and decimals as numbers; any
            // unparsable value keeps the kind default.
            if (field.Kind == FirebirdItemWriteBackService.ItemFieldKind.Text)
            {
                if (quoted) item[field.Json] = value;
            }
            else if (field.Kind == FirebirdItemWriteBackService.ItemFieldKind.Boolean)
            {
                if (value == "0" || value.Equals("FALSE", StringComparison.OrdinalIgnoreCase)) item[field.Json] = false;
                else if (value == "1" || value.Equals("TRUE", StringComparison.OrdinalIgnoreCase)) item[field.Json] = true;
            }
            else if (field.Kind == FirebirdItemWriteBackService.ItemFieldKind.Integer && int.TryParse(value, System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out int integer))
                item[field.Json] = field.Json == "code" || field.Json.EndsWith("_key", StringComparison.Ordinal) ? integer.ToString(System.Globalization.CultureInfo.InvariantCulture) : integer;
            else if (field.Kind == FirebirdItemWriteBackService.ItemFieldKind.Decimal && decimal.TryParse(value, System.Globalization.NumberStyles.Number, System.Globalization.CultureInfo.InvariantCulture, out decimal number))
                item[field.Json] = number;
        }
        return item;
    }
    /// <summary>
    /// Builds a conflict key from the row's source ID for department, section or vendor_key; only
    /// positive integers with a non-blank lookup name count. Department "05" gives "department|5",
    /// section 3 under department 5 gives "section|5|3".
    /// </summary>
    internal static string? LookupId(ImportParsedRow row, string field)
    {
        string? id = field == "department" ? row.Department : field == "section" ? row.Section : row.Values["vendor_key"]?.ToString();
        if (!int.TryParse(id, out int number) || number <= 0 || string.IsNullOrWhiteSpace(row.LookupNames?.GetValueOrDefault(field))) return null;
        string scope = field == "section" ? row.Department + "|" : "";
        return field + "|" + scope + number;
    }

    /// <summary>
    /// Builds a new plan for a session that has not started applying, persists it in session.json
    /// and returns it.
    /// </summary>
    public async Task<ImportPlan> ReviewAsync(string org, string store, string id, ImportReviewRequest input, CancellationToken ct, bool? validCandidatesOnly = null, string? expectedRevision = null)
    {
        // Only add mode is accepted, checked before waiting on the lock.
        if (input.Mode is not "add") throw new InvalidOperationException("Import Data only adds new items. Existing barcodes are skipped and never updated.");
        await gate.WaitAsync(ct);
        try
        {
        string folder = Folder(org, store, id);
        // Once progress.json exists the stored plan is frozen, because applied rows refer to its
        // revision.
        if (File.Exists(Path.Combine(folder, "progress.json")))
            throw new InvalidOperationException("This import has started. Create a new review instead of changing its original plan.");
        var session = await ReadAsync(org, store, id, ct);
        // When the caller passes the revision it last saw, a plan replaced in the meantime makes
        // this call throw instead of overwriting it.
        if (expectedRevision is not null && session.Plan?.Revision != expectedRevision)
            throw new InvalidOperationException("The review changed. Reload it before preparing candidates.");
        input = NormalizeReview(input);
        // The explicit option overrides whatever the request said about skipping invalid rows.
        if (validCandidatesOnly is not null) input = input with { SkipInvalidRows = validCandidatesOnly.Value };
        // Parsed without defaults only to collect barcodes for the catalog read; Plan parses again
        // with the review's own setting.
        var importRows = SpreadsheetImportWorkbook.Parse(session.Workbook, input.Mapping, false);
        if (importRows.Length == 0)
            throw new InvalidOperationException("No product rows found. Review the selected sheet, header and columns.");
        // Only non-empty raw barcodes of up to 16 characters are sent for the catalog read.
        var catalog = await target.ReadForRelationshipsAsync(org, store,
            importRows.Select(r => r.Values["upc"]?.ToString() ?? "")
                .Where(b => b.Length is > 0 and <= 16).ToArray(),
            input.Mapping.Columns.ContainsKey("vendor_key"), input.UseGeneralVendor, ct, input.UseReservedCatalogOne);
        var plan = Plan(session, input, catalog);
        var reviewed = session with { Plan = plan };
        await Durable(Path.Combine(folder, "session.json"), reviewed, ct);
        cached = reviewed; return plan;
        }
        finally { gate.Release(); }
    }
    /// <summary>
    /// A missing progress file reads as an empty revision, zero counters and "not-started".
    /// </summary>
    public async Task<ImportProgress> ProgressAsync(string org, string store, string id, CancellationToken ct)
    {
        string path = Path.Combine(Folder(org, store, id), "progress.json");
        var progress = await ReadDurable<ImportProgress>(path, ct);
        return progress ?? new ImportProgress("", 0, 0, "not-started", null);
    }
    /// <summary>
    /// Returns up to 100 saved omission records starting at offset, plus the total file count; each
    /// must belong to the current plan revision.
    /// </summary>
    public async Task<ImportOmissionPage> OmissionsAsync(string org, string store, string id, int offset, CancellationToken ct)
    {
        var session = await ReadAsync(org, store, id, ct);
        string folder = Path.Combine(Folder(org, store, id), "row-omissions");
        // Ordinal order over names that start with a zero-padded row number, so pages follow
        // spreadsheet row order.
        string[] files = Directory.Exists(folder)
            ? Directory.GetFiles(folder, "*.json").Order(StringComparer.Ordinal).ToArray() : [];
        if (files.Length > 50_000) throw new InvalidOperationException("Omission evidence exceeds the import row limit; preserve it for review.");
        var rows = new List<ImportRowOmission>();
        foreach (string file in files.Skip(Math.Max(0, offset)).Take(100))
        {
            var source = await ReadDurable<ImportRowOmission>(file, ct)
                ?? throw new InvalidOperationException("Original omission evidence unavailable.");
            if (source.Revision != session.Plan?.Revision)
                throw new InvalidOperationException("Original omission review differs; preserve it for reconciliation.");
            rows.Add(source);
        }
        return new(files.Length, Math.Max(0, offset), rows.ToArray());
    }
    /// <summary>
    /// Applies at most one batch of the confirmed plan, resuming at progress.Next. Each row is
    /// checked against a fresh catalog, its missing department, section and vendor are created, and
    /// the item is written, with progress saved around every write.
    /// </summary>
    public async Task<ImportProgress> ApplyAsync(string org, string store, string id, string revision,
        bool confirmed, CancellationToken ct, int maximumRows = 20,
        Func<bool>? pauseRequested = null)
    {
        if (!confirmed) throw new InvalidOperationException("Review and explicitly confirm the import first.");
        await gate.WaitAsync(ct);
        try
        {
        var session = await ReadAsync(org, store, id, ct);
        var plan = session.Plan ?? throw new InvalidOperationException("Preview is required.");
        // Rejects plans from an older review that contain update actions.
        if (plan.Review.Mode != "add" || plan.Rows.Any(r => r.Action is not ("add" or "skip")))
            throw new InvalidOperationException("Import Data only adds new items. An older update review cannot be imported.");
        // The revision must match and no row that would be written may carry errors.
        if (plan.Revision != revision || plan.Rows.Any(r => r.Action != "skip" && r.Errors.Length > 0))
            throw new InvalidOperationException("Review changed or contains errors. Correct or exclude the flagged rows.");
        string folder = Folder(org, store, id);
        string progressPath = Path.Combine(folder, "progress.json");
        var progress = await ProgressAsync(org, store, id, ct);
        // An unconfirmed earlier write stops every later batch until it is reconciled elsewhere.
        if (progress.State is "writing" or "needs-review")
            throw new InvalidOperationException("The original write is unconfirmed. Reconcile its original record/operation in System Log; it will not be repeated.");
        // Progress that belongs to a different revision of this import is refused.
        if (progress.Revision.Length > 0 && progress.Revision != revision) throw new InvalidOperationException("The original import revision does not match.");
        progress = progress with { Revision = revision, State = "running" };
        // The connection scope lasts until the method returns, covering every catalog and item
        // write of this batch.
        using var _ = SpreadsheetImportConnections.Begin(options.Value.LegacyFirebirdCommandTimeoutSeconds);
        SpreadsheetImportConnections.BeginCatalogBatch();
        // Batch size is clamped: 0 becomes 1 and 1000 becomes 500.
        int batchSize = Math.Clamp(maximumRows, 1, 500);
        int stop = Math.Min(plan.Rows.Length, progress.Next + batchSize);
        // Payloads are validated again before any write, so an invalid row aborts the batch before
        // the preflight or any catalog changes.
        foreach (var validate in plan.Rows.Skip(progress.Next).Take(batchSize).Where(r => r.Action != "skip"))
            SpreadsheetImportTarget.ValidateItemPayload(validate.Payload);
        if (plan.Rows.Skip(progress.Next).Take(batchSize).Any(r => r.Action != "skip"))
            await target.PreflightAsync(org, store, ct);
        // Batches that would write read a fresh catalog for their own barcodes; a batch of only
        // skips uses the plan's snapshot.
        var current = plan.Rows.Skip(progress.Next).Take(batchSize).Any(r => r.Action != "skip")
            ? await target.ReadForRelationshipsAsync(org, store,
                plan.Rows.Skip(progress.Next).Take(batchSize).Where(r => r.Action != "skip")
                    .Select(r => r.Barcode).ToArray(),
                plan.Review.Mapping.Columns.ContainsKey("vendor_key"), plan.Review.UseGeneralVendor, ct,
                plan.Review.UseReservedCatalogOne)
            : plan.Catalog;
        // Mutable copies grow as entries are created during this batch, so later rows reuse a new
        // department, section or vendor instead of creating it again.
        var departments = current.Departments.ToList();
        var sections = current.Sections.ToList();
        var vendors = (current.Vendors ?? []).ToList();
        var realVendorCodes = vendors.Select(v => v.Code).Where(code => code != "0").ToHashSet(StringComparer.Ordinal);
        string omittedPath = Path.Combine(folder, "row-omissions");
        // The directory listing is reused only while the same import folder is applied by this
        // instance.
        if (omissionFolder != omittedPath)
        {
            omissionFiles = Directory.Exists(omittedPath)
                ? Directory.GetFiles(omittedPath, "*.json").Select(p => Path.GetFileName(p)).ToHashSet()
                : [];
            omissionFolder = omittedPath;
        }
        // Records a row as omitted without writing it: new evidence is saved once, then Next and
        // the omission count advance and progress is saved. Saved evidence is reused as is, after
        // checking it matches this revision, row and record.
        async Task AddRuntimeOmission(ImportPlannedRow row, string kind, string reason, ImportRowOmission? original = null)
        {
            var evidence = original ?? new ImportRowOmission(
                plan.Revision, row.Row, row.RecordId, row.Barcode, row.Description,
                kind, reason, "omitted-before-item-write", DateTimeOffset.UtcNow);
            if (evidence.Revision != revision || evidence.RecordId != row.RecordId || evidence.Row != row.Row)
                throw new InvalidOperationException("Original omission identity differs; preserve it for review.");
            if (original is null)
            {
                // CancellationToken.None keeps a cancellation from interrupting these writes, so
                // evidence and progress are saved together.
                await Durable(Path.Combine(omittedPath, OmissionFileName(row)), evidence, CancellationToken.None);
                omissionFiles.Add(OmissionFileName(row));
            }
            progress = progress with { Next = progress.Next + 1, State = "running", Message = null,
                RuntimeOmissions = progress.RuntimeOmissions + 1, LastOmission = evidence };
            await Durable(progressPath, progress, CancellationToken.None);
        }
        // The loop may stop early on a pause request or cancellation; progress then stays at the
        // last saved row.
        for (int index = progress.Next; index < stop; index++)
        {
            if (pauseRequested?.Invoke() == true) break;
            var row = plan.Rows[index];
            ct.ThrowIfCancellationRequested();
            // Skipped rows advance Next only in memory; the value is saved at the next checkpoint
            // write.
            if (row.Action == "skip") { progress = progress with { Next = index + 1 }; continue; }
            // A row with saved evidence repeats its earlier omission instead of being checked
            // against the current catalog.
            if (omissionFiles.Contains(OmissionFileName(row)))
            {
                var original = await ReadDurable<ImportRowOmission>(Path.Combine(omittedPath, OmissionFileName(row)), ct)
                    ?? throw new InvalidOperationException("Original omission unavailable.");
                await AddRuntimeOmission(row, original.Kind, original.Reason, original);
                continue;
            }
            var existing = current.Items.GetValueOrDefault(row.Barcode) ?? [];
            // Auxiliary barcodes and barcodes that appeared since review are omitted with evidence
            // instead of failing the batch.
            if (row.Action == "add" && current.AuxiliaryBarcodes?.Contains(row.Barcode) == true)
            {
                await AddRuntimeOmission(row, "auxiliary", "Barcode already exists as an auxiliary code (ITEMS_AUX); product and auxiliary codes retained unchanged. No new item write started.");
                continue;
            }
            if (row.Action == "add" && existing.Length > 0)
            {
                await AddRuntimeOmission(row, "duplicate", "Barcode already exists in Firebird after review; existing product retained unchanged. No new item write started.");
                continue;
            }
            // Any other mismatch with the catalog aborts the batch before a write; for updates the
            // item must be unique with the same checksum, the same record ID, and no identity
            // conflict or pending write.
            if ((row.Action == "add" ? existing.Length != 0 : existing.Length != 1 || existing[0].Checksum != row.ExpectedChecksum
                || existing[0].RecordId != row.RecordId || existing[0].IdentityConflict || existing[0].PendingWrite))
                    throw new InvalidOperationException($"Row {row.Row} changed in Firebird after preview. No new write was started for this row.");
            ImportTarget? reviewedVendor = null;
            string? wantedVendor = row.VendorName;
            if (wantedVendor is not null)
            {
                if (!current.VendorsAvailable)
                {
                    await AddRuntimeOmission(row, "vendor", "VENDOR table is unavailable; no catalog or product write started.");
                    continue;
                }
                // Vendor ID 1 rows match only code "1"; others match by name, excluding code "0"
                // when a GENERAL vendor is in use.
                var vendorMatches = vendors.Where(v => row.ReservedVendorOne ? v.Code == "1"
                    : Same(v.Name, wantedVendor) && (!plan.Review.UseGeneralVendor || v.Code != "0")).ToArray();
                if (vendorMatches.Length > 1)
                {
                    await AddRuntimeOmission(row, "vendor", "Vendor description became ambiguous; no catalog or product write started.");
                    continue;
                }
                reviewedVendor = vendorMatches.FirstOrDefault();
                if (row.ReservedVendorOne && current.UnavailableReservedSlots?.Contains("VENDOR") == true)
                {
                    await AddRuntimeOmission(row, "vendor", "VENDOR ID 1 is archived or unavailable; no catalog or product write started.");
                    continue;
                }
                // A row marked for reuse only is omitted when its vendor no longer exists, instead
                // of creating one.
                if (reviewedVendor is null && row.ReuseVendorOnly)
                {
                    await AddRuntimeOmission(row, "vendor", "The default vendor changed after review. Rebuilding it was not approved; no catalog or product write started.");
                    continue;
                }
            }
            else if ((plan.Review.UseGeneralVendor || plan.Review.UseReservedCatalogOne)
                && row.Action == "add"
                && !realVendorCodes.Contains(row.Payload["vendor_key"]?.ToString() ?? ""))
            {
                // Rows that relied on an existing vendor code are omitted if that code has
                // disappeared since review.
                await AddRuntimeOmission(row, "vendor", "The reviewed vendor is no longer available; no catalog or product write started.");
                continue;
            }
            // Ambiguous departments are omitted with evidence when invalid rows may be skipped,
            // and abort the batch otherwise; sections follow the same rule.
            var matchingDepartments = departments.Where(d => row.ReservedDepartmentOne ? d.Code == "1" : Same(d.Name, row.Department)).ToArray();
            if (matchingDepartments.Length > 1 && plan.Review.SkipInvalidRows)
            {
                await AddRuntimeOmission(row, "classification", "Department became ambiguous after review; no item write started.");
                continue;
            }
            if (matchingDepartments.Length > 1)
                throw new InvalidOperationException("Department became ambiguous after review.");
            var dept = matchingDepartments.FirstOrDefault();
            var reservedSection = sections.FirstOrDefault(s => s.Code == "1");
            if ((row.ReservedDepartmentOne && current.UnavailableReservedSlots?.Contains("DPTO") == true)
                || (row.ReservedSectionOne && current.UnavailableReservedSlots?.Contains("SECTION") == true))
            {
                await AddRuntimeOmission(row, "classification", "A reserved catalog ID 1 is archived or unavailable; no catalog or product write started.");
                continue;
            }
            // With no code "1" section in the catalog, it is treated as belonging to department
            // "1".
            if (row.ReservedSectionOne && (dept?.Code ?? (row.ReservedDepartmentOne ? "1" : null)) != (reservedSection?.Department ?? "1"))
            {
                await AddRuntimeOmission(row, "classification", "SECTION ID 1 does not belong to the selected department; no catalog or product write started.");
                continue;
            }
            string departmentName;
            if (dept is null)
            {
                // Creates the department once per name: the identity uses the import ID plus the
                // upper-cased name (or "#1"), so "Dairy" and "DAIRY" share one record. The value
                // WriteAsync returns becomes the department code used for the item and later rows.
                departmentName = row.ReservedDepartmentOne ? "GENERIC" : row.Department;
                string newDepartmentId = await InstallCatalogAsync(
                    "departments", SpreadsheetImportTarget.StableId(id + "|department|" + (row.ReservedDepartmentOne ? "#1" : departmentName.ToUpperInvariant())),
                    new JsonObject { ["code"] = row.ReservedDepartmentOne ? "1" : "0", ["name"] = departmentName }, true,
                    row.ReservedDepartmentOne ? "import:require-reserved-one" : null);
                departments.Add(dept = new(newDepartmentId, departmentName, "", null));
            }
            // Sections are searched only under the resolved department's code.
            var matchingSections = sections.Where(s => s.Department == dept.Code && (row.ReservedSectionOne ? s.Code == "1" : Same(s.Name, row.Section))).ToArray();
            if (matchingSections.Length > 1 && plan.Review.SkipInvalidRows)
            {
                await AddRuntimeOmission(row, "classification", "Section became ambiguous after review; no item write started.");
                continue;
            }
            if (matchingSections.Length > 1)
                throw new InvalidOperationException("Section became ambiguous after review.");
            var section = matchingSections.FirstOrDefault();
            if (section is null)
            {
                // departmentName is reused here to hold the new section's name.
                departmentName = row.ReservedSectionOne ? "GENERIC" : row.Section;
                string newSectionId = await InstallCatalogAsync(
                    "sections", SpreadsheetImportTarget.StableId(id + "|section|" + dept.Code + "|" + (row.ReservedSectionOne ? "#1" : departmentName.ToUpperInvariant())),
                    new JsonObject { ["code"] = row.ReservedSectionOne ? "1" : "0", ["name"] = departmentName, ["department_key"] = dept.Code }, true,
                    row.ReservedSectionOne ? "import:require-reserved-one" : null);
                sections.Add(section = new(newSectionId, departmentName, dept.Code, null));
            }
            // The stored plan row is copied, so the plan is not changed by filling in keys
            // resolved in this run.
            var payload = row.Payload.DeepClone().AsObject();
            payload["department_key"] = dept.Code;
            payload["section_key"] = section.Code;
            if (wantedVendor is not null)
            {
                var vendor = reviewedVendor;
                if (vendor is null)
                {
                    // A new vendor is created under code "1" for vendor ID 1 rows, otherwise as a
                    // new record, and is added to the lists so later rows reuse it.
                    departmentName = row.ReservedVendorOne ? "GENERIC" : wantedVendor;
                    var newVendor = NewVendor(departmentName);
                    if (row.ReservedVendorOne) newVendor["code"] = "1";
                    string newVendorId = await InstallCatalogAsync(
                        "vendors", SpreadsheetImportTarget.StableId(id + "|vendor|" + (row.ReservedVendorOne ? "#1" : wantedVendor.ToUpperInvariant())),
                        newVendor, true,
                        row.ReservedVendorOne ? "import:require-reserved-one" : null);
                    vendors.Add(vendor = new(newVendorId, departmentName, "", null));
                    realVendorCodes.Add(newVendorId);
                }
                payload["vendor_key"] = vendor.Code;
            }
            // The item write uses the planned record ID; for new items isNew is true and the
            // checksum comes from the plan.
            await InstallCatalogAsync("items", row.RecordId, payload, row.Action == "add",
                row.ExpectedChecksum);
            // Saves "writing" with the row, entity and identity before each write; a failure saves
            // "needs-review" with the error and rethrows. Catalog writes return to "running"; an
            // item write stays "writing" until the row is saved as confirmed below.
            async Task<string> InstallCatalogAsync(string entity, string recordId,
                JsonObject entityPayload, bool isNew, string? checksum)
            {
                progress = progress with { State = "writing",
                    Message = $"Row {row.Row}; {entity}; original identity {recordId}" };
                await Durable(progressPath, progress, CancellationToken.None);
                string actual;
                try
                {
                    actual = await target.WriteAsync(org, store, entity, recordId,
                    entityPayload, isNew, checksum, ct);
                }
                catch (Exception error)
                {
                    progress = progress with { State = "needs-review",
                        Message = $"Row {row.Row}; {entity}; original identity {recordId}; {error.GetType().Name}: {error.Message}" };
                    await Durable(progressPath, progress, CancellationToken.None);
                    throw;
                }
                if (entity != "items")
                {
                    progress = progress with { State = "running", Message = null };
                    await Durable(progressPath, progress, CancellationToken.None);
                }
                return actual;
            }
            // Next and Confirmed are saved only after the item write returns, so a crash between
            // the two leaves "writing" and blocks a repeat.
            progress = progress with { Next = index + 1, Confirmed = progress.Confirmed + 1, State = "running", Message = null };
            await Durable(progressPath, progress, CancellationToken.None);
        }
        // "completed" only when every row has been passed; a batch limit or pause ends as "ready".
        progress = progress with { State = progress.Next == plan.Rows.Length ? "completed" : "ready" };
        await Durable(progressPath, progress, CancellationToken.None);
        return progress;
        } finally { gate.Release(); }
    }
    /// <summary>
    /// Requires a row number of 1–50,000 and a GUID record ID; row 42 gives "00042-&lt;record
    /// guid&gt;.json", so names sort in row order.
    /// </summary>
    internal static string OmissionFileName(ImportPlannedRow row)
    {
        if (row.Row is < 1 or > 50_000 || !Guid.TryParse(row.RecordId, out Guid recordId))
            throw new InvalidOperationException("Invalid original omission identity; preserve the review.");
        return $"{row.Row:D5}-{recordId:D}.json";
    }
}
