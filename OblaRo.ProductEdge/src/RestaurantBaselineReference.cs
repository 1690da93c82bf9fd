/*
 * Holds the observation, payload hash and station that select a baseline preview.
 */
using System.Text.Json;

namespace OblaRo.ProductEdge;

public sealed record RestaurantBaselineReference(
    string ObservationId,
    string PayloadHash,
    int Station
);
