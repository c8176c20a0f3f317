namespace ContextDeck.Core;

public sealed class CommandExecutor(IDesktop desktop, SmartMatching? matching = null)
{
    private readonly HashSet<string> seen = [];
    private readonly Queue<string> order = [];
    private readonly SemaphoreSlim gate = new(1);
}
