using System.Collections.Concurrent;

namespace OblaRo.ProductEdge;

/// <summary>État d'un CAS lancé depuis le Cloud pour envoyer des résultats déjà reçus vers une balance BLE.</summary>
public sealed record CasTransferJob(
    string Id,
    string OrganizationId,
    string StoreId,
    string Status,
    string Message,
    IReadOnlyList<CasScaleResult> Scales,
    DateTime CreatedUtc);

/// <summary>Article confirmé escompté envoyé par le cashdesk à la balance avant l'encaissement final.</summary>
public sealed record CasCommittedItem(
    string Barcode,
    string Description,
    int Serial,
    decimal Price);
