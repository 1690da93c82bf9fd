/*
 * Tests Android enrolment against a real provisioning source. Each test sets up a legacy server
 * with a fresh SQLite provisioning store built from the shipped schema, then approves an enrolment
 * for station 96740. It then redeems, reads or revokes that enrolment while a settable clock
 * decides whether the ten-minute grant has lapsed. Refusals are compared by their
 * AndroidProvisioningException code.
 */
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.DependencyInjection;

namespace OblaRo.ProductEdge.Tests;

public class AndroidProvisioningTests
{
    /// <summary>
    /// A clock the service reads, so tests can move Now forward to pass the grant's expiry without
    /// waiting.
    /// </summary>
    private sealed class Clock : TimeProvider
    {
        internal DateTimeOffset Now = DateTimeOffset.UtcNow;
        public override DateTimeOffset GetUtcNow() => Now;
    }

    /// <summary>
    /// The device certificate as 64 lower-case hex digits; redeeming with its upper-case form
    /// succeeds, so the match ignores case.
    /// </summary>
    private const string Certificate = "ab12ab12ab12ab12ab12ab12ab12ab12ab12ab12ab12ab12ab12ab12ab12ab12";

    /// <summary>The provisioning store the installer lays down, and the service on the real source.</summary>
    private static async Task<(AndroidDeviceProvisioning Service, AndroidProvisioningActor Actor, Guid Org, Guid Store)> ProvisioningAsync(Clock clock)
    {
        // Station 96740 is the station every Approval names.
        await TestStore.ExecuteAsync("UPDATE OR INSERT INTO STATION (ID,PRICEDEF) VALUES (96740,1) MATCHING (ID)");
        var server = await LegacyServer.SetUpAsync();
        var path = Path.Combine(server.Options.Value.DataDirectory, "android-provisioning.db");
        await using (var db = new SqliteConnection("Data Source=" + path))
        {
            await db.OpenAsync();
            var schema = db.CreateCommand();
            schema.CommandText = File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "android-provisioning.sql"));
            await schema.ExecuteNonQueryAsync();
        }
        // Drops pooled connections so the schema step's connection no longer holds the database
        // file before the service opens it.
        SqliteConnection.ClearAllPools();
        var source = ActivatorUtilities.CreateInstance<AndroidProvisioningSource>(server.Services,
            new FirebirdStationService(server.Profiles), new FirebirdPaymentServerService(server.Profiles));
        var service = new AndroidDeviceProvisioning(new() { Enabled = true, DatabasePath = path }, LegacyServer.Protection, source, clock);
        var org = Guid.Parse(server.Org);
        var store = Guid.Parse(server.Store);
        return (service, new("admin-96740", org, store, false), org, store);
    }

    private static AndroidEnrollmentApproval Approval(Guid org, Guid store) => new(Guid.NewGuid(), Guid.NewGuid(), org, store, 96740, null,
        Certificate, "generate_new_android_pelravel", new string('c', 64), true, "pos-server.lan");

    private static async Task<string> RefusedAsync(Func<Task> action) => (await Assert.ThrowsAsync<AndroidProvisioningException>(action)).Code;

    [Fact]
    public async Task Enrolment_grant_is_issued_used_once_and_revoked()
    {
        var clock = new Clock();
        var (service, actor, org, store) = await ProvisioningAsync(clock);
        var approval = Approval(org, store);

        var receipt = await service.ApproveAsync(actor, approval, default);

        // Approving at Now sets expiry to Now plus 10 minutes, compared in whole milliseconds.
        Assert.Equal(("approved", clock.Now.AddMinutes(10).ToUnixTimeMilliseconds()), (receipt.State, receipt.ExpiresUtc.ToUnixTimeMilliseconds()));
        // Before redemption no configuration is handed out, and a wrong certificate (64 zeros) is
        // refused without using up the grant.
        Assert.Equal("device_not_enrolled", await RefusedAsync(() => service.ConfigurationAsync(approval.EnrollmentId, Certificate, default)));
        Assert.Equal("device_not_authorized", await RefusedAsync(() => service.RedeemAsync(approval.EnrollmentId, new string('0', 64), default)));
        var native = await service.RedeemAsync(approval.EnrollmentId, Certificate.ToUpperInvariant(), default);
        // Loopback destinations are handed out under the host the administrator approved.
        Assert.Equal(("pos-server.lan", 96740), (native.Configuration.SalesDatabase.Host, native.Configuration.StationId));
        Assert.EndsWith("DATASALE.FDB", native.Configuration.SalesDatabase.Database);
        // After redemption the same certificate reads the configuration again, with the same
        // approval time.
        Assert.Equal(native.ApprovedUtc, (await service.ConfigurationAsync(approval.EnrollmentId, Certificate, default)).ApprovedUtc);

        // Revoking by device id stops configuration reads and any new approval of this enrolment.
        await service.RevokeAsync(actor, approval.DeviceId, new(org, store, true), default);

        Assert.Equal("device_not_authorized", await RefusedAsync(() => service.ConfigurationAsync(approval.EnrollmentId, Certificate, default)));
        Assert.Equal("enrollment_not_active", await RefusedAsync(() => service.ApproveAsync(actor, approval, default)));
    }

    [Fact]
    public async Task Enrolment_grant_lapses_when_not_redeemed_in_time()
    {
        var clock = new Clock();
        var (service, actor, org, store) = await ProvisioningAsync(clock);
        var approval = Approval(org, store);
        await service.ApproveAsync(actor, approval, default);

        // One minute past the ten-minute grant.
        clock.Now = clock.Now.AddMinutes(11);

        Assert.Equal("enrollment_expired", await RefusedAsync(() => service.RedeemAsync(approval.EnrollmentId, Certificate, default)));
        // Once lapsed, a second redeem is refused as not authorized rather than as expired.
        Assert.Equal("device_not_authorized", await RefusedAsync(() => service.RedeemAsync(approval.EnrollmentId, Certificate, default)));
    }
}
