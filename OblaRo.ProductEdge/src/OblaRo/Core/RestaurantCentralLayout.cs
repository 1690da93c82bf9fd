/*
 * Immutable positional records describe a restaurant floor plan: a layout maps area keys to
 * geometry, and each area holds its height, tables with their chairs, and other placed objects.
 */
using System.Collections.Generic;
using System.Data.Common;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;
using OblaRo.Core;
using Microsoft.Extensions.Hosting;

namespace OblaRo.Core
{
    /// <summary>
    /// Scale defaults to 1 when a caller omits it.
    /// </summary>
    public sealed record RestaurantCentralChair(double X, double Y, int Angle, double Scale = 1);

    public sealed record RestaurantCentralTableGeometry(
        string Id,
        double X,
        double Y,
        bool Round,
        bool Rectangle,
        double Scale,
        RestaurantCentralChair[] Chairs);

    public sealed record RestaurantCentralObject(
        string Id,
        string Shape,
        string? Label,
        double X,
        double Y,
        double Width,
        double Height,
        int Angle,
        double Scale);

    /// <summary>
    /// Record equality compares the Tables and Objects arrays by reference, not by their contents.
    /// </summary>
    public sealed record RestaurantCentralAreaGeometry(
        double Height,
        RestaurantCentralTableGeometry[] Tables,
        RestaurantCentralObject[] Objects);

    /// <summary>
    /// Equality likewise compares the Areas dictionary by reference.
    /// </summary>
    public sealed record RestaurantCentralLayout(
        Dictionary<string, RestaurantCentralAreaGeometry> Areas);
}
