// Stand-in for the maker's in-process message bus (Solribex.Framework.Aplicacao.Messaging):
// requests go to their one registered handler, events to every registered handler.
using System.Collections.Concurrent;

namespace Solribex.Framework.Aplicacao.Messaging;

/// <summary>A request whose handler answers with a TResposta.</summary>
public interface IRequest<TResposta>
{
}

public sealed class Result<T, TAvisos>
{
    private readonly bool temValor;

    public Result(T instance, TAvisos aviso = default!)
    {
        Instance = instance;
        Aviso = aviso;
        temValor = instance is not null;
    }

    public Result(TAvisos aviso)
    {
        Aviso = aviso;
    }

    public T Instance { get; } = default!;

    public TAvisos Aviso { get; }

    public bool TryGetValue(out T value, out TAvisos aviso)
    {
        value = Instance;
        aviso = Aviso;
        return temValor;
    }

    public static implicit operator Result<T, TAvisos>(T instance) => new(instance);

    public static implicit operator Result<T, TAvisos>(TAvisos aviso) => new(aviso);

    public static bool operator ==(Result<T, TAvisos>? result, TAvisos aviso) =>
        result is not null && EqualityComparer<TAvisos>.Default.Equals(result.Aviso, aviso);

    public static bool operator !=(Result<T, TAvisos>? result, TAvisos aviso) => !(result == aviso);

    public override bool Equals(object? obj) => ReferenceEquals(this, obj);

    public override int GetHashCode() => base.GetHashCode();

    public override string ToString() => temValor ? $"{Instance}" : $"{Aviso}";
}

public sealed class TransientEventMessageHandler<T>
{
    public TransientEventMessageHandler(Func<T, CancellationToken, Task> handler)
    {
        Handler = handler;
    }

    public Func<T, CancellationToken, Task> Handler { get; }
}

public class Bus
{
    private readonly ConcurrentDictionary<Type, Func<object, CancellationToken, Task<object?>>> requestHandlers = new();
    private readonly ConcurrentDictionary<Type, List<Func<object, CancellationToken, Task>>> eventHandlers = new();
    private readonly SemaphoreSlim despacho = new(1, 1);
    private readonly AsyncLocal<bool> emDespacho = new();

    /// <summary>Registers the one handler of a request type; a second registration replaces it.</summary>
    public void RegisterRequestHandler<TRequest, TResposta>(Func<TRequest, CancellationToken, Task<TResposta>> handler)
    {
        requestHandlers[typeof(TRequest)] = async (request, token) => await handler((TRequest)request, token);
    }

    public async Task<TResposta> Send<TResposta>(IRequest<TResposta> request, CancellationToken cancellationToken = default)
    {
        return (TResposta)(await Despachar(request, cancellationToken))!;
    }

    public async Task<Result<TResultado, TAvisos>> PublixSync<TRequest, TResultado, TAvisos>(TRequest request, CancellationToken cancellationToken = default)
        where TRequest : notnull
    {
        return (Result<TResultado, TAvisos>)(await Despachar(request, cancellationToken))!;
    }

    public IDisposable RegisterEventHandler<T>(Func<T, CancellationToken, Task> handler)
    {
        Func<object, CancellationToken, Task> entrada = (evento, token) => handler((T)evento, token);
        var lista = eventHandlers.GetOrAdd(typeof(T), _ => new List<Func<object, CancellationToken, Task>>());
        lock (lista) lista.Add(entrada);
        return new Registro(() =>
        {
            lock (lista) lista.Remove(entrada);
        });
    }

    public IDisposable RegisterEventHandler<T>(TransientEventMessageHandler<T> handler) => RegisterEventHandler(handler.Handler);

    /// <summary>
    /// Hands an event to every handler registered for its type, one after the other. Events are
    /// dispatched one at a time; an event published from a handler is dispatched at once.
    /// </summary>
    public async Task Publish<T>(T evento, CancellationToken cancellationToken = default)
    {
        if (!eventHandlers.TryGetValue(typeof(T), out var lista)) return;
        Func<object, CancellationToken, Task>[] copia;
        lock (lista) copia = lista.ToArray();
        var aninhado = emDespacho.Value;
        if (!aninhado) await despacho.WaitAsync(cancellationToken);
        try
        {
            emDespacho.Value = true;
            foreach (var handler in copia)
            {
                await handler(evento!, cancellationToken);
            }
        }
        finally
        {
            emDespacho.Value = aninhado;
            if (!aninhado) despacho.Release();
        }
    }

    private Task<object?> Despachar(object request, CancellationToken cancellationToken)
    {
        if (!requestHandlers.TryGetValue(request.GetType(), out var handler))
        {
            throw new InvalidOperationException($"Nenhum handler registrado para {request.GetType().Name}");
        }

        return handler(request, cancellationToken);
    }

    private sealed class Registro(Action liberar) : IDisposable
    {
        private Action? liberar = liberar;

        public void Dispose() => Interlocked.Exchange(ref liberar, null)?.Invoke();
    }
}
