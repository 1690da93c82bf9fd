namespace OblaRo.ProductEdge;

public sealed partial class EdgeDatabase
{
    /// <summary>
    /// The name this computer goes by while it runs; the setup routes keep it equal to the saved
    /// node configuration.
    /// </summary>
    public string WorkstationName { get; set; } = Environment.MachineName;
}
