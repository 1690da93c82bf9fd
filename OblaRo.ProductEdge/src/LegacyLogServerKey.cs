/*
 * Defines one immutable key type that pairs a column name with a nullable value and an optional
 * flag that defaults to false.
 */
using FirebirdSql.Data.FirebirdClient;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Cors.Infrastructure;
using Microsoft.AspNetCore.DataProtection;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.StaticFiles;
using Microsoft.Extensions.FileProviders;
using Microsoft.AspNetCore.RateLimiting;
using Microsoft.Extensions.Hosting.WindowsServices;
using Microsoft.Extensions.Http;
using OblaRo.KitchenHub;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Configuration;
using System.Buffers;
using System.Collections.Concurrent;
using System.ComponentModel.DataAnnotations;
using System.IO.Compression;
using System.Net.Http.Json;
using System.Net.NetworkInformation;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using System.Threading.Channels;
using System.Threading.RateLimiting;
using System.Data.Common;
using ExcelDataReader;
using OblaRo.PrinterDiscovery;
using Microsoft.Data.Sqlite;
using SkiaSharp;

namespace OblaRo.ProductEdge;

/// <summary>
/// As a positional record, two keys are equal only when Column, Value and PreserveWhitespace all
/// match. Value is compared through its own Equals, so a boxed int 5 equals another boxed 5 but not
/// a boxed 5L. Callers that omit the third argument get false.
/// </summary>
public sealed record LegacyLogServerKey(string Column, object? Value, bool PreserveWhitespace = false);
