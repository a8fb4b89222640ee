// Stand-in for the maker's threading helpers (Solribex.Threading): awaiting SwitchTo continues the
// method on the given synchronization context.
using System.Runtime.CompilerServices;

namespace Solribex.Threading;

public static class ContextSwitcher
{
    public static ContextAwaitable SwitchTo(SynchronizationContext context) => new(context);

    public static ContextAwaitable SwitchTo(this SynchronizationContext context, bool _ = true) => new(context);
}

public readonly struct ContextAwaitable(SynchronizationContext context) : INotifyCompletion
{
    public ContextAwaitable GetAwaiter() => this;

    public bool IsCompleted => SynchronizationContext.Current == context;

    public void OnCompleted(Action continuation) => context.Post(_ => continuation(), null);

    public void GetResult()
    {
    }
}
