/*
 * A view model for a fertilizer controller driven by a hydraulic motor, built on the shared
 * fertilizer controller base class. The constructor seeds the current command, an editable clone
 * of it and a single paint polygon. Inicializar runs the base initialization with this
 * controller's warning, command, target, alarm, indicator and sensor types, then loads the work,
 * sums the section widths into the implement width, gathers the fertilizer sensor identities and
 * subscribes to full and summary alarm events. The Alterar overrides forward to generic base
 * methods typed with AvisosFertilMotorHidraulico. The alarm handlers keep only notifications for
 * this device and application type, and show them through popup events on the synchronization
 * context.
 */
namespace Solribex.Maquina.Controladores.ModeloAplicacao.Fertil.ModeloAplicacaoControlador;

using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Solribex.Maquina.Cadastro.DominioOperacao.Mensagens.ApontamentosAlarme;
using Solribex.Maquina.Cadastro.DominioOperacao.Mensagens.ApontamentosAlarmeResumido;
using Solribex.Maquina.Cadastro.DominioControlador.Mensagens;
using Solribex.Maquina.Cadastro.DominioControlador.Mensagens.ModuloFertil.Alarmes;
using Solribex.Maquina.Cadastro.DominioControlador.Mensagens.ModuloFertil.Indicadores;
using Solribex.Maquina.Cadastro.DominioControlador.Mensagens.ModuloFertil.Sensores;
using Solribex.Maquina.Cadastro.DominioCapacidade.Mensagens.ModuloBase.Trabalhos.Dados;
using Solribex.Maquina.Mensagens.ModuloOperacao.SessoesDeTrabalho.Dados;
using Solribex.Maquina.Embarcado.Componentes.Mensagens.ModuloAnalogico.SensoresAdubo;
using Solribex.Maquina.Controladores.Mensagens.Fertil.ControlandoFertilMotorHidraulico;
using Solribex.Maquina.Controladores.Mensagens.Fertil;
using Solribex.Presentation.View;
using Solribex.Framework.Aplicacao.Messaging;
using Solribex.Maquina.Mensagens.ModuloEmbarcado.Componentes.Dados;
using Solribex.Maquina.Mensagens.ModuloControlador.TiposControlador.Dados;
using Solribex.Mathematics.Model.Drawing;
using Solribex.Mathematics.Model.Dimensions.Length;
using Solribex.Mathematics.Model.Legends;



/*
* Controle de Fertilizante com Motor Hidraulico
*/
public class ModeloAplicacaoControladorFertilMotorHidraulico : ModeloAplicacaoControladorFertil
{
    /// <summary>
    /// Holds the alarm event subscriptions made by the latest Inicializar. A later Inicializar
    /// disposes and replaces it, and Finalizar disposes it.
    /// </summary>
    private DisposableContainer disposable;

    /// <summary>
    /// Raised on the synchronization context for each full alarm notification that matches this
    /// controller's device and application type.
    /// </summary>
    public event Action<ApontamentoAlarmeAlterada<SensoresFertil>> ShowPopupAlarme;
    public event Action<ApontamentoAlarmeResumidoAlterada<SensoresFertil>> ShowPopupAlarmeResumido;

    /// <summary>
    /// Fertilizer sensor identities in ascending identity order. It keeps its earlier value, null
    /// at first, when the query fails or returns no sensors.
    /// </summary>
    private IdentidadeComponente[] sensoresAduboIdentidadeComponente;

    private float larguraImplementoValor;

    /// <summary>
    /// Legend for the "Pintura" polygon added in InitializeCollections. The legend and its paint
    /// use the same color.
    /// </summary>
    private LegendWithPaint legendaPintarTrajetoria = new LegendaFixa(new Color(150, 118, 253, 158), new Paint(0, new Color(150, 118, 253, 158), true));
    
    /// <summary>
    /// Float copy of the summed section width, for binding. The setter notifies only when the value
    /// actually changes.
    /// </summary>
    public float LarguraImplemento
    {
        get => larguraImplementoValor;
        set
        {
            if (larguraImplementoValor == value) return;
            larguraImplementoValor = value;
            Notify(nameof(LarguraImplemento));
        }
    }

    /// <summary>
    /// Builds a new identity on every read, from IdentidadeTipoAplicacao and a fixed value.
    /// </summary>
    public override IdentidadeTipoControlador IdentidadeTipoControlador => new IdentidadeTipoControlador(IdentidadeTipoAplicacao, 1);

    /// <summary>
    /// The base class sees the current command through this property, so the ComandoAtual setter
    /// notifies both property names.
    /// </summary>
    public override ComandoFertil ComandoFertil => ComandoAtual;

    /// <summary>
    /// Summed section width as a Metre, set in Inicializar next to the float LarguraImplemento.
    /// </summary>
    private Metre larguraImplemento;

    private ComandoFertilMotorHidraulico comandoAtual;
    
    /// <summary>
    /// Private setter. After construction it changes only in ComandoControladorAlterado, which
    /// stores a clone of the reported command.
    /// </summary>
    public ComandoFertilMotorHidraulico ComandoAtual
    {
        get => comandoAtual;
        private set
        {
            if (Equals(comandoAtual, value)) return;
            comandoAtual = value;
            Notify(nameof(ComandoAtual), nameof(ComandoFertil));
        }
    }

    private ComandoFertilMotorHidraulico comandoEditavel;
    
    /// <summary>
    /// Editable copy that AlterarComando sends. It starts as a clone of ComandoAtual, so editing it
    /// does not change the current command.
    /// </summary>
    public ComandoFertilMotorHidraulico ComandoEditavel
    {
        get => comandoEditavel;
        set
        {
            if (Equals(comandoEditavel, value)) return;
            comandoEditavel = value;
            Notify(nameof(ComandoEditavel));
        }
    }
    
    /// <summary>
    /// The point, line and polygon collections replace the whole instance and notify, so bindings
    /// pick up the new collection object.
    /// </summary>
    private ObservableCollection<InformacaoShapePonto> colecaoDeInformacaoShapePontoMutable = new();

    public ObservableCollection<InformacaoShapePonto> ColecaoDeInformacaoShapePontoMutable
    {
        get => colecaoDeInformacaoShapePontoMutable;
        private set
        {
            if (Equals(colecaoDeInformacaoShapePontoMutable, value)) return;
            colecaoDeInformacaoShapePontoMutable = value;
            Notify(nameof(ColecaoDeInformacaoShapePontoMutable));
        }
    }

    private ObservableCollection<InformacaoShapeLinha> colecaoDeInformacaoShapeLinhaMutable = new();

    public ObservableCollection<InformacaoShapeLinha> ColecaoDeInformacaoShapeLinhaMutable
    {
        get => colecaoDeInformacaoShapeLinhaMutable;
        private set
        {
            if (Equals(colecaoDeInformacaoShapeLinhaMutable, value)) return;
            colecaoDeInformacaoShapeLinhaMutable = value;
            Notify(nameof(ColecaoDeInformacaoShapeLinhaMutable));
        }
    }

    private ObservableCollection<InformacaoShapePoligono> colecaoDeInformacaoShapePolygonMutable = new();

    public ObservableCollection<InformacaoShapePoligono> ColecaoDeInformacaoShapePolygonMutable
    {
        get => colecaoDeInformacaoShapePolygonMutable;
        private set
        {
            if (Equals(colecaoDeInformacaoShapePolygonMutable, value)) return;
            colecaoDeInformacaoShapePolygonMutable = value;
            Notify(nameof(ColecaoDeInformacaoShapePolygonMutable));
        }
    }

    private bool statusFertil;

    public bool StatusFertil
    {
        get => statusFertil;
        private set
        {
            if (statusFertil == value) return;
            statusFertil = value;
            Notify(nameof(StatusFertil));
        }
    }

    private bool statusCorteSecao;

    public bool StatusCorteSecao
    {
        get => statusCorteSecao;
        private set
        {
            if (statusCorteSecao == value) return;
            statusCorteSecao = value;
            Notify(nameof(StatusCorteSecao));
        }
    }

    /// <summary>
    /// Starts true. Inicializar sets it back to true on both its failure and success paths.
    /// </summary>
    private bool menuEnabled = true;

    public bool MenuEnabled
    {
        get => menuEnabled;
        set
        {
            if (menuEnabled == value) return;
            menuEnabled = value;
            Notify(nameof(MenuEnabled));
        }
    }

    /// <summary>
    /// ComandoAtual must be set before ComandoEditavel, because ComandoEditavel is cloned from it.
    /// </summary>
    public ModeloAplicacaoControladorFertilMotorHidraulico(Bus bus, MessageDialog messageDialog, SynchronizationContext synchronizationContext) : base(bus, messageDialog, synchronizationContext)
    {
        ComandoAtual = new ComandoFertilMotorHidraulico();
        ComandoEditavel = ComandoAtual.Clone();
        InitializeCollections();
    }
    
    protected override async Task Inicializar()
    {
        // When the generic base initialization returns false, the method only re-enables the menu
        // and returns. The work is not loaded, the width is not computed and no alarm handlers are
        // registered.
        if (!await Inicializar<AvisosFertilMotorHidraulico, ComandoFertilMotorHidraulico, MetasSensorFertil, MetasAlarmeFertil, IndicadoresFertil, SensoresFertil>()) { MenuEnabled = true; return; }
        await ComandandoCarregarTrabalho();

        // Sums the section widths. For example, sections of 1.5, 1.5 and 2.0 give 5.0 m, and a
        // session with no sections gives 0.
        larguraImplemento = new Metre(Controlador.ConfiguracaoControlador.SessaoDeTrabalho.Secoes.Sum(x => x.Largura.Value));
        LarguraImplemento = (float)larguraImplemento.Value;

        // Requests every fertilizer sensor on this controller's device. The null second argument
        // is passed unchanged.
        var cstSensorAdubo = await Bus.Send(new ObterTodosSensoresAdubo(Controlador.Identidade.IdentidadeDispositivo, null));
        if (cstSensorAdubo.TryGetValue(out var sensorAdubo, out var avisos))
        {
            if (sensorAdubo.Length > 0)
            {
                // Sorting by identity value makes each array index follow ascending identity
                // order, whatever order the bus returned.
                sensorAdubo = sensorAdubo.OrderBy(x => x.Identidade.Valor).ToArray();
                sensoresAduboIdentidadeComponente = new IdentidadeComponente[sensorAdubo.Length];
                for (var i = 0; i < sensorAdubo.Length; i++)
                {
                    sensoresAduboIdentidadeComponente[i] = sensorAdubo[i].Identidade;
                }
            }
        }

        // The new subscriptions are collected first and the previous container is disposed
        // afterwards. Running Inicializar again therefore leaves one set of handlers instead of
        // duplicates.
        var disposableContainer = new DisposableContainer();
        
        disposableContainer.Add(Bus.RegisterEventHandler<ApontamentoAlarmeAlterada<SensoresFertil>>(FuncaoEventoApontamentoAlarmeAlterada));
        disposableContainer.Add(Bus.RegisterEventHandler<ApontamentoAlarmeResumidoAlterada<SensoresFertil>>(FuncaoEventoApontamentoAlarmeResumidoAlterada));

        disposable?.Dispose();
        disposable = disposableContainer;
        
        MenuEnabled = true;
    }

    /// <summary>
    /// Drops the alarm subscriptions before the generic base finalization runs.
    /// </summary>
    protected override Task Finalizar()
    {
        disposable?.Dispose();
        return Finalizar<AvisosFertilMotorHidraulico>();
    }

    /// <summary>
    /// These overrides add no logic of their own. They pick the hydraulic-motor warning type for
    /// the generic base operations.
    /// </summary>
    protected override Task AlterarCorteSecao()
    {
        return base.AlterarCorteSecao<AvisosFertilMotorHidraulico>();
    }

    protected override Task AlterarCorteSecaoSecao(object arg)
    {
        return base.AlterarCorteSecaoSecao<AvisosFertilMotorHidraulico>(arg);
    }

    /// <summary>
    /// Sends the user's edited copy, not ComandoAtual.
    /// </summary>
    protected override Task AlterarComando()
    {
        return base.AlterarComando<ComandoFertilMotorHidraulico>(ComandoEditavel);
    }

    protected override Task AlterarStatus()
    {
        return base.AlterarStatus<AvisosFertilMotorHidraulico>();
    }

    protected override Task AlterarStatusSecao(object arg)
    {
        return base.AlterarStatusSecao<AvisosFertilMotorHidraulico>(arg);
    }

    protected override Task AlterarParametros()
    {
        return base.AlterarParametros<AvisosFertilMotorHidraulico>();
    }

    protected override Task AlterarContorno()
    {
        return base.AlterarContorno<AvisosFertilMotorHidraulico>();
    }
    
    protected override Task AlterarLinha()
    {
        return base.AlterarLinha<AvisosFertilMotorHidraulico>();
    }

    protected override Task AlterarReta()
    {
        return base.AlterarReta<AvisosFertilMotorHidraulico>();
    }

    protected override Task PausarLinha()
    {
        return base.PausarLinha<AvisosFertilMotorHidraulico>();
    }

    protected override Task CancelarLinha()
    {
        return base.CancelarLinha<AvisosFertilMotorHidraulico>();
    }
    
    /// <summary>
    /// Commands of any other type are ignored. The clone keeps ComandoAtual from being the same
    /// object as the one passed in.
    /// </summary>
    protected override void ComandoControladorAlterado<TComando>(TComando comando)
    {
        if (comando is ComandoFertilMotorHidraulico comandoHidraulico)
        {
            ComandoAtual = comandoHidraulico.Clone();
        }
    }
    
    private Task FuncaoEventoApontamentoAlarmeAlterada(ApontamentoAlarmeAlterada<SensoresFertil> notification,
	    CancellationToken cancellationtoken)
    {
	    // Ignores the event when there is no controller yet, or when the alarm belongs to another
	    // device or application type.
	    if (Controlador is null || notification.ApontamentoAlarme.Identidade.IdentidadeDispositivoAplicando.IdentidadeDispositivo != Controlador.Identidade.IdentidadeDispositivo || notification.ApontamentoAlarme.Identidade.IdentidadeDispositivoAplicando.IdentidadeTipoAplicacao != IdentidadeTipoAplicacao ) { return Task.CompletedTask; }
	    // When GPS signal is lost while the controller status is on, the status command runs, the
	    // same path as the user's status toggle.
	    if (notification.ApontamentoAlarme.Identidade.IdentidadeAlarme == FabricaIdentidadeAlarmeFertil.PerdaSinalGps && Controlador.StatusControlador.Status)
	    {
		    ComandoAlterarStatus.Execute(null);
	    }
		
	    // Send waits until the popup subscribers have run on the synchronization context, and only
	    // then does the handler return its completed task.
	    SynchronizationContext.Send(_ => 
	    {
		    ShowPopupAlarme?.Invoke(notification);
	    }, null);
	    return Task.CompletedTask;
    }

    /// <summary>
    /// Same filtering, GPS-loss handling and popup dispatch as the full alarm handler, applied to
    /// summary alarm notifications.
    /// </summary>
    private Task FuncaoEventoApontamentoAlarmeResumidoAlterada(ApontamentoAlarmeResumidoAlterada<SensoresFertil> notification,
	    CancellationToken cancellationtoken)
    {
	    if (Controlador is null || notification.ApontamentoAlarmeResumido.Identidade.IdentidadeDispositivoAplicando.IdentidadeDispositivo != Controlador.Identidade.IdentidadeDispositivo || notification.ApontamentoAlarmeResumido.Identidade.IdentidadeDispositivoAplicando.IdentidadeTipoAplicacao != IdentidadeTipoAplicacao ) { return Task.CompletedTask; }
	    if (notification.ApontamentoAlarmeResumido.Identidade.IdentidadeAlarme == FabricaIdentidadeAlarmeFertil.PerdaSinalGps && Controlador.StatusControlador.Status)
	    {
		    ComandoAlterarStatus.Execute(null);
	    }
		
	    SynchronizationContext.Send(_ =>
	    {
		    ShowPopupAlarmeResumido?.Invoke(notification);
	    }, null);
	    return Task.CompletedTask;
    }
    
    /// <summary>
    /// Adds the polygon only when the collection is empty. From the constructor the field has just
    /// been created empty, so the "Pintura" entry is always added there, as a new collection that
    /// raises a notification.
    /// </summary>
    private void InitializeCollections()
    {
        if (!ColecaoDeInformacaoShapePolygonMutable.Any())
        {
            ColecaoDeInformacaoShapePolygonMutable =
            [
	            new InformacaoShapePoligono { Nome = "Pintura", Legenda = legendaPintarTrajetoria },
            ];
		}
    }
}
