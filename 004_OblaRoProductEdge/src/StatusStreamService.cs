namespace OblaRo.ProductEdge;

/// <summary>
/// The live status stream and the HUD display it feeds; P5 registers them, and no route or
/// service publishes to them yet.
/// </summary>
public sealed class StatusStreamService;

public interface IEdgeStatusPublisher;

public sealed class StatusStreamPublisher(StatusStreamService stream) : IEdgeStatusPublisher
{
    public StatusStreamService Stream { get; } = stream;
}

public sealed class NovelViziHudController;
