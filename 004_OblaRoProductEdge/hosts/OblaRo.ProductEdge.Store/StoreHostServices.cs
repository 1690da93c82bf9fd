namespace OblaRo.ProductEdge;

// The store host registers these services, but nothing in the project calls a member of them or
// says what they do beyond their names: they hold no members. WanUpdateService and
// PosAccountingOutboxService start and stop with the host; nothing tells what they would send.

public sealed class FirebirdStoreMetadataService;

public sealed class FirebirdChecksumReadinessProbe;

public sealed class ProductEdgeAuditTrailService;

public sealed class FirebirdAdministrationCredentialService;

public sealed class FirebirdProductEditorService;

public sealed class WanConfigurationStore;

public sealed class WanUpdateService : IHostedService
{
    public Task StartAsync(CancellationToken cancellationToken) => Task.CompletedTask;

    public Task StopAsync(CancellationToken cancellationToken) => Task.CompletedTask;
}

public sealed class PosAccountingOutboxService : IHostedService
{
    public Task StartAsync(CancellationToken cancellationToken) => Task.CompletedTask;

    public Task StopAsync(CancellationToken cancellationToken) => Task.CompletedTask;
}
