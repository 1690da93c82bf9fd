/*
 * Immutable menu records: menus, categories and items refer to their children only through lists
 * of partner id strings, not by holding the records.
 */
using System.Collections.Generic;

namespace OblaRo.KitchenHub;

public sealed record SourceModifier(int Id, string Name, int Minimum, int Maximum, bool Single, IReadOnlyList<SourceOption> Options);
/// <summary>
/// Each option holds its own modifiers, which hold options in turn, so choices can nest to any
/// depth; an empty list ends a branch.
/// </summary>
public sealed record SourceOption(int Id, string Name, decimal Price, bool Default, bool Locked, IReadOnlyList<SourceModifier> Modifiers);
public sealed record MenuInfo(string PartnerId, string Name, IReadOnlyList<string> PartnerCategories);
public sealed record MenuCategory(string PartnerId, string Title, IReadOnlyList<string> PartnerItems);
public sealed record MenuItem(string PartnerId, string Name, decimal Price, string MediaUrl, bool IsDeactivated, IReadOnlyList<string> PartnerModifiers);
