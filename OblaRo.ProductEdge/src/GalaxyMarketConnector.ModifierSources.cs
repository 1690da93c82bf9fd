/*
 * Helpers and four nested worker classes of a background service that reads modifier data from a
 * Firebird database for a market connector. ModifierTaxSource loads an item's active modifier
 * groups and each group's active options with five tax slots, caching by item and by group inside
 * one connection and transaction. ModifierTaxProfileWalk follows nested options through a supplied
 * group loader and builds one tax profile per option path, enforcing depth, count, duplicate and
 * cycle limits. ModifierPhotoPublisher rebuilds a modifier tree, publishing option photos and
 * recording receipts in State. ModifierClassSource loads modifier class rows per item with caching
 * and limits.
 */
using System.Collections;
using System.Collections.Generic;
using System.Buffers.Binary;
using System.Globalization;
using System.Buffers;
using System.IO.Compression;
using System.Text;
using System.Text.Json;
using System.Security.Cryptography;
using System.Linq;
using System.Collections.Concurrent;
using OblaRo.PrinterDiscovery;
using FirebirdSql.Data.FirebirdClient;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Hosting.WindowsServices;
using System.Net.Http.Json;
using System.Threading.RateLimiting;
namespace OblaRo.ProductEdge;
public sealed partial class GalaxyMarketConnector : BackgroundService
{
    private EdgeDatabase _log => database;
    private IParentPhotoPublisher? _photoHost => photoPublisher;
    /// <summary>
    /// The field name is concatenated into SQL text, not bound as a parameter; "ITEMS.TAX1" gives
    /// "COALESCE(ITEMS.TAX1,0)&lt;&gt;0", so NULL counts as zero.
    /// </summary>
    private static string NonZeroCondition(string field)=>"COALESCE("+field+",0)<>0";
    private static bool PositiveId(int id)=>id>0;
    /// <summary>
    /// int.Parse throws on a non-numeric or out-of-range Id rather than returning a default.
    /// </summary>
    private static int ProductNumber(MarketProduct p)=>int.Parse(p.Id,CultureInfo.InvariantCulture);
    private static bool IsLocalPrinter(XpPrinter p)=>LocalPrintTarget(p.Address);
    private static (string Address,string Mac) PrinterKey(XpPrinter p)=>(p.Address,p.Mac);
    /// <summary>
    /// Keeps at most the first 200 characters; shorter warnings are returned whole.
    /// </summary>
    private static string ClipWarning(string w)=>w.Substring(0,Math.Min(200,w.Length));
    private static int SameId(int id)=>id;
    private static MarketTaxProfile? NoTaxProfile(int id)=>null;
    /// <summary>
    /// Slot 2 yields TAXTABLE.NAMETAX2, TAXTABLE.VALUETAX2 and ITEMS.TAX2.
    /// </summary>
    private static IEnumerable<string> TaxSlotFields(int slot)=>new[]{"TAXTABLE.NAMETAX"+slot,"TAXTABLE.VALUETAX"+slot,"ITEMS.TAX"+slot};
    private static IEnumerable<string> TaxTableColumns(int slot)=>new[]{"NAMETAX"+slot,"VALUETAX"+slot};
    private static bool SameMac(XpPrinter d,string mac)=>d.Mac.Equals(mac,StringComparison.OrdinalIgnoreCase);
    /// <summary>
    /// Tax slots are read as name/value pairs starting at ordinal 1, so slot 1 uses ordinals 1 and
    /// 2 and slot 3 uses 5 and 6; a NULL name becomes null.
    /// </summary>
    private static MarketTaxRateSource ReadTaxRate(FbDataReader reader,int slot)=>new MarketTaxRateSource(slot,reader.IsDBNull(1+(slot-1)*2)?null:reader.GetString(1+(slot-1)*2),NullableNumber(reader,2+(slot-1)*2));
    /// <summary>
    /// A product is pending when it is unknown or differs from its known copy, unless an ignored
    /// batch that counts as a manual rejection contains it.
    /// </summary>
    private static bool ProductPending(State state,MarketProduct p)=>(!state.Known.TryGetValue(p.Id,out var known)||!SameMarketProduct(p,known))&&!state.Ignored.Any(b=>IsManualRejection(state,b)&&b.Products.Contains(p));
    /// <summary>
    /// Departments are compared with the type's != operator instead of a helper, and the same
    /// manual-rejection exclusion applies.
    /// </summary>
    private static bool DepartmentPending(State state,Dictionary<string,MarketDepartment> oldDepartments,MarketDepartment d)=>(!oldDepartments.TryGetValue(d.Id,out var old)||d!=old)&&!state.Ignored.Any(b=>IsManualRejection(state,b)&&b.Departments.Contains(d));
    private static bool LacksOwnedPhoto(HashSet<string> ownedPhotoItems,MarketProduct product)=>!ownedPhotoItems.Contains(product.Id);
    private static bool HasItemField(HashSet<string> fields,string field)=>fields.Contains("ITEMS."+field);

    /// <summary>
    /// One instance carries state across the whole recursion: groupCount and optionCount are
    /// running totals, so the 64-group and 256-option limits apply to the entire walk, and paths
    /// spans all branches; groupsForItem and rates must be set before WalkAsync.
    /// </summary>
    private sealed class ModifierTaxProfileWalk
    {
        public CancellationToken ct;
        public HashSet<int> ancestors=new();
        public Func<int,CancellationToken,Task<MarketTaxGroupSource[]>> groupsForItem=null!;
        public int groupCount;
        public int optionCount;
        public HashSet<string> paths=new();
        public List<MarketModifierTaxProfile> profiles=new();
        public IReadOnlyList<MarketTaxRateSource> rates=Array.Empty<MarketTaxRateSource>();

        public async Task WalkAsync(int item,string path,int depth)
        {
            ct.ThrowIfCancellationRequested();
            // ancestors holds only the current chain of items, so meeting an item already on that
            // chain means a modifier cycle.
            if(!ancestors.Add(item))throw new InvalidOperationException("galaxy_market_tax_profile_modifier_cycle");
            try
            {
                var groups=await groupsForItem(item,ct);
                // Rejects groups found at depth 8 or deeper, more than 64 groups in total,
                // non-positive ids, or an id repeated within one item's groups.
                if((groups.Length!=0&&depth>=8)||(groupCount+=groups.Length)>64||groups.Any(group=>group.Id<=0)||groups.Select(group=>group.Id).Distinct().Count()!=groups.Length)
                    throw new InvalidOperationException("galaxy_market_tax_profile_modifier_limit");
                // Ordering by group id and then option item id makes profile order and paths
                // independent of database row order.
                foreach(var group in groups.OrderBy(group=>group.Id))
                {
                    // With path "p", group 12 and option 40, the option path is "p/12/40".
                    var groupPath=path+"/"+group.Id.ToString(CultureInfo.InvariantCulture);
                    if(group.Options.Length>256)throw new InvalidOperationException("galaxy_market_tax_profile_modifier_limit");
                    foreach(var option in group.Options.OrderBy(option=>option.ItemId))
                    {
                        // The counter is incremented before the check, so the 257th option of the
                        // whole walk throws.
                        if(++optionCount>256||option.ItemId<=0)throw new InvalidOperationException("galaxy_market_tax_profile_modifier_limit");
                        var optionPath=groupPath+"/"+option.ItemId.ToString(CultureInfo.InvariantCulture);
                        if(!paths.Add(optionPath))throw new InvalidOperationException("galaxy_market_tax_profile_modifier_duplicate");
                        profiles.Add(new MarketModifierTaxProfile(optionPath,ProjectMarketTaxComponents(rates,option.Flags)));
                        // A nested option's item id is walked as a child item one level deeper
                        // under its own option path.
                        if(option.Nested)await WalkAsync(option.ItemId,optionPath,depth+1);
                    }
                }
            }
            finally
            {
                // Removing the item on the way out lets a sibling branch reach the same item again
                // without being reported as a cycle.
                ancestors.Remove(item);
            }
        }
    }

    /// <summary>
    /// fields holds "TABLE.COLUMN" names known to exist; db and tx must be set before either loader
    /// runs, and cached arrays are returned to every later caller.
    /// </summary>
    private sealed class ModifierTaxSource
    {
        public FbConnection db=null!;
        public FbTransaction tx=null!;
        public HashSet<string> fields=new();
        public Dictionary<int,MarketTaxOptionSource[]> optionCache=new();
        public Dictionary<int,MarketTaxGroupSource[]> groupCache=new();

        public bool MissingField(string field)=>!fields.Contains(field);

        public async Task<MarketTaxOptionSource[]> LoadOptionsAsync(int group,CancellationToken token)
        {
            if(optionCache.TryGetValue(group,out var cached))return cached;
            string[] required={"TOMODIFIER.CODMENU","TOMODIFIER.IDMENU","TOMODIFIER.MODI","TOMODIFIER.XACTIVE","TOMODIFIER.XSORT","TOMODIFIER.TAX1","TOMODIFIER.TAX2","TOMODIFIER.TAX3"};
            if(required.Any(MissingField))throw new InvalidOperationException("galaxy_market_tax_profile_modifier_schema_missing");
            // TAX4 and TAX5 are selected when present and replaced by a literal 0 otherwise, so
            // the five tax values always sit at ordinals 2 to 6; with only TAX4 the list ends
            // "TAX4,0".
            var extraTaxes=Enumerable.Range(4,2).Select(slot=>fields.Contains("TOMODIFIER.TAX"+slot)?"TAX"+slot:"0");
            // Reading 257 rows, one past the walk's 256-option limit, lets an oversized group trip
            // that limit instead of being truncated silently.
            using var command=new FbCommand("SELECT FIRST 257 IDMENU,MODI,TAX1,TAX2,TAX3,"+string.Join(',',extraTaxes)+" FROM TOMODIFIER WHERE CODMENU=@id AND COALESCE(XACTIVE,0)=1 ORDER BY XSORT,IDMENU",db,tx);
            command.Parameters.AddWithValue("@id",group);
            var rows=new List<MarketTaxOptionSource>();
            using(var reader=await command.ExecuteReaderAsync(token))
            {
                // MODI marks an option as nested only when it equals 1; NULL counts as not nested.
                while(await reader.ReadAsync(token))
                    rows.Add(new MarketTaxOptionSource(Convert.ToInt32(reader.GetValue(0),CultureInfo.InvariantCulture),!reader.IsDBNull(1)&&Convert.ToInt32(reader.GetValue(1),CultureInfo.InvariantCulture)==1,Enumerable.Range(2,5).Select(position=>NullableNumber(reader,position)).ToArray()));
            }
            return optionCache[group]=rows.ToArray();
        }

        public async Task<MarketTaxGroupSource[]> LoadGroupsAsync(int item,CancellationToken token)
        {
            if(groupCache.TryGetValue(item,out var cached))return cached;
            // Without any ITEMS_MODI column the item is treated as having no modifiers, and that
            // empty result is cached too.
            if(!fields.Any(field=>field.StartsWith("ITEMS_MODI.",StringComparison.Ordinal)))return groupCache[item]=Array.Empty<MarketTaxGroupSource>();
            string[] required={"ITEMS_MODI.IDITEM","ITEMS_MODI.IDMODIFIER","MODIFIER.ID","MODIFIER.XACTIVE","MODIFIER.XSORT"};
            if(required.Any(MissingField))throw new InvalidOperationException("galaxy_market_tax_profile_modifier_schema_missing");
            var groups=new List<int>();
            // FIRST 65 reads one row past the 64-group limit checked below.
            using(var command=new FbCommand("SELECT FIRST 65 m.ID FROM MODIFIER m JOIN ITEMS_MODI a ON a.IDMODIFIER=m.ID WHERE a.IDITEM=@id AND COALESCE(m.XACTIVE,0)=1 ORDER BY m.XSORT,m.ID",db,tx))
            {
                command.Parameters.AddWithValue("@id",item);
                using var reader=await command.ExecuteReaderAsync(token);
                while(await reader.ReadAsync(token))groups.Add(Convert.ToInt32(reader.GetValue(0),CultureInfo.InvariantCulture));
            }
            // A duplicate id can appear when the join returns the same modifier more than once for
            // an item.
            if(groups.Count>64||groups.Distinct().Count()!=groups.Count)throw new InvalidOperationException("galaxy_market_tax_profile_modifier_limit");
            var rows=new List<MarketTaxGroupSource>();
            foreach(var group in groups)rows.Add(new MarketTaxGroupSource(group,await LoadOptionsAsync(group,token)));
            return groupCache[item]=rows.ToArray();
        }
    }

    /// <summary>
    /// Fields carry the context for one publishing pass; optionId is overwritten with each option
    /// visited, so after a failure it names the last option attempted.
    /// </summary>
    private sealed class ModifierPhotoPublisher
    {
        public GalaxyMarketConnector connector=null!;
        public string org=null!;
        public string store=null!;
        public CancellationToken ct;
        public State state=null!;
        public MarketProduct product=null!;
        public string? optionId;

        public async Task<MarketModifierGroup[]> PublishAsync(MarketModifierGroup[] groups)
        {
            var result=new List<MarketModifierGroup>();
            foreach(var group in groups)
            {
                var options=new List<MarketModifierOption>();
                foreach(var option in group.Options)
                {
                    optionId=option.Id;
                    var imageUrl=option.ImageUrl;
                    var source=option.PhotoSource;
                    // Options without a photo source keep their existing ImageUrl unchanged.
                    if(source is not null)
                    {
                        if(connector._photoHost?.IsConfigured(org,store)!=true)throw new InvalidOperationException("galaxy_market_modifier_photo_host_unavailable");
                        // When the test hook is set it replaces the file read.
                        var photo=await(connector.ModifierPhotoReaderForTests?.Invoke(source,ct)??OblaRo.KitchenHub.MenuPhotoFiles.ReadAsync(source,ct));
                        try
                        {
                            var url=connector._photoHost.UrlFor(org,store,photo);
                            PhotoUrl(url,org,store);
                            // The key is the lowercase hex SHA-256 of "org:store:modifier:url" and
                            // is shared by the prepared and confirmed log entries, linking them.
                            var logKey=Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(org+":"+store+":modifier:"+url))).ToLowerInvariant();
                            // A receipt keyed by the expected URL means the photo was already
                            // published, so publishing is skipped.
                            if(!state.ModifierPhotoReceipts.TryGetValue(url,out imageUrl))
                            {
                                await connector._log.WriteLogAsync("Information","GalaxyMarketModifierPhoto","item="+product.Id+"; option="+option.Id+"; sha256="+photo.Sha256+"; outcome=prepared",logKey);
                                // If publishing throws, no receipt is stored and a later pass
                                // retries; the state is saved only after the returned URL matches
                                // and the receipt is recorded.
                                imageUrl=await connector._photoHost.PublishAsync(org,store,photo,ct);
                                if(imageUrl!=url)throw new InvalidOperationException("galaxy_market_modifier_photo_unconfirmed");
                                state.ModifierPhotoReceipts[url]=imageUrl;
                                await connector.SaveState(org,store,state,ct);
                                await connector._log.WriteLogAsync("Information","GalaxyMarketModifierPhoto","item="+product.Id+"; option="+option.Id+"; sha256="+photo.Sha256+"; outcome=confirmed",logKey);
                            }
                            // Also checks a receipt that was already stored against the URL
                            // expected now.
                            if(imageUrl!=url)throw new InvalidOperationException("galaxy_market_modifier_photo_receipt_mismatch");
                        }
                        finally
                        {
                            // The photo bytes are cleared whether publishing succeeded or threw.
                            CryptographicOperations.ZeroMemory(photo.Bytes);
                        }
                    }
                    // Nested groups are processed recursively, and each option is rebuilt as a
                    // copy carrying the published URL and the rebuilt groups.
                    options.Add(option with{ImageUrl=imageUrl,Groups=await PublishAsync(option.Groups)});
                }
                result.Add(group with{Options=options.ToArray()});
            }
            return result.ToArray();
        }
    }

    private sealed partial class ModifierClassSource
    {
        /// <summary>
        /// Only "MODIFIER.XTRAADONS" is consulted here, to choose the SQL variant for class
        /// loading.
        /// </summary>
        public HashSet<string> fields=new();
        public Dictionary<int,ModifierClassRow[]> groupCache=new();
        public FbConnection db=null!;
        public FbTransaction tx=null!;
        public CancellationToken ct;
        public Dictionary<int,ModifierOptionRow[]> optionCache=new();
        public string org=null!;
        public string store=null!;
        public string imageRoot=null!;

        public bool MissingField(string f)=>!fields.Contains(f);

        public async Task<ModifierClassRow[]> LoadClassesAsync(int item)
        {
            if(groupCache.TryGetValue(item,out var cached))return cached;
            var rows=new List<ModifierClassRow>();
            using var command=new FbCommand(MarketModifierClassesSql(fields.Contains("MODIFIER.XTRAADONS")),db,tx);
            command.Parameters.AddWithValue("@id",item);
            using var reader=await command.ExecuteReaderAsync(ct);
            while(await reader.ReadAsync(ct))
            {
                // Column 4 becomes true when non-zero, while column 5 becomes true only when
                // exactly 1.
                rows.Add(new ModifierClassRow(IntOrZero(reader,0),Text(reader,1),IntOrZero(reader,2),IntOrZero(reader,3),IntOrZero(reader,4)!=0,IntOrZero(reader,5)==1));
                // The limit is checked inside the loop, so reading stops at the 65th row.
                if(rows.Count>64)throw new InvalidOperationException("galaxy_market_modifier_limit");
            }
            // Nothing is cached when this throws, so a later call for the same item queries again.
            if(rows.Select(r=>r.Id).Distinct().Count()!=rows.Count)throw new InvalidOperationException("galaxy_market_modifier_duplicate");
            return groupCache[item]=rows.ToArray();
        }
    }
}
