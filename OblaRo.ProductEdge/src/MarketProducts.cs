/*
 * Immutable positional records hold a market connection's status, its products and its
 * departments; they carry only data, and the JsonIgnore attributes on MarketProduct are the only
 * serialization rules declared here.
 */
using System;
using System.Text.Json.Serialization;
namespace OblaRo.ProductEdge;public sealed record GalaxyMarketView(bool Configured,bool Enabled,string CompanyId,string CompanyName,int PriceLevel,int PendingBatches,int IgnoredBatches,string LastCode,DateTimeOffset? LastSuccess,string Endpoint,string CompanyAddress,string CredentialState,string ConfigurationCode,bool ConnectionVerified,DateTimeOffset? LastVerifiedAt);
/// <summary>
/// With System.Text.Json, ModifierGroups and Taxable are left out of the output when they are null.
/// </summary>
public sealed record MarketProduct(string Id,string Sku,string Name,string DepartmentId,string Unit,int PriceCents,int? SpecialPriceCents,string SpecialStartsAt,string SpecialEndsAt,bool Active,string ImageUrl=null,[property:JsonIgnore(Condition=JsonIgnoreCondition.WhenWritingNull)]MarketModifierGroup[] ModifierGroups=null,[property:JsonIgnore(Condition=JsonIgnoreCondition.WhenWritingNull)]bool? Taxable=null,MarketPromotion Promotion=null,MarketTaxProfile TaxProfile=null);
/// <summary>
/// Record equality compares Id, Name and Active together, so two entries with the same Id but
/// different names are not equal.
/// </summary>
public sealed record MarketDepartment(string Id,string Name,bool Active);
