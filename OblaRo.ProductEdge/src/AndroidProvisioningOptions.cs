/*
 * Init-only settings: an enable flag, a database path, and a grant lifetime in minutes that
 * defaults to 10.
 */
namespace OblaRo.ProductEdge;

public sealed class AndroidProvisioningOptions
{
	public bool Enabled { get; init; }
	public string DatabasePath { get; init; } = "";
	public int GrantLifetimeMinutes { get; init; } = 10;
}
