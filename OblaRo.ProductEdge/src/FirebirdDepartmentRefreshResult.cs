/*
 * Carries refreshed department previews with counts of queued changes and write-backs, the latter
 * defaulting to zero.
 */
using System.Collections.Generic;

namespace OblaRo.ProductEdge;

public sealed record FirebirdDepartmentRefreshResult(
    IReadOnlyList<FirebirdDepartmentPreview> Departments,
    int QueuedChanges,
    int WrittenBack = 0);
