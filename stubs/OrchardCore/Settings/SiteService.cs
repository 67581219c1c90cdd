// Stand-in for OrchardCore's site settings: one site, kept as JSON in App_Data so it lasts across restarts.
using Newtonsoft.Json;
using OrchardCore.Entities;

namespace OrchardCore.Settings;

public interface ISite : IEntity
{
    string BaseUrl { get; set; }
}

public class SiteSettings : Entity, ISite
{
    public string BaseUrl { get; set; }
}

public interface ISiteService
{
    Task<ISite> GetSiteSettingsAsync();

    Task<ISite> LoadSiteSettingsAsync();

    Task UpdateSiteSettingsAsync(ISite site);
}

public class SiteService : ISiteService
{
    private readonly string _path;

    public SiteService(string appDataPath) => _path = Path.Combine(appDataPath, "site.json");

    public bool Exists => File.Exists(_path);

    /// <summary>
    /// Reads the file again on each call, whereas OrchardCore returns a cached copy here.
    /// </summary>
    public Task<ISite> GetSiteSettingsAsync() => LoadSiteSettingsAsync();

    public Task<ISite> LoadSiteSettingsAsync()
        => Task.FromResult<ISite>(Exists ? JsonConvert.DeserializeObject<SiteSettings>(File.ReadAllText(_path)) : new SiteSettings());

    public Task UpdateSiteSettingsAsync(ISite site)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(_path));
        File.WriteAllText(_path, JsonConvert.SerializeObject(site, Formatting.Indented));
        return Task.CompletedTask;
    }
}
