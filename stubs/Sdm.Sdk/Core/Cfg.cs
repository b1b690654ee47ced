// Stand-in for the SDM host's configuration files: JSON files under the config root.
using Newtonsoft.Json;
using SDM.Core.Abstractions;

namespace SDM.Core.Cfg;

public interface ICfgFile
{
    T Load<T>(string fileName) where T : new();
}

public sealed class JsonCfgFile : ICfgFile
{
    private readonly IStoragePathService _paths;

    public JsonCfgFile(IStoragePathService paths) => _paths = paths;

    /// <summary>The file's settings, or the defaults of T when the file is absent.</summary>
    public T Load<T>(string fileName) where T : new()
    {
        var path = Path.Combine(_paths.GetCfgRootPath(), fileName);
        return File.Exists(path)
            ? JsonConvert.DeserializeObject<T>(File.ReadAllText(path)) ?? new T()
            : new T();
    }
}
