namespace OblaRo.ProductEdge.Setup;

/// <summary>
/// Complete installs everything; UpdateOnly replaces the application files of an existing complete
/// installation.
/// </summary>
internal enum InstallerPackageMode
{
    Complete,
    UpdateOnly
}
