/*
 * Talks to a Supabase backend over HTTP for three jobs: resolving an organization administrator
 * from a user token, asking permission RPCs whether a user may act on a store, and exchanging the
 * sync outbox for remote changes through an edge function. Every request targets the configured
 * base URL with the publishable key as apikey; user-plane calls forward the caller's token as
 * bearer, while the sync call sends the publishable key as bearer plus a device-token header. In
 * identity and permission paths a 401 or 403 becomes null or false; other failures throw from
 * EnsureSuccessAsync.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.Extensions.Options;

namespace OblaRo.ProductEdge;

public sealed class SupabaseSyncClient(HttpClient httpClient, IOptions<EdgeOptions> options)
{
	/// <summary>
	/// Options are read once here; each method checks the settings it needs before building a
	/// request.
	/// </summary>
	private readonly EdgeOptions _options = options.Value;

	/// <summary>Validates a user-plane JWT independently and confirms that the token's current administrative membership
	/// matches the selected organization. The browser profile supplied with the token is never trusted.</summary>
	public async Task<CloudAccessPrincipal?> ResolveLocalAdministratorAsync(string? accessToken, string organizationId, CancellationToken cancellationToken)
	{
		// Missing configuration throws, keeping it distinct from the null that means an
		// unauthenticated or unauthorized caller.
		if (String.IsNullOrWhiteSpace(_options.SupabaseUrl) || String.IsNullOrWhiteSpace(_options.PublishableKey))
			throw new InvalidOperationException("Cloud identity bootstrap is not configured.");
		// A non-GUID organization id returns null before any request, so only GUID text reaches
		// the membership filter below.
		if (String.IsNullOrWhiteSpace(accessToken) || !Guid.TryParse(organizationId, out _)) return null;

		// The auth endpoint checks the token server-side and returns the user it belongs to; that
		// record, not any caller-supplied profile, supplies the id, email and names.
		using var userRequest = new HttpRequestMessage(HttpMethod.Get, _options.SupabaseUrl.TrimEnd('/') + "/auth/v1/user");
		userRequest.Headers.Add("apikey", _options.PublishableKey);
		userRequest.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
		using var userResponse = await httpClient.SendAsync(userRequest, cancellationToken);
		// A rejected token returns null; any other failed status throws through
		// EnsureSuccessAsync.
		if (userResponse.StatusCode is HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden) return null;
		await EnsureSuccessAsync(userResponse, cancellationToken);
		await using var userStream = await userResponse.Content.ReadAsStreamAsync(cancellationToken);
		using var user = await JsonDocument.ParseAsync(userStream, cancellationToken: cancellationToken);
		var root = user.RootElement;
		var principalId = root.TryGetProperty("id", out var rawId) ? rawId.GetString() : null;
		var email = root.TryGetProperty("email", out var rawEmail) ? rawEmail.GetString() : null;
		// Continuing requires both an id that parses as a GUID and a non-blank email.
		if (!Guid.TryParse(principalId, out _) || String.IsNullOrWhiteSpace(email)) return null;

		// Asks for at most one active membership row for this user and organization, with both
		// values URL-escaped; the caller's token goes along as bearer.
		var membershipUrl = $"{_options.SupabaseUrl.TrimEnd('/')}/rest/v1/organization_users" +
			$"?select=role&user_id=eq.{Uri.EscapeDataString(principalId)}&organization_id=eq.{Uri.EscapeDataString(organizationId)}&is_active=eq.true&limit=1";
		using var membershipRequest = new HttpRequestMessage(HttpMethod.Get, membershipUrl);
		membershipRequest.Headers.Add("apikey", _options.PublishableKey);
		membershipRequest.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
		using var membershipResponse = await httpClient.SendAsync(membershipRequest, cancellationToken);
		if (membershipResponse.StatusCode is HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden) return null;
		await EnsureSuccessAsync(membershipResponse, cancellationToken);
		await using var membershipStream = await membershipResponse.Content.ReadAsStreamAsync(cancellationToken);
		using var membership = await JsonDocument.ParseAsync(membershipStream, cancellationToken: cancellationToken);
		// A non-array body or an empty array leaves a default JsonElement whose kind is Undefined,
		// so role stays null and the method returns null.
		var firstMembership = membership.RootElement.ValueKind == JsonValueKind.Array
			? membership.RootElement.EnumerateArray().FirstOrDefault() : default;
		var role = firstMembership.ValueKind == JsonValueKind.Object && firstMembership.TryGetProperty("role", out var rawRole) ? rawRole.GetString() : null;
		// Only owner and organization_admin pass; the comparison is ordinal and case-sensitive, so
		// "Owner" is rejected.
		if (role != "owner" && role != "organization_admin") return null;

		// Names default to empty when metadata is absent, is not an object, or holds null strings.
		var first = "";
		var last = "";
		if (root.TryGetProperty("user_metadata", out var metadata) && metadata.ValueKind == JsonValueKind.Object)
		{
			if (metadata.TryGetProperty("first_name", out var rawFirst)) first = rawFirst.GetString() ?? "";
			if (metadata.TryGetProperty("last_name", out var rawLast)) last = rawLast.GetString() ?? "";
		}
		// Email is trimmed and lower-cased invariantly; role is one of the two values accepted
		// above.
		return new(principalId, email.Trim().ToLowerInvariant(), first, last, role);
	}

	/// <summary>Verifies store authority without a privileged database interface. PostgreSQL evaluates the submitted
	/// user-plane JWT inside the RLS-protected RPC, so bulk email access, single-user resets, and email correction share
	/// the same organization-member-with-explicit-store-permission authorization without granting table-level reads.</summary>
	public async Task<bool> CanManageStoreEmployeesAsync(string? accessToken, string organizationId, string storeId, CancellationToken cancellationToken)
	{
		if (String.IsNullOrWhiteSpace(_options.SupabaseUrl) || String.IsNullOrWhiteSpace(_options.PublishableKey))
			throw new InvalidOperationException("Supabase authorization is not configured.");
		// Without a token the answer is false and no request is sent.
		if (String.IsNullOrWhiteSpace(accessToken)) return false;

		using var request = new HttpRequestMessage(HttpMethod.Post,
			_options.SupabaseUrl.TrimEnd('/') + "/rest/v1/rpc/can_manage_store_employees");
		request.Headers.Add("apikey", _options.PublishableKey);
		request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
		// PostgREST binds RPC arguments by JSON key, so these property names must match the
		// function's parameter names.
		request.Content = JsonContent.Create(new { p_organization_id = organizationId, p_store_id = storeId });
		using var response = await httpClient.SendAsync(request, cancellationToken);
		if (response.StatusCode is HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden) return false;
		await EnsureSuccessAsync(response, cancellationToken);
		// The RPC body is read as a bare JSON boolean.
		return await response.Content.ReadFromJsonAsync<bool>(cancellationToken);
	}

	/// <summary>Checks an exact organization/store capability with the caller's user-plane JWT. The request always includes the PostgREST
	/// publishable key as <c>apikey</c> (Supabase's anonymous API gateway); the user's JWT remains in <c>Authorization</c> so RPC logic retains
	/// the effective role, organization, store, and security checks. This is only a convenience gate; write RPC re-evaluates authority.</summary>
	public async Task<bool> HasStorePermissionAsync(string? accessToken, string organizationId, string storeId, string permission, CancellationToken cancellationToken)
	{
		if (String.IsNullOrWhiteSpace(_options.SupabaseUrl) || String.IsNullOrWhiteSpace(_options.PublishableKey))
			throw new InvalidOperationException("Supabase authorization is not configured.");
		// Same flow as CanManageStoreEmployeesAsync, differing only in the RPC name and the added
		// permission argument.
		if (String.IsNullOrWhiteSpace(accessToken)) return false;
		using var request = new HttpRequestMessage(HttpMethod.Post,
			_options.SupabaseUrl.TrimEnd('/') + "/rest/v1/rpc/has_organization_user_permission");
		request.Headers.Add("apikey", _options.PublishableKey);
		request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
		request.Content = JsonContent.Create(new { p_organization_id = organizationId, p_store_id = storeId, p_permission = permission });
		using var response = await httpClient.SendAsync(request, cancellationToken);
		if (response.StatusCode is HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden) return false;
		await EnsureSuccessAsync(response, cancellationToken);
		return await response.Content.ReadFromJsonAsync<bool>(cancellationToken);
	}

	/// <summary>Sends the bounded outbox and acknowledgement bundle, then retrieves a bounded recovery window.
	/// The Supabase gateway's publishable key authenticates the edge function invocation; the separate device store token authorizes replica
	/// mutations. Only the raw device token is placed in a custom header; never also place it in Authorization.</summary>
	public async Task<SyncResponse> ExchangeAsync(IReadOnlyList<OutboxItem> operations, long afterRevision, int pullLimit, ReplicaReconciliationRequest? reconciliation, CancellationToken cancellationToken)
	{
		// Unlike the user-plane calls, this one also requires the device token.
		if (String.IsNullOrWhiteSpace(_options.SupabaseUrl) || String.IsNullOrWhiteSpace(_options.PublishableKey) || String.IsNullOrWhiteSpace(_options.DeviceToken))
			throw new InvalidOperationException("Supabase synchronization is not configured.");
		using var request = new HttpRequestMessage(HttpMethod.Post, _options.SupabaseUrl.TrimEnd('/') + "/functions/v1/" + _options.SyncFunction);
		request.Headers.Add("apikey", _options.PublishableKey);
		// The bearer is the publishable key, not a user token; the device token travels only in
		// its own header.
		request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", _options.PublishableKey);
		request.Headers.Add("X-OblaRo-Device-Token", _options.DeviceToken);
		// response_schema 4 must agree with the ContractVersion check below; entity_schemas maps
		// each replica entity name to its schema version with ordinal keys; the pull limit is
		// clamped to 1..500, so 0 becomes 1 and 1000 becomes 500.
		request.Content = JsonContent.Create(new
		{
			response_schema = 4,
			entity_schemas = ProductEdgeSyncContract.ReplicaEntities.ToDictionary(pair => pair.Key, pair => pair.Value.SchemaVersion, StringComparer.Ordinal),
			operations, after_revision = afterRevision, limit = Math.Clamp(pullLimit, 1, 500), reconciliation
		});
		using var response = await httpClient.SendAsync(request, cancellationToken);
		// There is no 401/403 special case here: every non-success status throws.
		await EnsureSuccessAsync(response, cancellationToken);
		var result = await response.Content.ReadFromJsonAsync<SyncResponse>(cancellationToken)
			?? throw new InvalidOperationException("Supabase returned an empty ACK response.");
		// Defend the edge against an older or newer peer whose row/form/action vocabulary is not known to this binary.
		if (result.ContractVersion != 4)
			throw new InvalidOperationException($"Remote sync contract v{result.ContractVersion} is incompatible with local contract v{4}.");
		// Rejects missing lists and a revision that moves backwards, such as afterRevision 120
		// with NextRevision 100; && binds tighter than ||, so the offset checks apply only when a
		// reconciliation block is present.
		if (result.Acknowledgements is null || result.Changes is null || result.Commands is null || result.NextRevision < afterRevision
			|| result.Reconciliation is not null && (result.Reconciliation.Offset < 0 || result.Reconciliation.NextOffset < result.Reconciliation.Offset || result.Reconciliation.Snapshots is null))
			throw new InvalidOperationException("Supabase returned an incomplete bidirectional synchronization response.");
		return result;
	}
	/// <summary>
	/// Turns a failed response into an HttpRequestException carrying the status code; if the JSON
	/// body has a message property, its trimmed text is appended.
	/// </summary>
	private static async Task EnsureSuccessAsync(HttpResponseMessage response, CancellationToken cancellationToken)
	{
		if (response.IsSuccessStatusCode) return;
		string? remoteMessage = null;
		try { remoteMessage = (await response.Content.ReadFromJsonAsync<RemoteError>(cancellationToken))?.Message; }
		catch (JsonException) { }
		var failure = $"{(int)response.StatusCode} ({response.ReasonPhrase ?? response.StatusCode.ToString()})";
		var detail = String.IsNullOrWhiteSpace(remoteMessage) ? "Remote synchronization failed: " + failure + "." : "Remote synchronization failed: " + failure + ". " + remoteMessage.Trim();
		throw new HttpRequestException(detail, null, response.StatusCode);
	}
	/// <summary>
	/// Shape of the error body; ReadFromJsonAsync uses web defaults, so a lower-case message
	/// property binds.
	/// </summary>
	private sealed record RemoteError(string Message);
}
