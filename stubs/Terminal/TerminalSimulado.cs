// Stand-in for the terminal program that loads this module: it builds the container from the
// module's registration plus the Bus, dialogs, navigation, a synchronization context and the
// simulated machine, binds the controllers' base type to the controller in use, and opens screens
// through the NavigationController.
using Microsoft.Extensions.DependencyInjection;
using Solribex.Framework.Aplicacao.Messaging;
using Solribex.Framework.Infraestrutura.DependencyInversion;
using Solribex.Maquina.Cadastro.DominioControlador.Mensagens.ModuloBase.TiposAplicacao;
using Solribex.Maquina.Controladores.ModeloAplicacao;
using Solribex.Maquina.Mensagens.ModuloControlador.DispositivosControlando.Dados;
using Solribex.Maquina.Mensagens.ModuloControlador.TiposControlador.Dados;
using Solribex.Maquina.Simulacao;
using Solribex.Presentation.View;
using Solribex.Presentation.View.UseCase;

namespace Solribex.Terminal;

public sealed class TerminalSimulado : IDisposable
{
    private readonly ServiceProvider servicos;
    private readonly Type tipoBaseControlador;

    public TerminalSimulado(ImmutableContainerBuilder registro, MaquinaSimulada maquina, Type tipoBaseControlador, Type controladorEmUso)
    {
        Maquina = maquina;
        this.tipoBaseControlador = tipoBaseControlador;
        var services = new ServiceCollection();
        registro.Registrar(services);
        services.AddSingleton(Bus);
        services.AddSingleton(MessageDialog);
        services.AddSingleton(NavigationController);
        services.AddSingleton(SynchronizationContext);
        services.AddSingleton(maquina);
        services.AddTransient(typeof(Factory<>));
        services.AddTransient(typeof(PresenterBase<,,>));
        services.AddSingleton(tipoBaseControlador, sp => sp.GetRequiredService(controladorEmUso));
        servicos = services.BuildServiceProvider();
        maquina.Conectar(Bus);
    }

    public Bus Bus { get; } = new();

    public MessageDialog MessageDialog { get; } = new();

    public NavigationController NavigationController { get; } = new();

    public SynchronizationContext SynchronizationContext { get; } = new();

    public MaquinaSimulada Maquina { get; }

    public IServiceProvider Servicos => servicos;

    /// <summary>The controller type in use, as the screens take it.</summary>
    public IdentidadeTipoControlador IdentidadeTipoControlador => new(FabricaIdentidadeTipoAplicacao.Fertil, Maquina.TipoControlador)
    {
        IdentidadeDispositivo = Maquina.Dispositivo,
        Localizacao = Maquina.Sessao?.Localizacao.Localizacao ?? 0,
        Secao = Maquina.Sessao?.Localizacao.Secao ?? 0,
    };

    /// <summary>The controller in use, as the screens get it.</summary>
    public ModeloAplicacaoControlador Controlador => (ModeloAplicacaoControlador)servicos.GetRequiredService(tipoBaseControlador);

    /// <summary>Starts the controller in use, as the terminal does when it loads the module.</summary>
    public Task IniciarControlador() => ((SynchronizedCommand)Controlador.ComandoInicializar).ExecuteAsync(null);

    public T Obter<T>()
        where T : notnull => servicos.GetRequiredService<T>();

    /// <summary>Opens a screen: pushes it with the input its type takes (the controller type by default).</summary>
    public async Task<object> Abrir(Type tela, object? entrada = null)
    {
        var modelo = (IPresentationModel)servicos.GetRequiredService(tela);
        await NavigationController.PushAsync(modelo, entrada ?? EntradaPara(tela));
        return modelo;
    }

    public async Task<T> Abrir<T>(object? entrada = null)
        where T : IPresentationModel => (T)await Abrir(typeof(T), entrada);

    private object EntradaPara(Type tela)
    {
        for (var tipo = tela; tipo is not null; tipo = tipo.BaseType)
        {
            if (tipo.IsGenericType && tipo.GetGenericTypeDefinition() == typeof(PresentationModelBase<,>) &&
                tipo.GenericTypeArguments[0] == typeof(IdentidadeDispositivoControlando))
            {
                return new IdentidadeDispositivoControlando(Maquina.Dispositivo, IdentidadeTipoControlador);
            }
        }

        return IdentidadeTipoControlador;
    }

    public void Dispose()
    {
        Maquina.Dispose();
        servicos.Dispose();
    }
}
