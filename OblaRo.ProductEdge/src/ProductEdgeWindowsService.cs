/*
 * Immutable data shapes for a digital menu: positioned layout blocks with styling and animation
 * settings, photos carried as data URLs, and photo requests, each with init-only members and
 * defaults.
 */
using System.Net.Http.Json;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using OblaRo.KitchenHub;
using OblaRo.PrinterDiscovery;
using IoPath = System.IO.Path;

namespace OblaRo.ProductEdge;

public sealed record DigitalMenuBlock
{
    public bool Independent { get; init; }
    /// <summary>
    /// Keys compare case-insensitively, so "Bar" and "bar" hit the same entry; an initializer that
    /// supplies its own dictionary replaces this one and its comparer.
    /// </summary>
    public Dictionary<string, string> DepartmentColors { get; init; } = new(StringComparer.OrdinalIgnoreCase);
    public string Id { get; init; } = "";
    public string Kind { get; init; } = "text";
    public decimal X { get; init; }
    public decimal Y { get; init; }
    public decimal Width { get; init; } = 30;
    public decimal Height { get; init; } = 10;
    public string Text { get; init; } = "";
    public int? ItemId { get; init; }
    public string ImagePath { get; init; } = "";
    public string Color { get; init; } = "#111111";
    public string Background { get; init; } = "transparent";
    public decimal FontSize { get; init; } = 3;
    public string Align { get; init; } = "center";
    public bool Bold { get; init; } = true;
    public bool ShowPrice { get; init; } = true;
    public bool Locked { get; init; }
    public string Animation { get; init; } = "none";
    public string Direction { get; init; } = "left";
    public decimal Duration { get; init; } = 2;
    public decimal Delay { get; init; }
    public bool Repeat { get; init; }
    public string PriceBadge { get; init; } = "none";
}

/// <summary>
/// Positional record, so two photos are equal when FileName, DataUrl and Source all match.
/// </summary>
public sealed record DigitalMenuPhoto(string FileName, string DataUrl, string Source);

/// <summary>
/// Only Action is required; the other arguments default to null or false when omitted.
/// </summary>
public sealed record DigitalMenuPhotoRequest(
    string Action,
    string? Data = null,
    string? Barcode = null,
    string? Description = null,
    bool Background = false,
    string? Observations = null);
