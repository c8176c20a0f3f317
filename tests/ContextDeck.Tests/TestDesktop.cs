/*
 * Gives tests a desktop and app source they control. Read returns the Snapshot field and Scan
 * returns Installed. Each action is appended to Calls as text such as Ctrl+T chrome.exe, mute or
 * volume 0.3, which assertions compare in order.
 */
namespace ContextDeck.Core.Tests;

/// <summary>A desktop whose app in front the test sets, recording what it is asked to do.</summary>
sealed class TestDesktop : IDesktop, IAppDiscovery
{
    /// <summary>
    /// Starts with chrome.exe in front, which the tests rely on to get the browser deck.
    /// </summary>
    public DesktopSnapshot Snapshot = App("chrome.exe", "Chrome");
    public List<DesktopSnapshot> Installed = [];
    public readonly List<string> Calls = [];

    /// <summary>
    /// Each call makes a fresh temporary directory, so files from different tests never collide.
    /// </summary>
    public static string Temp(string name) => Path.Combine(Directory.CreateTempSubdirectory().FullName, name);
    public static DesktopSnapshot App(string executable, string name) => new(executable, name, false, 0.5, false);
    public DesktopSnapshot Read() => Snapshot;
    public void Shortcut(string shortcut, string expectedExecutable) => Calls.Add($"{shortcut} {expectedExecutable}");
    public void SystemAction(string action) => Calls.Add(action);
    public void SetVolume(double value) => Calls.Add($"volume {value}");
    public Task<DiscoveryResult> Scan(CancellationToken cancellation) => Task.FromResult(new DiscoveryResult(Installed));
}
