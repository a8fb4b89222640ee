// Stand-in for the maker's screen base classes (Solribex.Presentation.View.UseCase): a model run
// with an input, the presenter that carries it, and a factory that asks the container for one.
using System.ComponentModel;
using System.Runtime.CompilerServices;
using Microsoft.Extensions.DependencyInjection;

namespace Solribex.Presentation.View.UseCase;

public interface IPresentationModel
{
    Task RunAsync(object? input);

    Task FinishAsync();
}

public abstract class PresentationModelBase<TIn, TOut> : INotifyPropertyChanged, IPresentationModel, IDisposable
{
    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>Runs the model with its navigation input.</summary>
    public Task RunAsync(TIn input) => OnRunStarting(input);

    Task IPresentationModel.RunAsync(object? input) => RunAsync((TIn)input!);

    Task IPresentationModel.FinishAsync() => OnRunFinishing();

    protected virtual Task OnRunStarting(TIn input) => Task.CompletedTask;

    protected virtual Task OnRunFinishing() => Task.CompletedTask;

    protected virtual void OnPropertyChanged([CallerMemberName] string? propertyName = null)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }

    public void Dispose()
    {
        Dispose(true);
        GC.SuppressFinalize(this);
    }

    protected virtual void Dispose(bool disposing)
    {
    }
}

public class PresenterBase<TModel, TIn, TOut>
    where TModel : PresentationModelBase<TIn, TOut>
{
    public PresenterBase(TModel model)
    {
        Model = model;
    }

    public TModel Model { get; }
}

/// <summary>Creates a new T from the container on every call.</summary>
public class Factory<T>
    where T : notnull
{
    private readonly IServiceProvider serviceProvider;

    public Factory(IServiceProvider serviceProvider)
    {
        this.serviceProvider = serviceProvider;
    }

    public T Create() => serviceProvider.GetRequiredService<T>();
}
