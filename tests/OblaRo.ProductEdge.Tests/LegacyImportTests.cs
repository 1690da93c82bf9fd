using System.Text;
using Microsoft.AspNetCore.DataProtection;
using Microsoft.Extensions.Options;

namespace OblaRo.ProductEdge.Tests;

/// <summary>
/// A store server set up as the first-run setup does it: a PELRAVEL.DAT naming the test Firebird
/// databases, completed through LocalFirebirdServerSetupService (profile, PELRAVEL.DAT location,
/// primary node).
/// </summary>
internal sealed record LegacyServer(IOptions<EdgeOptions> Options, EdgeDatabase Database, FirebirdConnectionProfileStore Profiles,
    string Org, string Store, string PelravelDat)
{
    internal static readonly IDataProtectionProvider Protection = new EphemeralDataProtectionProvider();

    internal static string Server(string file) => "127.0.0.1/3050:" + Path.Combine(TestStore.FirebirdDirectory, file);

    internal static async Task<LegacyServer> SetUpAsync()
    {
        var options = TestStore.Options();
        var database = new EdgeDatabase(options);
        await database.InitializeAsync();
        var dat = Path.Combine(options.Value.DataDirectory, "PELRAVEL.DAT");
        await File.WriteAllTextAsync(dat, $"DB={Server("POS.FDB")}\nDBSALE={Server("DATASALE.FDB")}\nLOGSERVER={Server("LOGSERVER.FDB")}\nSTATION=1\n");
        var resolver = new LegacyFirebirdPathResolver();
        var profiles = new FirebirdConnectionProfileStore(Protection, resolver, options);
        var result = await new LocalFirebirdServerSetupService(database, resolver, profiles, new FirebirdEmployeeGateway()).CompleteAsync(
            new("TestServer", dat, new("server", Path.Combine(TestStore.FirebirdDirectory, "POS.FDB"), "127.0.0.1", 3050, "SYSDBA", "masterkey", "UTF8")));
        return new(options, database, profiles, result.Node.OrganizationId!, result.Node.StoreId!, dat);
    }
}

public class LegacyImportTests
{
    [Fact]
    public async Task Employee_signs_in_by_access_code_and_a_wrong_code_is_refused()
    {
        await TestStore.ExecuteAsync("UPDATE OR INSERT INTO EMPLOYEE (ID,DESCRIP,PASSWORD,BACKOFFICE,INV00) VALUES (96701,'Ana Test','967012',1,1) MATCHING (ID)");
        await TestStore.ExecuteAsync("UPDATE OR INSERT INTO EMPLOYEE (ID,DESCRIP,PASSWORD,BACKOFFICE) VALUES (96702,'Cashier','967014',0) MATCHING (ID)");
        var server = await LegacyServer.SetUpAsync();
        var auth = new FirebirdEmployeeAuthenticationService(server.Database, server.Profiles, new FirebirdEmployeeGateway());

        var session = await auth.AuthenticateAsync(new(" 967012 "));

        Assert.NotNull(session);
        Assert.Equal("96701", (await server.Database.ValidateLocalSessionAsync(session.AccessToken))?.EmployeeId);
        Assert.Contains("inventory.items", session.Permissions);
        Assert.Null(await auth.AuthenticateAsync(new("967013")));
        // A cashier without Back Office access gets no session.
        await Assert.ThrowsAsync<InvalidOperationException>(() => auth.AuthenticateAsync(new("967014")));
        await Assert.ThrowsAsync<InvalidOperationException>(() => auth.AuthenticateAsync(new("96x")));
    }
}
