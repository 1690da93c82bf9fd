/*
 * Exposes HTTP handlers for store-scoped inventory, item photo, UPC provider key and store setup
 * endpoints, each taking an organization and store id. Almost every handler runs the same
 * sequence: RequirePermissionAsync with a permission string, then RequireDatabaseAsync, and any
 * non-null result from either is returned as the response before the service is touched. Otherwise
 * the bound service is called, usually with the request's abort token, and its result is wrapped
 * in a 200 Ok. The permission check comes first, so a caller without the permission gets the
 * denial whatever the database state. Save handlers also write a row through legacyLogServer once
 * the save has returned.
 */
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
public partial class Program{private sealed partial class RouteHandlers{internal async Task<IResult> RefreshDepartmentDiscountsAsync(HttpRequest request,string organizationId,string storeId,FirebirdDepartmentDiscountService service){var denied=await RequirePermissionAsync(request,organizationId,storeId,"inventory.department_day_discounts");
// The discount refresh skips RequireDatabaseAsync. It passes the negation of localOnlyMode and
// default(CancellationToken) to the service, so an aborted request does not cancel the refresh
// through this token. Only the Records list of the refresh result is returned.
if(denied!=null){return denied;}FirebirdDepartmentDiscountRefreshResult refreshed=await service.RefreshAsync(organizationId,storeId,!localOnlyMode,default(CancellationToken));
// Adjustment item search is gated by inventory.adjustments. The request's abort token reaches the
// query, so a dropped client can cancel it.
return Microsoft.AspNetCore.Http.Results.Ok<IReadOnlyList<FirebirdDepartmentDiscountPreview>>(refreshed.Records);}internal async Task<IResult> SearchAdjustmentItemsAsync(HttpRequest request,string organizationId,string storeId,string query,FirebirdInventoryAdjustmentService service){
var denied=await RequirePermissionAsync(request,organizationId,storeId,"inventory.adjustments");
if(denied!=null){return denied;}var unavailable=await RequireDatabaseAsync();
if(unavailable!=null){return unavailable;}IReadOnlyList<FirebirdInventoryAdjustmentItem> result=await service.SearchItemsAsync(organizationId,storeId,query,request.HttpContext.RequestAborted);
// The handler does not check that dateFrom comes before dateTo or what period holds; both go to
// the service unchanged.
return Microsoft.AspNetCore.Http.Results.Ok<IReadOnlyList<FirebirdInventoryAdjustmentItem>>(result);}internal async Task<IResult> ReadItemMovementAsync(HttpRequest request,string organizationId,string storeId,int itemId,DateOnly dateFrom,DateOnly dateTo,string period,FirebirdManagerReportService service){
var denied=await RequirePermissionAsync(request,organizationId,storeId,"inventory.items");
if(denied!=null){return denied;}var unavailable=await RequireDatabaseAsync();
if(unavailable!=null){return unavailable;}ItemMovementByDateResult result=await service.ReadItemMovementByDateAsync(organizationId,storeId,itemId,dateFrom,dateTo,period,request.HttpContext.RequestAborted);
// Sales history for an item uses the inventory.adjustments permission, not inventory.items as the
// movement read does, so a user with only item access is denied here.
return Microsoft.AspNetCore.Http.Results.Ok<ItemMovementByDateResult>(result);}internal async Task<IResult> ReadPurchaseSalesHistoryAsync(HttpRequest request,string organizationId,string storeId,int itemId,FirebirdPurchaseService service){
var denied=await RequirePermissionAsync(request,organizationId,storeId,"inventory.adjustments");
if(denied!=null){return denied;}var unavailable=await RequireDatabaseAsync();
if(unavailable!=null){return unavailable;}FirebirdPurchaseSalesHistory result=await service.ReadSalesHistoryAsync(organizationId,storeId,itemId,request.HttpContext.RequestAborted);
// Like the discount refresh, the adjustment passes the negation of localOnlyMode to the service.
// Unlike it, the database check runs first and the request's abort token is used.
return Microsoft.AspNetCore.Http.Results.Ok<FirebirdPurchaseSalesHistory>(result);}internal async Task<IResult> ExecuteInventoryAdjustmentAsync(HttpRequest request,string organizationId,string storeId,FirebirdInventoryAdjustmentRequest input,FirebirdInventoryAdjustmentService service){
var denied=await RequirePermissionAsync(request,organizationId,storeId,"inventory.adjustments");
if(denied!=null){return denied;}var unavailable=await RequireDatabaseAsync();
if(unavailable!=null){return unavailable;}FirebirdInventoryAdjustmentResult result=await service.ExecuteAsync(organizationId,storeId,input,!localOnlyMode,request.HttpContext.RequestAborted);
// searchBy and the nullable offset are forwarded unchanged, but the service takes them after the
// cancellation token, so the argument order differs from this handler's parameter order.
return Microsoft.AspNetCore.Http.Results.Ok<FirebirdInventoryAdjustmentResult>(result);}internal async Task<IResult> SearchPriceSignsAsync(HttpRequest request,string organizationId,string storeId,string query,string searchBy,int? offset,FirebirdPriceSignService service){
var denied=await RequirePermissionAsync(request,organizationId,storeId,"inventory.print_signs");
if(denied!=null){return denied;}var unavailable=await RequireDatabaseAsync();
if(unavailable!=null){return unavailable;}IReadOnlyList<FirebirdPriceSignItem> result=await service.SearchAsync(organizationId,storeId,query,request.HttpContext.RequestAborted,searchBy,offset);
// Uses the firebirdSections field rather than a bound service. It passes a constant false where
// the discount refresh passes the negation of localOnlyMode, and returns only the Sections list.
return Microsoft.AspNetCore.Http.Results.Ok<IReadOnlyList<FirebirdPriceSignItem>>(result);}internal async Task<IResult> RefreshSectionsAsync(HttpRequest request,string organizationId,string storeId){
var denied=await RequirePermissionAsync(request,organizationId,storeId,"inventory.print_signs");
if(denied!=null){return denied;}var unavailable=await RequireDatabaseAsync();
if(unavailable!=null){return unavailable;}FirebirdSectionRefreshResult refreshed=await firebirdSections.RefreshAsync(organizationId,storeId,false,request.HttpContext.RequestAborted);
return Microsoft.AspNetCore.Http.Results.Ok<IReadOnlyList<FirebirdSectionPreview>>(refreshed.Sections);}internal async Task<IResult> ReadCompaniesAsync(HttpRequest request,string organizationId,string storeId,FirebirdCompanyService service){
var denied=await RequirePermissionAsync(request,organizationId,storeId,"management.business_information");
if(denied!=null){return denied;}var unavailable=await RequireDatabaseAsync();
if(unavailable!=null){return unavailable;}IReadOnlyList<FirebirdCompanyRecord> result=await service.ReadAsync(organizationId,storeId,request.HttpContext.RequestAborted);
// Company reads and saves share the management.business_information permission.
return Microsoft.AspNetCore.Http.Results.Ok<IReadOnlyList<FirebirdCompanyRecord>>(result);}internal async Task<IResult> SaveCompanyAsync(HttpRequest request,string organizationId,string storeId,FirebirdCompanySaveRequest input,FirebirdCompanyService service){
var denied=await RequirePermissionAsync(request,organizationId,storeId,"management.business_information");
if(denied!=null){return denied;}var unavailable=await RequireDatabaseAsync();
if(unavailable!=null){return unavailable;}FirebirdCompanyRecord saved=await service.SaveAsync(organizationId,storeId,input,request.HttpContext.RequestAborted);
// The log row is written only after the save returns, so a save that throws leaves no row. The
// operation comes from the request's Id: 0 or below gives INSERT, 42 gives UPDATE. The logged key
// is always saved.Id.
await legacyLogServer.TryRecordRowAsync(organizationId,storeId,"COMPANY",input.Id>0?"UPDATE":"INSERT","ID",saved.Id);
// Turns a photo ticket into an item image by downloading the ticket's bytes and uploading them
// under the name upc.jpg with their exact length.
return Microsoft.AspNetCore.Http.Results.Ok<FirebirdCompanyRecord>(saved);}internal async Task<IResult> SaveUpcPhotoAsync(HttpRequest request,string organizationId,string storeId,UpcPhotoRequest input,UpcPhotos photos,FirebirdItemImageService images){
var denied=await RequirePermissionAsync(request,organizationId,storeId,"inventory.items");
if(denied!=null){return denied;}var unavailable=await RequireDatabaseAsync();
if(unavailable!=null){return unavailable;}CancellationToken ct=request.HttpContext.RequestAborted;byte[] bytes=await photos.DownloadAsync(organizationId,storeId,input.Ticket,ct);
MemoryStream content=new MemoryStream(bytes);
// The stream is disposed in the finally block, so it is released whether the upload or the log
// write throws or not.
try{FirebirdItemImageSaved saved=await images.UploadAsync(organizationId,storeId,"upc.jpg",content,bytes.Length,ct,25,false);
// INSERT or UPDATE follows saved.Inserted from the upload result, and the logged key is
// saved.FileName as returned by the upload.
await legacyLogServer.TryRecordRowAsync(organizationId,storeId,"ITEM_IMAGE",saved.Inserted?"INSERT":"UPDATE","NAMEFILE",saved.FileName);
// Enqueue is synchronous, so the handler awaits only the two guards and returns the
// AutomaticPhotoStatus that Enqueue gives for this organization, store and id.
return Microsoft.AspNetCore.Http.Results.Ok<FirebirdItemImageSaved>(saved);}finally{content.Dispose();}}internal async Task<IResult> EnqueueAutomaticPhotoAsync(HttpRequest request,string organizationId,string storeId,long id,ItemAutomaticPhoto service){
var denied=await RequirePermissionAsync(request,organizationId,storeId,"inventory.items");
if(denied!=null){return denied;}var unavailable=await RequireDatabaseAsync();
// Reads the current status without enqueuing anything, behind the same guards as the enqueue
// handler.
if(unavailable!=null){return unavailable;}return Microsoft.AspNetCore.Http.Results.Ok<AutomaticPhotoStatus>(service.Enqueue(organizationId,storeId,id));}internal async Task<IResult> ReadAutomaticPhotoStatusAsync(HttpRequest request,string organizationId,string storeId,long id,ItemAutomaticPhoto service){
var denied=await RequirePermissionAsync(request,organizationId,storeId,"inventory.items");
if(denied!=null){return denied;}var unavailable=await RequireDatabaseAsync();
// The body is bound explicitly with FromBody, and only its ExpectedFileName reaches the service,
// beside the id parameter.
if(unavailable!=null){return unavailable;}return Microsoft.AspNetCore.Http.Results.Ok<AutomaticPhotoStatus>(service.Status(organizationId,storeId,id));}internal async Task<IResult> RemoveAutomaticPhotoAsync(HttpRequest request,string organizationId,string storeId,long id,[Microsoft.AspNetCore.Mvc.FromBody] RemoveItemPhoto input,ItemAutomaticPhoto service){
var denied=await RequirePermissionAsync(request,organizationId,storeId,"inventory.items");
if(denied!=null){return denied;}var unavailable=await RequireDatabaseAsync();
if(unavailable!=null){return unavailable;}AutomaticPhotoStatus result=await service.RemoveAsync(organizationId,storeId,id,input.ExpectedFileName,request.HttpContext.RequestAborted);
// configured and mode come from separate sources. configured comes from the key store for this
// organization and store, and mode depends only on managed access. A store with no key but managed
// access reports configured false and mode managed.
return Microsoft.AspNetCore.Http.Results.Ok<AutomaticPhotoStatus>(result);}internal async Task<IResult> ReadOpenAiKeyStatusAsync(HttpRequest request,string organizationId,string storeId,OpenAiPluKeys keys,ManagedProviderGateway @managed){
var denied=await RequirePermissionAsync(request,organizationId,storeId,"management.store_setup");
if(denied!=null){return denied;}var unavailable=await RequireDatabaseAsync();
if(unavailable!=null){return unavailable;}bool configured=await keys.ConfiguredAsync(organizationId,storeId,request.HttpContext.RequestAborted);
bool hasManagedAccess=await @managed.HasAccessAsync(request.HttpContext.RequestAborted);
// The key goes straight to SaveAsync, and the response only confirms the save, never echoing the
// key back.
return Microsoft.AspNetCore.Http.Results.Ok(new { configured = configured, mode = hasManagedAccess?"managed":"local" });}internal async Task<IResult> SaveOpenAiKeyAsync(HttpRequest request,string organizationId,string storeId,UpcKeyRequest input,OpenAiPluKeys keys){
var denied=await RequirePermissionAsync(request,organizationId,storeId,"management.store_setup");
if(denied!=null){return denied;}var unavailable=await RequireDatabaseAsync();
if(unavailable!=null){return unavailable;}await keys.SaveAsync(organizationId,storeId,input.ApiKey,request.HttpContext.RequestAborted);
// The daily photo limit is read behind management.store_setup, like the key endpoints.
return Microsoft.AspNetCore.Http.Results.Ok(new { saved = true });}internal async Task<IResult> ReadDailyPhotoLimitAsync(HttpRequest request,string organizationId,string storeId,OpenAiPluKeys keys){
var denied=await RequirePermissionAsync(request,organizationId,storeId,"management.store_setup");
if(denied!=null){return denied;}var unavailable=await RequireDatabaseAsync();
if(unavailable!=null){return unavailable;}int limit=await keys.DailyPhotoLimitAsync(organizationId,storeId,request.HttpContext.RequestAborted);
// The response echoes input.DailyPhotoLimit rather than reading the stored value back after the
// save.
return Microsoft.AspNetCore.Http.Results.Ok(new { dailyPhotoLimit = limit });}internal async Task<IResult> SaveDailyPhotoLimitAsync(HttpRequest request,string organizationId,string storeId,PluPhotoLimitRequest input,OpenAiPluKeys keys){
var denied=await RequirePermissionAsync(request,organizationId,storeId,"management.store_setup");
if(denied!=null){return denied;}var unavailable=await RequireDatabaseAsync();
if(unavailable!=null){return unavailable;}await keys.SaveDailyPhotoLimitAsync(organizationId,storeId,input.DailyPhotoLimit,request.HttpContext.RequestAborted);
// Success is signalled only by ValidateAsync returning. Any exception it throws leaves this
// handler instead of producing valid false.
return Microsoft.AspNetCore.Http.Results.Ok(new { dailyPhotoLimit = input.DailyPhotoLimit });}internal async Task<IResult> ValidateOpenAiAsync(HttpRequest request,string organizationId,string storeId,OpenAiPluService service){
var denied=await RequirePermissionAsync(request,organizationId,storeId,"management.store_setup");
if(denied!=null){return denied;}var unavailable=await RequireDatabaseAsync();
if(unavailable!=null){return unavailable;}await service.ValidateAsync(organizationId,storeId,request.HttpContext.RequestAborted);
// The three RequireStoreSetup wrappers all check the same management.store_setup permission and
// differ only in name. Each returns the guard's task without awaiting it. The Go-UPC status read
// that follows works like the OpenAI one.
return Microsoft.AspNetCore.Http.Results.Ok(new { valid = true });}internal Task<IResult> RequireStoreSetupAsync(HttpRequest request,string org,string store){return RequirePermissionAsync(request,org,store,"management.store_setup");}internal Task<IResult> RequireStoreSetupForSaveAsync(HttpRequest request,string org,string store){return RequirePermissionAsync(request,org,store,"management.store_setup");}internal Task<IResult> RequireStoreSetupForValidateAsync(HttpRequest request,string org,string store){return RequirePermissionAsync(request,org,store,"management.store_setup");}internal async Task<IResult> ReadGoUpcKeyStatusAsync(HttpRequest request,string organizationId,string storeId,GoUpcKeys keys,ManagedProviderGateway @managed){
var denied=await RequirePermissionAsync(request,organizationId,storeId,"management.store_setup");
if(denied!=null){return denied;}var unavailable=await RequireDatabaseAsync();
if(unavailable!=null){return unavailable;}bool configured=await keys.ConfiguredAsync(organizationId,storeId,request.HttpContext.RequestAborted);
bool hasManagedAccess=await @managed.HasAccessAsync(request.HttpContext.RequestAborted);
// Saving the Go-UPC key follows the same pattern as the OpenAI key save, with only a confirmation
// returned.
return Microsoft.AspNetCore.Http.Results.Ok(new { configured = configured, mode = hasManagedAccess?"managed":"local" });}internal async Task<IResult> SaveGoUpcKeyAsync(HttpRequest request,string organizationId,string storeId,UpcKeyRequest input,GoUpcKeys keys){
var denied=await RequirePermissionAsync(request,organizationId,storeId,"management.store_setup");
if(denied!=null){return denied;}var unavailable=await RequireDatabaseAsync();
if(unavailable!=null){return unavailable;}await keys.SaveAsync(organizationId,storeId,input.ApiKey,request.HttpContext.RequestAborted);
return Microsoft.AspNetCore.Http.Results.Ok(new { saved = true });}internal async Task<IResult> ValidateGoUpcAsync(HttpRequest request,string organizationId,string storeId,GoUpcService service){
var denied=await RequirePermissionAsync(request,organizationId,storeId,"management.store_setup");
if(denied!=null){return denied;}var unavailable=await RequireDatabaseAsync();
// Validation looks up one fixed code. An empty array throws InvalidOperationException, so valid
// true is returned only when at least one product comes back.
if(unavailable!=null){return unavailable;}UpcProduct[] products=await service.LookupAsync(organizationId,storeId,"781138811156",request.HttpContext.RequestAborted);
if(products.Length==0){throw new InvalidOperationException(
"Go-UPC returned no test product. API access could not be confirmed.");}return Microsoft.AspNetCore.Http.Results.Ok(new { valid = true });}internal async Task<IResult> ValidateUpcItemDbAsync(HttpRequest request,string organizationId,string storeId,UpcItemDbService service){
var denied=await RequirePermissionAsync(request,organizationId,storeId,"management.store_setup");
if(denied!=null){return denied;}var unavailable=await RequireDatabaseAsync();
// The lookup result is discarded here. Any lookup that completes without throwing counts as valid,
// even one that finds nothing, unlike the Go-UPC check, which needs a product.
if(unavailable!=null){return unavailable;}await service.LookupAsync(organizationId,storeId,"4002293401102",request.HttpContext.RequestAborted);
// The UPCitemdb status and key save mirror the Go-UPC pair, each with its own key store.
return Microsoft.AspNetCore.Http.Results.Ok(new { valid = true });}internal async Task<IResult> ReadUpcItemDbKeyStatusAsync(HttpRequest request,string organizationId,string storeId,UpcItemDbKeys keys,ManagedProviderGateway @managed){
var denied=await RequirePermissionAsync(request,organizationId,storeId,"management.store_setup");
if(denied!=null){return denied;}var unavailable=await RequireDatabaseAsync();
if(unavailable!=null){return unavailable;}bool configured=await keys.ConfiguredAsync(organizationId,storeId,request.HttpContext.RequestAborted);
bool hasManagedAccess=await @managed.HasAccessAsync(request.HttpContext.RequestAborted);
return Microsoft.AspNetCore.Http.Results.Ok(new { configured = configured, mode = hasManagedAccess?"managed":"local" });}internal async Task<IResult> SaveUpcItemDbKeyAsync(HttpRequest request,string organizationId,string storeId,UpcKeyRequest input,UpcItemDbKeys keys){
var denied=await RequirePermissionAsync(request,organizationId,storeId,"management.store_setup");
if(denied!=null){return denied;}var unavailable=await RequireDatabaseAsync();
if(unavailable!=null){return unavailable;}await keys.SaveAsync(organizationId,storeId,input.ApiKey,request.HttpContext.RequestAborted);
// The free-text Query and the RestaurantMenu flag go to the OpenAI service, which returns a single
// UpcProduct rather than an array.
return Microsoft.AspNetCore.Http.Results.Ok(new { saved = true });}internal async Task<IResult> CreatePluReferenceAsync(HttpRequest request,string organizationId,string storeId,PluStudioRequest input,OpenAiPluService service){
var denied=await RequirePermissionAsync(request,organizationId,storeId,"inventory.items");
if(denied!=null){return denied;}var unavailable=await RequireDatabaseAsync();
if(unavailable!=null){return unavailable;}UpcProduct result=await service.CreateReferenceAsync(organizationId,storeId,input.Query,request.HttpContext.RequestAborted,input.RestaurantMenu);
// The combined service gets both the UPC and the optional description. Its array is returned as
// is, so an empty array is a 200 with no products.
return Microsoft.AspNetCore.Http.Results.Ok<UpcProduct>(result);}internal async Task<IResult> LookupUpcAsync(HttpRequest request,string organizationId,string storeId,UpcLookupRequest input,CombinedUpcService service){
var denied=await RequirePermissionAsync(request,organizationId,storeId,"inventory.items");
if(denied!=null){return denied;}var unavailable=await RequireDatabaseAsync();
if(unavailable!=null){return unavailable;}UpcProduct[] result=await service.LookupAsync(organizationId,storeId,input.Upc,request.HttpContext.RequestAborted,
input.Description);return Microsoft.AspNetCore.Http.Results.Ok<UpcProduct[]>(result);}internal Task<IResult> CheckPermissionFirstAsync(HttpRequest request,string organizationId,string storeId,string permission){return RequirePermissionAsync(request,organizationId,storeId,permission);}internal Task<IResult> CheckDatabaseFirstAsync(){return RequireDatabaseAsync();}internal Task<IResult> CheckPermissionSecondAsync(HttpRequest request,string organizationId,string storeId,string permission){return RequirePermissionAsync(request,organizationId,storeId,permission);}internal Task<IResult> CheckDatabaseSecondAsync(){return RequireDatabaseAsync();}internal Task<IResult> CheckPermissionThirdAsync(HttpRequest request,string organizationId,string storeId,string permission){return RequirePermissionAsync(request,organizationId,storeId,permission);}internal Task<IResult> CheckDatabaseThirdAsync(){return RequireDatabaseAsync();}internal async Task<IResult> ReadStoreSetupAsync(HttpRequest request,string organizationId,string storeId,FirebirdStoreSetupService service){
// The CheckPermission and CheckDatabase wrappers just before this handler pass straight through to
// the two guards, with the caller's permission string. Store setup reads use the same permission
// as the provider key endpoints.
var denied=await RequirePermissionAsync(request,organizationId,storeId,"management.store_setup");
if(denied!=null){return denied;}var unavailable=await RequireDatabaseAsync();
if(unavailable!=null){return unavailable;}FirebirdStoreSetupDocument result=await service.ReadAsync(organizationId,storeId,request.HttpContext.RequestAborted);
return Microsoft.AspNetCore.Http.Results.Ok<FirebirdStoreSetupDocument>(result);}internal async Task<IResult> SaveStoreSetupAsync(HttpRequest request,string organizationId,string storeId,FirebirdStoreSetupSaveRequest input,FirebirdStoreSetupService service){
var denied=await RequirePermissionAsync(request,organizationId,storeId,"management.store_setup");
if(denied!=null){return denied;}var unavailable=await RequireDatabaseAsync();
if(unavailable!=null){return unavailable;}FirebirdStoreSetupDocument saved=await service.SaveAsync(organizationId,storeId,input,request.HttpContext.RequestAborted);
// INSERT or UPDATE is chosen from ExpectedChecksum: null, empty or whitespace gives INSERT, and
// any other value gives UPDATE. The logged key is the ID entry in the saved document's Values.
await legacyLogServer.TryRecordRowAsync(organizationId,storeId,"SETUP",string.IsNullOrWhiteSpace(input.ExpectedChecksum)?"INSERT":"UPDATE","ID",saved.Values["ID"]);
return Microsoft.AspNetCore.Http.Results.Ok<FirebirdStoreSetupDocument>(saved);}internal async Task<IResult> ReadPaymentServersAsync(HttpRequest request,string organizationId,string storeId,FirebirdPaymentServerService service){
// Payment server documents need management.server_payment, which is separate from store setup, so
// store setup access alone does not open them.
var denied=await RequirePermissionAsync(request,organizationId,storeId,"management.server_payment");
if(denied!=null){return denied;}var unavailable=await RequireDatabaseAsync();
if(unavailable!=null){return unavailable;}IReadOnlyList<FirebirdPaymentServerDocument> result=await service.ReadAsync(
organizationId,storeId,request.HttpContext.RequestAborted);
return Microsoft.AspNetCore.Http.Results.Ok<IReadOnlyList<FirebirdPaymentServerDocument>>(result);}}}
