using System.Text.Json;

namespace ContextDeck.Core;

/// <summary>The paired devices' credentials as JSON in one file.</summary>
public sealed class FileCredentialStore(string path) : ICredentialStore
{
    /// <summary>
    /// A missing file, or one holding JSON null, gives no devices.
    /// </summary>
    public IReadOnlyList<DeviceCredential> Load() =>
        File.Exists(path) ? JsonSerializer.Deserialize<List<DeviceCredential>>(File.ReadAllText(path), Wire.Json) ?? [] : [];

    public void Save(IReadOnlyList<DeviceCredential> devices) => SmartMatching.Write(path, devices);
}
