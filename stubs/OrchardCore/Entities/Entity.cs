// Stand-in for OrchardCore's entities: an object whose named sections are kept as JSON properties.
using Newtonsoft.Json.Linq;

namespace OrchardCore.Entities;

public interface IEntity
{
    JObject Properties { get; }
}

public class Entity : IEntity
{
    public JObject Properties { get; set; } = new();
}

public static class EntityExtensions
{
    /// <summary>The section named after T, or a new T when absent.</summary>
    public static T As<T>(this IEntity entity) where T : new()
        => entity.Properties[typeof(T).Name] is JObject value ? value.ToObject<T>() : new T();

    public static IEntity Put<T>(this IEntity entity, T section)
    {
        entity.Properties[typeof(T).Name] = JObject.FromObject(section);
        return entity;
    }
}
