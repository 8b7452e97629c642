namespace Shared.Client.App;

using System.Text.Json;
using System.Text.Json.Nodes;

/// <summary>
/// One JSON object kept in one file of the data folder. Every change is written to the file at
/// once (through a temporary file), so what is set survives a restart.
/// </summary>
internal sealed class JsonFileStore
{
    private readonly string _path;
    private readonly object _lock = new();
    private JsonObject _values;

    public JsonFileStore(string path)
    {
        _path = path;
        _values = File.Exists(path) ? JsonNode.Parse(File.ReadAllText(path)) as JsonObject ?? new JsonObject() : new JsonObject();
    }

    /// <summary>
    /// Raised after each change has been written.
    /// </summary>
    public event Action? OnChanged;

    public T? Get<T>(string key)
    {
        lock (_lock)
        {
            return _values[key] is { } node ? node.Deserialize<T>() : default;
        }
    }

    /// <summary>
    /// A null value removes the key. Setting the value a key already has changes nothing.
    /// </summary>
    public void Set<T>(string key, T? value)
    {
        lock (_lock)
        {
            var node = value is null ? null : JsonSerializer.SerializeToNode(value);
            if (JsonNode.DeepEquals(_values[key], node))
            {
                return;
            }

            _values.Remove(key);
            if (node != null)
            {
                _values[key] = node;
            }

            Save();
        }

        OnChanged?.Invoke();
    }

    /// <summary>
    /// Gets the value, or stores and returns the one <paramref name="create"/> makes when none is set.
    /// </summary>
    public string GetOrCreate(string key, Func<string> create)
    {
        lock (_lock)
        {
            if (Get<string>(key) is { } value)
            {
                return value;
            }

            value = create();
            Set(key, value);
            return value;
        }
    }

    public JsonObject Snapshot()
    {
        lock (_lock)
        {
            return (JsonObject)_values.DeepClone();
        }
    }

    public void Replace(JsonObject values)
    {
        lock (_lock)
        {
            _values = values;
            Save();
        }

        OnChanged?.Invoke();
    }

    private void Save()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(_path))!);
        var temporaryPath = _path + ".tmp";
        File.WriteAllText(temporaryPath, _values.ToJsonString());
        if (!OperatingSystem.IsWindows())
        {
            File.SetUnixFileMode(temporaryPath, UnixFileMode.UserRead | UnixFileMode.UserWrite);
        }

        File.Move(temporaryPath, _path, true);
    }
}
