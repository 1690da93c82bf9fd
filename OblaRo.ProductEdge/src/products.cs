/*
 * Declares immutable record types for item promotions and tax setup. A tax profile carries a
 * version, mode, rounding name, numbered tax component slots with integer rates, and separate
 * component sets for each modifier profile.
 */
using System;
using System.Collections.Concurrent;
using System.Data.Common;
using System.IO.Compression;
using System.Net.Http;
using System.Net.Http.Json;
using System.Net.NetworkInformation;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Channels;
using FirebirdSql.Data.FirebirdClient;
using ExcelDataReader;
using OblaRo.KitchenHub;
using OblaRo.PrinterDiscovery;
using Microsoft.AspNetCore;
using Microsoft.AspNetCore.DataProtection;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.AspNetCore.RateLimiting;
using Microsoft.AspNetCore.Server.Kestrel.Core;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting.WindowsServices;
using Microsoft.Win32;
using SkiaSharp;
using System.Threading.RateLimiting;

#pragma warning disable CA1416

namespace OblaRo.ProductEdge;

/// <summary>
/// Equality compares all eight positional values; Starts and Ends may be null.
/// </summary>
internal sealed record MarketSpecialPromotion(
    int ItemId,
    decimal Price,
    string? SplitPrice,
    DateTime? Starts,
    DateTime? Ends,
    decimal Limit,
    decimal Minimum,
    bool Loyalty);

/// <summary>
/// Code defaults to null when omitted, and LegacySpecial is optional alongside the required
/// Promotion.
/// </summary>
internal sealed record MarketPromotionResolution(MarketPromotion Promotion, MarketSimpleSpecial? LegacySpecial, string? Code = null);

public sealed record MarketTaxComponent(int Slot, string Name, int RateUnits, bool Enabled)
{
    /// <summary>
    /// True when the item is taxed by this slot; Percent is RateUnits back as a percent (82500 is 8.25).
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore] public bool Named => Enabled;
    /// <summary>
    /// Dividing by a decimal literal avoids integer truncation, so 82501 gives 8.2501.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore] public decimal Percent => RateUnits / 10000m;
}

public sealed record MarketModifierTaxProfile(string Id, MarketTaxComponent[] Components);

public sealed record MarketTaxProfile(int Version, string Mode, string Rounding, MarketTaxComponent[] Components, MarketModifierTaxProfile[] ModifierProfiles);

/// <summary>
/// Percent is a nullable decimal here, unlike the integer RateUnits on a component, so a source may
/// carry no rate.
/// </summary>
internal sealed record MarketTaxRateSource(int Slot, string Name, decimal? Percent);
