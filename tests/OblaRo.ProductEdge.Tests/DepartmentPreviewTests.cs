/*
 * Checks the department preview against the Firebird store. A seeded DPTO row is read into the
 * preview, and a local rename is saved as a replica record. A second refresh then pushes that name
 * into DPTO and keeps the other fields read earlier. DescriptionAsync reads DESCRIP straight from
 * Firebird, so the write is checked apart from the service's own answer.
 */
using FirebirdSql.Data.FirebirdClient;

namespace OblaRo.ProductEdge.Tests;

public class DepartmentPreviewTests
{
    private static async Task<object?> DescriptionAsync(int id)
    {
        await using var db = new FbConnection(TestStore.ConnectionString());
        await db.OpenAsync();
        // The id is an int, so it goes into the SQL text as digits; ExecuteScalarAsync gives the
        // first column of the first row, or null when no row has that ID.
        return await new FbCommand("SELECT DESCRIP FROM DPTO WHERE ID=" + id, db).ExecuteScalarAsync();
    }

    [Fact]
    public async Task Department_preview_is_refreshed_and_a_local_edit_written_back()
    {
        // UPDATE OR INSERT with MATCHING (ID) lets the test rerun on the same database: the row is
        // reset to these values instead of duplicated.
        await TestStore.ExecuteAsync("""
            UPDATE OR INSERT INTO DPTO (ID,DESCRIP,FOODSTAMP,WIC,TAX_TABLE,TAX1,TAX2,TAX3,TAX4,TAX5,AGECHECK,POS,PICTURE,VIEWPOS,KITCHEN1,KITCHEN2)
            VALUES (96750,'T67 BAKERY',1,0,1,0,0,0,0,0,0,3,'',1,0,0) MATCHING (ID)
            """);
        var server = await LegacyServer.SetUpAsync();
        var preview = server.Get<FirebirdDepartmentPreviewService>();

        var read = await preview.RefreshAsync(server.Org, server.Store, false);

        var bakery = Assert.Single(read.Departments, d => d.SourceKey == "96750");
        Assert.Equal(("T67 BAKERY", true, 3), (bakery.Name, bakery.FoodStamp, bakery.Pos));
        // A local rename keeps the other fields from the preview and is written back on the next refresh.
        await server.Database.SaveReplicaRecordAsync(new(server.Org, server.Store, "departments", "upsert", bakery.Id, """{"code":"96750","name":"T67 PASTRY"}"""));

        var written = await preview.RefreshAsync(server.Org, server.Store, true);

        // WrittenBack counts the one local change pushed to DPTO.
        Assert.Equal(1, written.WrittenBack);
        Assert.Equal("T67 PASTRY", await DescriptionAsync(96750));
        Assert.Equal(("T67 PASTRY", true, 3), written.Departments.Where(d => d.SourceKey == "96750").Select(d => (d.Name, d.FoodStamp, d.Pos)).Single());
    }
}
