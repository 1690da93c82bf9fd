using System.Data.Common;
using Microsoft.Extensions.Options;

namespace OblaRo.ProductEdge;

/// <summary>
/// The POS coupons (COUPON): a code the register scans or types, a description and either an amount or a percent off.
/// </summary>
public sealed class FirebirdCouponService(FirebirdConnectionProfileStore profiles, IOptions<EdgeOptions> options)
{
    public async Task<FirebirdCouponListResult> ListAsync(string organizationId, string storeId, CancellationToken cancellationToken = default)
    {
        try { return new(true, await FirebirdPromotionTable.ListAsync(profiles, options.Value, organizationId, storeId, "COUPON", Read, cancellationToken), null); }
        catch (InvalidOperationException error) { return new(false, [], error.Message); }
    }

    /// <summary>
    /// Changes coupon id, or adds one where no id is given; a refused request answers Ready false with the reason.
    /// </summary>
    public async Task<FirebirdCouponSaveResult> SaveAsync(string organizationId, string storeId, int? id, FirebirdCouponRequest request, CancellationToken cancellationToken = default)
    {
        try
        {
            var values = FirebirdPromotionTable.Values(request.Description, request.Amount, request.Percent);
            values["CODE"] = FirebirdCustomerSql.Upper(request.Code, 20, "Coupon code") is { Length: > 0 } code ? code : throw new InvalidOperationException("Coupon code is required.");
            return new(true, await FirebirdPromotionTable.SaveAsync(profiles, options.Value, organizationId, storeId, "COUPON", id, values, Read, cancellationToken), null);
        }
        catch (InvalidOperationException error) { return new(false, null, error.Message); }
    }

    private static FirebirdCoupon Read(DbDataReader reader) => new(FirebirdCustomerSql.Integer(reader, "ID"), FirebirdCustomerSql.Text(reader, "CODE"),
        FirebirdCustomerSql.Text(reader, "DESCRIP"), FirebirdCustomerSql.Decimal(reader, "AMOUNT"), FirebirdCustomerSql.Decimal(reader, "PERCENT"));
}

public sealed record FirebirdCouponRequest(string Code, string Description, decimal Amount, decimal Percent);

public sealed record FirebirdCoupon(int Id, string Code, string Description, decimal Amount, decimal Percent);

public sealed record FirebirdCouponListResult(bool Ready, IReadOnlyList<FirebirdCoupon> Coupons, string? Message);

public sealed record FirebirdCouponSaveResult(bool Ready, FirebirdCoupon? Coupon, string? Message);
