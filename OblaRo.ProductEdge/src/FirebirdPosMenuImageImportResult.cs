/*
 * Immutable result carrying an imported file's name, its image path and the image list.
 */
namespace OblaRo.ProductEdge;

public sealed record FirebirdPosMenuImageImportResult(string FileName, string ImagePath, IReadOnlyList<string> Images);
