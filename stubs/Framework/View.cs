// Stand-in for the maker's presentation framework (Solribex.Presentation.View): dialogs,
// navigation, commands and the awaiting helpers the screens and controllers call.
using System.Collections.Concurrent;
using System.Runtime.CompilerServices;
using System.Windows.Input;
using Solribex.Presentation.View.UseCase;

namespace Solribex.Presentation.View;

public enum EventLevel
{
    Information,
    Info = Information,
    Alert,
    Error,
    Critical,
}

public enum MessageDialogResult
{
    None,
    Ok,
    Yes,
}

/// <summary>Shows a message: prints it and keeps it in Mensagens, where the host reads it.</summary>
public class MessageDialog
{
    private readonly ConcurrentQueue<string> mensagens = new();

    public IReadOnlyList<string> Mensagens => mensagens.ToArray();

    public Task<MessageDialogResult> ShowAsync(string message, string title = "", EventLevel eventLevel = EventLevel.Information,
        MessageDialogResult messageDialogResult = MessageDialogResult.Ok)
    {
        var texto = string.IsNullOrEmpty(title) ? message : $"{title}: {message}";
        mensagens.Enqueue(texto);
        Console.WriteLine($"[{eventLevel}] {texto}");
        return Task.FromResult(messageDialogResult);
    }
}

/// <summary>A stack of open screens: PushAsync runs a model with its input, PopAsync finishes it.</summary>
public class NavigationController
{
    private readonly List<IPresentationModel> pilha = new();

    public IPresentationModel? Atual
    {
        get
        {
            lock (pilha) return pilha.Count == 0 ? null : pilha[^1];
        }
    }

    public Task PushAsync<TModel, TIn, TOut>(PresenterBase<TModel, TIn, TOut> presenter, TIn input)
        where TModel : PresentationModelBase<TIn, TOut> => PushAsync(presenter.Model, input);

    public Task PushAsync<TIn, TOut>(PresentationModelBase<TIn, TOut> model, TIn input) => PushAsync((IPresentationModel)model, input);

    public Task PushAsync(IPresentationModel model, object? input)
    {
        lock (pilha) pilha.Add(model);
        return model.RunAsync(input);
    }

    public Task PopAsync<TIn>(PresentationModelBase<TIn, Void> model) => PopAsync((IPresentationModel)model);

    public async Task PopAsync(IPresentationModel model)
    {
        lock (pilha)
        {
            if (!pilha.Remove(model)) return;
        }

        await model.FinishAsync();
    }
}

public enum SynchronizationBehavior
{
    AllowParallelExecution,
    Ignore,
    Block,
    Enqueued,
    RunSynchronized,
    Lock,
    ContextBehavior,
}

/// <summary>
/// Runs its delegate on Execute. Ignore and Block refuse a new run while one is going; Enqueued
/// RunSynchronized and Lock run one after the other; AllowParallelExecution and ContextBehavior run
/// every call.
/// </summary>
public class SynchronizedCommand : ICommand, IDisposable
{
    private readonly Func<object?, Task> acao;
    private readonly SynchronizationBehavior comportamento;
    private readonly SemaphoreSlim fila = new(1, 1);
    private int emExecucao;
    private bool liberado;

    public SynchronizedCommand(Func<Task> acao, SynchronizationBehavior comportamento = SynchronizationBehavior.Ignore, bool runAsync = false)
        : this(_ => acao(), comportamento, runAsync)
    {
    }

    public SynchronizedCommand(Action acao, SynchronizationBehavior comportamento = SynchronizationBehavior.Ignore, bool runAsync = false)
        : this(_ =>
        {
            acao();
            return Task.CompletedTask;
        }, comportamento, runAsync)
    {
    }

    public SynchronizedCommand(Func<object?, Task> acao, SynchronizationBehavior comportamento = SynchronizationBehavior.Ignore, bool runAsync = false)
    {
        this.acao = acao;
        this.comportamento = comportamento;
    }

    public event EventHandler? CanExecuteChanged;

    public bool CanExecute(object? parameter) =>
        !liberado && !(comportamento == SynchronizationBehavior.Block && Volatile.Read(ref emExecucao) > 0);

    public void Execute(object? parameter) => _ = ExecuteAsync(parameter);

    public Task ExecuteAsync(object? parameter)
    {
        if (liberado) return Task.CompletedTask;
        if (comportamento is SynchronizationBehavior.Ignore or SynchronizationBehavior.Block && Interlocked.CompareExchange(ref emExecucao, 1, 0) != 0)
        {
            return Task.CompletedTask;
        }

        if (comportamento is not (SynchronizationBehavior.Ignore or SynchronizationBehavior.Block)) Interlocked.Increment(ref emExecucao);
        return Executar(parameter);
    }

    private async Task Executar(object? parameter)
    {
        var enfileirado = comportamento is SynchronizationBehavior.Enqueued or SynchronizationBehavior.RunSynchronized or SynchronizationBehavior.Lock;
        CanExecuteChanged?.Invoke(this, EventArgs.Empty);
        try
        {
            if (enfileirado) await fila.WaitAsync();
            try
            {
                await acao(parameter);
            }
            finally
            {
                if (enfileirado) fila.Release();
            }
        }
        finally
        {
            Interlocked.Decrement(ref emExecucao);
            CanExecuteChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    public void Dispose() => liberado = true;
}

/// <summary>Disposes every registration added to it.</summary>
public class DisposableContainer : IDisposable
{
    private readonly List<IDisposable> itens = new();

    public IDisposable Add(IDisposable item)
    {
        lock (itens) itens.Add(item);
        return item;
    }

    public void Dispose()
    {
        IDisposable[] copia;
        lock (itens)
        {
            copia = itens.ToArray();
            itens.Clear();
        }

        foreach (var item in copia) item.Dispose();
    }
}

public static class TaskSyncExtensions
{
    /// <summary>Continues on the captured context.</summary>
    public static ConfiguredTaskAwaitable WithSync(this Task tarefa) => tarefa.ConfigureAwait(true);

    public static ConfiguredTaskAwaitable<T> WithSync<T>(this Task<T> tarefa) => tarefa.ConfigureAwait(true);

    /// <summary>Continues on any thread.</summary>
    public static ConfiguredTaskAwaitable NoSync(this Task tarefa) => tarefa.ConfigureAwait(false);

    public static ConfiguredTaskAwaitable<T> NoSync<T>(this Task<T> tarefa) => tarefa.ConfigureAwait(false);
}
