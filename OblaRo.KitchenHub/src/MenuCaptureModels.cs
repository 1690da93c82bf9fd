/*
 * Immutable records describe a prepared menu capture with its payload, identities, issues,
 * selection evidence, photo references and photo states.
 */
namespace OblaRo.KitchenHub;

public sealed record MenuPhotoReference(int ProductId,string ImageRoot,string FileName);
public sealed record MenuPhotoState(int ProductId,string State,string? Code,string? Sha256,string? Url);
public sealed record PreparedMenu(string CatalogId,DateTimeOffset CapturedAt,
 MenuPayload Payload,IReadOnlyList<MenuIdentity> Identities,IReadOnlyList<MenuIssue> Issues)
{
 /// <summary>
 /// True when Issues is empty.
 /// </summary>
 public bool CanSubmit=>Issues.All(x=>!x.BlocksPublication);
 public MenuSelectionEvidence? SelectionEvidence{get;init;}
 /// <summary>
 /// Photo references are left out of serialized JSON, while Photos is written.
 /// </summary>
 [System.Text.Json.Serialization.JsonIgnore]
 public IReadOnlyList<MenuPhotoReference> PhotoReferences{get;init;}=Array.Empty<MenuPhotoReference>();
 public IReadOnlyList<MenuPhotoState> Photos{get;init;}=Array.Empty<MenuPhotoState>();
}
