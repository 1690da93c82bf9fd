/*
 * Records, persists and advances per-item requests to show or hide a product on the market, keyed
 * by a caller-supplied operation id so that repeating a request returns the same record. A request
 * enters through RequestItemVisibilitySyncAsync, which stores it with a rising sequence number and
 * supersedes older live requests for the same item. The background work then uses the helpers here
 * to recover or hold items whose photo is missing, prepare photos, and pick a target product for
 * each live request. Confirmation or rejection then applies only to requests that got a target.
 * Every step reads and changes the same persisted State, and ReadItemVisibilitySyncAsync reports a
 * request's progress.
 */
using System.Collections.Concurrent;
using System.Globalization;
using System.Net.Http.Json;
using System.Text.Json;
using System.Threading.Channels;
using FirebirdSql.Data.FirebirdClient;
using OblaRo.KitchenHub;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Hosting;
using SkiaSharp;
namespace OblaRo.ProductEdge;
public sealed partial class GalaxyMarketConnector : BackgroundService
{
    /// <summary>
    /// Idempotent by operationId: repeating a call with the same item and enabled flag returns the
    /// stored request, while the same id with a different item or flag throws a conflict.
    /// </summary>
    public async Task<GalaxyMarketItemSyncResult> RequestItemVisibilitySyncAsync(string org,string store,int itemId,Guid operationId,bool enabled,CancellationToken ct)
    {
        if(itemId<=0)throw new InvalidOperationException("galaxy_market_item_invalid");
        if(operationId==Guid.Empty)throw new InvalidOperationException("galaxy_market_operation_required");
        // Holding the gate until the finally block keeps the read, sequence increment and save
        // from interleaving with other code that also waits on this gate.
        await gate.WaitAsync(ct);
        try
        {
            var s=await ReadState(org,store,ct);
            var identity=operationId.ToString("D");
            // The id is compared in its hyphenated "D" form, the same form stored on creation, and
            // SingleOrDefault throws if two stored requests share it.
            var request=s.ItemVisibilityRequests.SingleOrDefault(x=>x.OperationId==identity);
            if(request!=null&&(request.ItemId!=itemId||request.Enabled!=enabled))
                throw new InvalidOperationException("galaxy_market_operation_conflict");
            if(request==null)
            {
                // The sequence comes from a per-state counter, so if the counter is 7 the new
                // request gets 8 and the counter becomes 8.
                request=new ItemVisibilityRequest{OperationId=identity,ItemId=itemId,Enabled=enabled,Sequence=++s.ItemVisibilitySequence};
                s.ItemVisibilityRequests.Add(request);
                // Only requests created before this one and still live are superseded, so the
                // newest selection for an item is the only one left in progress.
                foreach(var prior in s.ItemVisibilityRequests.Where(x=>x.ItemId==itemId&&x.Sequence<request.Sequence&&!VisibilityTerminal(x)))
                {
                    prior.State="superseded";
                    prior.Code="galaxy_market_newer_item_selection";
                }
            }
            var configuration=await ReadConfiguration(org,store,ct);
            // A terminal request keeps its outcome, so repeating a confirmed operation only
            // returns its view and does not requeue it.
            if(!VisibilityTerminal(request))
            {
                // No configuration gives configuration_required, with the configuration's own code
                // or else galaxy_market_token_required; enabled configuration gives queued;
                // disabled gives paused.
                request.State=configuration.Value==null?"configuration_required":configuration.Value.Enabled?"queued":"paused";
                request.Code=configuration.Value==null?configuration.Code??"galaxy_market_token_required":
                    configuration.Value.Enabled?"galaxy_market_item_sync_queued":"galaxy_market_paused";
            }
            await SaveState(org,store,s,ct);
            await database.WriteLogAsync("Information","GalaxyMarket","item="+itemId+"; enabled="+enabled+"; outcome="+request.State,identity);
            // Signal is called only when the request still has work left.
            if(!VisibilityTerminal(request))Signal();
            return VisibilityView(request);
        }
        finally{gate.Release();}
    }
    /// <summary>
    /// Read-only and taken without the gate; an unknown operation id throws not_found, and an id
    /// stored for another item throws conflict.
    /// </summary>
    public async Task<GalaxyMarketItemSyncResult> ReadItemVisibilitySyncAsync(string org,string store,int itemId,Guid operationId,CancellationToken ct)
    {
        if(itemId<=0)throw new InvalidOperationException("galaxy_market_item_invalid");
        if(operationId==Guid.Empty)throw new InvalidOperationException("galaxy_market_operation_required");
        var state=await ReadState(org,store,ct);
        var request=state.ItemVisibilityRequests.SingleOrDefault(x=>x.OperationId==operationId.ToString("D"))
            ?? throw new InvalidOperationException("galaxy_market_operation_not_found");
        if(request.ItemId!=itemId)throw new InvalidOperationException("galaxy_market_operation_conflict");
        return VisibilityView(request);
    }
    /// <summary>
    /// Pending is true while the request is not terminal, and the last value reports the requested
    /// visibility only once the state is confirmed, otherwise null.
    /// </summary>
    private static GalaxyMarketItemSyncResult VisibilityView(ItemVisibilityRequest request)=>
        new(request.OperationId,request.ItemId,request.Enabled,!VisibilityTerminal(request),request.State,request.Code,
            request.State=="confirmed"?request.Enabled:null);
    private static bool VisibilityTerminal(ItemVisibilityRequest request)=>
        request.State is "confirmed" or "superseded" or "requires_review";
    /// <summary>
    /// Item ids that still have a live hide request, without duplicates and capped at 500, so
    /// requests for items 4, 4 and 9 give [4, 9].
    /// </summary>
    private static int[] PendingItemWithdrawals(State state)=>state.ItemVisibilityRequests
        .Where(request=>!request.Enabled&&!VisibilityTerminal(request)).Select(request=>request.ItemId).Distinct().Take(500).ToArray();
    /// <summary>
    /// For active products with no usable photo URL, makes sure the newest request for the item is
    /// a live show request, and returns the product ids that must be held back from publishing.
    /// </summary>
    private async Task<HashSet<string>> ReconcileMissingItemPhotos(string org,string store,State state,
        MarketProduct[] products,CancellationToken ct)
    {
        var held=new HashSet<string>(StringComparer.Ordinal);
        // Without onlinePhotoStore no photo source can be read, so nothing is held or recovered.
        if(onlinePhotoStore is null)return held;
        var changed=false;
        foreach(var product in products.Where(product=>product.Active))
        {
            // A PhotoUrl call that throws InvalidOperationException is handled the same as one
            // that returns null.
            try{if(PhotoUrl(product.ImageUrl,org,store)is not null)continue;}
            catch(InvalidOperationException){}
            // NumberStyles.None rejects signs and whitespace, so ids such as "+5", " 5", "A12" or
            // "0" cannot map to a request and are held.
            if(!int.TryParse(product.Id,NumberStyles.None,CultureInfo.InvariantCulture,out var itemId)||itemId<=0)
                { held.Add(product.Id); continue; }
            // The request with the highest sequence is the one that currently decides the item.
            var effective=state.ItemVisibilityRequests.Where(request=>request.ItemId==itemId).MaxBy(request=>request.Sequence);
            if(effective?.State=="requires_review"){held.Add(product.Id);continue;}
            // A live show request already covers this item, so nothing is added.
            if(effective!=null&&effective.Enabled&&!VisibilityTerminal(effective))continue;
            // A live hide request is superseded, and any terminal or absent request is also
            // followed by a new queued show request marked as recovered.
            if(effective!=null&&!VisibilityTerminal(effective))
            {
                effective.State="superseded";
                effective.Code="galaxy_market_item_selection_changed";
            }
            state.ItemVisibilityRequests.Add(new ItemVisibilityRequest
            {
                OperationId=Guid.NewGuid().ToString("D"),ItemId=itemId,Enabled=true,
                Sequence=++state.ItemVisibilitySequence,State="queued",Code="galaxy_market_item_sync_recovered"
            });
            changed=true;
        }
        // State is saved only when at least one request was added.
        if(changed)await SaveState(org,store,state,ct);
        return held;
    }
    /// <summary>
    /// Prepares photos for the latest live request of each item, least recently attempted first
    /// (never-attempted ones sort first through MinValue), then by sequence, within a 90-second
    /// budget and at most 20 photo preparations per pass. Held product ids are returned.
    /// </summary>
    private async Task<HashSet<string>> PrepareRequestedItemPhotos(string org,string store,State state,
        MarketProduct[] products,CancellationToken ct)
    {
        var held=new HashSet<string>(StringComparer.Ordinal);
        // MaxBy cannot return null here because every group holds at least one request.
        var distinctRequests=state.ItemVisibilityRequests.GroupBy(x=>x.ItemId).Select(group=>group.MaxBy(x=>x.Sequence)!).ToArray();
        using var budget=CancellationTokenSource.CreateLinkedTokenSource(ct);
        budget.CancelAfter(TimeSpan.FromSeconds(90));
        var prepared=0;
        foreach(var request in distinctRequests.Where(request=>!VisibilityTerminal(request)).OrderBy(request=>request.LastAttemptUtc??DateTimeOffset.MinValue).ThenBy(request=>request.Sequence))
        {
            var itemId=request.ItemId;
            var productId=itemId.ToString(CultureInfo.InvariantCulture);
            // Hide requests need no photo, so they are set to queued without counting toward the
            // limit of 20.
            if(!request.Enabled){request.State="queued";continue;}
            ct.ThrowIfCancellationRequested();
            // The post-increment lets the first 20 show requests through (counts 0 to 19), and the
            // 21st sees 20 and is held, as is every request after the budget expires.
            if(budget.IsCancellationRequested||prepared++>=20)
                { held.Add(productId);request.State="waiting_for_photo";request.Code="galaxy_market_photo_pending";continue; }
            request.LastAttemptUtc=DateTimeOffset.UtcNow;
            try
            {
                var source=onlinePhotoStore is null?null:await onlinePhotoStore.ReadOnlineSourceAsync(org,store,request.ItemId,budget.Token);
                // A source that no longer publishes online means the selection changed, so the
                // request is superseded and not held.
                if(source is not null&&!source.PublishOnline)
                {
                    request.State="superseded";
                    request.Code="galaxy_market_item_selection_changed";
                    continue;
                }
                if(source is null||!source.SchemaAvailable)throw new InvalidOperationException("galaxy_market_photo_schema_required");
                // An earlier unconfirmed attempt for the same URL and current identity means
                // preparation has to run again for this item.
                var hasPriorPublication=state.OnlinePhotos.Any(attempt=>attempt.Source.ItemId==request.ItemId&&
                    attempt.Outcome!="Confirmed"&&attempt.Url==source.Url&&CurrentOnlineIdentity(source,attempt.Source));
                if(string.IsNullOrWhiteSpace(source.Url)||hasPriorPublication)
                {
                    var product=products.SingleOrDefault(x=>x.Id==productId&&x.Active)
                        ?? throw new InvalidOperationException("galaxy_market_item_requires_review");
                    await PrepareOnlinePhotos(org,store,state,[product],request.OperationId,budget.Token,false);
                    // Re-read rather than trusting preparation to find the exact item attempt.
                    source=await onlinePhotoStore!.ReadOnlineSourceAsync(org,store,request.ItemId,budget.Token);
                }
                if(source is null||!source.PublishOnline)throw new InvalidOperationException("galaxy_market_item_selection_changed");
                // The newest attempt matching the source's URL and identity is the one whose
                // destination gets checked.
                var effective=string.IsNullOrWhiteSpace(source.Url)?null:state.OnlinePhotos
                    .LastOrDefault(attempt=>attempt.Url==source.Url&&CurrentOnlineIdentity(source,attempt.Source));
                if(effective!=null&&!DestinationConfirmed(source,effective))
                    throw new InvalidOperationException("galaxy_market_photo_save_unconfirmed");
                // A destination confirmed by readback upgrades that attempt to Confirmed and logs
                // it.
                if(effective!=null&&effective.Outcome!="Confirmed")
                {
                    effective.Outcome="Confirmed";
                    effective.Code=null;
                    effective.UpdatedUtc=DateTimeOffset.UtcNow;
                    await database.WriteLogAsync("Information","GalaxyMarketPhoto","item="+productId+"; outcome=confirmed_by_readback",effective.OperationId);
                }
                // If the URL is still not usable, the item fails with the latest attempt's code,
                // or photo_pending when there is none.
                if(PhotoUrl(source.Url,org,store)is null)
                    throw new InvalidOperationException(state.OnlinePhotos.LastOrDefault(x=>x.Source.ItemId==request.ItemId)?.Code ?? "galaxy_market_photo_pending");
                request.State="queued";
                request.Code="galaxy_market_item_sync_queued";
            }
            catch(OperationCanceledException) when(ct.IsCancellationRequested){throw;}
            catch(Exception ex)
            {
                held.Add(productId);
                request.State="waiting_for_photo";
                request.Code=OnlinePhotoFailureCode(ex);
                await database.WriteLogAsync("Warning","GalaxyMarket","item="+productId+"; outcome=waiting_for_photo; code="+request.Code,request.OperationId);
            }
        }
        return held;
    }
    /// <summary>
    /// A live request that is not waiting for a photo gets the current product as its target only
    /// if the product's Active matches Enabled and, for show requests, it has an image URL;
    /// otherwise the request goes to requires_review. Waiting requests get no target but keep their
    /// state.
    /// </summary>
    private static void SetItemVisibilityTargets(State state,Dictionary<string,MarketProduct> current)
    {
        foreach(var request in state.ItemVisibilityRequests.Where(request=>!VisibilityTerminal(request)))
        {
            var itemId=request.ItemId.ToString(CultureInfo.InvariantCulture);
            request.Target=request.State!="waiting_for_photo"&&current.TryGetValue(itemId,out var product)&&
                product.Active==request.Enabled&&(!request.Enabled||!string.IsNullOrWhiteSpace(product.ImageUrl))?product:null;
            if(request.Target is null&&request.State!="waiting_for_photo")
            {
                request.State="requires_review";request.Code="galaxy_market_item_requires_review";
            }
        }
    }
    /// <summary>
    /// A request is confirmed when the observed product in Known matches its target by
    /// SameMarketProduct and has the requested active flag, plus an image URL when shown.
    /// </summary>
    private static void ConfirmItemVisibility(State state)
    {
        foreach(var request in state.ItemVisibilityRequests.Where(request=>!VisibilityTerminal(request)))
        {
            if(request.Target is null||request.State=="waiting_for_photo")continue;
            var itemId=request.ItemId.ToString(CultureInfo.InvariantCulture);
            if(state.Known.TryGetValue(itemId,out var observed)&&SameMarketProduct(observed,request.Target)&&
                observed.Active==request.Enabled&&(!request.Enabled||!string.IsNullOrWhiteSpace(observed.ImageUrl)))
            {
                request.State="confirmed";
                request.Code=request.Enabled?"galaxy_market_item_visible_confirmed":"galaxy_market_item_hidden_confirmed";
            }
        }
    }
    /// <summary>
    /// Live requests whose target is in the rejected batch go to requires_review with the status in
    /// the code, so status 422 gives galaxy_market_item_rejected_http_422.
    /// </summary>
    private static void RejectItemVisibility(State state,MarketBatch batch,int status)
    {
        foreach(var request in state.ItemVisibilityRequests.Where(request=>!VisibilityTerminal(request)))
        {
            if(request.Target is null||!batch.Products.Contains(request.Target))continue;
            request.State="requires_review";request.Code="galaxy_market_item_rejected_http_"+status;
        }
    }
    // Test-only seam.
    internal Func<KitchenHub.MenuPhotoReference,CancellationToken,Task<KitchenHub.MenuPhotoBytes>>? ModifierPhotoReaderForTests{get;init;}
    internal static string MarketModifierClassesSql(bool hasExtraAddons)=>
        "SELECT m.ID,m.DESCRIP,m.MINSELECT,m.MAXSELECT,m.OPTIONBOX,"+(hasExtraAddons?"m.XTRAADONS":"0")+
        " FROM MODIFIER m JOIN ITEMS_MODI a ON a.IDMODIFIER=m.ID WHERE a.IDITEM=@id AND COALESCE(m.XACTIVE,0)=1 ORDER BY m.XSORT,m.ID";
    /// <summary>
    /// The image and fallback expressions go into the select list as given, and absent columns
    /// become NULL, so every variant returns the same ten columns; FIRST is Firebird's row limit.
    /// </summary>
    internal static string MarketModifierOptionsSql(string image,string fallback,bool hasRegularPrice,bool hasSourceImage=false)
    {
        return
            "SELECT FIRST 257 o.IDMENU,o.DESCRIP,o.PRICE,o.XCHECK,o.CKAWAL,o.MODI,"+
            $"{image},{fallback},{(hasRegularPrice?"i.PRICE1":"NULL")},{(hasSourceImage?"o.IMG":"NULL")} FROM TOMODIFIER o LEFT JOIN ITEMS i ON i.ID=o.IDMENU WHERE o.CODMENU=@id AND COALESCE(o.XACTIVE,0)=1 ORDER BY o.XSORT,o.IDMENU";
    }
    /// <summary>
    /// Only prices from 0 through 999999.99 are converted by ToCents; null, negative or larger
    /// values give null.
    /// </summary>
    internal static int? MarketModifierRegularPrice(decimal? price)=>
        price is >=0m and <=999999.99m?ToCents(price.Value):null;
    internal Func<string,string,string,CancellationToken,Task<UpcAutomaticPhoto>>? OnlinePhotoLookupForTests{get;init;}
}
