/*
 * Keeps one store's link to a delivery hub: the protected client secret, the chosen hub store, the
 * provider list, menu previews and a log of cloud operations. All of it is persisted as a single
 * JSON record per org and store, and one semaphore guards it. Public methods load that record and
 * call the hub through SendAsync, which fetches and caches a bearer token and turns HTTP failures
 * into KitchenHubException codes. They then write the whole record back through a temporary file.
 * Changes that reach the cloud run through MutateAsync, which records a pending job before sending
 * and an outcome after. A menu is submitted in two steps: a preview whose id and hash are saved,
 * then a submit that quotes both and must rebuild to the same hash.
 */
using System.Net;
using System.Security.Cryptography;
using System.Text.Json;
using OblaRo.KitchenHub;
using Microsoft.AspNetCore.DataProtection;
using Microsoft.Extensions.Options;

namespace OblaRo.ProductEdge;

/// <summary>
/// The store's link to the KitchenHub delivery aggregator: settings with a protected client
/// secret, the delivery providers and their online state, the menu built from the POS and its
/// photos. Each store's state is one file under DataDirectory/kitchenhub; cloud calls go to
/// EdgeOptions.KitchenHubApiUrl.
/// </summary>
public sealed class KitchenHubService : IDisposable
{
    /// <summary>
    /// Directory holding one JSON record per store; the file name comes from the same org and store
    /// namespace the photos use.
    /// </summary>
    private readonly string root;
    /// <summary>
    /// Kept with a trailing slash so relative paths such as v2/stores resolve beneath the
    /// configured path; without it, relative resolution would replace the last segment of the base.
    /// </summary>
    private readonly Uri api;
    private readonly IDataProtectionProvider protection;
    private readonly KitchenHubLinkPolicy linkPolicy;
    private readonly IKitchenHubMenuSource menuSource;
    private readonly IParentPhotoPublisher photoPublisher;
    private readonly IItemPhotoUrlStore itemPhotoUrlSource;
    private readonly IKitchenHubItemPhotoUrlStore photoUrlStore;
    private readonly HttpClient http;
    /// <summary>
    /// Stored without a trailing slash and handed to the menu readback, which uses it when checking
    /// the photo links the hub returns.
    /// </summary>
    private readonly string photoHost;
    /// <summary>
    /// Only a client created by this constructor is disposed; an injected client belongs to the
    /// caller.
    /// </summary>
    private readonly bool ownsHttp;
    /// <summary>
    /// One gate per service instance, shared by every store. It serializes load, change and save,
    /// so two writers cannot both read revision 4 and each save revision 5.
    /// </summary>
    private readonly SemaphoreSlim gate = new(1);
    /// <summary>
    /// Cached access tokens keyed by the saved protected-secret text, so a different saved secret
    /// text never reuses a token fetched for another. Guarded by lock rather than the gate, because
    /// StoresAsync fetches tokens without holding the gate.
    /// </summary>
    private readonly Dictionary<string, (string Token, DateTimeOffset Expires)> tokens = new();

    public KitchenHubService(IOptions<EdgeOptions> options, IDataProtectionProvider protection,
        KitchenHubLinkPolicy linkPolicy, IKitchenHubMenuSource menuSource, IParentPhotoPublisher photoPublisher,
        IItemPhotoUrlStore itemPhotoUrlSource, IKitchenHubItemPhotoUrlStore photoUrlStore, HttpClient? http = null)
    {
        root = Path.Combine(options.Value.DataDirectory, "kitchenhub");
        api = new Uri(options.Value.KitchenHubApiUrl.TrimEnd('/') + "/");
        photoHost = options.Value.PhotoHostUrl.TrimEnd('/');
        this.protection = protection;
        this.linkPolicy = linkPolicy;
        this.menuSource = menuSource;
        this.photoPublisher = photoPublisher;
        this.itemPhotoUrlSource = itemPhotoUrlSource;
        this.photoUrlStore = photoUrlStore;
        // Redirects are disabled so the bearer token only ever reaches the configured API.
        this.http = http ?? new HttpClient(new HttpClientHandler { AllowAutoRedirect = false, UseCookies = false }) { Timeout = TimeSpan.FromSeconds(30) };
        // Records whether this instance created the client, so Dispose releases only what it owns.
        ownsHttp = http is null;
    }
    public void Dispose() { if (ownsHttp) http.Dispose(); }

    /// <summary>
    /// Reads without the gate; because saves replace the file by a move, a reader sees either the
    /// old record or the new one.
    /// </summary>
    public async Task<KitchenHubView> ReadAsync(string org, string store, CancellationToken ct) =>
        View(org, store, await LoadAsync(org, store, ct));

    public async Task<KitchenHubView> SaveAsync(string org, string store, KitchenHubSettingsWrite input, CancellationToken ct)
    {
        // A missing station defaults to 1. The price level must be 1 to 5, and both are checked
        // before the gate is taken, so a bad request never waits.
        int station = input.StationId ?? 1;
        if (station <= 0 || input.PriceLevel is < 1 or > 5) throw new KitchenHubException(422, "kitchenhub_station_or_price_level_invalid");
        await gate.WaitAsync(ct);
        try
        {
            var current = await LoadAsync(org, store, ct);
            // Optimistic concurrency: a form loaded at revision 3 cannot be saved once another
            // save has moved the record to revision 4.
            if (input.ExpectedRevision != current.Revision) throw new KitchenHubException(409, "kitchenhub_revision_conflict");
            // A blank secret keeps the saved one, so the store or station can change without
            // entering it again.
            string clientId = input.ClientId?.Trim() ?? "", secret = string.IsNullOrWhiteSpace(input.ClientSecret)
                ? current.SecretCipher.Length == 0 ? "" : Unprotect(org, store, current.SecretCipher) : input.ClientSecret.Trim();
            // On a first save there is no stored cipher, so a blank secret resolves to an empty
            // string and is refused here.
            if (clientId.Length == 0 || secret.Length == 0) throw new KitchenHubException(422, "kitchenhub_credentials_required");
            // The secret is protected again on every save. The location and store name are cleared
            // and refilled only from a successful lookup below, so stale names from an earlier
            // store never survive.
            var next = current with
            {
                Revision = current.Revision + 1, ClientId = clientId, SecretCipher = Protector(org, store).Protect(secret),
                StationId = station, PriceLevel = input.PriceLevel, StoreId = input.StoreId?.Trim() ?? "",
                LocationId = "", StoreName = "", LastCode = "settings_saved"
            };
            // Providers and their observation time belonged to the previous hub store, so they are
            // dropped; the job log is kept.
            if (next.StoreId != current.StoreId) next = next with { Providers = [], ObservedAt = null };
            // A chosen store is looked up with the new credentials, so a wrong secret or store id
            // is refused before anything is saved. A blank store id saves the credentials alone.
            if (next.StoreId.Length > 0)
            {
                // The lookup uses next, so the token is requested with the new client id and
                // secret. A failure here throws before SaveStateAsync, leaving the old record
                // untouched.
                var found = (await ReadStoresAsync(org, store, next, ct)).FirstOrDefault(s => s.Id == next.StoreId)
                    ?? throw new KitchenHubException(422, "kitchenhub_store_not_found");
                next = next with { LocationId = found.LocationId, StoreName = found.Name };
            }
            // Only this path increments Revision; refreshes, previews and cloud operations save
            // without changing it.
            return View(org, store, await SaveStateAsync(org, store, next, ct));
        }
        finally { gate.Release(); }
    }

    /// <summary>
    /// Needs credentials but no chosen store, so it can list stores before one is picked; it takes
    /// no gate and saves nothing.
    /// </summary>
    public async Task<object> StoresAsync(string org, string store, CancellationToken ct) =>
        await ReadStoresAsync(org, store, await LoadAsync(org, store, ct), ct);

    public async Task<KitchenHubView> RefreshAsync(string org, string store, CancellationToken ct)
    {
        await gate.WaitAsync(ct);
        try
        {
            // Linked refuses with 409 unless credentials and a store id are all present, before
            // any network call.
            var state = await ReadProvidersAsync(org, store, Linked(await LoadAsync(org, store, ct)), ct);
            // The revision is unchanged, so an expected revision held by a client stays valid
            // after a refresh.
            return View(org, store, await SaveStateAsync(org, store, state with { LastCode = "refreshed" }, ct));
        }
        finally { gate.Release(); }
    }

    /// <summary>
    /// The provider id is part of the operation's identity, so one operation id cannot be reused
    /// for another provider.
    /// </summary>
    public Task<KitchenHubView> SetOnlineAsync(string org, string store, string providerId, KitchenHubStatusWrite input, CancellationToken ct) =>
        MutateAsync(org, store, input.OperationId, input.ExpectedRevision, input.Online ? "set_online" : "set_offline", providerId, async (state, job) =>
        {
            // Uses the provider list from the last refresh; a provider not listed gives 404, and
            // one not reported as connected gives 409.
            if (Known(state, providerId).ConnectionState != "connected") throw new KitchenHubException(409, "kitchenhub_provider_not_connected");
            // The operation id travels as the idempotency key, so a resend after an unconfirmed
            // attempt names the same change.
            await SendAsync(org, store, state, HttpMethod.Put, ProviderPath(state, providerId, "status"), new { online = input.Online }, input.OperationId, ct);
            // Applied here means the hub accepted the request, which is why the codes say
            // requested rather than confirmed.
            var applied = job with { State = "applied", Code = input.Online ? "provider_online_requested" : "provider_offline_requested" };
            // The providers are read again so the view shows what the hub now reports.
            return (await ReadProvidersAsync(org, store, WithJob(state, applied), ct), applied);
        }, ct);

    /// <summary>
    /// The redirect is validated before MutateAsync, so a refused address never creates a job
    /// record.
    /// </summary>
    public Task<KitchenHubView> ConnectAsync(string org, string store, string providerId, KitchenHubConnectWrite input, CancellationToken ct)
    {
        // The hub sends the manager back to this address, so it must be one of this application's
        // own origins.
        if (!Uri.TryCreate(input.RedirectUrl, UriKind.Absolute, out var redirect) || redirect.UserInfo.Length != 0
            || !linkPolicy.RedirectOrigins.Contains(redirect.GetLeftPart(UriPartial.Authority), StringComparer.OrdinalIgnoreCase))
            throw new KitchenHubException(422, "kitchenhub_redirect_not_allowed");
        // Unlike a status change, connecting needs only a listed provider, not a connected one.
        return MutateAsync(org, store, input.OperationId, input.ExpectedRevision, "connect", providerId, async (state, job) =>
        {
            Known(state, providerId);
            var answer = await SendAsync(org, store, state, HttpMethod.Post, ProviderPath(state, providerId, "connect"),
                new { redirect_url = redirect.AbsoluteUri }, input.OperationId, ct);
            // Only an https link on a KitchenHub host is handed to the browser.
            if (!Uri.TryCreate(Text(answer, "connect_url"), UriKind.Absolute, out var link) || link.Scheme != Uri.UriSchemeHttps
                || !link.IsDefaultPort || link.UserInfo.Length != 0 || !linkPolicy.ConnectHosts.Contains(link.IdnHost, StringComparer.OrdinalIgnoreCase))
                throw new KitchenHubException(502, "kitchenhub_connect_link_rejected");
            // The state is unchanged. The link is kept in the job record, so a repeated operation
            // id is answered with the same link without calling the hub again.
            return (state, job with { State = "applied", Code = "connect_link_ready", ConnectUrl = link.AbsoluteUri });
        }, ct);
    }

    /// <summary>Newest first.</summary>
    public async Task<IReadOnlyList<KitchenHubJobView>> JobsAsync(string org, string store, CancellationToken ct) =>
        (await LoadAsync(org, store, ct)).Jobs.Reverse().ToArray();

    /// <summary>
    /// Building a preview also saves its id and hash, so opening a preview makes any earlier one
    /// unsubmittable.
    /// </summary>
    public Task<KitchenHubMenuPreview> PreviewMenuAsync(string org, string store, CancellationToken ct) =>
        PreviewAsync(org, store, false, ct);

    /// <summary>The preview with each photo's state, read from its file.</summary>
    public Task<KitchenHubMenuPreview> PrepareMenuPhotosAsync(string org, string store, CancellationToken ct) =>
        PreviewAsync(org, store, true, ct);

    /// <summary>
    /// Publishes up to MaximumImages photos that have no link yet, then answers a fresh preview
    /// with photo states. A photo whose saved link names other bytes is left for review.
    /// </summary>
    public async Task<KitchenHubMenuPreview> PreparePhotosAsync(string org, string store, KitchenHubPhotoPrepareWrite input, CancellationToken ct)
    {
        // Checked before the gate. The cap bounds how many uploads one request may perform.
        if (input.OperationId == Guid.Empty || input.MaximumImages is < 1 or > 100) throw new KitchenHubException(422, "kitchenhub_photo_request_invalid");
        await gate.WaitAsync(ct);
        try
        {
            var state = await LoadAsync(org, store, ct);
            if (input.ExpectedRevision != state.Revision) throw new KitchenHubException(409, "kitchenhub_revision_conflict");
            // Checked after the revision, so a stale form gets 409 conflict before the hosting
            // check.
            if (!photoPublisher.IsConfigured(org, store)) throw new KitchenHubException(409, "photo_hosting_not_configured");
            var menu = await menuSource.ReadAsync(org, store, store, state.StationId, state.PriceLevel, ct);
            int published = 0;
            foreach (var reference in menu.PhotoReferences)
            {
                // With a cap of 3 and ten photos needing upload, the first three in menu order are
                // published; a later call continues with the rest.
                if (published == input.MaximumImages) break;
                var (available, url) = await photoUrlStore.ReadAsync(org, store, reference.ProductId, ct);
                // Only photos without a link are published. Ready, changed, invalid and
                // unavailable photos are skipped, so a changed photo is never silently replaced.
                if ((await PhotoStateAsync(org, store, reference, available, url, ct)).State != "needs_upload") continue;
                await PublishPhotoAsync(org, store, reference, ct);
                published++;
            }
            // Built after publishing, so the new links are inside the preview's payload and hash.
            var preview = await BuildPreviewAsync(org, store, state, true, ct);
            var now = DateTimeOffset.UtcNow;
            // Recorded directly rather than through MutateAsync. WithJob replaces any earlier
            // record with the same operation id, and the code carries the count, for example
            // photos_published_3.
            await SaveStateAsync(org, store, WithJob(state, new(input.OperationId, "prepare_photos", "", "applied", "photos_published_" + published,
                now, now, SnapshotSha256: preview.SnapshotSha256, ExpectedRevision: input.ExpectedRevision))
                with { PreviewId = preview.PreviewId, PreviewSha256 = preview.SnapshotSha256 }, ct);
            return preview;
        }
        finally { gate.Release(); }
    }

    /// <summary>
    /// Uploads the reviewed menu as a draft or publishes it, then reads the hub's copy back to
    /// confirm it holds what was sent.
    /// </summary>
    public Task<KitchenHubView> SubmitMenuAsync(string org, string store, KitchenHubMenuWrite input, bool draft, CancellationToken ct)
    {
        // The job kind becomes menu_draft or menu_publish with an empty provider id, so draft and
        // publish under one operation id conflict.
        var mode = draft ? "draft" : "publish";
        return MutateAsync(org, store, input.OperationId, input.ExpectedRevision, "menu_" + mode, "", async (state, job) =>
        {
            // Fails with 409 or 422 before anything is sent if the preview is stale, the POS menu
            // moved, or a blocking issue remains.
            var preview = await ReviewedPreviewAsync(org, store, state, input, ct);
            // The same path serves the PUT and the readback GET.
            var path = $"v2/stores/{Uri.EscapeDataString(state.StoreId)}/menu?mode={mode}";
            var answer = await SendAsync(org, store, state, HttpMethod.Put, path, preview.Payload, input.OperationId, ct);
            // The readback carries no idempotency key and is a plain read of what the hub now
            // holds.
            var actual = await SendAsync(org, store, state, HttpMethod.Get, path, null, null, ct);
            // Photo links the hub moved to its own storage are accepted once their bytes hash to
            // the sent photo.
            var readback = await KitchenHubMenuPhotoReadback.VerifyAsync(JsonSerializer.SerializeToElement(preview.Payload, MenuJson.Options),
                actual, photoHost, CloudflareProductPhotos.NamespaceFor(org, store), HashAsync, ct);
            // A mismatch is recorded as unconfirmed rather than failed. Since that is no longer
            // pending, MutateAsync answers a repeat of this operation id from the record instead
            // of sending again.
            return (state, job with
            {
                State = readback.Matches ? "applied" : "unconfirmed", Code = readback.Matches ? "menu_" + mode + "_confirmed" : "menu_readback_mismatch",
                SnapshotSha256 = preview.SnapshotSha256, ProviderEvidence = Evidence(answer), MenuMode = mode
            });
        }, ct);
    }

    /// <summary>Attaches the menu the hub holds to the store's providers.</summary>
    public Task<KitchenHubView> ConfigureMenuAsync(string org, string store, KitchenHubMenuWrite input, CancellationToken ct) =>
        MutateAsync(org, store, input.OperationId, input.ExpectedRevision, "menu_configure", "", async (state, job) =>
        {
            // The same review check as a submit, so configuring refers to the menu the manager
            // last previewed.
            var preview = await ReviewedPreviewAsync(org, store, state, input, ct);
            // Only the partner menu id is sent; the hub links the menu it already holds.
            var answer = await SendAsync(org, store, state, HttpMethod.Post, $"v2/stores/{Uri.EscapeDataString(state.StoreId)}/menu/configure",
                new { partner_menu_id = preview.Payload.Menu.PartnerId }, input.OperationId, ct);
            // No readback is done; the code records acceptance and the providers' evidence from
            // the answer.
            return (state, job with
            {
                State = "applied", Code = "menu_configured", SnapshotSha256 = preview.SnapshotSha256,
                ProviderEvidence = Evidence(answer), MenuMode = "configure"
            });
        }, ct);

    /// <summary>
    /// Reads both sources first, so even an item without a photo still reports any saved link.
    /// </summary>
    public async Task<KitchenHubPhotoView> ReadItemPhotoPublicationAsync(string org, string store, int itemId, CancellationToken ct)
    {
        var reference = await itemPhotoUrlSource.ReadPhotoAsync(org, store, itemId, ct);
        var (available, url) = await photoUrlStore.ReadAsync(org, store, itemId, ct);
        // No photo reference: the state is no_photo with no hash, but the saved link is returned
        // so it can still be cleared.
        if (reference is null) return new(itemId, "no_photo", null, null, url);
        var photo = await PhotoStateAsync(org, store, reference, available, url, ct);
        return new(itemId, photo.State, photo.Code, photo.Sha256, photo.Url);
    }

    /// <summary>
    /// Publishes whatever the item's photo currently is, without checking its state, then answers
    /// the freshly read state.
    /// </summary>
    public async Task<KitchenHubPhotoView> PublishItemPhotoAsync(string org, string store, int itemId, CancellationToken ct)
    {
        if (!photoPublisher.IsConfigured(org, store)) throw new KitchenHubException(409, "photo_hosting_not_configured");
        await PublishPhotoAsync(org, store, await itemPhotoUrlSource.ReadPhotoAsync(org, store, itemId, ct)
            ?? throw new KitchenHubException(404, "photo_missing"), ct);
        return await ReadItemPhotoPublicationAsync(org, store, itemId, ct);
    }

    public async Task<KitchenHubPhotoView> DisableItemPhotoAsync(string org, string store, int itemId, ItemPhotoDisableWrite input, CancellationToken ct)
    {
        // The expected link is required so ClearAsync can remove only the link the manager saw.
        if (input.OperationId == Guid.Empty || string.IsNullOrWhiteSpace(input.ExpectedUrl)) throw new KitchenHubException(422, "photo_url_required");
        try { await photoUrlStore.ClearAsync(org, store, itemId, input.ExpectedUrl, ct); }
        catch (InvalidDataException error) { throw new KitchenHubException(409, error.Message); }
        return await ReadItemPhotoPublicationAsync(org, store, itemId, ct);
    }

    /// <summary>
    /// Runs one cloud change under its operation id: a new id must be made against the current
    /// revision and is saved as pending before sending, so an unconfirmed call keeps its identity;
    /// a repeated id must name the same change and is answered from its record once finished.
    /// </summary>
    private async Task<KitchenHubView> MutateAsync(string org, string store, Guid operation, long expectedRevision, string kind,
        string providerId, Func<Stored, KitchenHubJobView, Task<(Stored, KitchenHubJobView)>> send, CancellationToken ct)
    {
        // Checked before the gate, so a missing operation id never waits or touches the record.
        if (operation == Guid.Empty) throw new KitchenHubException(422, "kitchenhub_operation_required");
        await gate.WaitAsync(ct);
        try
        {
            // Every cloud change needs saved credentials and a chosen hub store.
            var state = Linked(await LoadAsync(org, store, ct));
            var job = state.Jobs.FirstOrDefault(j => j.OperationId == operation);
            // A reused id must repeat the same kind and provider; otherwise 409, so two different
            // changes never share one record.
            if (job is not null && (job.Kind != kind || job.ProviderId != providerId)) throw new KitchenHubException(409, "kitchenhub_operation_conflict");
            // A finished job, whether applied, unconfirmed or failed, is answered from the current
            // record without calling the hub.
            if (job is { State: not "pending" }) return View(org, store, state);
            // The revision is checked only for a new job. A pending job is resent as-is, because
            // its first attempt was already made against a checked revision.
            if (job is null)
            {
                if (expectedRevision != state.Revision) throw new KitchenHubException(409, "kitchenhub_revision_conflict");
                var now = DateTimeOffset.UtcNow;
                job = new(operation, kind, providerId, "pending", "sent", now, now, ExpectedRevision: expectedRevision);
                // Saved as pending before sending, so if the process stops mid-call a retry with
                // the same id resends under the same idempotency key.
                state = await SaveStateAsync(org, store, WithJob(state, job), ct);
            }
            // Only KitchenHubException marks failure. A server fault arrives as
            // HttpRequestException, as does a network error, and both leave the job pending for a
            // retry.
            try { (state, job) = await send(state, job); }
            catch (KitchenHubException error)
            {
                // Saved with CancellationToken.None so the failure is recorded even when the
                // caller's request was cancelled.
                await SaveStateAsync(org, store, WithJob(state, job with { State = "failed", Code = error.Code, UpdatedAt = DateTimeOffset.UtcNow })
                    with { LastCode = error.Code }, CancellationToken.None);
                throw;
            }
            // The job's final code also becomes the record's LastCode, which the view reports.
            state = WithJob(state, job with { UpdatedAt = DateTimeOffset.UtcNow }) with { LastCode = job.Code };
            // Saved without the caller's token, so a result the hub already accepted is not lost
            // to a late cancellation.
            return View(org, store, await SaveStateAsync(org, store, state, CancellationToken.None));
        }
        finally { gate.Release(); }
    }

    /// <summary>
    /// Runs under the gate because building a preview also saves its id and hash.
    /// </summary>
    private async Task<KitchenHubMenuPreview> PreviewAsync(string org, string store, bool photos, CancellationToken ct)
    {
        await gate.WaitAsync(ct);
        try
        {
            var state = await LoadAsync(org, store, ct);
            var preview = await BuildPreviewAsync(org, store, state, photos, ct);
            // Only the newest preview may be submitted, so its id and hash are kept with the settings.
            await SaveStateAsync(org, store, state with { PreviewId = preview.PreviewId, PreviewSha256 = preview.SnapshotSha256 }, ct);
            return preview;
        }
        finally { gate.Release(); }
    }

    /// <summary>
    /// Reads the POS menu for the saved station and price level and gives each item its saved
    /// KitchenHub photo link; the hash covers the payload that would be sent.
    /// </summary>
    private async Task<KitchenHubMenuPreview> BuildPreviewAsync(string org, string store, Stored state, bool photos, CancellationToken ct)
    {
        // Reads the POS menu for the saved station and price level, the same inputs a later
        // rebuild uses.
        var menu = await menuSource.ReadAsync(org, store, store, state.StationId, state.PriceLevel, ct);
        var urls = new Dictionary<int, string>();
        var states = new List<MenuPhotoState>();
        foreach (var reference in menu.PhotoReferences)
        {
            var (available, url) = await photoUrlStore.ReadAsync(org, store, reference.ProductId, ct);
            // Only an available, non-blank link is put into the payload; other photos leave the
            // item without a media link.
            if (available && !string.IsNullOrWhiteSpace(url)) urls[reference.ProductId] = url;
            if (photos) states.Add(await PhotoStateAsync(org, store, reference, available, url, ct));
        }
        // Maps each item's partner id to its POS product id; if several identities share a partner
        // id, the first wins.
        var products = menu.Identities.Where(i => i.Kind == "item").GroupBy(i => i.PartnerId).ToDictionary(g => g.Key, g => g.First().SourceId);
        // The payload copies the menu, replacing only the media link of items whose product has a
        // saved link.
        var payload = menu.Payload with
        {
            Items = menu.Payload.Items.Select(i => products.TryGetValue(i.PartnerId, out var id) && urls.TryGetValue(id, out var url)
                ? i with { MediaUrl = url } : i).ToArray()
        };
        // An item that now has a public link no longer needs one.
        var issues = menu.Issues.Where(x => x.Code != "photo_needs_public_url"
            || !payload.Items.Any(i => i.PartnerId == x.SourceId && i.MediaUrl is not null)).ToArray();
        // Lowercase hex SHA-256 over the payload as serialized with the menu options. Any change
        // in an item, price or photo link changes it, and a rebuild compares against it.
        var sha = Convert.ToHexString(SHA256.HashData(JsonSerializer.SerializeToUtf8Bytes(payload, MenuJson.Options))).ToLowerInvariant();
        // Each build gets a new random id, so two previews of the same menu still differ by id.
        // Submission is allowed only when no remaining issue blocks publication.
        return new(Guid.NewGuid(), sha, menu.CapturedAt, issues.All(x => !x.BlocksPublication),
            new(payload.Categories.Count, payload.Items.Count, payload.Modifiers.Count, payload.Options.Count),
            payload.Categories.Select(c => new KitchenHubMenuCategory(c.PartnerId, c.Title, c.PartnerItems.Count)).ToArray(),
            payload.Items.Select(i => new KitchenHubMenuItem(i.PartnerId, i.Name, i.Price, i.PartnerModifiers.Count)).ToArray(),
            issues, payload, photos ? states : null);
    }

    /// <summary>
    /// The menu is read again and must still hash to the newest preview, the one the manager
    /// reviewed, and have no blocking issue.
    /// </summary>
    private async Task<KitchenHubMenuPreview> ReviewedPreviewAsync(string org, string store, Stored state, KitchenHubMenuWrite input, CancellationToken ct)
    {
        // Compared case-insensitively. The quoted preview must be the one last saved, so an older
        // tab's preview is refused.
        if (state.PreviewId != input.PreviewId || !string.Equals(state.PreviewSha256, input.SnapshotSha256, StringComparison.OrdinalIgnoreCase))
            throw new KitchenHubException(409, "menu_preview_changed");
        // Built without photo states, since only the payload and hash matter here.
        var preview = await BuildPreviewAsync(org, store, state, false, ct);
        // Catches POS edits made after the manager reviewed the preview: the same id, but new
        // content.
        if (!string.Equals(preview.SnapshotSha256, input.SnapshotSha256, StringComparison.OrdinalIgnoreCase)) throw new KitchenHubException(409, "menu_source_changed");
        if (!preview.CanSubmit) throw new KitchenHubException(422, "menu_requires_review");
        return preview;
    }

    /// <summary>A saved link counts as ready only while it names the photo's current bytes.</summary>
    private async Task<MenuPhotoState> PhotoStateAsync(string org, string store, MenuPhotoReference reference, bool available, string? url, CancellationToken ct)
    {
        // When the link store cannot hold links, the state is unavailable with a schema code, and
        // no file is read.
        if (!available) return new(reference.ProductId, "unavailable", "photo_url_schema_required", null, null);
        MenuPhotoBytes bytes;
        // An unreadable photo file is reported as invalid, with the reader's message as its code,
        // instead of failing the whole preview.
        try { bytes = await MenuPhotoFiles.ReadAsync(reference, ct); }
        catch (InvalidDataException error) { return new(reference.ProductId, "invalid", error.Message, null, url); }
        // Blank link gives needs_upload; a link equal to the one the publisher would give these
        // bytes gives ready; any other link gives changed.
        var state = string.IsNullOrWhiteSpace(url) ? "needs_upload" : url == photoPublisher.UrlFor(org, store, bytes) ? "ready" : "changed";
        return new(reference.ProductId, state, null, bytes.Sha256, url);
    }

    private async Task PublishPhotoAsync(string org, string store, MenuPhotoReference reference, CancellationToken ct)
    {
        try
        {
            // The bytes are read once, and the same bytes supply both the upload and the hash
            // saved with the link.
            var bytes = await MenuPhotoFiles.ReadAsync(reference, ct);
            // The photo is uploaded before the link is saved, so a saved link never names bytes
            // that were not sent.
            var url = await photoPublisher.PublishAsync(org, store, bytes, ct);
            // The locked destination saves only against the row it read, so a photo changed
            // meanwhile is not given this link.
            if (photoUrlStore is IKitchenHubItemPhotoPreparationStore locked)
                await locked.SavePreparedUrlAsync(org, store, await locked.ReadPreparationSourceAsync(org, store, reference.ProductId, ct)
                    ?? throw new KitchenHubException(404, "photo_missing"), bytes.Sha256, url, ct);
            else await photoUrlStore.SaveAsync(org, store, reference, bytes.Sha256, url, ct);
        }
        catch (InvalidDataException error) { throw new KitchenHubException(422, error.Message); }
    }

    /// <summary>
    /// Fetched with the shared client and no bearer header, because these links point to photo
    /// storage rather than the hub's API.
    /// </summary>
    private async Task<string> HashAsync(Uri url, CancellationToken ct)
    {
        using var response = await http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, ct);
        // A failed download gives an empty result instead of throwing, so the readback sees a hash
        // that differs from the sent photo's.
        if (!response.IsSuccessStatusCode) return "";
        await using var stream = await response.Content.ReadAsStreamAsync(ct);
        // The body is streamed into the hash rather than buffered whole, which matters for large
        // photos.
        return Convert.ToHexString(await SHA256.HashDataAsync(stream, ct)).ToLowerInvariant();
    }

    /// <summary>
    /// Stores without an id are dropped; a missing name or location becomes an empty string.
    /// </summary>
    private async Task<IReadOnlyList<KitchenHubStoreView>> ReadStoresAsync(string org, string store, Stored state, CancellationToken ct) =>
        List(await SendAsync(org, store, state, HttpMethod.Get, "v2/stores", null, null, ct), "stores")
            .Select(s => new KitchenHubStoreView(Text(s, "id") ?? "", Text(s, "name") ?? "", Text(s, "location_id") ?? ""))
            .Where(s => s.Id.Length > 0).ToArray();

    /// <summary>
    /// The providers the hub offers this store; a provider's newest status change decides whether
    /// it is pending and which state is wanted.
    /// </summary>
    private async Task<Stored> ReadProvidersAsync(string org, string store, Stored state, CancellationToken ct)
    {
        // The store id is escaped so it stays a single path segment.
        var answer = await SendAsync(org, store, state, HttpMethod.Get, $"v2/stores/{Uri.EscapeDataString(state.StoreId)}/providers", null, null, ct);
        var now = DateTimeOffset.UtcNow;
        var providers = List(answer, "providers").Select(p =>
        {
            var id = Text(p, "provider_id") ?? "";
            var connection = Text(p, "status") ?? "unknown";
            // Jobs are kept oldest first, so the last match is the newest status change for this
            // provider.
            var last = state.Jobs.LastOrDefault(j => j.ProviderId == id && j.Kind is "set_online" or "set_offline");
            bool pending = last?.State == "pending";
            // Wanted online comes from the newest request. The provider can be changed only while
            // connected and not already pending.
            return new KitchenHubProviderView(id, Text(p, "integration_id") ?? "", connection, Bool(p, "online"),
                last is null ? null : last.Kind == "set_online", pending, connection == "connected" && !pending, now, last?.Code,
                Text(p, "offline_reason"), Text(p, "status_source"), Text(p, "offline_reason_code"),
                p.TryGetProperty("pause_duration_seconds", out var pause) && pause.TryGetInt64(out var seconds) ? seconds : null);
        }).Where(p => p.ProviderId.Length > 0).ToArray();
        // ObservedAt records when the list was read; the providers reach disk only when the caller
        // saves the returned state.
        return state with { Providers = providers, ObservedAt = now };
    }

    private async Task<JsonElement> SendAsync(string org, string store, Stored state, HttpMethod method, string path, object? body,
        Guid? operation, CancellationToken ct)
    {
        // Relative resolution against the base with a trailing slash keeps every call under the
        // configured API path.
        using var request = new HttpRequestMessage(method, new Uri(api, path));
        request.Headers.Authorization = new("Bearer", await TokenAsync(org, store, state, ct));
        // The operation id lets the hub recognize a resent change instead of applying it twice.
        if (operation is { } id) request.Headers.Add("Idempotency-Key", id.ToString("D"));
        // The body uses the menu serializer options, so the payload sent matches the one whose
        // hash was reviewed.
        if (body is not null) request.Content = JsonContent.Create(body, options: MenuJson.Options);
        return await ExchangeAsync(request, ct);
    }

    /// <summary>Access tokens are kept per saved secret until a minute before they expire.</summary>
    private async Task<string> TokenAsync(string org, string store, Stored state, CancellationToken ct)
    {
        // The lock is released before any network call, so two callers missing the cache may both
        // fetch a token; the later one overwrites the entry.
        lock (tokens) if (tokens.TryGetValue(state.SecretCipher, out var cached) && cached.Expires > DateTimeOffset.UtcNow) return cached.Token;
        // Checked only on a cache miss, before the secret is unprotected.
        if (state.ClientId.Length == 0 || state.SecretCipher.Length == 0) throw new KitchenHubException(409, "kitchenhub_not_configured");
        using var request = new HttpRequestMessage(HttpMethod.Post, new Uri(api, "v2/auth/token"))
        {
            Content = JsonContent.Create(new { client_id = state.ClientId, client_secret = Unprotect(org, store, state.SecretCipher) })
        };
        var answer = await ExchangeAsync(request, ct);
        var token = Text(answer, "access_token") ?? throw new KitchenHubException(502, "kitchenhub_response_invalid");
        // Expiry is read as minutes, defaulting to 1. A value of 60 caches the token for 59
        // minutes; the default of 1 expires at once, so the next call fetches again.
        int minutes = answer.TryGetProperty("access_token_expire", out var expire) && expire.TryGetInt32(out var value) ? value : 1;
        lock (tokens) tokens[state.SecretCipher] = (token, DateTimeOffset.UtcNow.AddMinutes(minutes - 1));
        return token;
    }

    /// <summary>
    /// Server faults mean the hub is unavailable; refused credentials and requests become their
    /// own codes.
    /// </summary>
    private async Task<JsonElement> ExchangeAsync(HttpRequestMessage request, CancellationToken ct)
    {
        using var response = await http.SendAsync(request, ct);
        // Server faults are thrown as HttpRequestException rather than KitchenHubException, so
        // MutateAsync leaves such jobs pending.
        if ((int)response.StatusCode >= 500) throw new HttpRequestException("kitchenhub_http_" + (int)response.StatusCode);
        // Refused credentials become 502, because the fault lies with the upstream hub and not
        // with the caller's request.
        if (response.StatusCode is HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden) throw new KitchenHubException(502, "kitchenhub_credentials_rejected");
        if (!response.IsSuccessStatusCode) throw new KitchenHubException(422, "kitchenhub_request_rejected");
        var text = await response.Content.ReadAsStringAsync(ct);
        // An empty body is read as an empty object. Clone keeps the element usable after the
        // document is disposed.
        try { using var document = JsonDocument.Parse(text.Length == 0 ? "{}" : text); return document.RootElement.Clone(); }
        catch (JsonException) { throw new KitchenHubException(502, "kitchenhub_response_invalid"); }
    }

    /// <summary>
    /// A missing or malformed providers list yields empty evidence instead of an error, and an
    /// unparsable time becomes null.
    /// </summary>
    private static IReadOnlyList<KitchenHubMenuProviderEvidence> Evidence(JsonElement answer) =>
        answer.ValueKind == JsonValueKind.Object && answer.TryGetProperty("providers", out var list) && list.ValueKind == JsonValueKind.Array
            ? list.EnumerateArray().Select(p => new KitchenHubMenuProviderEvidence(Text(p, "provider_id"), Text(p, "restaurant_id"),
                Text(p, "status"), Text(p, "updated_at") is { } at && DateTimeOffset.TryParse(at, out var time) ? time : null)).ToArray()
            : [];

    /// <summary>
    /// Unlike Evidence, a missing list here means the answer cannot be used, so it fails with 502.
    /// </summary>
    private static IEnumerable<JsonElement> List(JsonElement answer, string name) =>
        answer.ValueKind == JsonValueKind.Object && answer.TryGetProperty(name, out var list) && list.ValueKind == JsonValueKind.Array
            ? list.EnumerateArray().ToArray() : throw new KitchenHubException(502, "kitchenhub_response_invalid");

    /// <summary>
    /// Returns null when the property is missing or not a string, so callers choose their own
    /// defaults.
    /// </summary>
    private static string? Text(JsonElement value, string name) =>
        value.ValueKind == JsonValueKind.Object && value.TryGetProperty(name, out var text) && text.ValueKind == JsonValueKind.String ? text.GetString() : null;

    /// <summary>
    /// Null unless the value is a JSON true or false, so a missing online flag stays unknown.
    /// </summary>
    private static bool? Bool(JsonElement value, string name) =>
        value.TryGetProperty(name, out var flag) && flag.ValueKind is JsonValueKind.True or JsonValueKind.False ? flag.GetBoolean() : null;

    /// <summary>
    /// Both ids are escaped, so neither can add path segments.
    /// </summary>
    private static string ProviderPath(Stored state, string providerId, string action) =>
        $"v2/stores/{Uri.EscapeDataString(state.StoreId)}/providers/{Uri.EscapeDataString(providerId)}/{action}";

    /// <summary>
    /// Looks only at the providers saved by the last refresh, without calling the hub.
    /// </summary>
    private static KitchenHubProviderView Known(Stored state, string providerId) =>
        state.Providers.FirstOrDefault(p => p.ProviderId == providerId) ?? throw new KitchenHubException(404, "kitchenhub_provider_unknown");

    /// <summary>
    /// The same three fields make up the view's linked flag.
    /// </summary>
    private static Stored Linked(Stored state) => state.ClientId.Length > 0 && state.SecretCipher.Length > 0 && state.StoreId.Length > 0
        ? state : throw new KitchenHubException(409, "kitchenhub_not_configured");

    /// <summary>Keeps the 50 newest operations, oldest first.</summary>
    private static Stored WithJob(Stored state, KitchenHubJobView job) =>
        state with { Jobs = state.Jobs.Where(j => j.OperationId != job.OperationId).Append(job).TakeLast(50).ToArray() };

    /// <summary>
    /// Jobs are shown newest first, reversing the stored order.
    /// </summary>
    private KitchenHubView View(string org, string store, Stored s) => new(s.Revision,
        s.ClientId.Length > 0 && s.SecretCipher.Length > 0 && s.StoreId.Length > 0, s.StoreId, s.LocationId, s.StoreName,
        CredentialState(org, store, s), s.ObservedAt, s.Providers, s.Jobs.Reverse().ToArray(), s.LastCode, s.StationId, s.PriceLevel);

    /// <summary>
    /// Missing means no client id or cipher. Otherwise the result tells whether this server's keys
    /// can still read the secret.
    /// </summary>
    private string CredentialState(string org, string store, Stored s)
    {
        if (s.ClientId.Length == 0 || s.SecretCipher.Length == 0) return "missing";
        // The secret is unprotected only to prove the current key ring can read it.
        try { Unprotect(org, store, s.SecretCipher); return "configured"; }
        catch (KitchenHubException) { return "restore_originating_server_keys_or_reenter_credentials"; }
    }

    /// <summary>
    /// The purpose chain names organization and store, so a secret saved for one store cannot be
    /// read under another.
    /// </summary>
    private IDataProtector Protector(string org, string store) => protection.CreateProtector("OblaRo.ProductEdge.KitchenHub.v1", org, store);

    /// <summary>
    /// A secret protected under other keys or another store's purpose cannot be read, which becomes
    /// a 409 code.
    /// </summary>
    private string Unprotect(string org, string store, string cipher)
    {
        try { return Protector(org, store).Unprotect(cipher); }
        catch (CryptographicException) { throw new KitchenHubException(409, "kitchenhub_credentials_unreadable"); }
    }

    /// <summary>
    /// The file name is derived from org and store, so each store has exactly one record.
    /// </summary>
    private string FileFor(string org, string store) => Path.Combine(root, CloudflareProductPhotos.NamespaceFor(org, store) + ".json");

    private async Task<Stored> LoadAsync(string org, string store, CancellationToken ct)
    {
        var path = FileFor(org, store);
        // No file means a fresh record at revision 0, so a first save must send expected revision
        // 0.
        if (!File.Exists(path)) return Stored.Empty;
        try
        {
            await using var input = File.OpenRead(path);
            // A null or malformed file surfaces as InvalidDataException, not as a
            // KitchenHubException.
            return await JsonSerializer.DeserializeAsync<Stored>(input, cancellationToken: ct) ?? throw new InvalidDataException("kitchenhub_settings_invalid");
        }
        catch (JsonException) { throw new InvalidDataException("kitchenhub_settings_invalid"); }
    }

    /// <summary>Written to a temporary file and moved over the old one, so no reader sees half a file.</summary>
    private async Task<Stored> SaveStateAsync(string org, string store, Stored state, CancellationToken ct)
    {
        // Created on first save, since loading treats a missing directory the same as a missing
        // file.
        Directory.CreateDirectory(root);
        // A unique temporary name means two processes writing at once never share a temp file.
        string path = FileFor(org, store), temp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            // CreateNew refuses an existing file, and WriteThrough asks that the data reach disk
            // before the move.
            await using (var output = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None, 4096, FileOptions.WriteThrough))
                await JsonSerializer.SerializeAsync(output, state, cancellationToken: ct);
            // The move replaces the old record in one step; if it fails, the finally removes the
            // temporary file.
            File.Move(temp, path, overwrite: true);
        }
        finally { if (File.Exists(temp)) File.Delete(temp); }
        // Returns the state it was given, so callers can chain saving into building the view.
        return state;
    }

    /// <summary>
    /// The record persisted per store. PreviewId and PreviewSha256 are optional, so records saved
    /// before any preview still load.
    /// </summary>
    private sealed record Stored(long Revision, string StoreId, string LocationId, string StoreName, string ClientId,
        string SecretCipher, int StationId, int PriceLevel, DateTimeOffset? ObservedAt,
        IReadOnlyList<KitchenHubProviderView> Providers, IReadOnlyList<KitchenHubJobView> Jobs, string LastCode,
        Guid? PreviewId = null, string? PreviewSha256 = null)
    {
        /// <summary>
        /// The default for a store with no file: revision 0, station 1, price level 1, and no
        /// credentials, providers or jobs.
        /// </summary>
        public static Stored Empty { get; } = new(0, "", "", "", "", "", 1, 1, null, [], [], "");
    }
}
