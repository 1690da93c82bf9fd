/*
 * Runs one server-side spreadsheet import job at a time and stores it durably in a shared
 * active-job file, with a copy in the import's own folder. The start, stop, status and resume
 * methods all take the control semaphore, check the organization, store, session and revision
 * against the stored job, and write both copies through Save before signalling the worker. A
 * worker blocked in WaitAsync then calls ProcessActiveAsync, which applies checkpoints until the
 * import completes, pauses or fails, and records each change through SetState. A needs-review job
 * is queued again only by ResumeOriginalAsync, and only when its recorded error matches a
 * recognized access-denied or file-in-use pattern.
 */
using System.Text.Json;
using Microsoft.Extensions.Options;
namespace OblaRo.ProductEdge;
public sealed record ImportServerJob(string OrganizationId,string StoreId,string SessionId,string Revision,string State,bool StopRequested,string? Error,DateTimeOffset ApprovedUtc,DateTimeOffset UpdatedUtc);
/// <summary>
/// CanResumeOriginal is filled from SafePermissionResume in View and stays false for the
/// not-started status.
/// </summary>
public sealed record ImportServerJobStatus(ImportProgress Progress,string State,bool Active,bool StopRequested,string? Error,DateTimeOffset UpdatedUtc,bool CanResumeOriginal=false);
public sealed class SpreadsheetImportJobs(IOptions<EdgeOptions> options,SpreadsheetImportStore imports,EdgeDatabase? events=null)
{
 /// <summary>
 /// control serializes every read and write of the job files. wake has a maximum count of one, so
 /// several signals before the worker wakes become one pending wake. pauseRequested is volatile
 /// because StopAsync sets it while the worker's ApplyAsync callback reads it.
 /// </summary>
 readonly SemaphoreSlim control=new(1,1),wake=new(0,1);readonly string activePath=Path.Combine(options.Value.DataDirectory,"protected","spreadsheet-import-active-job.json");volatile bool pauseRequested;
 static readonly JsonSerializerOptions Json=new(JsonSerializerDefaults.Web);
 /// <summary>
 /// Paused, completed and needs-review jobs are not active, so a new approval may replace them.
 /// </summary>
 static bool Active(ImportServerJob job)=>job.State is"queued"or"running";
static bool Same(ImportServerJob job,string org,string store,string id)=>job.OrganizationId==org&&job.StoreId==store&&job.SessionId==id;
static Task<ImportServerJob?> ReadFile(string path,CancellationToken ct)=>SpreadsheetImportStore.ReadDurable<ImportServerJob>(path,ct);
 /// <summary>
 /// The active file is written first. If the process dies between the two writes, the active file
 /// still holds the newer state, and StatusAsync and Current read it first.
 /// </summary>
 async Task Save(ImportServerJob job,CancellationToken ct)
 {
  await SpreadsheetImportStore.Durable(activePath,job,ct);
  await SpreadsheetImportStore.Durable(imports.JobPath(job.OrganizationId,job.StoreId,job.SessionId),job,ct);
 }
 /// <summary>
 /// Release on a full semaphore throws, so extra signals are dropped instead of failing the caller.
 /// </summary>
 void Signal(){try{wake.Release();}catch(SemaphoreFullException){}}
 public Task WaitAsync(CancellationToken ct)=>wake.WaitAsync(ct);
 // Recognize only an access-denied or file-in-use failure of the original review, with a
 // matching clean checkpoint, as safe to resume.
 static bool SafePermissionResume(ImportServerJob job,ImportProgress p)
  =>job.State=="needs-review"&&((job.Error?.StartsWith("UnauthorizedAccessException:",StringComparison.Ordinal)??false)||
   ((job.Error?.StartsWith("IOException:",StringComparison.Ordinal)??false)&&((job.Error?.Contains("being used by another process",StringComparison.OrdinalIgnoreCase)??false)||(job.Error?.Contains("[Win32=1175;",StringComparison.Ordinal)??false)||(job.Error?.StartsWith("IOException: Unable to remove the file to be replaced.",StringComparison.Ordinal)??false))))
  &&p.Revision==job.Revision&&p.State is"running"or"ready"&&string.IsNullOrEmpty(p.Message);
 /// <summary>
 /// Joins the stored job with the import's live progress, so callers always see the current
 /// checkpoint.
 /// </summary>
 async Task<ImportServerJobStatus> View(ImportServerJob job,CancellationToken ct){var p=await imports.ProgressAsync(job.OrganizationId,job.StoreId,job.SessionId,ct);return new(p,job.State,Active(job),job.StopRequested,job.Error,job.UpdatedUtc,SafePermissionResume(job,p));}
 public async Task<ImportServerJobStatus> ResumeOriginalAsync(string org,string store,string id,string revision,bool confirmed,CancellationToken ct)
 {
  if(!confirmed)throw new InvalidOperationException("Explicitly confirm Resume original import first.");
  await control.WaitAsync(ct);try
  {
   // Resume works only while the failed job is still the one held in the active file.
   var job=await ReadFile(activePath,ct)??throw new InvalidOperationException("Original server job unavailable.");
   if(!Same(job,org,store,id)||job.Revision!=revision)throw new InvalidOperationException("Original resume scope/revision does not match.");
   var session=await imports.ReadAsync(org,store,id,ct);
   // A completed review may resume when it is a static ADD-only review: every executable row's
   // action and identity must be exactly what the server serializer proved before approval.
   if(session.Plan?.Revision!=revision||session.Plan.Review.Mode!="add"||session.Plan.Rows.Any(r=>r.Action is not("add"or"skip")))throw new InvalidOperationException("Original add-only review no longer matches.");
   // A job that is already queued or running is reported as it is, so a repeated resume is
   // harmless.
   if(Active(job))return await View(job,ct);
   var progress=await imports.ProgressAsync(org,store,id,ct);
   if(!SafePermissionResume(job,progress))throw new InvalidOperationException("The original result requires reconciliation. An uncertain write or data conflict cannot be resumed by this action.");
   var now=DateTimeOffset.UtcNow;
   var folder=Path.GetDirectoryName(imports.JobPath(org,store,id))!;
   // A pending checkpoint left by an interrupted progress write must belong to this revision. If
   // it does not, it is kept untouched for reconciliation.
   var pending=await SpreadsheetImportStore.ReadDurable<ImportProgress>(Path.Combine(folder,"progress.json.pending"),ct);
   if(pending is not null&&pending.Revision!=revision)throw new InvalidOperationException("Original pending checkpoint revision differs; preserve it for reconciliation.");
   // Each resume writes a new file under a random name holding the job, progress and pending
   // checkpoint, so earlier evidence is never overwritten.
   await SpreadsheetImportStore.Durable(Path.Combine(folder,"job-resume-evidence-"+Guid.NewGuid().ToString("N")+".json"),new{job,progress,pending,ResumedUtc=now},ct);
   // pauseRequested is cleared so the worker does not pause straight away because of an earlier
   // stop.
   job=job with{State="queued",StopRequested=false,Error=null,UpdatedUtc=now};pauseRequested=false;await Save(job,ct);Signal();
   return await View(job,ct);
  }finally{control.Release();}
 }
 public async Task<ImportServerJobStatus> StatusAsync(string org,string store,string id,CancellationToken ct)
 {
  imports.JobPath(org,store,id);await control.WaitAsync(ct);try
  {
   // The durable queued/running payload remains until the worker records a terminal or paused state.
   // Always consult it before a completed checkpoint, regardless of current configured role.
   var fromList=await ReadFile(activePath,ct);
   // The active file is used only when it names this import. Otherwise the per-import copy is
   // read, which may hold a finished or failed job.
   var job=fromList is not null&&Same(fromList,org,store,id)?fromList:await ReadFile(imports.JobPath(org,store,id),ct);
   // With no stored job, progress is reported as not-started, stamped with the current time.
   if(job is null){var p=await imports.ProgressAsync(org,store,id,ct);return new(p,"not-started",false,false,null,DateTimeOffset.UtcNow);}
   if(!Same(job,org,store,id))throw new InvalidOperationException("Import job scope does not match.");
   return await View(job,ct);
  }finally{control.Release();}
 }
 public async Task<ImportServerJobStatus> StartAsync(string org,string store,string id,string revision,bool confirmed,CancellationToken ct)
 {
  if(!confirmed)throw new InvalidOperationException("Review and explicitly confirm Import all first.");
  await control.WaitAsync(ct);try
  {
   var session=await imports.ReadAsync(org,store,id,ct);var plan=session.Plan??throw new InvalidOperationException("Review required.");
   // Import Data is append-only. It is not a reconciliation tool: an existing barcode/product or a
   // duplicate staged row is skipped and left unchanged. This guard prevents a crafted/targeted
   // active approval from carrying forward update/repair/remove actions from an older planner.
   if(plan.Review.Mode!="add"||plan.Rows.Any(r=>r.Action is not("add"or"skip")))throw new InvalidOperationException("Import Data only adds new items. Existing barcodes are skipped and never updated.");
   // Skipped rows may carry errors. Any add row with an error rejects the whole approval.
   if(plan.Revision!=revision||plan.Rows.Any(r=>r.Action!="skip"&&r.Errors.Length>0))throw new InvalidOperationException("The reviewed import changed or contains errors.");
   var current=await ReadFile(activePath,ct);
   // Approving the same import and revision again only wakes the worker again. Any other tuple is
   // refused while a job is active.
   if(current is not null&&Active(current)){if(!Same(current,org,store,id)||current.Revision!=revision)throw new InvalidOperationException("Another approved import is already running on this server.");Signal();return await View(current,ct);}
   // StatusAsync legitimately consults a per-import completed/needs-review checkpoint when no
   // global durable job remains. Acknowledgement must use the exact same source. A completed
   // original is an idempotent retry; an unresolved failure cannot be replayed or poison a
   // different active tuple.
   var previous=(current is not null&&Same(current,org,store,id))?current:await ReadFile(imports.JobPath(org,store,id),ct);
   if(previous is not null)
   {
    if(!Same(previous,org,store,id)||previous.Revision!=revision)throw new InvalidOperationException("Original job identity/revision does not match.");
    // Completed or needs-review originals are returned unchanged and are never restarted here.
    if(previous.State is "completed"or"needs-review")return await View(previous, ct);
   }
   var progress=await imports.ProgressAsync(org,store,id,ct);
   if(progress.State is"writing"or"needs-review")throw new InvalidOperationException("The original write is unconfirmed. Reconcile its original identity; it will not be repeated.");
   // An empty progress revision means no checkpoint exists yet, so any revision is accepted.
   if(progress.Revision.Length>0&&progress.Revision!=revision)throw new InvalidOperationException("Original progress revision does not match.");
   // A different terminal import must have a durable per-import checkpoint before
   // it is removed. A failed replacement approval must leave both the old active
   // job and its (possibly unreadable) per-import checkpoint untouched.
   if(current is not null)await SpreadsheetImportStore.Durable(imports.JobPath(current.OrganizationId,current.StoreId,current.SessionId),current,ct);
   // If progress already shows completed, the job is stored as completed and never queued.
   // ApprovedUtc keeps the earlier approval time when a previous record exists.
   var now=DateTimeOffset.UtcNow;var job=new ImportServerJob(org,store,id,revision,progress.State=="completed"?"completed":"queued",false,null,previous?.ApprovedUtc??now,now);
   pauseRequested=false;await Save(job,ct);Signal();return await View(job,ct);
  }finally{control.Release();}
 }
 public async Task<ImportServerJobStatus> StopAsync(string org,string store,string id,string revision,CancellationToken ct)
 {
  await control.WaitAsync(ct);try
  {
   var job=await ReadFile(activePath,ct)??throw new InvalidOperationException("No active import job.");
   if(!Same(job,org,store,id)||job.Revision!=revision)throw new InvalidOperationException("Import stop scope/revision does not match.");
   // Jobs that are not active are returned unchanged. Setting pauseRequested lets the running
   // ApplyAsync callback see the stop without rereading the file.
   if(Active(job)){job=job with{StopRequested=true,UpdatedUtc=DateTimeOffset.UtcNow};await Save(job,ct);pauseRequested=true;Signal();}
   return await View(job,ct);
  }finally{control.Release();}
 }
 /// <summary>
 /// The lock is held only for the read, so the worker does not block the public calls between
 /// steps.
 /// </summary>
 async Task<ImportServerJob?> Current(CancellationToken ct){await control.WaitAsync(ct);try{return await ReadFile(activePath,ct);}finally{control.Release();}}
 public async Task<bool> HasActiveAsync(CancellationToken ct)=>(await Current(ct))is{} job&&Active(job);
 async Task SetState(ImportServerJob job,string state,string? error,CancellationToken ct)
 {
  await control.WaitAsync(ct);try
  {var current=await ReadFile(activePath,ct);if(current is null||!Same(current,job.OrganizationId,job.StoreId,job.SessionId)||current.Revision!=job.Revision)return;
   await Save(current with{State=state,Error=error,UpdatedUtc=DateTimeOffset.UtcNow},ct);}finally{control.Release();}
 }
 public async Task ProcessActiveAsync(CancellationToken stopping)
 {
  // The flag is seeded from the durable StopRequested, so a stop that was saved before a restart
  // still pauses the job.
  var job=await Current(stopping);if(job is null||!Active(job))return;pauseRequested=job.StopRequested;try
  {
   using var _=SpreadsheetImportConnections.Begin(options.Value.LegacyFirebirdCommandTimeoutSeconds);
   var session=await imports.ReadAsync(job.OrganizationId,job.StoreId,job.SessionId,stopping);
   if(session.Plan?.Revision!=job.Revision)throw new InvalidOperationException("Durable approval no longer matches the original reviewed import.");
   var progress=await imports.ProgressAsync(job.OrganizationId,job.StoreId,job.SessionId,stopping);
   // A checkpoint left in writing or needs-review means an earlier write was unconfirmed, so the
   // job fails instead of applying again.
   if(progress.State is"writing"or"needs-review")throw new InvalidOperationException("The original write is unconfirmed. Preserve and reconcile its identity before continuing.");
   await SetState(job,"running",null,stopping);
   while(!stopping.IsCancellationRequested)
   {
    // The node role is checked on every pass, so the import stops as soon as this installation is
    // no longer primary.
    if(events is not null&&(await events.GetSystemNodeConfigurationAsync()).Role!="primary")throw new InvalidOperationException("The approved import requires this installation to remain the Product Edge Server.");
    // The job is reread on every pass, so a replaced or removed job ends the loop.
    var current=await Current(stopping);if(current is null||!Same(current,job.OrganizationId,job.StoreId,job.SessionId)||current.Revision!=job.Revision)throw new InvalidOperationException("The original active job identity changed.");
    if(current.StopRequested)pauseRequested=true;
    // CancellationToken.None lets the paused state be saved even while shutdown is under way.
    if(pauseRequested){await SetState(job,"paused",null,CancellationToken.None);return;}
    // The callback exposes pauseRequested to ApplyAsync, so a stop can take effect during the
    // call.
    var checkpoint=await imports.ApplyAsync(job.OrganizationId,job.StoreId,job.SessionId,job.Revision,true,stopping,500,()=>pauseRequested);
    if(checkpoint.State=="completed"){await SetState(job,"completed",null,CancellationToken.None);return;}
    // A ready checkpoint means more rows remain and the loop continues. Any other state is treated
    // as a failure.
    if(checkpoint.State!="ready")throw new InvalidOperationException("The server did not confirm a resumable import checkpoint.");
   }
  }
  catch(OperationCanceledException) when(stopping.IsCancellationRequested){}
  catch(Exception ex)
  {
   // For IO errors the low 16 bits of HResult are appended; for example, 0x80070005 gives Win32=5.
   // SafePermissionResume matches this same [Win32=...; tag.
   var db=ex is IOException?$" [Win32={ex.HResult&0xFFFF}; HResult=0x{ex.HResult:X8}]":"";
   // The message is cut to its first 4000 characters before it is stored.
   var message=ex.GetType().Name+": "+ex.Message+db;if(message.Length>4000)message=message[..4000];
   await SetState(job,"needs-review",message,CancellationToken.None);
   // Any failure to write the log is ignored, so it cannot mask the needs-review state already
   // saved.
   if(events is not null)try{await events.WriteLogAsync("Error","SpreadsheetImport","Import "+job.SessionId+"; original review "+job.Revision+"; "+message,job.SessionId);}catch{}
  }
 }
}
