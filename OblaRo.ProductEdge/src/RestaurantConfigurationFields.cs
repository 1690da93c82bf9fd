namespace OblaRo.ProductEdge;

/// <summary>
/// SETUP and STATION columns owned by the restaurant configuration and QR stores
/// (FirebirdRestaurantConfigurationStore, FirebirdRestaurantQrStore). Generic store setup and the
/// log-server copies of SETUP and STATION rows leave them out; those stores publish them
/// themselves.
/// </summary>
public static class RestaurantConfigurationFields
{
    private static readonly HashSet<string> Columns = new(StringComparer.OrdinalIgnoreCase)
    {
        "SETUP.RESTCFG_REV", "SETUP.RESTCFG_DOC", "SETUP.RESTCFG_HASH", "SETUP.RESTCFG_OP", "SETUP.RESTCFG_LOGREV",
        "STATION.RESTCFG_BASELINE_ID", "STATION.RESTCFG_APPLIED_REV", "STATION.RESTCFG_APPLIED_HASH",
        "STATION.QR_ENABLED", "STATION.QR_STORE", "STATION.QR_DEVICE", "STATION.QR_REV", "STATION.QR_OPERATION",
        "STATION.QR_ENV", "STATION.QR_REQUEST_HEX", "STATION.QR_ENVELOPE_HEX", "STATION.QR_PAYLOAD_HASH",
        "STATION.QR_LOGREV", "STATION.QR_APPLIED_REV", "STATION.QR_APPLIED_HASH",
    };

    public static bool Dedicated(string table, string name) => Columns.Contains(table + "." + name.Trim());
}
