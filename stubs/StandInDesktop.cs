// Stand-in for the Windows desktop (foreground window, keys, audio, installed apps), which can't run here.
// Read() re-reads <data>/desktop.json on every call, Scan() lists its "installed" apps,
// and the actions are printed on stdout instead of being sent to Windows.
using System.Text.Json;

namespace ContextDeck.Core;

public sealed class StandInDesktop(string data) : IDesktop, IAppDiscovery
{
    private record State(DesktopSnapshot? Foreground, List<DesktopSnapshot>? Installed);

    private double? volume;

    private State Load()
    {
        var file = Path.Combine(data, "desktop.json");
        return File.Exists(file) ? JsonSerializer.Deserialize<State>(File.ReadAllText(file), Wire.Json)! : new(null, null);
    }

    public DesktopSnapshot Read()
    {
        var snapshot = Load().Foreground ?? new("explorer.exe", "Desktop", false, 0.5, false);
        return volume is null ? snapshot : snapshot with { Volume = volume.Value };
    }

    public Task<DiscoveryResult> Scan(CancellationToken cancellation) => Task.FromResult(new DiscoveryResult(Load().Installed ?? []));

    public void Shortcut(string shortcut, string expectedExecutable) => Console.WriteLine($"shortcut {shortcut} to {expectedExecutable}");

    public void SystemAction(string action) => Console.WriteLine($"system {action}");

    public void SetVolume(double value) => Console.WriteLine($"volume {volume = value}");
}
