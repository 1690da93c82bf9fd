/*
 * Declares data shapes for a report service: a mutable per-hour tally, an immutable record of one
 * eWIC transaction line, and the dashboard result. The dashboard bundles a date range, a
 * generation time, a source label, KPIs and breakdown lists. These types only hold values and
 * carry no logic.
 */
using System;
using System.Collections.Generic;
using System.IO.Compression;
using Microsoft.Data.Sqlite;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.DataProtection;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Hosting.WindowsServices;
using Microsoft.Extensions.Http;
using Microsoft.Extensions.Logging;
using System.Net.Http.Json;
using System.ComponentModel;
using System.Threading.Channels;
using System.Net.WebSockets;
using System.Security.Principal;
using ExcelDataReader;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Server.Kestrel.Core;
using Microsoft.AspNetCore.RateLimiting;
using Microsoft.Extensions.FileProviders;
using Microsoft.AspNetCore.Cors.Infrastructure;
using System.Threading.RateLimiting;
using SkiaSharp;

namespace OblaRo.ProductEdge;

public sealed partial class FirebirdManagerReportService
{
    private sealed partial record PaidOutSummary;
    /// <summary>
    /// Hour is fixed at construction, but Count, Tax and Total have public setters, so one bucket
    /// per hour can be created and its totals added to in place.
    /// </summary>
    private sealed class HourBucket
    {
        public HourBucket(int hour) => Hour = hour;
        public int Hour { get; }
        public int Count { get; set; }
        public decimal Tax { get; set; }
        public decimal Total { get; set; }
    }

    /// <summary>
    /// Date is nullable and Time is a plain string, so a line can lack a parsed date. Requested and
    /// approved totals, and original and approved price and quantity, are kept in separate fields
    /// so each pair can be compared.
    /// </summary>
    internal sealed record EwicTransactionRecord(
        string TransactionType,
        string Invoice,
        string Station,
        string Clerk,
        DateOnly? Date,
        string Time,
        decimal TotalRequest,
        decimal TotalApproval,
        string Reference,
        string AuthorizationCode,
        string Category,
        string Subcategory,
        string Measure,
        string Item,
        string Upc,
        decimal PriceApproved,
        decimal QuantityApproved,
        decimal PriceOriginal,
        decimal QuantityOriginal);
}

/// <summary>
/// DateFrom and DateTo give the covered range, and each breakdown is exposed as an IReadOnlyList.
/// </summary>
public sealed record FirebirdAdministrativeDashboard(
    DateOnly DateFrom,
    DateOnly DateTo,
    DateTimeOffset GeneratedAt,
    string Source,
    FirebirdDashboardKpis Kpis,
    IReadOnlyList<FirebirdDashboardDailySale> DailySales,
    IReadOnlyList<FirebirdDashboardHourlySale> HourlySales,
    IReadOnlyList<FirebirdDashboardPaymentMethod> PaymentMethods,
    IReadOnlyList<FirebirdDashboardCashierSale> Cashiers,
    IReadOnlyList<FirebirdDashboardDepartmentSale> Departments,
    IReadOnlyList<FirebirdDashboardTopItem> TopItems);
