/*
 * Serves store-scoped management endpoints for payment servers, employees, EWIC lists, POS option
 * passwords, paid-out bills, customers, loyalty members, item images and modifier classes, each
 * handler working on one organization and store pair. Every handler first awaits
 * RequireStorePermissionAsync with a permission key and then RequireActivationAsync, returning the
 * first non-null result unchanged. Only a caller that passes both reaches a service. Work then
 * goes to the injected service along with the request's abort token. Every write except the
 * employee archive then records the affected row through the shared legacyLogServer field, keyed
 * by a table name, an operation word and a key column; the archive instead checks that server up
 * front and flushes an outbox.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using OblaRo.ProductEdge;
using Microsoft.AspNetCore.Http;

public partial class Program {
	private sealed partial class StoreEndpointScope {
		/// <summary>
		/// Saves one payment server document and records it. The operation word comes from the
		/// incoming Id, not the saved one: an Id of null, 0 or below logs INSERT, while an Id of 7
		/// logs UPDATE. The logged key is the saved Id, so a new row is logged under the Id the
		/// save produced; saved.Id!.Value throws InvalidOperationException if the returned document
		/// has no Id, and by then the save has already run.
		/// </summary>
		internal async Task<IResult> SavePaymentServerAsync(HttpRequest request, string organizationId, string storeId, FirebirdPaymentServerDocument input, FirebirdPaymentServerService service)
		{
			// The permission check runs before the activation check, so a caller without
			// management.server_payment gets the denial result even while activation is
			// unavailable; the same two-step gate opens every handler below.
			IResult? denied = await RequireStorePermissionAsync(request, organizationId, storeId, "management.server_payment");
			if (denied is not null)
			{
				return denied;
			}
			IResult? unavailable = await RequireActivationAsync();
			if (unavailable is not null)
			{
				return unavailable;
			}
			// Passing the request's abort token lets a disconnected client cancel the save; a
			// cancellation here ends the handler before anything is recorded.
			FirebirdPaymentServerDocument saved = await service.SaveAsync(organizationId, storeId, input, request.HttpContext.RequestAborted);
			// Recording happens only after the save returns, and nothing this call returns is
			// used, so the response body is always the saved document.
			await legacyLogServer.TryRecordRowAsync(organizationId, storeId, "PAYSERVER", input.Id is > 0 ? "UPDATE" : "INSERT", "ID", saved.Id!.Value);
			return Results.Ok(saved);
		}

		/// <summary>
		/// Archives an employee without a row record. Instead, the legacy log server's availability
		/// is awaited before the archive, so if that call throws, no data is changed. The
		/// soft-delete outbox is then flushed. The response sets outboxPending to the inverse of
		/// the flush result: a flush returning false gives { archived: true, outboxPending: true },
		/// because the archive itself has already completed.
		/// </summary>
		internal async Task<IResult> ArchiveEmployeeAsync(HttpRequest request, string organizationId, string storeId, FirebirdArchiveRequest input, FirebirdEmployeeService service, FirebirdSoftDeleteOutbox outbox)
		{
			IResult? denied = await RequireStorePermissionAsync(request, organizationId, storeId, "management.employees");
			if (denied is not null)
			{
				return denied;
			}
			IResult? unavailable = await RequireActivationAsync();
			if (unavailable is not null)
			{
				return unavailable;
			}
			await legacyLogServer.RequireAvailableAsync(organizationId, storeId, request.HttpContext.RequestAborted);
			await service.ArchiveAsync(organizationId, storeId, input, request.HttpContext.RequestAborted);
			// The flush is scoped to the same organization and store and uses the request's abort
			// token, so a client disconnect can cut it short after the archive has already been
			// stored.
			bool flushed = await outbox.FlushAsync(organizationId, storeId, request.HttpContext.RequestAborted);
			return Results.Ok(new { archived = true, outboxPending = !flushed });
		}

		/// <summary>
		/// Reading employees uses the same management.employees key as saving and archiving them,
		/// so one permission covers all three employee handlers.
		/// </summary>
		internal async Task<IResult> ReadEmployeesAsync(HttpRequest request, string organizationId, string storeId, FirebirdEmployeeService service)
		{
			IResult? denied = await RequireStorePermissionAsync(request, organizationId, storeId, "management.employees");
			if (denied is not null)
			{
				return denied;
			}
			IResult? unavailable = await RequireActivationAsync();
			if (unavailable is not null)
			{
				return unavailable;
			}
			IReadOnlyList<FirebirdEmployeeDocument> employees = await service.ReadAsync(organizationId, storeId, request.HttpContext.RequestAborted);
			return Results.Ok(employees);
		}

		internal async Task<IResult> SaveEmployeeAsync(HttpRequest request, string organizationId, string storeId, FirebirdEmployeeDocument input, FirebirdEmployeeService service)
		{
			IResult? denied = await RequireStorePermissionAsync(request, organizationId, storeId, "management.employees");
			if (denied is not null)
			{
				return denied;
			}
			IResult? unavailable = await RequireActivationAsync();
			if (unavailable is not null)
			{
				return unavailable;
			}
			FirebirdEmployeeDocument saved = await service.SaveAsync(organizationId, storeId, input, request.HttpContext.RequestAborted);
			// Follows the same incoming-Id rule as payment servers: a new employee (Id null or not
			// positive) logs INSERT under the Id returned by the save.
			await legacyLogServer.TryRecordRowAsync(organizationId, storeId, "EMPLOYEE", input.Id is > 0 ? "UPDATE" : "INSERT", "ID", saved.Id!.Value);
			return Results.Ok(saved);
		}

		/// <summary>
		/// Lists EWIC APL documents for the store. Read handlers like this one gate on the same key
		/// as the matching writes but record nothing.
		/// </summary>
		internal async Task<IResult> ReadEwicAplAsync(HttpRequest request, string organizationId, string storeId, FirebirdEwicAplService service)
		{
			IResult? denied = await RequireStorePermissionAsync(request, organizationId, storeId, "management.ewic_apl_setup");
			if (denied is not null)
			{
				return denied;
			}
			IResult? unavailable = await RequireActivationAsync();
			if (unavailable is not null)
			{
				return unavailable;
			}
			IReadOnlyList<FirebirdEwicAplDocument> lists = await service.ReadAsync(organizationId, storeId, request.HttpContext.RequestAborted);
			return Results.Ok(lists);
		}

		internal async Task<IResult> SaveEwicAplAsync(HttpRequest request, string organizationId, string storeId, FirebirdEwicAplDocument input, FirebirdEwicAplService service)
		{
			IResult? denied = await RequireStorePermissionAsync(request, organizationId, storeId, "management.ewic_apl_setup");
			if (denied is not null)
			{
				return denied;
			}
			IResult? unavailable = await RequireActivationAsync();
			if (unavailable is not null)
			{
				return unavailable;
			}
			FirebirdEwicAplDocument saved = await service.SaveAsync(organizationId, storeId, input, request.HttpContext.RequestAborted);
			await legacyLogServer.TryRecordRowAsync(organizationId, storeId, "EWICSETUP", input.Id is > 0 ? "UPDATE" : "INSERT", "ID", saved.Id!.Value);
			return Results.Ok(saved);
		}

		/// <summary>
		/// Deletes by the id argument, with further delete details bound from the request body as
		/// marked by FromBody. The record uses that same id with DELETE, since no saved document
		/// exists to read a key from, and success returns 204 No Content with no body.
		/// </summary>
		internal async Task<IResult> DeleteEwicAplAsync(HttpRequest request, string organizationId, string storeId, int id, [Microsoft.AspNetCore.Mvc.FromBody] FirebirdEwicAplDeleteRequest input, FirebirdEwicAplService service)
		{
			IResult? denied = await RequireStorePermissionAsync(request, organizationId, storeId, "management.ewic_apl_setup");
			if (denied is not null)
			{
				return denied;
			}
			IResult? unavailable = await RequireActivationAsync();
			if (unavailable is not null)
			{
				return unavailable;
			}
			await service.DeleteAsync(organizationId, storeId, id, input, request.HttpContext.RequestAborted);
			await legacyLogServer.TryRecordRowAsync(organizationId, storeId, "EWICSETUP", "DELETE", "ID", id);
			return Results.NoContent();
		}

		/// <summary>
		/// Returns the service's download result as JSON through Results.Ok under the EWIC setup
		/// permission; unlike the saves and deletes, it records no row.
		/// </summary>
		internal async Task<IResult> DownloadEwicAplAsync(HttpRequest request, string organizationId, string storeId, int id, FirebirdEwicAplService service)
		{
			IResult? denied = await RequireStorePermissionAsync(request, organizationId, storeId, "management.ewic_apl_setup");
			if (denied is not null)
			{
				return denied;
			}
			IResult? unavailable = await RequireActivationAsync();
			if (unavailable is not null)
			{
				return unavailable;
			}
			FirebirdEwicAplDownloadResult download = await service.DownloadAsync(organizationId, storeId, id, request.HttpContext.RequestAborted);
			return Results.Ok(download);
		}

		/// <summary>
		/// Reads a single POS option password document for the store rather than a list.
		/// </summary>
		internal async Task<IResult> ReadPosOptionPasswordAsync(HttpRequest request, string organizationId, string storeId, FirebirdPosOptionPasswordService service)
		{
			IResult? denied = await RequireStorePermissionAsync(request, organizationId, storeId, "management.pos_option_password");
			if (denied is not null)
			{
				return denied;
			}
			IResult? unavailable = await RequireActivationAsync();
			if (unavailable is not null)
			{
				return unavailable;
			}
			FirebirdPosOptionPasswordDocument document = await service.ReadAsync(organizationId, storeId, request.HttpContext.RequestAborted);
			return Results.Ok(document);
		}

		internal async Task<IResult> SavePosOptionPasswordAsync(HttpRequest request, string organizationId, string storeId, FirebirdPosOptionPasswordDocument input, FirebirdPosOptionPasswordService service)
		{
			IResult? denied = await RequireStorePermissionAsync(request, organizationId, storeId, "management.pos_option_password");
			if (denied is not null)
			{
				return denied;
			}
			IResult? unavailable = await RequireActivationAsync();
			if (unavailable is not null)
			{
				return unavailable;
			}
			FirebirdPosOptionPasswordDocument saved = await service.SaveAsync(organizationId, storeId, input, request.HttpContext.RequestAborted);
			// Unlike the Id-based handlers, INSERT versus UPDATE follows input.Exists: a document
			// with Exists false logs INSERT even if it carries an Id, and the recorded key is
			// still the saved Id.
			await legacyLogServer.TryRecordRowAsync(organizationId, storeId, "PWDPOS", input.Exists ? "UPDATE" : "INSERT", "ID", saved.Id!.Value);
			return Results.Ok(saved);
		}

		/// <summary>
		/// The date argument goes to the service unchanged; no range checking happens in this
		/// handler.
		/// </summary>
		internal async Task<IResult> ReadPaidOutBillsAsync(HttpRequest request, string organizationId, string storeId, DateOnly date, FirebirdPaidOutBillService service)
		{
			IResult? denied = await RequireStorePermissionAsync(request, organizationId, storeId, "management.paid_out_bills");
			if (denied is not null)
			{
				return denied;
			}
			IResult? unavailable = await RequireActivationAsync();
			if (unavailable is not null)
			{
				return unavailable;
			}
			IReadOnlyList<FirebirdPaidOutBillDocument> bills = await service.ReadAsync(organizationId, storeId, date, request.HttpContext.RequestAborted);
			return Results.Ok(bills);
		}

		/// <summary>
		/// Loads the reference data for paid-out bills under the same paid_out_bills permission, so
		/// any caller allowed to read or edit bills can also load it.
		/// </summary>
		internal async Task<IResult> ReadPaidOutReferencesAsync(HttpRequest request, string organizationId, string storeId, FirebirdPaidOutBillService service)
		{
			IResult? denied = await RequireStorePermissionAsync(request, organizationId, storeId, "management.paid_out_bills");
			if (denied is not null)
			{
				return denied;
			}
			IResult? unavailable = await RequireActivationAsync();
			if (unavailable is not null)
			{
				return unavailable;
			}
			FirebirdPaidOutReferences references = await service.ReadReferencesAsync(organizationId, storeId, request.HttpContext.RequestAborted);
			return Results.Ok(references);
		}

		internal async Task<IResult> SavePaidOutBillAsync(HttpRequest request, string organizationId, string storeId, FirebirdPaidOutBillDocument input, FirebirdPaidOutBillService service)
		{
			IResult? denied = await RequireStorePermissionAsync(request, organizationId, storeId, "management.paid_out_bills");
			if (denied is not null)
			{
				return denied;
			}
			IResult? unavailable = await RequireActivationAsync();
			if (unavailable is not null)
			{
				return unavailable;
			}
			FirebirdPaidOutBillDocument saved = await service.SaveAsync(organizationId, storeId, input, request.HttpContext.RequestAborted);
			await legacyLogServer.TryRecordRowAsync(organizationId, storeId, "PAIDOUT", input.Id is > 0 ? "UPDATE" : "INSERT", "ID", saved.Id!.Value);
			return Results.Ok(saved);
		}

		/// <summary>
		/// Mirrors the EWIC delete: the id and body details go to the service, then a DELETE record
		/// keyed by that id is written under PAIDOUT.
		/// </summary>
		internal async Task<IResult> DeletePaidOutBillAsync(HttpRequest request, string organizationId, string storeId, int id, [Microsoft.AspNetCore.Mvc.FromBody] FirebirdPaidOutBillDeleteRequest input, FirebirdPaidOutBillService service)
		{
			IResult? denied = await RequireStorePermissionAsync(request, organizationId, storeId, "management.paid_out_bills");
			if (denied is not null)
			{
				return denied;
			}
			IResult? unavailable = await RequireActivationAsync();
			if (unavailable is not null)
			{
				return unavailable;
			}
			await service.DeleteAsync(organizationId, storeId, id, input, request.HttpContext.RequestAborted);
			await legacyLogServer.TryRecordRowAsync(organizationId, storeId, "PAIDOUT", "DELETE", "ID", id);
			return Results.NoContent();
		}

		/// <summary>
		/// The search text goes to the service unchanged; this handler does no trimming or
		/// validation of it.
		/// </summary>
		internal async Task<IResult> ReadCustomersAsync(HttpRequest request, string organizationId, string storeId, string search, FirebirdCustomerService service)
		{
			IResult? denied = await RequireStorePermissionAsync(request, organizationId, storeId, "customers.customers");
			if (denied is not null)
			{
				return denied;
			}
			IResult? unavailable = await RequireActivationAsync();
			if (unavailable is not null)
			{
				return unavailable;
			}
			IReadOnlyList<FirebirdCustomerDocument> customers = await service.ReadAsync(organizationId, storeId, search, request.HttpContext.RequestAborted);
			return Results.Ok(customers);
		}

		internal async Task<IResult> SaveCustomerAsync(HttpRequest request, string organizationId, string storeId, FirebirdCustomerDocument input, FirebirdCustomerService service)
		{
			IResult? denied = await RequireStorePermissionAsync(request, organizationId, storeId, "customers.customers");
			if (denied is not null)
			{
				return denied;
			}
			IResult? unavailable = await RequireActivationAsync();
			if (unavailable is not null)
			{
				return unavailable;
			}
			FirebirdCustomerDocument saved = await service.SaveAsync(organizationId, storeId, input, request.HttpContext.RequestAborted);
			await legacyLogServer.TryRecordRowAsync(organizationId, storeId, "CUSTOMER", input.Id is > 0 ? "UPDATE" : "INSERT", "ID", saved.Id!.Value);
			return Results.Ok(saved);
		}

		/// <summary>
		/// Customers and loyalty members share the FirebirdContactDeleteRequest body type but are
		/// recorded under different tables, CUSTOMER here and LOYALTY_CUS for members.
		/// </summary>
		internal async Task<IResult> DeleteCustomerAsync(HttpRequest request, string organizationId, string storeId, int id, [Microsoft.AspNetCore.Mvc.FromBody] FirebirdContactDeleteRequest input, FirebirdCustomerService service)
		{
			IResult? denied = await RequireStorePermissionAsync(request, organizationId, storeId, "customers.customers");
			if (denied is not null)
			{
				return denied;
			}
			IResult? unavailable = await RequireActivationAsync();
			if (unavailable is not null)
			{
				return unavailable;
			}
			await service.DeleteAsync(organizationId, storeId, id, input, request.HttpContext.RequestAborted);
			await legacyLogServer.TryRecordRowAsync(organizationId, storeId, "CUSTOMER", "DELETE", "ID", id);
			return Results.NoContent();
		}

		internal async Task<IResult> ReadLoyaltyMembersAsync(HttpRequest request, string organizationId, string storeId, string search, FirebirdLoyaltyMemberService service)
		{
			IResult? denied = await RequireStorePermissionAsync(request, organizationId, storeId, "customers.loyalty_member");
			if (denied is not null)
			{
				return denied;
			}
			IResult? unavailable = await RequireActivationAsync();
			if (unavailable is not null)
			{
				return unavailable;
			}
			IReadOnlyList<FirebirdLoyaltyMemberDocument> members = await service.ReadAsync(organizationId, storeId, search, request.HttpContext.RequestAborted);
			return Results.Ok(members);
		}

		internal async Task<IResult> SaveLoyaltyMemberAsync(HttpRequest request, string organizationId, string storeId, FirebirdLoyaltyMemberDocument input, FirebirdLoyaltyMemberService service)
		{
			IResult? denied = await RequireStorePermissionAsync(request, organizationId, storeId, "customers.loyalty_member");
			if (denied is not null)
			{
				return denied;
			}
			IResult? unavailable = await RequireActivationAsync();
			if (unavailable is not null)
			{
				return unavailable;
			}
			FirebirdLoyaltyMemberDocument saved = await service.SaveAsync(organizationId, storeId, input, request.HttpContext.RequestAborted);
			await legacyLogServer.TryRecordRowAsync(organizationId, storeId, "LOYALTY_CUS", input.Id is > 0 ? "UPDATE" : "INSERT", "ID", saved.Id!.Value);
			return Results.Ok(saved);
		}

		internal async Task<IResult> DeleteLoyaltyMemberAsync(HttpRequest request, string organizationId, string storeId, int id, [Microsoft.AspNetCore.Mvc.FromBody] FirebirdContactDeleteRequest input, FirebirdLoyaltyMemberService service)
		{
			IResult? denied = await RequireStorePermissionAsync(request, organizationId, storeId, "customers.loyalty_member");
			if (denied is not null)
			{
				return denied;
			}
			IResult? unavailable = await RequireActivationAsync();
			if (unavailable is not null)
			{
				return unavailable;
			}
			await service.DeleteAsync(organizationId, storeId, id, input, request.HttpContext.RequestAborted);
			await legacyLogServer.TryRecordRowAsync(organizationId, storeId, "LOYALTY_CUS", "DELETE", "ID", id);
			return Results.NoContent();
		}

		/// <summary>
		/// Lists item images under the modifier class permission rather than an image-specific key.
		/// </summary>
		internal async Task<IResult> ReadItemImageLibraryAsync(HttpRequest request, string organizationId, string storeId, FirebirdItemImageService service)
		{
			IResult? denied = await RequireStorePermissionAsync(request, organizationId, storeId, "inventory.modifier_classes");
			if (denied is not null)
			{
				return denied;
			}
			IResult? unavailable = await RequireActivationAsync();
			if (unavailable is not null)
			{
				return unavailable;
			}
			// The with expression returns a copy of the library whose Images holds only the short
			// names; with names of 12 and 24 characters, only the 12-character one is returned.
			// The filter uses the same 20-character limit that SelectItemImageAsync enforces, so
			// every listed name passes that handler's length check.
			FirebirdItemImageLibrary library = await service.ReadLibraryAsync(organizationId, storeId, request.HttpContext.RequestAborted);
			// Modifier class pictures are limited to 20-character names.
			return Results.Ok(library with { Images = library.Images.Where(name => name.Length <= 20).ToArray() });
		}

		/// <summary>
		/// Returns the raw image bytes with the content type chosen by the service, as a file
		/// response rather than JSON; the fileName argument reaches the service without any check
		/// in this handler.
		/// </summary>
		internal async Task<IResult> ReadItemImagePreviewAsync(HttpRequest request, string organizationId, string storeId, string fileName, FirebirdItemImageService service)
		{
			IResult? denied = await RequireStorePermissionAsync(request, organizationId, storeId, "inventory.modifier_classes");
			if (denied is not null)
			{
				return denied;
			}
			IResult? unavailable = await RequireActivationAsync();
			if (unavailable is not null)
			{
				return unavailable;
			}
			FirebirdItemImagePreview preview = await service.ReadAsync(organizationId, storeId, fileName, request.HttpContext.RequestAborted);
			return Results.File(preview.Bytes, preview.ContentType);
		}

		internal async Task<IResult> SelectItemImageAsync(HttpRequest request, string organizationId, string storeId, FirebirdItemImageSelection input, FirebirdItemImageService service)
		{
			IResult? denied = await RequireStorePermissionAsync(request, organizationId, storeId, "inventory.modifier_classes");
			if (denied is not null)
			{
				return denied;
			}
			IResult? unavailable = await RequireActivationAsync();
			if (unavailable is not null)
			{
				return unavailable;
			}
			// The length check comes after the permission and activation gates, so a caller
			// without access gets the denial rather than this validation error; a 21-character
			// name is rejected with 400 before the service is called.
			if (input.FileName.Length > 20)
			{
				return Results.BadRequest(new { error = "Modifier class picture name must be at most 20 characters." });
			}
			FirebirdItemImageSaved saved = await service.SelectAsync(organizationId, storeId, input.FileName, request.HttpContext.RequestAborted);
			// Image records are keyed by file name under NAMEFILE, and the operation word comes
			// from the service's Inserted flag rather than from the input.
			await legacyLogServer.TryRecordRowAsync(organizationId, storeId, "ITEM_IMAGE", saved.Inserted ? "INSERT" : "UPDATE", "NAMEFILE", saved.FileName);
			return Results.Ok(saved);
		}

		internal async Task<IResult> UploadItemImageAsync(HttpRequest request, string organizationId, string storeId, FirebirdItemImageService service)
		{
			IResult? denied = await RequireStorePermissionAsync(request, organizationId, storeId, "inventory.modifier_classes");
			if (denied is not null)
			{
				return denied;
			}
			IResult? unavailable = await RequireActivationAsync();
			if (unavailable is not null)
			{
				return unavailable;
			}
			// ReadFormAsync throws on a request without a form content type, so this check turns
			// such a request into the same 400 message that a form with no file gets.
			if (!request.HasFormContentType)
			{
				return Results.BadRequest(new { error = "Choose a picture to import." });
			}
			IFormCollection form = await request.ReadFormAsync(request.HttpContext.RequestAborted);
			// Only the form file named file is used; any other uploaded files are ignored.
			IFormFile? file = form.Files.GetFile("file");
			if (file is null)
			{
				return Results.BadRequest(new { error = "Choose a picture to import." });
			}
			// The await using declaration disposes the upload stream only when the handler
			// returns, after both the upload and the record call, so the service must finish
			// reading the stream before its task completes.
			await using Stream content = file.OpenReadStream();
			// The file's client-reported name and length go to the service together with the
			// stream; the trailing 20 and false are passed as fixed values.
			FirebirdItemImageSaved saved = await service.UploadAsync(organizationId, storeId, file.FileName, content, file.Length, request.HttpContext.RequestAborted, 20, false);
			await legacyLogServer.TryRecordRowAsync(organizationId, storeId, "ITEM_IMAGE", saved.Inserted ? "INSERT" : "UPDATE", "NAMEFILE", saved.FileName);
			return Results.Ok(saved);
		}

		/// <summary>
		/// Both modifier class readers make the same ReadClassesAsync call; this one requires
		/// inventory.modifier_classes.
		/// </summary>
		internal async Task<IResult> ReadModifierClassesAsync(HttpRequest request, string organizationId, string storeId, FirebirdModifierService service)
		{
			IResult? denied = await RequireStorePermissionAsync(request, organizationId, storeId, "inventory.modifier_classes");
			if (denied is not null)
			{
				return denied;
			}
			IResult? unavailable = await RequireActivationAsync();
			if (unavailable is not null)
			{
				return unavailable;
			}
			IReadOnlyList<FirebirdModifierClass> classes = await service.ReadClassesAsync(organizationId, storeId, request.HttpContext.RequestAborted);
			return Results.Ok(classes);
		}

		/// <summary>
		/// Returns the same list as ReadModifierClassesAsync under inventory.items, so a caller
		/// holding only the items permission can still load modifier classes.
		/// </summary>
		internal async Task<IResult> ReadItemModifierClassesAsync(HttpRequest request, string organizationId, string storeId, FirebirdModifierService service)
		{
			IResult? denied = await RequireStorePermissionAsync(request, organizationId, storeId, "inventory.items");
			if (denied is not null)
			{
				return denied;
			}
			IResult? unavailable = await RequireActivationAsync();
			if (unavailable is not null)
			{
				return unavailable;
			}
			IReadOnlyList<FirebirdModifierClass> classes = await service.ReadClassesAsync(organizationId, storeId, request.HttpContext.RequestAborted);
			return Results.Ok(classes);
		}
	}
}
