using OblaRo.ProductEdge;
using Microsoft.AspNetCore.Cors;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.AspNetCore.RateLimiting;
using SkiaSharp;
using System.Collections.Concurrent;
using System.IO.Compression;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Net.NetworkInformation;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading.RateLimiting;
using OblaRo.KitchenHub;
namespace OblaRo.ProductEdge;
public partial class Program{private sealed partial class RouteHandlers{internal async System.Threading.Tasks.Task<Microsoft.AspNetCore.Http.IResult> RefreshDepartmentDiscountsAsync(Microsoft.AspNetCore.Http.HttpRequest request,string organizationId,string storeId,OblaRo.ProductEdge.FirebirdDepartmentDiscountService service){Microsoft.AspNetCore.Http.IResult denied;Microsoft.AspNetCore.Http.IResult permissionCheck=await RequirePermissionAsync(request,organizationId,storeId,"inventory.department_day_discounts");
// The permission check always runs first, so an unauthorized caller gets the denial and never
// reaches the service. This refresh skips the database availability check that the other handlers
// make.
denied=permissionCheck;if(denied!=null){return denied;}OblaRo.ProductEdge.FirebirdDepartmentDiscountRefreshResult refreshed=await service.RefreshAsync(organizationId,storeId,!localOnlyMode,default(System.Threading.CancellationToken));
// Only the refreshed Records are returned, not the whole refresh result. Below, item search
// follows the pattern every later handler uses: permission first, then database availability.
return Microsoft.AspNetCore.Http.Results.Ok<System.Collections.Generic.IReadOnlyList<OblaRo.ProductEdge.FirebirdDepartmentDiscountPreview>>(refreshed.Records);}internal async System.Threading.Tasks.Task<Microsoft.AspNetCore.Http.IResult> SearchAdjustmentItemsAsync(Microsoft.AspNetCore.Http.HttpRequest request,string organizationId,string storeId,string query,OblaRo.ProductEdge.FirebirdInventoryAdjustmentService service){Microsoft.AspNetCore.Http.IResult denied;Microsoft.AspNetCore.Http.IResult unavailable;
Microsoft.AspNetCore.Http.IResult permissionCheck=await RequirePermissionAsync(request,organizationId,storeId,"inventory.adjustments");
// The database check comes after the permission check, so a caller without access gets the denial
// even while the database is down, and never learns whether it is available.
denied=permissionCheck;if(denied!=null){return denied;}Microsoft.AspNetCore.Http.IResult databaseCheck=await RequireDatabaseAsync();
unavailable=databaseCheck;if(unavailable!=null){return unavailable;}System.Collections.Generic.IReadOnlyList<OblaRo.ProductEdge.FirebirdInventoryAdjustmentItem> result=await service.SearchItemsAsync(organizationId,storeId,query,request.HttpContext.RequestAborted);
// Item movement is gated by inventory.items. The date bounds and the period string go to the
// service as received, so any range or period validation happens there.
return Microsoft.AspNetCore.Http.Results.Ok<System.Collections.Generic.IReadOnlyList<OblaRo.ProductEdge.FirebirdInventoryAdjustmentItem>>(result);}internal async System.Threading.Tasks.Task<Microsoft.AspNetCore.Http.IResult> ReadItemMovementAsync(Microsoft.AspNetCore.Http.HttpRequest request,string organizationId,string storeId,int itemId,System.DateOnly dateFrom,System.DateOnly dateTo,string period,OblaRo.ProductEdge.FirebirdManagerReportService service){Microsoft.AspNetCore.Http.IResult denied;Microsoft.AspNetCore.Http.IResult unavailable;
Microsoft.AspNetCore.Http.IResult permissionCheck=await RequirePermissionAsync(request,organizationId,storeId,"inventory.items");
denied=permissionCheck;if(denied!=null){return denied;}Microsoft.AspNetCore.Http.IResult databaseCheck=await RequireDatabaseAsync();
unavailable=databaseCheck;if(unavailable!=null){return unavailable;}OblaRo.ProductEdge.ItemMovementByDateResult result=await service.ReadItemMovementByDateAsync(organizationId,storeId,itemId,dateFrom,dateTo,period,request.HttpContext.RequestAborted);
// Purchase and sales history is gated by inventory.adjustments rather than inventory.items.
// Changing that permission changes who can see sales history.
return Microsoft.AspNetCore.Http.Results.Ok<OblaRo.ProductEdge.ItemMovementByDateResult>(result);}internal async System.Threading.Tasks.Task<Microsoft.AspNetCore.Http.IResult> ReadPurchaseSalesHistoryAsync(Microsoft.AspNetCore.Http.HttpRequest request,string organizationId,string storeId,int itemId,OblaRo.ProductEdge.FirebirdPurchaseService service){Microsoft.AspNetCore.Http.IResult denied;
Microsoft.AspNetCore.Http.IResult unavailable;Microsoft.AspNetCore.Http.IResult permissionCheck=await RequirePermissionAsync(request,organizationId,storeId,"inventory.adjustments");
denied=permissionCheck;if(denied!=null){return denied;}Microsoft.AspNetCore.Http.IResult databaseCheck=await RequireDatabaseAsync();
unavailable=databaseCheck;if(unavailable!=null){return unavailable;}OblaRo.ProductEdge.FirebirdPurchaseSalesHistory result=await service.ReadSalesHistoryAsync(organizationId,storeId,itemId,request.HttpContext.RequestAborted);
// The adjustment itself runs in the service. Like the department discount refresh, it receives
// !localOnlyMode so it can tell whether it may act beyond the local store.
return Microsoft.AspNetCore.Http.Results.Ok<OblaRo.ProductEdge.FirebirdPurchaseSalesHistory>(result);}internal async System.Threading.Tasks.Task<Microsoft.AspNetCore.Http.IResult> ExecuteInventoryAdjustmentAsync(Microsoft.AspNetCore.Http.HttpRequest request,string organizationId,string storeId,OblaRo.ProductEdge.FirebirdInventoryAdjustmentRequest input,OblaRo.ProductEdge.FirebirdInventoryAdjustmentService service){Microsoft.AspNetCore.Http.IResult denied;
Microsoft.AspNetCore.Http.IResult unavailable;Microsoft.AspNetCore.Http.IResult permissionCheck=await RequirePermissionAsync(request,organizationId,storeId,"inventory.adjustments");
denied=permissionCheck;if(denied!=null){return denied;}Microsoft.AspNetCore.Http.IResult databaseCheck=await RequireDatabaseAsync();
unavailable=databaseCheck;if(unavailable!=null){return unavailable;}OblaRo.ProductEdge.FirebirdInventoryAdjustmentResult result=await service.ExecuteAsync(organizationId,storeId,input,!localOnlyMode,request.HttpContext.RequestAborted);
// Price sign search passes searchBy and a nullable offset straight through. A null offset is left
// for the service to interpret.
return Microsoft.AspNetCore.Http.Results.Ok<OblaRo.ProductEdge.FirebirdInventoryAdjustmentResult>(result);}internal async System.Threading.Tasks.Task<Microsoft.AspNetCore.Http.IResult> SearchPriceSignsAsync(Microsoft.AspNetCore.Http.HttpRequest request,string organizationId,string storeId,string query,string searchBy,System.Nullable<int> offset,OblaRo.ProductEdge.FirebirdPriceSignService service){Microsoft.AspNetCore.Http.IResult denied;
Microsoft.AspNetCore.Http.IResult unavailable;Microsoft.AspNetCore.Http.IResult permissionCheck=await RequirePermissionAsync(request,organizationId,storeId,"inventory.print_signs");
denied=permissionCheck;if(denied!=null){return denied;}Microsoft.AspNetCore.Http.IResult databaseCheck=await RequireDatabaseAsync();
unavailable=databaseCheck;if(unavailable!=null){return unavailable;}System.Collections.Generic.IReadOnlyList<OblaRo.ProductEdge.FirebirdPriceSignItem> result=await service.SearchAsync(organizationId,storeId,query,request.HttpContext.RequestAborted,searchBy,offset);
// Section refresh always passes false where the discount refresh and the adjustment pass
// !localOnlyMode. Only Sections is returned to the caller.
return Microsoft.AspNetCore.Http.Results.Ok<System.Collections.Generic.IReadOnlyList<OblaRo.ProductEdge.FirebirdPriceSignItem>>(result);}internal async System.Threading.Tasks.Task<Microsoft.AspNetCore.Http.IResult> RefreshSectionsAsync(Microsoft.AspNetCore.Http.HttpRequest request,string organizationId,string storeId){Microsoft.AspNetCore.Http.IResult denied;Microsoft.AspNetCore.Http.IResult unavailable;
OblaRo.ProductEdge.FirebirdSectionRefreshResult refreshed;Microsoft.AspNetCore.Http.IResult permissionCheck=await RequirePermissionAsync(request,organizationId,storeId,"inventory.print_signs");
denied=permissionCheck;if(denied!=null){return denied;}Microsoft.AspNetCore.Http.IResult databaseCheck=await RequireDatabaseAsync();
unavailable=databaseCheck;if(unavailable!=null){return unavailable;}OblaRo.ProductEdge.FirebirdSectionRefreshResult refreshResult=await firebirdSections.RefreshAsync(organizationId,storeId,false,request.HttpContext.RequestAborted);
// Company reads and saves both require management.business_information.
refreshed=refreshResult;return Microsoft.AspNetCore.Http.Results.Ok<System.Collections.Generic.IReadOnlyList<OblaRo.ProductEdge.FirebirdSectionPreview>>(refreshed.Sections);}internal async System.Threading.Tasks.Task<Microsoft.AspNetCore.Http.IResult> ReadCompaniesAsync(Microsoft.AspNetCore.Http.HttpRequest request,string organizationId,string storeId,OblaRo.ProductEdge.FirebirdCompanyService service){Microsoft.AspNetCore.Http.IResult denied;
Microsoft.AspNetCore.Http.IResult unavailable;Microsoft.AspNetCore.Http.IResult permissionCheck=await RequirePermissionAsync(request,organizationId,storeId,"management.business_information");
denied=permissionCheck;if(denied!=null){return denied;}Microsoft.AspNetCore.Http.IResult databaseCheck=await RequireDatabaseAsync();
unavailable=databaseCheck;if(unavailable!=null){return unavailable;}System.Collections.Generic.IReadOnlyList<OblaRo.ProductEdge.FirebirdCompanyRecord> result=await service.ReadAsync(organizationId,storeId,request.HttpContext.RequestAborted);
return Microsoft.AspNetCore.Http.Results.Ok<System.Collections.Generic.IReadOnlyList<OblaRo.ProductEdge.FirebirdCompanyRecord>>(result);}internal async System.Threading.Tasks.Task<Microsoft.AspNetCore.Http.IResult> SaveCompanyAsync(Microsoft.AspNetCore.Http.HttpRequest request,string organizationId,string storeId,OblaRo.ProductEdge.FirebirdCompanySaveRequest input,OblaRo.ProductEdge.FirebirdCompanyService service){Microsoft.AspNetCore.Http.IResult denied;
Microsoft.AspNetCore.Http.IResult unavailable;Microsoft.AspNetCore.Http.IResult permissionCheck=await RequirePermissionAsync(request,organizationId,storeId,"management.business_information");
denied=permissionCheck;if(denied!=null){return denied;}Microsoft.AspNetCore.Http.IResult databaseCheck=await RequireDatabaseAsync();
// The log row is written only after SaveAsync returns. If the save throws, nothing is recorded.
unavailable=databaseCheck;if(unavailable!=null){return unavailable;}OblaRo.ProductEdge.FirebirdCompanyRecord saved=await service.SaveAsync(organizationId,storeId,input,request.HttpContext.RequestAborted);
OblaRo.ProductEdge.LegacyLogServerWriter writer=legacyLogServer;
string org=organizationId;
string store=storeId;
string table="COMPANY";
System.Nullable<int> companyId=input.Id;
// A positive input.Id marks an UPDATE. A null, zero or negative Id is logged as an INSERT. The
// logged key is the Id returned by the save, so a new row is recorded under its assigned Id.
await writer.TryRecordRowAsync(org,store,table,companyId.HasValue&&companyId.GetValueOrDefault()>0?"UPDATE":"INSERT","ID",(object)saved.Id);
// The photo bytes are fetched by input.Ticket and then uploaded to the item image store. The
// permission is inventory.items.
return Microsoft.AspNetCore.Http.Results.Ok<OblaRo.ProductEdge.FirebirdCompanyRecord>(saved);}internal async System.Threading.Tasks.Task<Microsoft.AspNetCore.Http.IResult> SaveUpcPhotoAsync(Microsoft.AspNetCore.Http.HttpRequest request,string organizationId,string storeId,OblaRo.ProductEdge.UpcPhotoRequest input,OblaRo.ProductEdge.UpcPhotos photos,OblaRo.ProductEdge.FirebirdItemImageService images){Microsoft.AspNetCore.Http.IResult denied;
Microsoft.AspNetCore.Http.IResult unavailable;
byte[] bytes;Microsoft.AspNetCore.Http.IResult permissionCheck=await RequirePermissionAsync(request,organizationId,storeId,"inventory.items");
denied=permissionCheck;if(denied!=null){return denied;}Microsoft.AspNetCore.Http.IResult databaseCheck=await RequireDatabaseAsync();
unavailable=databaseCheck;if(unavailable!=null){return unavailable;}System.Threading.CancellationToken ct=request.HttpContext.RequestAborted;byte[] downloaded=await photos.DownloadAsync(organizationId,storeId,input.Ticket,ct);
// The whole download is held in memory so its exact length can be passed to UploadAsync.
bytes=downloaded;System.IO.MemoryStream content=new System.IO.MemoryStream(bytes);
// The finally block disposes the stream whether the upload or the log write succeeds or throws.
OblaRo.ProductEdge.FirebirdItemImageSaved saved;try{saved=await images.UploadAsync(organizationId,storeId,"upc.jpg",content,bytes.Length,ct,25,false);
// The log action follows saved.Inserted, and the row is keyed by the stored file name rather than
// by an id.
await legacyLogServer.TryRecordRowAsync(organizationId,storeId,"ITEM_IMAGE",saved.Inserted?"INSERT":"UPDATE","NAMEFILE",(object)saved.FileName);
// Enqueue and Status below are called without awaiting. The handlers stay async only because of
// the two checks that come first.
return Microsoft.AspNetCore.Http.Results.Ok<OblaRo.ProductEdge.FirebirdItemImageSaved>(saved);}finally{if(content!=null){((System.IDisposable)content).Dispose();}}}internal async System.Threading.Tasks.Task<Microsoft.AspNetCore.Http.IResult> EnqueueAutomaticPhotoAsync(Microsoft.AspNetCore.Http.HttpRequest request,string organizationId,string storeId,long id,OblaRo.ProductEdge.ItemAutomaticPhoto service){Microsoft.AspNetCore.Http.IResult denied;
Microsoft.AspNetCore.Http.IResult unavailable;Microsoft.AspNetCore.Http.IResult permissionCheck=await RequirePermissionAsync(request,organizationId,storeId,"inventory.items");
denied=permissionCheck;if(denied!=null){return denied;}Microsoft.AspNetCore.Http.IResult databaseCheck=await RequireDatabaseAsync();
unavailable=databaseCheck;if(unavailable!=null){return unavailable;}return Microsoft.AspNetCore.Http.Results.Ok<OblaRo.ProductEdge.AutomaticPhotoStatus>(service.Enqueue(organizationId,storeId,id));}internal async System.Threading.Tasks.Task<Microsoft.AspNetCore.Http.IResult> ReadAutomaticPhotoStatusAsync(Microsoft.AspNetCore.Http.HttpRequest request,string organizationId,string storeId,long id,OblaRo.ProductEdge.ItemAutomaticPhoto service){Microsoft.AspNetCore.Http.IResult denied;
Microsoft.AspNetCore.Http.IResult unavailable;Microsoft.AspNetCore.Http.IResult permissionCheck=await RequirePermissionAsync(request,organizationId,storeId,"inventory.items");
denied=permissionCheck;if(denied!=null){return denied;}Microsoft.AspNetCore.Http.IResult databaseCheck=await RequireDatabaseAsync();
// Removal passes input.ExpectedFileName, so the service can compare it with the photo that is
// currently stored.
unavailable=databaseCheck;if(unavailable!=null){return unavailable;}return Microsoft.AspNetCore.Http.Results.Ok<OblaRo.ProductEdge.AutomaticPhotoStatus>(service.Status(organizationId,storeId,id));}internal async System.Threading.Tasks.Task<Microsoft.AspNetCore.Http.IResult> RemoveAutomaticPhotoAsync(Microsoft.AspNetCore.Http.HttpRequest request,string organizationId,string storeId,long id,[Microsoft.AspNetCore.Mvc.FromBody] OblaRo.ProductEdge.RemoveItemPhoto input,OblaRo.ProductEdge.ItemAutomaticPhoto service){Microsoft.AspNetCore.Http.IResult denied;
Microsoft.AspNetCore.Http.IResult unavailable;Microsoft.AspNetCore.Http.IResult permissionCheck=await RequirePermissionAsync(request,organizationId,storeId,"inventory.items");
denied=permissionCheck;if(denied!=null){return denied;}Microsoft.AspNetCore.Http.IResult databaseCheck=await RequireDatabaseAsync();
unavailable=databaseCheck;if(unavailable!=null){return unavailable;}OblaRo.ProductEdge.AutomaticPhotoStatus result=await service.RemoveAsync(organizationId,storeId,id,input.ExpectedFileName,request.HttpContext.RequestAborted);
// Key status reports two independent facts. configured says whether a key is stored for this
// store, and mode says whether managed access is available. Mode is "managed" whenever
// HasAccessAsync is true, even if configured is false.
return Microsoft.AspNetCore.Http.Results.Ok<OblaRo.ProductEdge.AutomaticPhotoStatus>(result);}internal async System.Threading.Tasks.Task<Microsoft.AspNetCore.Http.IResult> ReadOpenAiKeyStatusAsync(Microsoft.AspNetCore.Http.HttpRequest request,string organizationId,string storeId,OblaRo.ProductEdge.OpenAiPluKeys keys,OblaRo.ProductEdge.ManagedProviderGateway @managed){Microsoft.AspNetCore.Http.IResult denied;
Microsoft.AspNetCore.Http.IResult unavailable;Microsoft.AspNetCore.Http.IResult permissionCheck=await RequirePermissionAsync(request,organizationId,storeId,"management.store_setup");
denied=permissionCheck;if(denied!=null){return denied;}Microsoft.AspNetCore.Http.IResult databaseCheck=await RequireDatabaseAsync();
unavailable=databaseCheck;if(unavailable!=null){return unavailable;}bool configured=await keys.ConfiguredAsync(organizationId,storeId,request.HttpContext.RequestAborted);
bool hasManagedAccess=await @managed.HasAccessAsync(request.HttpContext.RequestAborted);
// Saving the key replies with a fixed saved flag and never echoes the key back.
return Microsoft.AspNetCore.Http.Results.Ok(new { configured = configured, mode = hasManagedAccess?"managed":"local" });}internal async System.Threading.Tasks.Task<Microsoft.AspNetCore.Http.IResult> SaveOpenAiKeyAsync(Microsoft.AspNetCore.Http.HttpRequest request,string organizationId,string storeId,OblaRo.ProductEdge.UpcKeyRequest input,OblaRo.ProductEdge.OpenAiPluKeys keys){Microsoft.AspNetCore.Http.IResult denied;
Microsoft.AspNetCore.Http.IResult unavailable;Microsoft.AspNetCore.Http.IResult permissionCheck=await RequirePermissionAsync(request,organizationId,storeId,"management.store_setup");
denied=permissionCheck;if(denied!=null){return denied;}Microsoft.AspNetCore.Http.IResult databaseCheck=await RequireDatabaseAsync();
unavailable=databaseCheck;if(unavailable!=null){return unavailable;}await keys.SaveAsync(organizationId,storeId,input.ApiKey,request.HttpContext.RequestAborted);
return Microsoft.AspNetCore.Http.Results.Ok(new { saved = true });}internal async System.Threading.Tasks.Task<Microsoft.AspNetCore.Http.IResult> ReadDailyPhotoLimitAsync(Microsoft.AspNetCore.Http.HttpRequest request,string organizationId,string storeId,OblaRo.ProductEdge.OpenAiPluKeys keys){Microsoft.AspNetCore.Http.IResult denied;
Microsoft.AspNetCore.Http.IResult unavailable;Microsoft.AspNetCore.Http.IResult permissionCheck=await RequirePermissionAsync(request,organizationId,storeId,"management.store_setup");
denied=permissionCheck;if(denied!=null){return denied;}Microsoft.AspNetCore.Http.IResult databaseCheck=await RequireDatabaseAsync();
unavailable=databaseCheck;if(unavailable!=null){return unavailable;}int limit=await keys.DailyPhotoLimitAsync(organizationId,storeId,request.HttpContext.RequestAborted);
// The response echoes the limit from the request rather than reading it back from storage after
// the save.
return Microsoft.AspNetCore.Http.Results.Ok(new { dailyPhotoLimit = limit });}internal async System.Threading.Tasks.Task<Microsoft.AspNetCore.Http.IResult> SaveDailyPhotoLimitAsync(Microsoft.AspNetCore.Http.HttpRequest request,string organizationId,string storeId,OblaRo.ProductEdge.PluPhotoLimitRequest input,OblaRo.ProductEdge.OpenAiPluKeys keys){Microsoft.AspNetCore.Http.IResult denied;
Microsoft.AspNetCore.Http.IResult unavailable;Microsoft.AspNetCore.Http.IResult permissionCheck=await RequirePermissionAsync(request,organizationId,storeId,"management.store_setup");
denied=permissionCheck;if(denied!=null){return denied;}Microsoft.AspNetCore.Http.IResult databaseCheck=await RequireDatabaseAsync();
unavailable=databaseCheck;if(unavailable!=null){return unavailable;}await keys.SaveDailyPhotoLimitAsync(organizationId,storeId,input.DailyPhotoLimit,request.HttpContext.RequestAborted);
// Validation replies valid only when ValidateAsync returns. A failure reaches the caller as an
// exception from the service.
return Microsoft.AspNetCore.Http.Results.Ok(new { dailyPhotoLimit = input.DailyPhotoLimit });}internal async System.Threading.Tasks.Task<Microsoft.AspNetCore.Http.IResult> ValidateOpenAiAsync(Microsoft.AspNetCore.Http.HttpRequest request,string organizationId,string storeId,OblaRo.ProductEdge.OpenAiPluService service){Microsoft.AspNetCore.Http.IResult denied;
Microsoft.AspNetCore.Http.IResult unavailable;Microsoft.AspNetCore.Http.IResult permissionCheck=await RequirePermissionAsync(request,organizationId,storeId,"management.store_setup");
denied=permissionCheck;if(denied!=null){return denied;}Microsoft.AspNetCore.Http.IResult databaseCheck=await RequireDatabaseAsync();
unavailable=databaseCheck;if(unavailable!=null){return unavailable;}await service.ValidateAsync(organizationId,storeId,request.HttpContext.RequestAborted);
// These three wrappers all check the same management.store_setup permission, so a caller who may
// read store setup may also save and validate it.
return Microsoft.AspNetCore.Http.Results.Ok(new { valid = true });}internal System.Threading.Tasks.Task<Microsoft.AspNetCore.Http.IResult> RequireStoreSetupAsync(Microsoft.AspNetCore.Http.HttpRequest request,string org,string store){return RequirePermissionAsync(request,org,store,"management.store_setup");}internal System.Threading.Tasks.Task<Microsoft.AspNetCore.Http.IResult> RequireStoreSetupForSaveAsync(Microsoft.AspNetCore.Http.HttpRequest request,string org,string store){return RequirePermissionAsync(request,org,store,"management.store_setup");}internal System.Threading.Tasks.Task<Microsoft.AspNetCore.Http.IResult> RequireStoreSetupForValidateAsync(Microsoft.AspNetCore.Http.HttpRequest request,string org,string store){return RequirePermissionAsync(request,org,store,"management.store_setup");}internal async System.Threading.Tasks.Task<Microsoft.AspNetCore.Http.IResult> ReadGoUpcKeyStatusAsync(Microsoft.AspNetCore.Http.HttpRequest request,string organizationId,string storeId,OblaRo.ProductEdge.GoUpcKeys keys,OblaRo.ProductEdge.ManagedProviderGateway @managed){Microsoft.AspNetCore.Http.IResult denied;
Microsoft.AspNetCore.Http.IResult unavailable;Microsoft.AspNetCore.Http.IResult permissionCheck=await RequirePermissionAsync(request,organizationId,storeId,"management.store_setup");
denied=permissionCheck;if(denied!=null){return denied;}Microsoft.AspNetCore.Http.IResult databaseCheck=await RequireDatabaseAsync();
// This has the same shape as the OpenAI status: configured and mode are computed separately.
unavailable=databaseCheck;if(unavailable!=null){return unavailable;}bool configured=await keys.ConfiguredAsync(organizationId,storeId,request.HttpContext.RequestAborted);
bool hasManagedAccess=await @managed.HasAccessAsync(request.HttpContext.RequestAborted);
return Microsoft.AspNetCore.Http.Results.Ok(new { configured = configured, mode = hasManagedAccess?"managed":"local" });}internal async System.Threading.Tasks.Task<Microsoft.AspNetCore.Http.IResult> SaveGoUpcKeyAsync(Microsoft.AspNetCore.Http.HttpRequest request,string organizationId,string storeId,OblaRo.ProductEdge.UpcKeyRequest input,OblaRo.ProductEdge.GoUpcKeys keys){Microsoft.AspNetCore.Http.IResult denied;
Microsoft.AspNetCore.Http.IResult unavailable;Microsoft.AspNetCore.Http.IResult permissionCheck=await RequirePermissionAsync(request,organizationId,storeId,"management.store_setup");
denied=permissionCheck;if(denied!=null){return denied;}Microsoft.AspNetCore.Http.IResult databaseCheck=await RequireDatabaseAsync();
unavailable=databaseCheck;if(unavailable!=null){return unavailable;}await keys.SaveAsync(organizationId,storeId,input.ApiKey,request.HttpContext.RequestAborted);
// The Go-UPC check looks up one fixed product code. Because an empty result array is treated as
// failure, a key that is accepted but returns nothing does not pass validation.
return Microsoft.AspNetCore.Http.Results.Ok(new { saved = true });}internal async System.Threading.Tasks.Task<Microsoft.AspNetCore.Http.IResult> ValidateGoUpcAsync(Microsoft.AspNetCore.Http.HttpRequest request,string organizationId,string storeId,OblaRo.ProductEdge.GoUpcService service){Microsoft.AspNetCore.Http.IResult denied;
Microsoft.AspNetCore.Http.IResult unavailable;
OblaRo.ProductEdge.UpcProduct[] products;Microsoft.AspNetCore.Http.IResult permissionCheck=await RequirePermissionAsync(request,organizationId,storeId,"management.store_setup");
denied=permissionCheck;if(denied!=null){return denied;}Microsoft.AspNetCore.Http.IResult databaseCheck=await RequireDatabaseAsync();
unavailable=databaseCheck;if(unavailable!=null){return unavailable;}OblaRo.ProductEdge.UpcProduct[] found=await service.LookupAsync(organizationId,storeId,"781138811156",request.HttpContext.RequestAborted);
// An empty result throws instead of returning valid false, so the error reaches the caller the
// same way as a failed lookup.
products=found;if(products.Length==0){throw new System.InvalidOperationException(
"Go-UPC returned no test product. API access could not be confirmed.");}return Microsoft.AspNetCore.Http.Results.Ok(new { valid = true });}internal async System.Threading.Tasks.Task<Microsoft.AspNetCore.Http.IResult> ValidateUpcItemDbAsync(Microsoft.AspNetCore.Http.HttpRequest request,string organizationId,string storeId,OblaRo.ProductEdge.UpcItemDbService service){Microsoft.AspNetCore.Http.IResult denied;
Microsoft.AspNetCore.Http.IResult unavailable;Microsoft.AspNetCore.Http.IResult permissionCheck=await RequirePermissionAsync(request,organizationId,storeId,"management.store_setup");
denied=permissionCheck;if(denied!=null){return denied;}Microsoft.AspNetCore.Http.IResult databaseCheck=await RequireDatabaseAsync();
// The UPCitemdb check discards the lookup result. It passes as long as LookupAsync does not throw,
// even if nothing is found.
unavailable=databaseCheck;if(unavailable!=null){return unavailable;}await service.LookupAsync(organizationId,storeId,"4002293401102",request.HttpContext.RequestAborted);
return Microsoft.AspNetCore.Http.Results.Ok(new { valid = true });}internal async System.Threading.Tasks.Task<Microsoft.AspNetCore.Http.IResult> ReadUpcItemDbKeyStatusAsync(Microsoft.AspNetCore.Http.HttpRequest request,string organizationId,string storeId,OblaRo.ProductEdge.UpcItemDbKeys keys,OblaRo.ProductEdge.ManagedProviderGateway @managed){Microsoft.AspNetCore.Http.IResult denied;
Microsoft.AspNetCore.Http.IResult unavailable;Microsoft.AspNetCore.Http.IResult permissionCheck=await RequirePermissionAsync(request,organizationId,storeId,"management.store_setup");
denied=permissionCheck;if(denied!=null){return denied;}Microsoft.AspNetCore.Http.IResult databaseCheck=await RequireDatabaseAsync();
// Key status for UPCitemdb mirrors the other two providers.
unavailable=databaseCheck;if(unavailable!=null){return unavailable;}bool configured=await keys.ConfiguredAsync(organizationId,storeId,request.HttpContext.RequestAborted);
bool hasManagedAccess=await @managed.HasAccessAsync(request.HttpContext.RequestAborted);
return Microsoft.AspNetCore.Http.Results.Ok(new { configured = configured, mode = hasManagedAccess?"managed":"local" });}internal async System.Threading.Tasks.Task<Microsoft.AspNetCore.Http.IResult> SaveUpcItemDbKeyAsync(Microsoft.AspNetCore.Http.HttpRequest request,string organizationId,string storeId,OblaRo.ProductEdge.UpcKeyRequest input,OblaRo.ProductEdge.UpcItemDbKeys keys){Microsoft.AspNetCore.Http.IResult denied;
Microsoft.AspNetCore.Http.IResult unavailable;Microsoft.AspNetCore.Http.IResult permissionCheck=await RequirePermissionAsync(request,organizationId,storeId,"management.store_setup");
denied=permissionCheck;if(denied!=null){return denied;}Microsoft.AspNetCore.Http.IResult databaseCheck=await RequireDatabaseAsync();
unavailable=databaseCheck;if(unavailable!=null){return unavailable;}await keys.SaveAsync(organizationId,storeId,input.ApiKey,request.HttpContext.RequestAborted);
// Creating a PLU reference uses inventory.items, not store setup. The RestaurantMenu flag from the
// request is passed through to the service.
return Microsoft.AspNetCore.Http.Results.Ok(new { saved = true });}internal async System.Threading.Tasks.Task<Microsoft.AspNetCore.Http.IResult> CreatePluReferenceAsync(Microsoft.AspNetCore.Http.HttpRequest request,string organizationId,string storeId,OblaRo.ProductEdge.PluStudioRequest input,OblaRo.ProductEdge.OpenAiPluService service){Microsoft.AspNetCore.Http.IResult denied;
Microsoft.AspNetCore.Http.IResult unavailable;Microsoft.AspNetCore.Http.IResult permissionCheck=await RequirePermissionAsync(request,organizationId,storeId,"inventory.items");
denied=permissionCheck;if(denied!=null){return denied;}Microsoft.AspNetCore.Http.IResult databaseCheck=await RequireDatabaseAsync();
unavailable=databaseCheck;if(unavailable!=null){return unavailable;}OblaRo.ProductEdge.UpcProduct result=await service.CreateReferenceAsync(organizationId,storeId,input.Query,request.HttpContext.RequestAborted,input.RestaurantMenu);
// The combined lookup takes both the code and an optional description. The service may use the
// description when the code alone is not enough.
return Microsoft.AspNetCore.Http.Results.Ok<OblaRo.ProductEdge.UpcProduct>(result);}internal async System.Threading.Tasks.Task<Microsoft.AspNetCore.Http.IResult> LookupUpcAsync(Microsoft.AspNetCore.Http.HttpRequest request,string organizationId,string storeId,OblaRo.ProductEdge.UpcLookupRequest input,OblaRo.ProductEdge.CombinedUpcService service){Microsoft.AspNetCore.Http.IResult denied;
Microsoft.AspNetCore.Http.IResult unavailable;Microsoft.AspNetCore.Http.IResult permissionCheck=await RequirePermissionAsync(request,organizationId,storeId,"inventory.items");
denied=permissionCheck;if(denied!=null){return denied;}Microsoft.AspNetCore.Http.IResult databaseCheck=await RequireDatabaseAsync();
// Each of these helpers is a thin pass-through to RequirePermissionAsync or RequireDatabaseAsync.
// Calling a permission helper before a database helper keeps the same order the handlers use.
unavailable=databaseCheck;if(unavailable!=null){return unavailable;}OblaRo.ProductEdge.UpcProduct[] result=await service.LookupAsync(organizationId,storeId,input.Upc,request.HttpContext.RequestAborted,
input.Description);return Microsoft.AspNetCore.Http.Results.Ok<OblaRo.ProductEdge.UpcProduct[]>(result);}internal System.Threading.Tasks.Task<Microsoft.AspNetCore.Http.IResult> CheckPermissionFirstAsync(Microsoft.AspNetCore.Http.HttpRequest request,string organizationId,string storeId,string permission){return RequirePermissionAsync(request,organizationId,storeId,permission);}internal System.Threading.Tasks.Task<Microsoft.AspNetCore.Http.IResult> CheckDatabaseFirstAsync(){return RequireDatabaseAsync();}internal System.Threading.Tasks.Task<Microsoft.AspNetCore.Http.IResult> CheckPermissionSecondAsync(Microsoft.AspNetCore.Http.HttpRequest request,string organizationId,string storeId,string permission){return RequirePermissionAsync(request,organizationId,storeId,permission);}internal System.Threading.Tasks.Task<Microsoft.AspNetCore.Http.IResult> CheckDatabaseSecondAsync(){return RequireDatabaseAsync();}internal System.Threading.Tasks.Task<Microsoft.AspNetCore.Http.IResult> CheckPermissionThirdAsync(Microsoft.AspNetCore.Http.HttpRequest request,string organizationId,string storeId,string permission){return RequirePermissionAsync(request,organizationId,storeId,permission);}internal System.Threading.Tasks.Task<Microsoft.AspNetCore.Http.IResult> CheckDatabaseThirdAsync(){return RequireDatabaseAsync();}internal async System.Threading.Tasks.Task<Microsoft.AspNetCore.Http.IResult> ReadStoreSetupAsync(Microsoft.AspNetCore.Http.HttpRequest request,string organizationId,string storeId,OblaRo.ProductEdge.FirebirdStoreSetupService service){Microsoft.AspNetCore.Http.IResult denied;
Microsoft.AspNetCore.Http.IResult unavailable;Microsoft.AspNetCore.Http.IResult permissionCheck=await RequirePermissionAsync(request,organizationId,storeId,"management.store_setup");
denied=permissionCheck;if(denied!=null){return denied;}Microsoft.AspNetCore.Http.IResult databaseCheck=await RequireDatabaseAsync();
unavailable=databaseCheck;if(unavailable!=null){return unavailable;}OblaRo.ProductEdge.FirebirdStoreSetupDocument result=await service.ReadAsync(organizationId,storeId,request.HttpContext.RequestAborted);
// On save, a blank or whitespace ExpectedChecksum is logged as an INSERT and any other value as an
// UPDATE. The checksum also tells the service which stored version the caller edited.
return Microsoft.AspNetCore.Http.Results.Ok<OblaRo.ProductEdge.FirebirdStoreSetupDocument>(result);}internal async System.Threading.Tasks.Task<Microsoft.AspNetCore.Http.IResult> SaveStoreSetupAsync(Microsoft.AspNetCore.Http.HttpRequest request,string organizationId,string storeId,OblaRo.ProductEdge.FirebirdStoreSetupSaveRequest input,OblaRo.ProductEdge.FirebirdStoreSetupService service){Microsoft.AspNetCore.Http.IResult denied;
Microsoft.AspNetCore.Http.IResult unavailable;Microsoft.AspNetCore.Http.IResult permissionCheck=await RequirePermissionAsync(request,organizationId,storeId,"management.store_setup");
denied=permissionCheck;if(denied!=null){return denied;}Microsoft.AspNetCore.Http.IResult databaseCheck=await RequireDatabaseAsync();
unavailable=databaseCheck;if(unavailable!=null){return unavailable;}OblaRo.ProductEdge.FirebirdStoreSetupDocument saved=await service.SaveAsync(organizationId,storeId,input,request.HttpContext.RequestAborted);
// The logged key is read from the saved document's Values under "ID". That entry must be present
// once the save has succeeded.
await legacyLogServer.TryRecordRowAsync(organizationId,storeId,"SETUP",string.IsNullOrWhiteSpace(input.ExpectedChecksum)?"INSERT":"UPDATE","ID",saved.Values["ID"]);
return Microsoft.AspNetCore.Http.Results.Ok<OblaRo.ProductEdge.FirebirdStoreSetupDocument>(saved);}internal async System.Threading.Tasks.Task<Microsoft.AspNetCore.Http.IResult> ReadPaymentServersAsync(Microsoft.AspNetCore.Http.HttpRequest request,string organizationId,string storeId,OblaRo.ProductEdge.FirebirdPaymentServerService service){Microsoft.AspNetCore.Http.IResult denied;
// Payment servers have their own permission, management.server_payment, separate from store setup.
Microsoft.AspNetCore.Http.IResult unavailable;Microsoft.AspNetCore.Http.IResult permissionCheck=await RequirePermissionAsync(request,organizationId,storeId,"management.server_payment");
denied=permissionCheck;if(denied!=null){return denied;}Microsoft.AspNetCore.Http.IResult databaseCheck=await RequireDatabaseAsync();
unavailable=databaseCheck;if(unavailable!=null){return unavailable;}System.Collections.Generic.IReadOnlyList<OblaRo.ProductEdge.FirebirdPaymentServerDocument> result=await service.ReadAsync(
organizationId,storeId,request.HttpContext.RequestAborted);
return Microsoft.AspNetCore.Http.Results.Ok<System.Collections.Generic.IReadOnlyList<OblaRo.ProductEdge.FirebirdPaymentServerDocument>>(result);}}}
