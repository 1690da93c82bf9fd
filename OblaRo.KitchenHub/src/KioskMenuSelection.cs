/*
 * Builds a kiosk catalog snapshot from a station's menu source. It validates the input, then takes
 * categories from the configured menu tree, from visible sections, or from every eligible product,
 * and resolves each menu code to one live product. The local functions share the lists declared at
 * the top: Eligible and Resolve append exclusions and issues as they run. AddSection merges
 * products into a dictionary keyed by product id, so a product placed in several categories
 * appears once. Prices come from the fixed level when one is passed, otherwise from DisplayPrice,
 * and the result also carries evidence of each selection and exclusion.
 */
using OblaRo.KitchenHub.Extraction;
using System.Text.RegularExpressions;
namespace OblaRo.KitchenHub;
public static class KioskMenuSelection
{
    /// <summary>
    /// Throws only for a blank catalog id, a non-positive station id, a price level outside 1 to 5,
    /// or duplicate product, menu or section ids; every other problem is reported as an issue
    /// instead.
    /// </summary>
    public static KioskMenuSelectionResult Select(string catalogId,KioskMenuData data,DateTimeOffset capturedAt,int? priceLevel=null)
    {
        if(string.IsNullOrWhiteSpace(catalogId))throw new ArgumentException("Catalog identity required.");
        if(data.Station.StationId<=0)throw new ArgumentOutOfRangeException(nameof(data));
        // A null price level passes; only a supplied value must lie in 1..5.
        if(priceLevel is<1 or>5)throw new ArgumentOutOfRangeException(nameof(priceLevel));
        if(data.Products.Select(p=>p.Id).Distinct().Count()!=data.Products.Count||data.Menu.Select(p=>p.Id).Distinct().Count()!=data.Menu.Count||data.Sections.Select(p=>p.Id).Distinct().Count()!=data.Sections.Count)throw new InvalidDataException("The menu source contains ambiguous identities.");
        var issues=new List<MenuIssue>();
        var exclusions=new List<MenuSelectionExclusion>();
        // Issues from menu nodes that end up with no category are kept here and reported as
        // ExcludedSourceIssues rather than as live issues.
        var examined=new List<MenuIssue>();
        var selected=new List<MenuSourceSelection>();
        var categories=new List<SourceCategory>();
        var result=new Dictionary<int,SourceProduct>();
        var station=data.Station;
        // Product ids whose photo differed between two placements; once an id is listed, the
        // merged product keeps an empty photo path.
        var conflictingPhotos=new HashSet<int>();
        // Station price level and value fee only count as gaps when no explicit price level is
        // supplied.
        if((priceLevel is null&&(station.PriceLevel is null||station.ValueFeeC is null))||station.SectionTouch is null||station.PayinDepartment is null||station.PayoutDepartment is null||station.CouponDepartment is null)issues.Add(new("station_menu_configuration_requires_review","station:"+station.StationId,true));
        // A station level of 0 and a fee of exactly 0 or 100 are accepted.
        if(priceLevel is null&&(station.PriceLevel is<0 or>5||station.ValueFeeC is<0 or>100))issues.Add(new("invalid_station_price_configuration","station:"+station.StationId,true));
        if(priceLevel is null&&station.ValueFeeC>0)issues.Add(new("catalog_price_is_price1_checkout_credit_fee_separate","station:"+station.StationId,false));
        KioskMenuProduct[] eligible=[.. data.Products.Where(Eligible)];
        // Runs after the Eligible pass above has filled exclusions, and notes that null visibility
        // was treated as hidden.
        if(exclusions.Any(x=>x.Reason is "department_visibility_null_kiosk_hidden" or "section_visibility_null_kiosk_hidden"))examined.Add(new("null_visibility_excluded_by_kiosk","catalog",false));
        KioskMenuSection[] sections=[.. data.Sections.Where(s=>s.Visible==true&&!s.Deleted)];
        // With section touch on, the configured menu is ignored and one node per visible section
        // is built, numbered from 1 and carrying the section id.
        KioskMenuNode[] menu=station.SectionTouch==true?[.. sections.Select((s,i)=>new KioskMenuNode(i+1,s.Name,"",0,s.Id,false,""))]:[.. data.Menu];
        // Top-level nodes are those pointing to a list (List>0) or code-less nodes with at least
        // one coded child; lottery nodes are dropped.
        KioskMenuNode[] nodes=[.. menu.Where(m=>!m.Lottery&&(m.List>0||(m.Code.Length==0&&menu.Any(c=>c.Parent==m.Id&&c.Code.Length>0))))];
        // Categories fall back in order: menu nodes, then visible sections, then a single "all"
        // category holding every eligible product.
        if(nodes.Length>0)foreach(KioskMenuNode m in nodes)
            {
                if(m.List>0&&station.SectionTouch==true){AddSection("section:"+m.List,m.Name,[.. eligible.Where(p=>p.Section==m.List).Select(p=>(p,p.Barcode,0))]);continue;}
                // A list node takes its entries from MenuItems whose Parent is the list; any other
                // node takes its coded children from the menu itself.
                IEnumerable<KioskMenuNode> entries=m.List>0?data.MenuItems.Where(n=>n.Parent==m.List&&!n.Lottery):menu.Where(n=>n.Parent==m.Id&&n.Code.Length>0&&!n.Lottery);
                var found=new List<(KioskMenuProduct Product,string Code,int Presentation)>();
                var sectionIssues=new List<MenuIssue>();
                foreach(KioskMenuNode node in entries)
                {
                    if(node.Code.Length==0)continue;
                    KioskMenuProduct? resolved=Resolve(node.Code,out int presentation);
                    // On a failed lookup, deleted products matching the code by barcode, by the
                    // same AplNumber pattern Resolve builds, or by alias become deleted_product
                    // exclusions; only when none match is the code reported as unresolved.
                    if(resolved is null)
                    {KioskMenuProduct[] deleted=[.. data.Products.Where(x=>x.Deleted&&(x.Barcode==node.Code||SqlLike(x.AplNumber,("%"+node.Code+"%").PadLeft(16,'0')[..16])||data.Aliases.Any(a=>a.ProductId==x.Id&&a.Code==node.Code)))];
                        if(deleted.Length>0){foreach(KioskMenuProduct x in deleted)if(!exclusions.Contains(new(x.Id,"deleted_product")))exclusions.Add(new(x.Id,"deleted_product"));}
                        else sectionIssues.Add(new("unresolved_configured_menu_code","menu:"+m.Id+"/entry:"+node.Id,false));continue;}
                    // A node image replaces the product's image for this placement only.
                    found.Add((!string.IsNullOrWhiteSpace(node.Image)?resolved with{Image=node.Image}:resolved,node.Code,presentation));
                }
                AddSection("menu:"+m.Id,m.Name,found);
                // Entry issues become live only if this node produced a category, that is, at
                // least one eligible product.
                if(categories.Any(category=>category.Id=="menu:"+m.Id))issues.AddRange(sectionIssues);
                else examined.AddRange(sectionIssues);
            }
        else if(sections.Length>0)foreach(KioskMenuSection section in sections)AddSection("section:"+section.Id,section.Name,[.. eligible.Where(p=>p.Section==section.Id).Select(p=>(p,p.Barcode,0))]);
        else AddSection("all","A la carte",[.. eligible.Select(p=>(p,p.Barcode,0))]);
        int stationId=station.StationId;int? configuredPresentation=priceLevel??station.PriceLevel;decimal? stationValueFee=station.ValueFeeC;bool? stationSectionTouch=station.SectionTouch;
        // The rule text stored in the evidence follows the same branch on priceLevel that
        // AddSection uses to price products.
        string priceRule=priceLevel is{}kioskPriceLevel?$"BackOffice KitchenHub export: ITEMS.PRICE{kioskPriceLevel}; independent of station, alias presentation and checkout fees.":
            "Kiosk catalog: VALUEFEEC>0 => PRICE1; otherwise PosProduct.Presentation(PRICEDEF), preserving alias UNITPRICE.";
        var evidence=new MenuSelectionEvidence(stationId,configuredPresentation,stationValueFee,stationSectionTouch,
            priceRule,exclusions,selected){ExcludedSourceIssues=examined};
        return new(new(catalogId,capturedAt,categories,[.. result.Values]),evidence,issues);
        // Records only the first matching reason in this order; for example, a deleted product
        // with a hidden department is logged only as deleted_product. AddSection calls this again
        // for each placement, so the Contains check keeps each product-reason pair from being
        // added twice.
        bool Eligible(KioskMenuProduct p)
        {
            string? reason=p.Deleted?"deleted_product":
                !p.PublishKitchenHub?"kitchenhub_publication_disabled":
                p.DepartmentVisible is null?"department_visibility_null_kiosk_hidden":
                p.DepartmentVisible==false?"department_not_visible":
                p.SectionVisible is null?"section_visibility_null_kiosk_hidden":
                p.SectionVisible==false?"section_not_visible":
                p.Deli is not null and not 0?"weighted_excluded_by_kiosk":
                p.Department==station.PayinDepartment||p.Department==station.PayoutDepartment||p.Department==station.CouponDepartment?"non_merchandise_department":null;
            if(reason is null)return true;
            if(!exclusions.Contains(new(p.Id,reason)))exclusions.Add(new(p.Id,reason));
            return false;
        }
        // Lookup order is exact barcode on live products, the Deli candidate from PosBarcode, a
        // single alias, then an AplNumber pattern. Only the alias step sets presentation, and an
        // ambiguous step returns null without trying later steps.
        KioskMenuProduct? Resolve(string code,out int presentation)
        {
            presentation=0;
            KioskMenuProduct[] live=[.. data.Products.Where(p=>!p.Deleted)];
            KioskMenuProduct[] matches=[.. live.Where(p=>p.Barcode==code)];
            if(matches.Length>0)return Unique(matches,code);
            string? deli=PosBarcode.Candidates(code,station.Barcodes).Deli;
            if(deli is not null)
            {
                matches=[.. live.Where(p=>p.Barcode==deli)];
                if(matches.Length>0)return Unique(matches,code);
            }
            KioskMenuAlias[] aliases=[.. data.Aliases.Where(alias=>alias.Code==code)];
            // Two aliases for one code stop the lookup with no fallback to AplNumber.
            if(aliases.Length>1){issues.Add(new("ambiguous_menu_alias","code:"+code,true));return null;}
            if(aliases.Length==1)
            {
                if(aliases[0].Presentation is null)issues.Add(new("null_alias_presentation","code:"+code,true));
                // A null alias presentation becomes 0, the same value used when there is no alias.
                presentation=aliases[0].Presentation??0;
                return Unique([.. live.Where(p=>p.Id==aliases[0].ProductId)],code);
            }
            // For code "123", "%123%" is left-padded to "00000000000%123%", so AplNumber must
            // start with eleven zeros and contain 123. A 15-character code loses its trailing % to
            // the cut, so the text must end with the code.
            string pattern=("%"+code+"%").PadLeft(16,'0');
            if(pattern.Length>16)pattern=pattern[..16];
            return Unique([.. live.Where(p=>SqlLike(p.AplNumber,pattern))],code);
        }
        KioskMenuProduct? Unique(KioskMenuProduct[] candidates,string code)
        {
            // Zero candidates yields null without an issue; callers decide how to report that
            // case.
            if(candidates.Length>1){issues.Add(new("ambiguous_menu_code","code:"+code,true));return null;}
            return candidates.SingleOrDefault();
        }
        // Drops ineligible entries, collects review reasons, prices each entry and merges repeats
        // by product id; the category is added only if at least one id survives.
        void AddSection(string id,string name,IEnumerable<(KioskMenuProduct Product,string Code,int Presentation)> entries)
        {var ids=new List<int>();foreach(var(Product,code,presentation) in entries)
        {KioskMenuProduct p=Product;if(!Eligible(p))continue;var reasons=new List<string>(p.AdditionalReviewReasons);
            if(p.Deli is null)reasons.Add("null_weight_mode_requires_review");
            if(p.AskPrice!=false)reasons.Add("open_or_unknown_price_requires_mapping");
            if(p.AskQuantity is null||p.Controlled is null||p.MinimumAge is null)reasons.Add("null_product_flags_require_review");
            if(p.Controlled==true||p.MinimumAge>0)reasons.Add("restricted_product_requires_mapping");
            if(presentation is<0 or>5)reasons.Add("invalid_alias_presentation");
            // With a fixed level such as 3, the price is Prices[2], or null unless the product
            // holds exactly five prices.
            Nullable<decimal> price=priceLevel is{}kioskPriceLevel?(p.Prices.Count==5?p.Prices[kioskPriceLevel-1]:null):DisplayPrice(p,station,presentation);
            if(price is null||price<=0)reasons.Add("base_price_requires_review");
            // A missing price is stored as 0, and it is already flagged by
            // base_price_requires_review.
            var candidate=new SourceProduct(p.Id,p.Name,price??0,p.Image,[],[.. reasons.Distinct()]);
            // A repeated product keeps its first price and, unless its photos ever conflicted, its
            // first photo; review reasons are unioned.
            if(result.TryGetValue(candidate.Id,out SourceProduct? previous))
            {if(previous.Price!=candidate.Price)issues.Add(new("one_product_has_multiple_menu_prices","item:"+candidate.Id,true));
                if(!string.Equals(previous.PhotoPath,candidate.PhotoPath,StringComparison.OrdinalIgnoreCase))
                {conflictingPhotos.Add(candidate.Id);issues.Add(new("photo_variant_requires_review","item:"+candidate.Id,false));}
                result[candidate.Id]=previous with{PhotoPath=conflictingPhotos.Contains(candidate.Id)?"":previous.PhotoPath,ReviewReasons=[..previous.ReviewReasons.Concat(candidate.ReviewReasons).Distinct()]};}
            else result.Add(candidate.Id,candidate);
            // ids stays distinct within a category, while selected logs every placement with its
            // own code, presentation and price.
            if(!ids.Contains(candidate.Id))ids.Add(candidate.Id);selected.Add(new(id,candidate.Id,code,presentation,price));
        }
            if(ids.Count>0)categories.Add(new(id,name,ids));
        }
    }
    /// <summary>
    /// Returns null unless both price lists hold five entries, and a positive value fee forces
    /// Prices[0]. Otherwise a presentation of 2 to 5 on a non-controlled product uses that slot
    /// when it is nonzero: presentation 3 with Prices[2]=4.50 gives 4.50. If Prices[2] is 0, the
    /// station level is skipped because presentation is not 0, so Prices[0] is returned.
    /// </summary>
    public static decimal? DisplayPrice(KioskMenuProduct product,KioskMenuStation station,int presentation)
    {
        if(product.Prices.Count!=5||product.ValuePrices.Count!=5)return null;
        if(station.ValueFeeC>0)return product.Prices[0];
        if(presentation is>=2 and<=5&&product.Controlled==false&&product.Prices[presentation-1]!=0)return product.Prices[presentation-1];
        if(station.PriceLevel is>=2 and<=5&&product.AskQuantity==false&&product.AskPrice==false&&presentation==0&&product.ValuePrices[station.PriceLevel.Value-1]!=0)return product.Prices[station.PriceLevel.Value-1];
        return product.Prices[0];
    }
    /// <summary>
    /// Turns a SQL LIKE pattern into a regex: % matches any run and _ matches one character,
    /// anchored to the whole text, with other characters escaped. A match running past one second
    /// throws RegexMatchTimeoutException.
    /// </summary>
    static bool SqlLike(string text,string pattern)=>Regex.IsMatch(text,"\\A"+Regex.Escape(pattern).Replace("%",".*").Replace("_",".")+"\\z",RegexOptions.Singleline|RegexOptions.CultureInvariant,TimeSpan.FromSeconds(1));
}
