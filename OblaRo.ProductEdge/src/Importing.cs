/*
 * Immutable records holding spreadsheet import settings: sheet, header row, named column indexes,
 * defaults and optional extra maps.
 */
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace OblaRo.ProductEdge;

/// <summary>
/// DecimalSeparator defaults to "."; the three optional dictionaries default to null, not empty.
/// </summary>
public sealed record ImportMapping(int Sheet,int HeaderRow,Dictionary<string,int> Columns,bool GroupedReport,string DefaultDepartment,string DefaultSection,string DecimalSeparator=".",Dictionary<string,string>? Functions=null,Dictionary<string,ImportConcatenation>? Concatenations=null,Dictionary<string,int>? LookupDescriptions=null,bool CreateMissingLookups=false);
/// <summary>
/// Separator defaults to one space.
/// </summary>
public sealed record ImportConcatenation(int[] Columns,string Separator=" ");
public sealed record ImportClassification(string SourceDepartment,string SourceSection,string Department,string Section);
