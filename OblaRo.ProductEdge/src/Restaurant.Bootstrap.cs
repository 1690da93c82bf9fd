/*
 * Declares immutable positional records for a restaurant station's baseline configuration: the
 * payload itself, an observation that holds it hex-encoded, a summary of that observation, a write
 * result, and the state applied per station.
 */
using System.Collections.Concurrent;
using System.Buffers.Binary;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using OblaRo.Core;

namespace OblaRo.ProductEdge;

public sealed record RestaurantBootstrapWrite(
    string OperationId,
    string ObservationId,
    string PayloadHash,
    int Station);

public sealed record RestaurantBaselinePayload(
    int Format,
    int Station,
    string LocalRevision,
    int TaxMask,
    RestaurantCentralArea[] Areas,
    RestaurantCentralTable[] Tables,
    RestaurantCentralLayout Layout);

public sealed record RestaurantBaselineObservation(
    string ObservationId,
    int Station,
    string ClientId,
    string TargetId,
    string ServerTargetId,
    string LocalRevision,
    string PayloadHash,
    string PayloadHex);

/// <summary>
/// Has the same fields as RestaurantBaselineObservation except PayloadHex, so it identifies an
/// observation without carrying its payload.
/// </summary>
public sealed record RestaurantBaselineSummary(
    string ObservationId,
    int Station,
    string ClientId,
    string TargetId,
    string ServerTargetId,
    string LocalRevision,
    string PayloadHash);

/// <summary>
/// Floor and QR each keep their own applied revision and hash, so the two can differ for one
/// station.
/// </summary>
public sealed record RestaurantStationConfigurationStatus(
    int Station,
    string FloorAppliedRevision,
    string FloorAppliedHash,
    string QrAppliedRevision,
    string QrAppliedHash);
