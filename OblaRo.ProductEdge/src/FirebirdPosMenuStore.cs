/*
 * Defines immutable record shapes for POS menu data: an editable menu document, a delete request
 * carrying only an expected checksum, and a result bundling menu records with image and
 * list-department data.
 */
using System.Data.Common;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json;
using FirebirdSql.Data.FirebirdClient;

namespace OblaRo.ProductEdge;

public sealed record FirebirdPosMenuDocument
{
    public int? IdMenu { get; init; }
    /// <summary>
    /// String properties default to empty rather than null when an initializer omits them.
    /// </summary>
    public string Description { get; init; } = "";
    public string Command { get; init; } = "";
    public int ParentMenuId { get; init; }
    /// <summary>
    /// Unlike the other integer properties, which default to 0, ButtonColor defaults to 1.
    /// </summary>
    public int ButtonColor { get; init; } = 1;
    public string Image { get; init; } = "";
    public int Type { get; init; }
    public bool PrintDescription { get; init; }
    public bool GoPageClick { get; init; }
    public bool Lottery { get; init; }
    public bool BillPayment { get; init; }
    public int ListMenu { get; init; }
    public string Checksum { get; init; } = "";
    public string ExpectedChecksum { get; init; } = "";
}

/// <summary>
/// No menu id is carried here.
/// </summary>
public sealed record FirebirdPosMenuDeleteRequest(string ExpectedChecksum);

public sealed record FirebirdPosMenuResult(
    IReadOnlyList<FirebirdPosMenuDocument> Records,
    string ImagePath,
    IReadOnlyList<string> Images,
    IReadOnlyList<FirebirdPosMenuListDepartment> ListDepartments);

public sealed record FirebirdPosMenuListDepartment(int Id, string Description);

public sealed record FirebirdPosMenuItem(int Id, string Barcode, string Description);

/// <summary>
/// Pairs a file's full path with its content type.
/// </summary>
public sealed record FirebirdPosMenuImage(string FullPath, string ContentType);
