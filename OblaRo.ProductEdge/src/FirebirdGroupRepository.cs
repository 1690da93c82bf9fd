/*
 * Keeps a per-store local cache of group previews and their synchronization state in one SQLite
 * file under the configured data directory. Previews are JSON rows in local_records under a single
 * entity tag. The mapping, per-record checksums and a write-back queue are key/value rows in
 * edge_state, with keys built from the store id. ReplaceAsync swaps a store's whole preview set in
 * one transaction and returns a fresh sorted read. The queue reader returns each raw stored value
 * so AcknowledgeAsync can later delete that exact entry. Every database call opens and disposes
 * its own connection.
 */
using System.Globalization;
using System.Text.Json;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Options;

namespace OblaRo.ProductEdge;

public sealed class FirebirdGroupRepository
{
  /// <summary>
  /// Entity tag used by ReplaceAsync and ReadAsync; rows tagged differently in local_records are
  /// invisible to both, including the stale-row sweep.
  /// </summary>
  private const string PreviewEntity = "firebird_groups_preview_v2";
  /// <summary>
  /// Web defaults write camelCase property names and match names case-insensitively when reading.
  /// </summary>
  private static readonly JsonSerializerOptions JsonOptions =
    new(JsonSerializerDefaults.Web);
  private readonly string _connectionString;

  public FirebirdGroupRepository(IOptions<EdgeOptions> options)
  {
    // With pooling off, disposing each per-call connection really closes the file. ReadWriteCreate
    // creates product-edge.db on first open if it is missing.
    var builder = new SqliteConnectionStringBuilder
    {
      DataSource = Path.Combine(options.Value.DataDirectory, "product-edge.db"),
      Mode = SqliteOpenMode.ReadWriteCreate,
      Pooling = false,
    };
    _connectionString = builder.ToString();
  }

  /// <summary>
  /// Ids absent from records are deleted, so an empty list clears the store. An id already stored
  /// keeps its old CreatedUtc, while all other fields come from the new record. If an id repeats in
  /// records, the later upsert wins.
  /// </summary>
  public async Task<IReadOnlyList<FirebirdGroupPreview>> ReplaceAsync(
    string storeId,
    IReadOnlyList<FirebirdGroupPreview> records,
    CancellationToken cancellationToken = default)
  {
    await using var connection = Open();
    await connection.OpenAsync(cancellationToken);
    await using var transaction = await connection.BeginTransactionAsync(cancellationToken);
    // Ordinal comparison, so ids that differ only in case count as different records.
    var currentIds = records.Select(record => record.Id).ToHashSet(StringComparer.Ordinal);
    var previousCreated = new Dictionary<string, DateTimeOffset>(StringComparer.Ordinal);
    var select = connection.CreateCommand();
    select.Transaction = (SqliteTransaction)transaction;
    select.CommandText =
      "SELECT record_id,payload_json FROM local_records WHERE entity=$entity AND store_id=$store;";
    select.Parameters.AddWithValue("$entity", PreviewEntity);
    select.Parameters.AddWithValue("$store", storeId);
    // First pass maps each stored id to its CreatedUtc. Rows with unparseable JSON are skipped
    // here, so nothing is preserved for them, but they are still removed below if stale.
    await using (var reader = await select.ExecuteReaderAsync(cancellationToken))
    {
      while (await reader.ReadAsync(cancellationToken))
      {
        try
        {
          var preview = JsonSerializer.Deserialize<FirebirdGroupPreview>(
            reader.GetString(1),
            JsonOptions);
          if (preview != null)
            previousCreated[reader.GetString(0)] = preview.CreatedUtc;
        }
        catch (JsonException)
        {
        }
      }
    }

    foreach (var record in records)
    {
      // Example: stored G1 was created at T0 and incoming G1 carries T1; the saved payload carries
      // T0.
      var preserved = previousCreated.TryGetValue(record.Id, out var createdUtc)
        ? record with { CreatedUtc = createdUtc }
        : record;
      // The upsert is keyed on (entity, record_id) without the store. A matching row from another
      // store is overwritten and its store_id reset to storeId. updated_utc is stored as
      // round-trip "O" text.
      var insert = connection.CreateCommand();
      insert.Transaction = (SqliteTransaction)transaction;
      insert.CommandText = """
        INSERT INTO local_records(entity,record_id,store_id,payload_json,updated_utc)
        VALUES($entity,$id,$store,$payload,$updated)
        ON CONFLICT(entity,record_id) DO UPDATE SET
          store_id=excluded.store_id,payload_json=excluded.payload_json,updated_utc=excluded.updated_utc;
        """;
      insert.Parameters.AddWithValue("$entity", PreviewEntity);
      insert.Parameters.AddWithValue("$id", preserved.Id);
      insert.Parameters.AddWithValue("$store", storeId);
      insert.Parameters.AddWithValue("$payload", JsonSerializer.Serialize(preserved, JsonOptions));
      insert.Parameters.AddWithValue("$updated", preserved.UpdatedUtc.ToString("O"));
      await insert.ExecuteNonQueryAsync(cancellationToken);
    }

    // Runs after the upserts inside the same transaction, so it sees the rows just written as well
    // as older ones. Only ids missing from currentIds are collected as stale.
    var existing = connection.CreateCommand();
    existing.Transaction = (SqliteTransaction)transaction;
    existing.CommandText =
      "SELECT record_id FROM local_records WHERE entity=$entity AND store_id=$store;";
    existing.Parameters.AddWithValue("$entity", PreviewEntity);
    existing.Parameters.AddWithValue("$store", storeId);
    var stale = new List<string>();
    await using (var reader = await existing.ExecuteReaderAsync(cancellationToken))
    {
      while (await reader.ReadAsync(cancellationToken))
        if (!currentIds.Contains(reader.GetString(0)))
          stale.Add(reader.GetString(0));
    }

    // Each delete is also limited to this store, so an identical record id stored under another
    // store is left alone.
    foreach (var id in stale)
    {
      var delete = connection.CreateCommand();
      delete.Transaction = (SqliteTransaction)transaction;
      delete.CommandText =
        "DELETE FROM local_records WHERE entity=$entity AND record_id=$id AND store_id=$store;";
      delete.Parameters.AddWithValue("$entity", PreviewEntity);
      delete.Parameters.AddWithValue("$id", id);
      delete.Parameters.AddWithValue("$store", storeId);
      await delete.ExecuteNonQueryAsync(cancellationToken);
    }

    // Other connections see none of these changes until this commit. If a step throws or is
    // canceled earlier, disposing the uncommitted transaction rolls everything back.
    await transaction.CommitAsync(cancellationToken);
    // Re-read on a new connection after commit, so the caller gets the same ordering as ReadAsync.
    return await ReadAsync(storeId, cancellationToken);
  }

  public async Task<IReadOnlyList<FirebirdGroupPreview>> ReadAsync(
    string storeId,
    CancellationToken cancellationToken = default)
  {
    await using var connection = Open();
    await connection.OpenAsync(cancellationToken);
    var command = connection.CreateCommand();
    command.CommandText =
      "SELECT payload_json FROM local_records WHERE entity=$entity AND store_id=$store;";
    command.Parameters.AddWithValue("$entity", PreviewEntity);
    command.Parameters.AddWithValue("$store", storeId);
    var result = new List<FirebirdGroupPreview>();
    await using var reader = await command.ExecuteReaderAsync(cancellationToken);
    while (await reader.ReadAsync(cancellationToken))
    {
      var preview = JsonSerializer.Deserialize<FirebirdGroupPreview>(
        reader.GetString(0),
        JsonOptions);
      if (preview != null)
        result.Add(preview);
    }
    // Numeric codes sort by value and non-numeric codes sort last via int.MaxValue, with ties
    // broken by name ignoring case. Example: codes "10", "2" and "A" come out as 2, 10, A.
    return result
      .OrderBy(item => ParseInteger(item.Code))
      .ThenBy(item => item.Name, StringComparer.OrdinalIgnoreCase)
      .ToArray();
  }

  /// <summary>
  /// One JSON value per store; saving again overwrites it.
  /// </summary>
  public Task SaveMappingAsync(
    string storeId,
    FirebirdGroupMapping mapping,
    CancellationToken cancellationToken = default) =>
    WriteStateAsync(
      MappingKey(storeId),
      JsonSerializer.Serialize(mapping, JsonOptions),
      cancellationToken);

  /// <summary>
  /// Returns null when no value is stored, when the value is blank, or when it is not valid mapping
  /// JSON.
  /// </summary>
  public async Task<FirebirdGroupMapping?> ReadMappingAsync(
    string storeId,
    CancellationToken cancellationToken = default)
  {
    var value = await ReadStateAsync(MappingKey(storeId), cancellationToken);
    if (string.IsNullOrWhiteSpace(value))
      return null;
    try
    {
      return JsonSerializer.Deserialize<FirebirdGroupMapping>(value, JsonOptions);
    }
    catch (JsonException)
    {
      return null;
    }
  }

  /// <summary>
  /// Builds a map of record id to checksum from the keys that MarkSynchronizedAsync writes, with
  /// the key prefix removed.
  /// </summary>
  public async Task<IReadOnlyDictionary<string, string>> ReadChecksumsAsync(
    string storeId,
    CancellationToken cancellationToken = default)
  {
    var prefix = ChecksumPrefix(storeId);
    await using var connection = Open();
    await connection.OpenAsync(cancellationToken);
    var command = connection.CreateCommand();
    command.CommandText = "SELECT key,value FROM edge_state WHERE key LIKE $prefix;";
    command.Parameters.AddWithValue("$prefix", prefix + "%");
    var result = new Dictionary<string, string>(StringComparer.Ordinal);
    await using var reader = await command.ExecuteReaderAsync(cancellationToken);
    while (await reader.ReadAsync(cancellationToken))
    {
      var key = reader.GetString(0);
      // LIKE treats % and _ in storeId as wildcards, so this ordinal prefix check keeps only keys
      // that really belong to this store before the prefix is stripped.
      if (key.StartsWith(prefix, StringComparison.Ordinal))
        result[key[prefix.Length..]] = reader.GetString(1);
    }
    return result;
  }

  public Task MarkSynchronizedAsync(
    string storeId,
    string recordId,
    string checksum,
    CancellationToken cancellationToken = default) =>
    WriteStateAsync(ChecksumKey(storeId, recordId), checksum, cancellationToken);

  public Task ForgetSynchronizedAsync(
    string storeId,
    string recordId,
    CancellationToken cancellationToken = default) =>
    DeleteStateAsync(ChecksumKey(storeId, recordId), cancellationToken);

  /// <summary>
  /// Scans rows tagged 'groups' for this store and returns the id of the first row, in read order,
  /// whose case-sensitive "code" property normalizes equal to the given code. Rows with bad JSON
  /// are skipped, and fallback is returned when nothing matches.
  /// </summary>
  public async Task<string?> ResolveRecordIdAsync(
    string storeId,
    string code,
    string? fallback,
    CancellationToken cancellationToken = default)
  {
    // Example: " 007 " normalizes to "7" and " ab " to "AB", so "7" matches a stored code of
    // "007".
    var normalized = NormalizeCode(code);
    await using var connection = Open();
    await connection.OpenAsync(cancellationToken);
    var command = connection.CreateCommand();
    command.CommandText =
      "SELECT record_id,payload_json FROM local_records WHERE entity='groups' AND store_id=$store;";
    command.Parameters.AddWithValue("$store", storeId);
    await using var reader = await command.ExecuteReaderAsync(cancellationToken);
    while (await reader.ReadAsync(cancellationToken))
    {
      try
      {
        using var document = JsonDocument.Parse(reader.GetString(1));
        if (document.RootElement.TryGetProperty("code", out var element) &&
            string.Equals(
              NormalizeCode(element.ToString()),
              normalized,
              StringComparison.Ordinal))
        {
          return reader.GetString(0);
        }
      }
      catch (JsonException)
      {
      }
    }
    return fallback;
  }

  /// <summary>
  /// Entries come back sorted by key, which orders them by record id within the store. The raw JSON
  /// is returned beside each item for AcknowledgeAsync to compare.
  /// </summary>
  public async Task<IReadOnlyList<(FirebirdGroupWriteBackItem Item, string Value)>>
    ReadQueueAsync(
      string storeId,
      CancellationToken cancellationToken = default)
  {
    var prefix = QueuePrefix(storeId);
    await using var connection = Open();
    await connection.OpenAsync(cancellationToken);
    var command = connection.CreateCommand();
    command.CommandText = "SELECT value FROM edge_state WHERE key LIKE $prefix ORDER BY key;";
    command.Parameters.AddWithValue("$prefix", prefix + "%");
    var result = new List<(FirebirdGroupWriteBackItem, string)>();
    await using var reader = await command.ExecuteReaderAsync(cancellationToken);
    while (await reader.ReadAsync(cancellationToken))
    {
      var value = reader.GetString(0);
      try
      {
        var item = JsonSerializer.Deserialize<FirebirdGroupWriteBackItem>(value, JsonOptions);
        // As with the checksum reader, LIKE wildcards in storeId can match other stores' keys. The
        // StoreId equality check filters those out, and it also drops items whose payload names a
        // different store.
        if (item != null &&
            string.Equals(item.StoreId, storeId, StringComparison.Ordinal))
        {
          result.Add((item, value));
        }
      }
      catch (JsonException)
      {
      }
    }
    return result;
  }

  /// <summary>
  /// Compare-and-delete: the entry is removed only while it still holds storedValue. If it was
  /// rewritten after ReadQueueAsync, nothing is deleted, the newer entry stays, and the method
  /// returns false.
  /// </summary>
  public async Task<bool> AcknowledgeAsync(
    FirebirdGroupWriteBackItem item,
    string storedValue,
    CancellationToken cancellationToken = default)
  {
    await using var connection = Open();
    await connection.OpenAsync(cancellationToken);
    var command = connection.CreateCommand();
    command.CommandText = "DELETE FROM edge_state WHERE key=$key AND value=$value;";
    command.Parameters.AddWithValue("$key", item.QueueKey);
    command.Parameters.AddWithValue("$value", storedValue);
    var deleted = await command.ExecuteNonQueryAsync(cancellationToken);
    return deleted == 1;
  }

  /// <summary>
  /// Example: store "s1" yields "firebird:groups:mapping:v2:s1".
  /// </summary>
  public static string MappingKey(string storeId) =>
    "firebird:groups:mapping:v2:" + storeId;

  /// <summary>
  /// Example: store "s1" and record "r9" yield "firebird:groups:synchronized:v2:s1:r9".
  /// </summary>
  public static string ChecksumKey(string storeId, string recordId) =>
    ChecksumPrefix(storeId) + recordId;

  public static string QueueKey(string storeId, string recordId) =>
    QueuePrefix(storeId) + recordId;

  /// <summary>
  /// The trailing colon stops store "s1" from being a prefix of store "s10".
  /// </summary>
  private static string ChecksumPrefix(string storeId) =>
    "firebird:groups:synchronized:v2:" + storeId + ":";

  private static string QueuePrefix(string storeId) =>
    "firebird:groups:writeback:v2:" + storeId + ":";

  private SqliteConnection Open() => new SqliteConnection(_connectionString);

  private async Task<string?> ReadStateAsync(string key, CancellationToken cancellationToken)
  {
    await using var connection = Open();
    await connection.OpenAsync(cancellationToken);
    var command = connection.CreateCommand();
    command.CommandText = "SELECT value FROM edge_state WHERE key=$key;";
    command.Parameters.AddWithValue("$key", key);
    // Yields null both when no row exists and when the stored value is not a string.
    return await command.ExecuteScalarAsync(cancellationToken) as string;
  }

  private async Task DeleteStateAsync(string key, CancellationToken cancellationToken)
  {
    await using var connection = new SqliteConnection(_connectionString);
    await connection.OpenAsync(cancellationToken);
    var command = connection.CreateCommand();
    command.CommandText = "DELETE FROM edge_state WHERE key=$key;";
    command.Parameters.AddWithValue("$key", key);
    await command.ExecuteNonQueryAsync(cancellationToken);
  }

  private async Task WriteStateAsync(
    string key,
    string value,
    CancellationToken cancellationToken)
  {
    await using var connection = Open();
    await connection.OpenAsync(cancellationToken);
    var command = connection.CreateCommand();
    // Upsert on key, so writing an existing key replaces its value.
    command.CommandText =
      "INSERT INTO edge_state(key,value) VALUES($key,$value) ON CONFLICT(key) DO UPDATE SET value=$value;";
    command.Parameters.AddWithValue("$key", key);
    command.Parameters.AddWithValue("$value", value);
    await command.ExecuteNonQueryAsync(cancellationToken);
  }

  /// <summary>
  /// Integer text is canonicalized through long, dropping whitespace, leading zeros and a plus
  /// sign. Other text is trimmed and upper-cased invariantly.
  /// </summary>
  private static string NormalizeCode(string value) =>
    long.TryParse(value.Trim(), out var integer)
      ? integer.ToString(CultureInfo.InvariantCulture)
      : value.Trim().ToUpperInvariant();

  /// <summary>
  /// Non-integer or out-of-range codes map to int.MaxValue so they sort after all numeric codes.
  /// </summary>
  private static int ParseInteger(string value) =>
    int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var result)
      ? result
      : int.MaxValue;
}
