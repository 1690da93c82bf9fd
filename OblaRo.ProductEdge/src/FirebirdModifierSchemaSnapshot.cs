/*
 * Holds Firebird schema snapshots for a modifier column and decides whether the column is ready.
 * The upgrade result pairs before and after snapshots, and its readiness depends only on the after
 * one.
 */
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using FirebirdSql.Data.FirebirdClient;

namespace OblaRo.ProductEdge;

public sealed record FirebirdModifierTableSnapshot(string Name, long Count, string MetadataSha256, string ContentSha256);
public sealed record FirebirdModifierCheckSnapshot(string Type, bool Inactive, string Source, bool HasBlr, int TriggerType);
public sealed record FirebirdModifierColumnSnapshot(int Type, int SubType, int Length, int Scale, int NotNull, string Default, bool NotComputed, IReadOnlyList<FirebirdModifierCheckSnapshot> Checks)
{
    /// <summary>
    /// Every attribute must match exactly, and there must be exactly two checks, with trigger types
    /// 1 and 3 in either order, each active, with BLR and the expected normalized source.
    /// </summary>
    public bool Valid => Type is 7 && SubType is 0 && Length is 2 && Scale is 0 && NotNull is 1 && NotComputed && Normalize(Default) == "DEFAULT0" && Checks.Count == 2 && Checks.Select(check => check.TriggerType).Order().SequenceEqual([1, 3]) && Checks.All(check => check.Type == "CHECK" && !check.Inactive && check.HasBlr && Normalize(check.Source) == "CHECK(XTRAADONSIN(0,1))");
    /// <summary>
    /// Uppercases, then strips whitespace and double quotes, so "default 0" becomes "DEFAULT0".
    /// </summary>
    private static string Normalize(string value) => Regex.Replace(value.ToUpperInvariant(), @"[\s\""]", "");
}
public sealed record FirebirdModifierSchemaSnapshot(IReadOnlyList<FirebirdModifierTableSnapshot> Tables, FirebirdModifierColumnSnapshot? Column, long? InvalidValues, long? EnabledValues)
{
    /// <summary>
    /// False when Column is null or InvalidValues is null or nonzero; Tables and EnabledValues are
    /// ignored.
    /// </summary>
    public bool Ready => Column?.Valid == true && InvalidValues == 0;
}
public sealed record FirebirdModifierSchemaUpgradeResult(bool Changed, FirebirdModifierSchemaSnapshot Before, FirebirdModifierSchemaSnapshot After)
{
    public bool Ready => After.Ready;
}
/// <summary>
/// The code doubles as the exception message.
/// </summary>
public sealed class FirebirdModifierSchemaUpgradeException(string code, Exception? inner = null) : InvalidOperationException(code, inner) { public string Code { get; } = code; }
