// Stand-in for the maker's base screen over a controlling device
// (Solribex.Maquina.Controladores.ModeloAplicacao): it holds the Bus, dialogs and navigation, gives
// the Voltar command, and starts the screen through Inicializando.
using System.Windows.Input;
using Solribex.Framework.Aplicacao.Messaging;
using Solribex.Maquina.Mensagens.ModuloControlador.DispositivosControlando.Dados;
using Solribex.Presentation.View;
using Solribex.Presentation.View.UseCase;

namespace Solribex.Maquina.Controladores.ModeloAplicacao;

public abstract class ModeloApresentacaoConfiguracaoControlador : PresentationModelBase<IdentidadeDispositivoControlando, Void>
{
    protected ModeloApresentacaoConfiguracaoControlador(Bus bus, MessageDialog messageDialog, SynchronizationContext synchronizationContext,
        NavigationController navigationController)
    {
        Bus = bus;
        MessageDialog = messageDialog;
        SynchronizationContext = synchronizationContext;
        NavigationController = navigationController;
        Voltar = new SynchronizedCommand(() => NavigationController.PopAsync(this));
    }

    public Bus Bus { get; }

    public MessageDialog MessageDialog { get; }

    public SynchronizationContext SynchronizationContext { get; }

    public NavigationController NavigationController { get; }

    /// <summary>Goes back to the previous screen.</summary>
    public ICommand Voltar { get; }

    /// <summary>Confirms the screen; the screen that derives from this one sets it.</summary>
    public ICommand? Confirmar { get; protected set; }

    protected override Task OnRunStarting(IdentidadeDispositivoControlando input) => Inicializando(Void.Instance);

    protected abstract Task Inicializando(Void input);
}
