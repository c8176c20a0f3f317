/*
 * Runs commands arriving from a device against the desktop, one at a time behind a semaphore, and
 * ignores command ids already seen among the last 500. Each command reads a desktop snapshot,
 * refuses a locked desktop, and finds its deck and control in Catalog. It checks that the deck
 * fits the foreground app, applies any per-control overrides, and then sets the volume, runs a
 * system action or sends a shortcut.
 */
namespace ContextDeck.Core;

public sealed class CommandExecutor(IDesktop desktop, SmartMatching? matching = null)
{
    private readonly HashSet<string> seen = [];
    private readonly Queue<string> order = [];
    /// <summary>
    /// One permit, so a second Execute waits until the first releases in finally.
    /// </summary>
    private readonly SemaphoreSlim gate = new(1);

    /// <summary>Runs a device's command; a refusal throws <see cref="InvalidOperationException"/>.</summary>
    public async Task Execute(Command command, CancellationToken cancellation)
    {
        await gate.WaitAsync(cancellation);
        try
        {
            // The id is recorded before any check, so a refused command resent with the same id
            // returns silently.
            if (!seen.Add(command.Id)) return;
            order.Enqueue(command.Id);
            // Once the 501st distinct id arrives, the oldest is evicted and could run again.
            if (order.Count > 500) seen.Remove(order.Dequeue());
            var snapshot = desktop.Read();
            if (snapshot.Locked) throw new InvalidOperationException("The desktop is locked.");
            var deck = Catalog.Find(command.DeckId) ?? throw new InvalidOperationException("Unknown deck.");
            var control = deck.Controls.FirstOrDefault(c => c.Id == command.ControlId)
                ?? throw new InvalidOperationException("Unknown control.");
            // Without SmartMatching, the deck must equal Catalog's resolved deck for the
            // foreground executable.
            if (!(matching?.Allows(snapshot, deck.Id) ?? Catalog.Resolve(snapshot.Executable).Id == deck.Id))
                throw new InvalidOperationException("This deck does not fit the app in front.");
            // Null override fields keep the control's own value.
            if (matching?.Resolve(snapshot).Overrides?.GetValueOrDefault(control.Id) is { } change)
                control = control with
                {
                    Shortcut = change.Shortcut ?? control.Shortcut,
                    System = change.System ?? control.System,
                    Disabled = change.Disabled ?? control.Disabled
                };
            if (control.Disabled) throw new InvalidOperationException("This control is disabled for the app in front.");
            if (control.System == "volume")
                desktop.SetVolume(command.Value ?? throw new InvalidOperationException("No volume value."));
            else if (control.System is { Length: > 0 } system)
                desktop.SystemAction(system);
            else
            {
                // A shortcut sent with the command wins over the control's shortcut.
                var shortcut = command.Shortcut ?? control.Shortcut;
                if (shortcut is null || !Catalog.ValidShortcut(shortcut)) throw new InvalidOperationException("Invalid shortcut.");
                desktop.Shortcut(shortcut, snapshot.Executable);
            }
        }
        finally { gate.Release(); }
    }
}
