extern alias cloud;
using System.Net.Http.Json;
using System.Text.Json.Nodes;
using cloud::OblaRo.CloudStandIn;
using Microsoft.Extensions.DependencyInjection;

namespace OblaRo.ProductEdge.Server.Tests;

// The cloud link read from PELRAVEL.DAT, the replica workers mirroring the POS
// tables, and the cloud sync pushing their changes to the stand-in's sync function.
[Collection(nameof(ServerFixture))]
public sealed class SyncTests(ServerFixture server)
{
    [Fact]
    public async Task A_POS_section_edit_is_mirrored_and_pushed_to_the_cloud_with_the_token_from_PELRAVEL_DAT()
    {
        var name = "P5 " + Guid.NewGuid().ToString("N")[..8];
        await ServerFixture.ExecuteAsync("UPDATE OR INSERT INTO SECTION (ID, DESCRIP, DPTO) VALUES (9501, @name, 1) MATCHING (ID)", ("name", name));
        Assert.NotNull(await PushedAsync("sections", name));
        // The worker records its success once the cloud has answered the push.
        JsonObject? status = null;
        for (var attempt = 0; attempt < 40 && status?["lastSuccessUtc"] is null; attempt++)
        {
            if (attempt > 0) await Task.Delay(250);
            status = await server.Client.GetFromJsonAsync<JsonObject>("/status");
        }
        Assert.NotNull(status!["lastSuccessUtc"]);
    }

    // Each mirrored table's row carries a fresh mark: a name, or for the day discount its percent.
    // The archivable tables end with DELETED, which setup's archive support adds.
    [Theory]
    [InlineData("groups", "FAMILY VALUES (9502, @mark, 0)")]
    [InlineData("categories", "CATEGORY VALUES (9503, @mark, 0)")]
    [InlineData("divisions", "SELECTION VALUES (9504, @mark, 0)")]
    [InlineData("vendors", "VENDOR VALUES (9505, @mark, '1 MAIN ST', 'MIAMI', 'FL', '33101', 'USA', '3055550100', '3055550101', 'ANA', '3055550102', '2024-01-02', 1, 1, 2, 'A9505', 0, 'P5@VENDOR.TEST', 500, 0)")]
    [InlineData("tax_rates", "TAXTABLE VALUES (1, 'State', 8.25, 'City', 1, 'Tax 3', 0, 'Tax 4', 0, @mark, 0)")]
    [InlineData("mix_matches", "MIXMATCH VALUES (9507, 3, 2, 2.5, '2024-01-01', '2030-12-31', 1, 0, 0, @mark, 0.5, 10)")]
    [InlineData("department_discounts", "DISCBYDAY VALUES (9508, 2, @mark, '08:00:00', '12:00:00')")]
    [InlineData("tare_weights", "TWEIGHT VALUES (9509, @mark, 0.25)")]
    [InlineData("container_deposits", "CONTDEP VALUES (9510, @mark, 0.1, 1)")]
    public async Task A_POS_edit_of_each_mirrored_table_reaches_the_cloud(string entity, string row)
    {
        object mark = entity == "department_discounts" ? Random.Shared.Next(10, 99) + 0.5m : "P5 " + Guid.NewGuid().ToString("N")[..8].ToUpperInvariant();
        await ServerFixture.ExecuteAsync("UPDATE OR INSERT INTO " + row, ("mark", mark));
        Assert.NotNull(await PushedAsync(entity, Convert.ToString(mark, System.Globalization.CultureInfo.InvariantCulture)!));
    }

    private async Task<JsonObject?> PushedAsync(string entity, string mark)
    {
        var cloud = server.Cloud.Services.GetRequiredService<CloudState>();
        JsonObject? pushed = null;
        for (var attempt = 0; attempt < 180 && pushed is null; attempt++)
        {
            await Task.Delay(500);
            lock (cloud.Gate)
                pushed = cloud.Changes.GetValueOrDefault(server.Store)?.Select(change => (JsonObject)change["op"]!)
                    .LastOrDefault(op => (string?)op["entity"] == entity && ((string?)op["payloadJson"])?.Contains(mark) == true);
        }
        return pushed;
    }
}
