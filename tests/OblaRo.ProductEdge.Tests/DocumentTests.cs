/*
 * Tests FirebirdStockDocumentService and FirebirdCustomerService against the test POS database,
 * with no host in between. Each test first calls ProfileAsync, which saves a Firebird profile
 * under a fixed organization and store and writes the PELRAVEL.DAT and its path file into the data
 * folder. The tests then build the service from the returned profiles and options. Every save
 * returns a checksum, and a later save or delete must present the current one. The stock test
 * checks ITEMS_BAL before and after, so its saves, edits and deletes must net back to the starting
 * balance.
 */
using FirebirdSql.Data.FirebirdClient;
using Microsoft.AspNetCore.DataProtection;
using Microsoft.Extensions.Options;

namespace OblaRo.ProductEdge.Tests;

/// <summary>
/// Stock documents and customers saved through their services against the test POS.FDB; keys 9401+.
/// </summary>
public sealed class DocumentTests
{
    /// <summary>
    /// ProfileAsync saves the profile under these keys and returns them, so the services find it
    /// when called with the same pair.
    /// </summary>
    private const string Organization = "6f2d1c9a-4b1e-4e51-9a40-000000009401";
    private const string Store = "6f2d1c9a-4b1e-4e51-9a40-000000009402";

    /// <summary>The Firebird profile saved through its store, and a PELRAVEL.DAT naming the test databases.</summary>
    internal static async Task<(FirebirdConnectionProfileStore Profiles, IOptions<EdgeOptions> Options, string Organization, string Store)> ProfileAsync()
    {
        var options = TestStore.Options();
        var folder = options.Value.DataDirectory;
        // The profile store's data-protection keys sit in a keys folder under the same data
        // directory as the other files written here.
        var profiles = new FirebirdConnectionProfileStore(
            DataProtectionProvider.Create(new DirectoryInfo(Path.Combine(folder, "keys"))), new LegacyFirebirdPathResolver(), options);
        await profiles.SaveAsync(Organization, Store, new FirebirdConnectionProfileWrite(
            "server", TestStore.MainDatabase, "127.0.0.1", 3050, "SYSDBA", "masterkey", "UTF8"));
        var pelravel = Path.Combine(folder, "PELRAVEL.DAT");
        // The file holds only the DB line, naming the test's main database on the local server.
        await File.WriteAllTextAsync(pelravel, $"DB=127.0.0.1:{TestStore.MainDatabase}\n");
        // The PELRAVEL.DAT location the store keeps beside the profile (its setter is internal).
        await File.WriteAllTextAsync(Path.Combine(folder, "protected", "firebird", "pelravel-dat.path"), pelravel);
        return (profiles, options, Organization, Store);
    }

    private static async Task<decimal> BalanceAsync()
    {
        await using var connection = new FbConnection(TestStore.ConnectionString());
        await connection.OpenAsync();
        // A missing balance row or a NULL balance counts as 0, so a first run starts from zero.
        var value = await new FbCommand("SELECT BALANCE FROM ITEMS_BAL WHERE ID=9401", connection).ExecuteScalarAsync();
        return value is null or DBNull ? 0 : Convert.ToDecimal(value);
    }

    /// <summary>
    /// The direction gives the sign of the stock movement: +1 for receiving and -1 for return.
    /// </summary>
    [Theory]
    [InlineData("receiving", 1)]
    [InlineData("return", -1)]
    public async Task StockDocumentSavedReadBackMovesStockAndRefusesStaleChecksum(string kind, int direction)
    {
        // UPDATE OR INSERT ... MATCHING (ID) lets reruns on the same database update the 9401 rows
        // instead of failing on a duplicate key.
        await TestStore.ExecuteAsync("UPDATE OR INSERT INTO VENDOR (ID,DESCRIP,TYPE_VENDOR,STATUS,TERMS,ID_INTERFACE,CREDITLIMIT) VALUES (9401,'T4 VENDOR',1,1,1,0,0) MATCHING (ID)");
        await TestStore.ExecuteAsync("UPDATE OR INSERT INTO ITEMS (ID,BARCODE,DESCRIP,COST,PRICE1,VPRICE1,CASEQTY) VALUES (9401,'940100000001','T4 ITEM',0.5,1,1,12) MATCHING (ID)");
        var (profiles, options, organization, store) = await ProfileAsync();
        var service = new FirebirdStockDocumentService(profiles, options);
        var before = await BalanceAsync();

        FirebirdStockDocument Document(string invoice, int quantity) => new()
        {
            VendorId = 9401, Vendor = "t4 vendor", Date = new DateOnly(2094, 4, 1), Invoice = invoice,
            Lines = [new() { ItemId = 9401, Barcode = "940100000001", Description = "T4 ITEM", Quantity = quantity, UnitFactor = 12, UnitCost = 0.5m, PriceEach = 1 }]
        };
        var saved = await service.SaveAsync(organization, store, kind, Document("t4-1", 3));
        // 3 cases of 12 move 36 eaches; the case cost total is 3 * 12 * 0.50.
        Assert.Equal(before + direction * 36, await BalanceAsync());
        var read = await service.ReadOneAsync(organization, store, kind, saved.DocumentNumber!.Value);
        Assert.Equal(saved.Checksum, read.Checksum);
        // The invoice comes back upper-cased, as "t4-1" becomes "T4-1". The cost total is 3 * 12 *
        // 0.5 = 18, and the received quantity is counted in eaches.
        Assert.Equal(("T4-1", 18m, 36m), (read.Invoice, read.CostTotal, read.Lines.Single().ReceivedQuantity));

        // Another document moving the same item leaves this one's checksum current. An edit on the
        // current checksum reverses the old lines before applying the new ones.
        var other = await service.SaveAsync(organization, store, kind, Document("t4-3", 1));
        // The edit drops to 2 cases, which is 24 eaches. With the 12 eaches of "t4-3", the total
        // is again 36, which is what the next line checks.
        var edited = await service.SaveAsync(organization, store, kind,
            read with { Invoice = "t4-2", ExpectedChecksum = read.Checksum, Lines = [read.Lines[0] with { Quantity = 2 }] });
        Assert.Equal(before + direction * 36, await BalanceAsync());
        Assert.NotEqual(read.Checksum, edited.Checksum);

        // After the edit, read.Checksum is out of date, so both the save and the delete that use
        // it are refused. The following read shows the edit still in place.
        var stale = await Assert.ThrowsAsync<InvalidOperationException>(() =>
            service.SaveAsync(organization, store, kind, read with { ExpectedChecksum = read.Checksum }));
        Assert.Contains("changed in Firebird", stale.Message);
        await Assert.ThrowsAsync<InvalidOperationException>(() =>
            service.DeleteAsync(organization, store, kind, read.DocumentNumber!.Value, new(read.Checksum)));
        Assert.Equal("T4-2", (await service.ReadOneAsync(organization, store, kind, read.DocumentNumber!.Value)).Invoice);

        await service.DeleteAsync(organization, store, kind, edited.DocumentNumber!.Value, new(edited.Checksum));
        await service.DeleteAsync(organization, store, kind, other.DocumentNumber!.Value, new(other.Checksum));
        // Deleting both documents with their current checksums reverses all their lines.
        Assert.Equal(before, await BalanceAsync());
    }

    [Fact]
    public async Task CustomerSavedThenRefusedOnStaleChecksum()
    {
        var (profiles, options, organization, store) = await ProfileAsync();
        var service = new FirebirdCustomerService(profiles, options);
        // The description contains quotes and the telephone number contains punctuation. The next
        // line shows both are normalized.
        var created = await service.SaveAsync(organization, store, new FirebirdCustomerDocument
        {
            Description = "T4 \"Customer\"", Telephone = "(555) 123-4567", CustomerType = 1, Status = 1, Terms = 1, LineCredit = 250
        });
        // The quotes are gone and the text is upper-cased, and the telephone keeps only its
        // digits.
        Assert.Equal(("T4 CUSTOMER", "5551234567"), (created.Description, created.Telephone));
        Assert.Contains(await service.ReadAsync(organization, store, created.Id.ToString()), customer => customer.Checksum == created.Checksum);

        // City is upper-cased on save as well.
        var updated = await service.SaveAsync(organization, store, created with { City = "miami", ExpectedChecksum = created.Checksum });
        Assert.Equal("MIAMI", updated.City);
        // After the update, created.Checksum is out of date.
        var stale = await Assert.ThrowsAsync<InvalidOperationException>(() =>
            service.SaveAsync(organization, store, created with { City = "tampa", ExpectedChecksum = created.Checksum }));
        Assert.Contains("CUSTOMER record changed", stale.Message);
        await Assert.ThrowsAsync<InvalidOperationException>(() =>
            service.DeleteAsync(organization, store, created.Id!.Value, new(created.Checksum)));

        await service.DeleteAsync(organization, store, updated.Id!.Value, new(updated.Checksum));
        // Reading by the deleted id no longer returns that customer.
        Assert.DoesNotContain(await service.ReadAsync(organization, store, created.Id.ToString()), customer => customer.Id == created.Id);
    }
}
