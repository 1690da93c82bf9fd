/*
 * Exposes HTTP endpoints that take an uploaded spreadsheet through a staged import: the file is
 * stored as a session, a review plan is built from a field mapping, and the plan is then written
 * either by a background job or directly through the apply route. Every route first passes the
 * shared permission chain in AuthorizeImport and runs its work inside Run, which turns expected
 * input failures into 400 responses. The stored plan's Revision ties the steps together: the
 * routes that write or stop check the revision the client reviewed, so a plan rebuilt in between
 * is not applied blindly.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.Extensions.Logging;
namespace OblaRo.ProductEdge {
public static class SpreadsheetImportRoutes {
/// <summary>
/// Fields the simple review accepts, both as mapped columns and as keys for IIF functions.
/// </summary>
public static readonly string[] SimpleFields = ["upc","description","reference","tax1","tax2","tax3","food_stamp","deli","cost","price1","department","section","vendor_key"];
/// <summary>
/// Returns null, meaning no extra check, when the mapping, its Columns, or a vendor_key column is
/// absent. Only a mapping that imports vendor data asks the caller's authorizer for the
/// inventory.vendors permission.
/// </summary>
public static Task<IResult?> AuthorizeVendorMappingAsync(ImportMapping? mapping,Func<string,Task<IResult?>> authorize){if(mapping?.Columns?.ContainsKey("vendor_key") is not true)return Task.FromResult<IResult?>(null);return authorize("inventory.vendors");}
/// <summary>
/// An action may return an IResult such as a 403 gate, which passes through unchanged, or any other
/// object, which is wrapped in 200 OK. Only the four listed exception types become 400 with their
/// message; for example, bad Base64 raises FormatException and becomes a 400. Any other exception
/// propagates out of the route.
/// </summary>
static async Task<IResult> Run(Func<Task<object>> action){try{var value=await action();return value is IResult result?result:Results.Ok(value);}catch(Exception exception) when(exception is InvalidOperationException or FormatException or System.Text.Json.JsonException or IOException){return Results.BadRequest(new{message=exception.Message});}}
/// <summary>
/// Rejects the mapping if Columns is null, if any column is outside SimpleFields, or if any
/// function targets an unknown field, upc, description, or a field with no mapped column. A null
/// Functions collection passes the check. On success the request is in add mode with GENERAL as the
/// default department and section.
/// </summary>
public static ImportReviewRequest SimpleReview(ImportMapping mapping){if(mapping.Columns is null||mapping.Columns.Keys.Any(field=>!SimpleFields.Contains(field))||mapping.Functions?.Any(entry=>!SimpleFields.Contains(entry.Key)||entry.Key is "upc" or "description"||!mapping.Columns.ContainsKey(entry.Key))==true)throw new InvalidOperationException("Use the supported import fields. IIF is supported only for mapped optional fields, not UPC or description.");return new(mapping with{DefaultDepartment="GENERAL",DefaultSection="GENERAL"},[],"add",[],true,true,true,true,false,false);}
/// <summary>
/// Each sheet reports its full RowCount but returns only its first 50 rows. case_cost is offered
/// only when a plan exists and is not cost-only: with no plan, null==false is false, so case_cost
/// is hidden.
/// </summary>
internal static object Simple(ImportSession session)=>new{session.Id,session.Workbook.FileName,session.Workbook.Sha256,Sheets=session.Workbook.Sheets.Select(s=>new{s.Name,RowCount=s.Rows.Length,Rows=s.Rows.Take(50)}),Suggestions=SpreadsheetImportWorkbook.Suggest(session.Workbook),Review=session.Plan?.Review,AllowedFields=SpreadsheetImportWorkbook.AllowedFields.Where(f=>f!="case_cost"||session.Plan?.Review.CostOnly==false)};
/// <summary>
/// The filter chooses which rows are paged: "errors", "warnings", "skipped", or anything else for
/// all rows. Null Warnings count as none. The totals always cover the whole plan. Errors, Clean and
/// Warnings leave out skipped rows, while ExceptionCount includes them. A negative offset is
/// clamped to 0, and each page holds 100 rows.
/// </summary>
internal static object Simple(ImportPlan plan,int offset=0,string filter="all"){var rows=plan.Rows.Where(r=>filter switch{"errors"=>r.Errors.Length>0,"warnings"=>r.Warnings?.Length>0,"skipped"=>r.Action=="skip",_=>true}).ToArray();var structures=plan.Rows.GroupBy(r=>new{r.SourceDepartment,r.SourceSection,r.Department,r.Section}).Select(g=>new{g.Key.SourceDepartment,g.Key.SourceSection,g.Key.Department,g.Key.Section,Rows=g.Count(),DepartmentAction=plan.Catalog.Departments.Any(d=>string.Equals(d.Name,g.Key.Department,StringComparison.OrdinalIgnoreCase))?"reuse":"create",SectionAction=plan.Catalog.Sections.Any(s=>string.Equals(s.Name,g.Key.Section,StringComparison.OrdinalIgnoreCase)&&plan.Catalog.Departments.Any(d=>d.Code==s.Department&&string.Equals(d.Name,g.Key.Department,StringComparison.OrdinalIgnoreCase)))?"reuse":"create"});return new{plan.Revision,Count=plan.Rows.Length,Shown=rows.Length,Adding=plan.Rows.Count(r=>r.Action=="add"),Updating=plan.Rows.Count(r=>r.Action=="update"),Skipped=plan.Rows.Count(r=>r.Action=="skip"),Errors=plan.Rows.Count(r=>r.Action!="skip"&&r.Errors.Length>0),Clean=plan.Rows.Count(r=>r.Action!="skip"&&r.Errors.Length==0),Warnings=plan.Rows.Count(r=>r.Action!="skip"&&r.Warnings?.Length>0),ExceptionCount=plan.Rows.Count(r=>r.Errors.Length>0),plan.Review,Rows=rows.Skip(Math.Max(0,offset)).Take(100),Structures=structures,plan.Catalog.Departments,plan.Catalog.Sections,plan.CreatedUtc};}
/// <summary>
/// authorize returns null when the request holds the named permission, or otherwise a result to
/// send back. primary is asked once per import check.
/// </summary>
public static void MapSpreadsheetImport(this WebApplication app,Func<HttpRequest,string,string,string,Task<IResult?>> authorize,Func<Task<IResult?>> primary){
// The checks run in order and the first non-null result is returned: the import permission, then
// primary, then the item, department and section groups, because an import can create all three.
async Task<IResult?> AuthorizeImport(HttpRequest request,string org,string store,bool writing=false){var guard=await authorize(request,org,store,"management.import_csv");if(guard is not null)return guard;
var permission=await primary();if(permission is not null)return permission;foreach(var group in new[]{"inventory.items","inventory.departments","inventory.sections"}){var groupGuard=await authorize(request,org,store,group);if(groupGuard is not null)return groupGuard;}return null;}
// A vendor denial with status 403 is replaced by a 403 that explains how to proceed. Any other
// non-null gate is returned as it is.
async Task<IResult?> VendorAuth(HttpRequest request,string org,string store,ImportMapping? mapping){var gate=await AuthorizeVendorMappingAsync(mapping,permission=>authorize(request,org,store,permission));return gate is null?null:gate is IStatusCodeHttpResult{StatusCode:403}?Results.Json(new{message="This store user cannot import vendor data. Remove the Vendor mapping or ask an administrator for vendor access."},statusCode:403):gate;}
// Reads the stored plan rather than trusting the client, and requires its Revision to equal the
// reviewed one. Because the resulting InvalidOperationException is thrown inside Run, a changed
// plan comes back as a 400. The vendor check then uses the stored mapping.
async Task<IResult?> ReviewAuth(HttpRequest request,string org,string store,string id,string revision,SpreadsheetImportStore service){var plan=(await service.ReadAsync(org,store,id,request.HttpContext.RequestAborted)).Plan;if(plan is null||plan.Revision!=revision)throw new InvalidOperationException("The reviewed import changed; reopen it before continuing.");var gate=await VendorAuth(request,org,store,plan.Review.Mapping);if(gate!=null)return gate;
// When no vendor column is mapped but the review uses a GENERAL vendor, an add row that neither
// reuses a vendor nor takes the reserved vendor may need GENERAL created, so vendor permission is
// required. The authorizer's result, null included, is returned.
if(!plan.Review.Mapping.Columns.ContainsKey("vendor_key")&&plan.Review.UseGeneralVendor&&plan.Rows.Any(row=>row.Action=="add"&&!row.ReuseVendorOnly&&!row.ReservedVendorOne&&row.VendorName=="GENERAL")){var mode=await authorize(request,org,store,"inventory.vendors");return mode is IStatusCodeHttpResult{StatusCode:403}?Results.Json(new{message="This review needs a GENERAL vendor. Ask a user with Vendor maintenance permission to approve it, or create GENERAL and prepare the review again."},statusCode:403):mode;}return null;}
// The body limit is raised only if the server allows it, and before the body is read. The length
// check runs before decoding, so an oversized upload is never turned into bytes. Base64 uses four
// characters for every three bytes, so the character cap is about four thirds of 25 MiB, and the
// 36 MiB body limit leaves room for the JSON around it. MaxDepth 8 limits how deeply the JSON may
// nest.
app.MapPost("/v1/system/spreadsheet-import",async(HttpRequest request,string organizationId,string storeId,SpreadsheetImportStore service)=>{var gate=await AuthorizeImport(request,organizationId,storeId);return gate??await Run(async()=>{var accepted=request.HttpContext.Features.Get<IHttpMaxRequestBodySizeFeature>();if(accepted is not null&&!accepted.IsReadOnly)accepted.MaxRequestBodySize=36L*1024*1024;var body=await System.Text.Json.JsonSerializer.DeserializeAsync<ImportUpload>(request.Body,new System.Text.Json.JsonSerializerOptions(System.Text.Json.JsonSerializerDefaults.Web){MaxDepth=8},request.HttpContext.RequestAborted)??throw new InvalidOperationException("Choose a spreadsheet file.");if(body.Base64 is null||body.FileName is null)throw new InvalidOperationException("Choose a spreadsheet file.");if(body.Base64.Length>34_952_541L)throw new InvalidOperationException("File exceeds 25 MB.");var created=await service.CreateAsync(organizationId,storeId,System.Convert.FromBase64String(body.Base64),body.FileName,request.HttpContext.RequestAborted);return Simple(created);});});
app.MapGet("/v1/system/spreadsheet-import/{id:guid}",async(HttpRequest request,string organizationId,string storeId,string id,SpreadsheetImportStore service)=>{var gate=await AuthorizeImport(request,organizationId,storeId);return gate??await Run(async()=>{var created=await service.ReadAsync(organizationId,storeId,id,request.HttpContext.RequestAborted);return Simple(created);});});
// A missing offset starts the omissions list at 0.
app.MapGet("/v1/system/spreadsheet-import/{id:guid}/omissions",async(HttpRequest request,string organizationId,string storeId,string id,int? offset,SpreadsheetImportStore service)=>{var gate=await AuthorizeImport(request,organizationId,storeId);return gate??await Run(async()=>await service.OmissionsAsync(organizationId,storeId,id,offset??0,request.HttpContext.RequestAborted));});
// Vendor permission is checked against the mapping the client submitted. The server then overrides
// the client's flags: the GENERAL vendor is turned off, and the reserved catalog entry is used
// only in add mode.
app.MapPost("/v1/system/spreadsheet-import/{id:guid}/review",async(HttpRequest request,string organizationId,string storeId,string id,ImportReviewRequest input,SpreadsheetImportStore service)=>{var gate=await AuthorizeImport(request,organizationId,storeId);return gate??await Run(async()=>{var permission=await VendorAuth(request,organizationId,storeId,input.Mapping);if(permission!=null)return permission;var plan=await service.ReviewAsync(organizationId,storeId,id,input with{UseGeneralVendor=false,UseReservedCatalogOne=input.Mode=="add"},request.HttpContext.RequestAborted);return Simple(plan);});});
// The stored review is reused in full, and the client supplies only the revision it saw. The store
// can then rebuild from valid candidates only, or refuse if the plan has moved on.
app.MapPost("/v1/system/spreadsheet-import/{id:guid}/review-valid",async(HttpRequest request,string organizationId,string storeId,string id,ImportCandidates input,SpreadsheetImportStore service)=>{var gate=await AuthorizeImport(request,organizationId,storeId);return gate??await Run(async()=>{var current=(await service.ReadAsync(organizationId,storeId,id,request.HttpContext.RequestAborted)).Plan??throw new InvalidOperationException("Build a preview first.");var permission=await VendorAuth(request,organizationId,storeId,current.Review.Mapping);if(permission!=null)return permission;
var plan=await service.ReviewAsync(organizationId,storeId,id,current.Review,request.HttpContext.RequestAborted,validCandidatesOnly:true,expectedRevision:input.Revision);return Simple(plan);});});
// Reading a review also needs vendor permission when its stored mapping imports vendors, so a user
// without it cannot page through vendor data.
app.MapGet("/v1/system/spreadsheet-import/{id:guid}/review",async(HttpRequest request,string organizationId,string storeId,string id,int? offset,string? filter,SpreadsheetImportStore service)=>{var gate=await AuthorizeImport(request,organizationId,storeId);return gate??await Run(async()=>{var current=await service.ReadAsync(organizationId,storeId,id,request.HttpContext.RequestAborted);var plan=current.Plan??throw new InvalidOperationException("Review required.");var permission=await VendorAuth(request,organizationId,storeId,plan.Review.Mapping);if(permission!=null)return permission;
return Simple(plan,offset??0,filter??"all");});});
app.MapGet("/v1/system/spreadsheet-import/{id:guid}/progress",async(HttpRequest request,string organizationId,string storeId,string id,SpreadsheetImportStore service)=>{var gate=await AuthorizeImport(request,organizationId,storeId);return gate??await Run(async()=>await service.ProgressAsync(organizationId,storeId,id,request.HttpContext.RequestAborted));});
app.MapGet("/v1/system/spreadsheet-import/{id:guid}/job",async(HttpRequest request,string organizationId,string storeId,string id,SpreadsheetImportJobs jobs)=>{var gate=await AuthorizeImport(request,organizationId,storeId);return gate??await Run(async()=>await jobs.StatusAsync(organizationId,storeId,id,request.HttpContext.RequestAborted));});
// Passes writing=true, and ReviewAuth must succeed before the job starts, so the job runs only the
// revision that was reviewed and authorized.
app.MapPost("/v1/system/spreadsheet-import/{id:guid}/job",async(HttpRequest request,string organizationId,string storeId,string id,ImportApply input,SpreadsheetImportJobs jobs,SpreadsheetImportStore service)=>{var gate=await AuthorizeImport(request,organizationId,storeId,true);return gate??await Run(async()=>{var reviewGate=await ReviewAuth(request,organizationId,storeId,id,input.Revision,service);if(reviewGate!=null)return reviewGate;return await jobs.StartAsync(organizationId,storeId,id,input.Revision,input.Confirmed,request.HttpContext.RequestAborted);});});
// Stopping sends only the revision. No review or vendor check runs, so a user who can import may
// stop a running job.
app.MapPost("/v1/system/spreadsheet-import/{id:guid}/job/stop",async(HttpRequest request,string organizationId,string storeId,string id,ImportCandidates input,SpreadsheetImportJobs jobs)=>{var gate=await AuthorizeImport(request,organizationId,storeId,true);return gate??await Run(async()=>await jobs.StopAsync(organizationId,storeId,id,input.Revision,request.HttpContext.RequestAborted));});
// Resuming goes through the same review gate as starting.
app.MapPost("/v1/system/spreadsheet-import/{id:guid}/job/resume",async(HttpRequest request,string organizationId,string storeId,string id,ImportApply input,SpreadsheetImportJobs jobs,SpreadsheetImportStore service)=>{var gate=await AuthorizeImport(request,organizationId,storeId,true);return gate??await Run(async()=>{var reviewGate=await ReviewAuth(request,organizationId,storeId,id,input.Revision,service);if(reviewGate!=null)return reviewGate;return await jobs.ResumeOriginalAsync(organizationId,storeId,id,input.Revision,input.Confirmed,request.HttpContext.RequestAborted);});});
// Refuses to write directly while any import job is active on this server. Any failure inside the
// try, including that refusal, is written to the database log and then rethrown, so Run still
// shapes the response. If the log write fails as well, only the failure's type name goes to the
// application logger.
app.MapPost("/v1/system/spreadsheet-import/{id:guid}/apply",async(HttpRequest request,string organizationId,string storeId,string id,ImportApply input,SpreadsheetImportStore service,SpreadsheetImportJobs jobs,EdgeDatabase database)=>{var mapped=await AuthorizeImport(request,organizationId,storeId,true);return mapped??await Run(async()=>{var gate=await ReviewAuth(request,organizationId,storeId,id,input.Revision,service);if(gate!=null)return gate;try{if(await jobs.HasActiveAsync(request.HttpContext.RequestAborted))throw new InvalidOperationException("An import is already running on this server. Read its original job status instead of starting another writer.");return await service.ApplyAsync(organizationId,storeId,id,input.Revision,input.Confirmed,request.HttpContext.RequestAborted);}catch(Exception exception){try{await database.WriteLogAsync("Error","SpreadsheetImport",$"Import {id}, original review {input.Revision}: {exception.GetType().Name}: {exception.Message}. Review durable import progress before retrying.",id);}catch(Exception logFailure){app.Logger.LogError("Import {ImportId} history could not be written ({Failure}); original import progress and identities are retained in private staging.",id,logFailure.GetType().Name);}throw;}});});
// SimpleReview validates the mapping and builds the request. The mapping then sent to the store is
// the client's own mapping with empty default department and section in place of the GENERAL
// defaults, and the reserved catalog entry is always enabled.
app.MapPost("/v1/system/spreadsheet-import/{id:guid}/simple-review",async(HttpRequest request,string organizationId,string storeId,string id,ImportMapping input,SpreadsheetImportStore service)=>{var gate=await AuthorizeImport(request,organizationId,storeId);return gate??await Run(async()=>{var permission=await VendorAuth(request,organizationId,storeId,input);if(permission!=null)return permission;var plan=await service.ReviewAsync(organizationId,storeId,id,SimpleReview(input) with{Mapping=input with{DefaultDepartment="",DefaultSection=""},UseReservedCatalogOne=true},request.HttpContext.RequestAborted);return Simple(plan);});});
// The assisted route is deliberately withdrawn in this release.
app.MapPost("/v1/system/spreadsheet-import/{id:guid}/analyze",async(HttpRequest request,string organizationId,string storeId)=>{var gate=await AuthorizeImport(request,organizationId,storeId);return gate??Results.Json(new{message="AI import was removed. Match the eleven fields and use Process."},statusCode:410);});
}}}
