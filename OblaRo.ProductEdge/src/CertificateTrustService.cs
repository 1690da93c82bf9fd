using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Microsoft.AspNetCore.DataProtection;
using Microsoft.Extensions.Options;

namespace OblaRo.ProductEdge;

/// <summary>
/// The edge's own local root certificate, which LAN devices install to trust the edge. It is made
/// once (self-signed, a certificate authority) and kept in the data folder; its private key is kept
/// protected with the Product Edge data protection key, as the Firebird passwords are.
/// </summary>
public sealed class CertificateTrustService(IDataProtectionProvider protectionProvider, IOptions<EdgeOptions> options)
{
    public const string RootCertificateRoute = "/trust/root-certificate";

    private static readonly object Gate = new();
    /// <summary>
    /// Changing this purpose string makes the stored private key unreadable.
    /// </summary>
    private readonly IDataProtector _protector = protectionProvider.CreateProtector("OblaRo.ProductEdge.LocalRootCertificate.v1");
    private readonly string _directory = Path.Combine(options.Value.DataDirectory, "protected", "certificates");

    public ProductEdgeInternalCertificateMaterial ReadRootCertificateForDerDownload()
    {
        var path = Path.Combine(_directory, "local-root.cer");
        lock (Gate)
        {
            if (!File.Exists(path))
                Create(path);
            return new(File.ReadAllBytes(path));
        }
    }

    private void Create(string path)
    {
        using var key = RSA.Create(2048);
        var request = new CertificateRequest("CN=OblaRo Product Edge Local Root, O=OblaRo", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        request.CertificateExtensions.Add(new X509BasicConstraintsExtension(true, false, 0, true));
        request.CertificateExtensions.Add(new X509KeyUsageExtension(X509KeyUsageFlags.KeyCertSign | X509KeyUsageFlags.CrlSign, true));
        request.CertificateExtensions.Add(new X509SubjectKeyIdentifierExtension(request.PublicKey, false));
        using var certificate = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(10));
        Directory.CreateDirectory(_directory);
        // The key is written first, so a certificate on disk always has its key beside it.
        File.WriteAllBytes(Path.Combine(_directory, "local-root.key"), _protector.Protect(key.ExportPkcs8PrivateKey()));
        File.WriteAllBytes(path, certificate.Export(X509ContentType.Cert));
    }
}

/// <summary>
/// A certificate of the edge's own, as DER bytes.
/// </summary>
public sealed record ProductEdgeInternalCertificateMaterial(byte[] CertificateDer);
