/*
 * Drives CommandExecutor against a recording TestDesktop. It checks which presses reach the
 * desktop, and that refused presses throw InvalidOperationException and leave no recorded call.
 */
namespace ContextDeck.Core.Tests;

public class CommandExecutorTests
{
    readonly TestDesktop desktop = new();
    readonly CommandExecutor executor;

    public CommandExecutorTests() => executor = new(desktop, new SmartMatching());

    /// <summary>
    /// Passes 1 and 0 for the two numeric fields that every command here shares; shortcut and value
    /// are optional.
    /// </summary>
    static Command Press(string id, string deck, string control, string? shortcut = null, double? value = null) =>
        new(id, deck, control, 1, 0, shortcut, value);

    [Fact]
    public async Task RunsTheForegroundDecksControlsOnce()
    {
        await executor.Execute(Press("1", "chrome", "new-tab"), default);
        // Repeating id 1 is expected to produce a single call, so a duplicate command id does not
        // run again.
        await executor.Execute(Press("1", "chrome", "new-tab"), default);
        await executor.Execute(Press("2", "universal", "volume", value: 0.3), default);
        await executor.Execute(Press("3", "universal", "mute"), default);
        await executor.Execute(Press("4", "universal", "copy", shortcut: "Ctrl+Shift+C"), default);
        desktop.Snapshot = TestDesktop.App("vlc.exe", "VLC");
        await executor.Execute(Press("5", "media-essentials", "fullscreen"), default);
        // The legacy deck id chrome runs as the browser deck, and the copy press sends its
        // Ctrl+Shift+C override to the app in front.
        Assert.Equal(["Ctrl+T chrome.exe", "volume 0.3", "mute", "Ctrl+Shift+C chrome.exe", "F vlc.exe"], desktop.Calls);
    }

    [Fact]
    public async Task RefusesWhatMustNotRun()
    {
        async Task Refused(Command command, CommandExecutor? other = null) =>
            await Assert.ThrowsAsync<InvalidOperationException>(() => (other ?? executor).Execute(command, default));
        await Refused(Press("1", "media-essentials", "play-pause"));
        // An executor built without a SmartMatching is expected to refuse this copy press.
        await Refused(Press("2", "universal", "copy"), new CommandExecutor(desktop));
        await Refused(Press("3", "universal", "volume"));
        // Ctrl+Alt+Delete fails the shortcut rules, so the override is refused rather than sent.
        await Refused(Press("4", "universal", "copy", shortcut: "Ctrl+Alt+Delete"));
        await Refused(Press("5", "universal", "no-such-control"));
        desktop.Snapshot = TestDesktop.App("spotify.exe", "Spotify");
        // fullscreen ran with vlc.exe in front above but is expected to be refused with
        // spotify.exe; once the snapshot is locked, play-pause is refused too.
        await Refused(Press("6", "media-essentials", "fullscreen"));
        desktop.Snapshot = desktop.Snapshot with { Locked = true };
        await Refused(Press("7", "media-essentials", "play-pause"));
        Assert.Empty(desktop.Calls);
    }
}
