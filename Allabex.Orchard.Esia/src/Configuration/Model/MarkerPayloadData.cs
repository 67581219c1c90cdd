using System.Text.Json.Serialization;

namespace Allabex.Orchard.Esia.Configuration.Model;

/// <summary>
/// Полезная нагрузка маркера доступа ЕСИА
/// </summary>
public class MarkerPayloadData
{
    /// <summary>
    /// Идентификатор пользователя (oid)
    /// </summary>
    [JsonPropertyName("urn:esia:sbj_id")]
    public long UrnEsiaSubjectId { get; set; }
}
