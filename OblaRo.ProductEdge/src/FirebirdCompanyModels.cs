/*
 * Defines two immutable positional records for company data: one describing a stored company along
 * with a checksum, and one carrying the fields a caller submits to save a company.
 */
using System.Collections.Concurrent;
using System.Buffers.Text;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Net.Http.Headers;
using System.IO.Compression;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Security.AccessControl;
using System.Text.Json;
using System.Threading.Channels;
using System.ComponentModel;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.DataProtection;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Primitives;
using SkiaSharp;
using OblaRo.KitchenHub;
using ExcelDataReader;
using FirebirdSql.Data.FirebirdClient;

namespace OblaRo.ProductEdge;
/// <summary>
/// Being a positional record, equality compares every field, including Checksum and Enabled, and
/// StoreType is a plain int with no range enforced here.
/// </summary>
public sealed record FirebirdCompanyRecord(int Id, string Description, string Street, string City, string State, string Zip, string Country, string Telephone, string Fax, string StateId, string FederalId, string CorporateId, int StoreType, bool Enabled, string Checksum);
/// <summary>
/// Unlike the stored record, Id and ExpectedChecksum may be null, and there is no Enabled or
/// Checksum field.
/// </summary>
public sealed record FirebirdCompanySaveRequest(int? Id, string? ExpectedChecksum, string Description, string Street, string City, string State, string Zip, string Country, string Telephone, string Fax, string StateId, string FederalId, string CorporateId, int StoreType);
