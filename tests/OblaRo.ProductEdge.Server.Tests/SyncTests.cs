extern alias cloud;
using System.Net.Http.Json;
using System.Text.Json.Nodes;
using cloud::OblaRo.CloudStandIn;
using Microsoft.Extensions.DependencyInjection;

namespace OblaRo.ProductEdge.Server.Tests;

// P5-23 to P5-25: the cloud link read from PELRAVEL.DAT, the replica workers mirroring the POS
// tables, and the cloud sync pushing their changes to the stand-in's sync function.
[Collection(nameof(ServerFixture))]
public sealed class SyncTests(ServerFixture server)
{
    [Fact]
    public async Task A_POS_section_edit_is_mirrored_and_pushed_to_the_cloud_with_the_token_from_PELRAVEL_DAT()
    {
        var name = "P5 " + Guid.NewGuid().ToString("N")[..8];
        await ServerFixture.ExecuteAsync("UPDATE OR INSERT INTO SECTION (ID, DESCRIP, DPTO) VALUES (9501, @name, 1) MATCHING (ID)", ("name", name));
        var cloud = server.Cloud.Services.GetRequiredService<CloudState>();
        JsonObject? pushed = null;
        for (var attempt = 0; attempt < 180 && pushed is null; attempt++)
        {
            await Task.Delay(500);
            lock (cloud.Gate)
                pushed = cloud.Changes.GetValueOrDefault(server.Store)?.Select(change => (JsonObject)change["op"]!)
                    .LastOrDefault(op => ((string?)op["payloadJson"])?.Contains(name) == true);
        }
        Assert.NotNull(pushed);
        // The worker records its success once the cloud has answered the push.
        JsonObject? status = null;
        for (var attempt = 0; attempt < 40 && status?["lastSuccessUtc"] is null; attempt++)
        {
            if (attempt > 0) await Task.Delay(250);
            status = await server.Client.GetFromJsonAsync<JsonObject>("/status");
        }
        Assert.NotNull(status!["lastSuccessUtc"]);
    }
}
