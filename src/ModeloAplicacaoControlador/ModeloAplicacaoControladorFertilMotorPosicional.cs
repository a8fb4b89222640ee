/*
 * Drives the user-facing model of one fertilizer controller: it holds the command in force and an
 * editable command, exposes observable point, line and polygon collections for drawing, and
 * forwards user actions to generic base operations tied to AvisosFertilMotorPosicional.
 * Inicializar runs the base startup first and then loads the work. It then sums the section
 * widths, records the fertilizer sensor identities and registers two alarm handlers, whose
 * registrations live in the disposable field until Finalizar or the next Inicializar disposes
 * them. Manual section changes go through AlterarStatusSecaoManual, which only accepts changes at
 * the edge of the run of active sections. Alarm notifications for this device and application type
 * raise popup events on the synchronization context and can switch the controller status when GPS
 * signal is lost.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using Solribex.Framework.Aplicacao.Messaging;
using Solribex.Maquina.Cadastro.DominioCapacidade.Mensagens.ModuloBase.Trabalhos.Dados;
using Solribex.Maquina.Controladores.Mensagens;
using Solribex.Maquina.Controladores.Mensagens.Fertil;
using Solribex.Maquina.Controladores.Mensagens.Fertil.ControlandoFertilMotorPosicional;
using Solribex.Mathematics.Model.Dimensions.Length;
using Solribex.Presentation.View;
using Solribex.Maquina.Cadastro.DominioControlador.Mensagens.ModuloBase.Controladores;
using Solribex.Maquina.Cadastro.DominioControlador.Mensagens.ModuloFertil;
using Solribex.Maquina.Cadastro.DominioControlador.Mensagens.ModuloFertil.Alarmes;
using Solribex.Maquina.Cadastro.DominioControlador.Mensagens.ModuloFertil.Indicadores;
using Solribex.Maquina.Cadastro.DominioControlador.Mensagens.ModuloFertil.Sensores;
using Solribex.Maquina.Cadastro.DominioOperacao.Mensagens.ApontamentosAlarme;
using Solribex.Maquina.Cadastro.DominioOperacao.Mensagens.ApontamentosAlarmeResumido;
using Solribex.Maquina.Embarcado.Componentes.Mensagens.ModuloAnalogico.SensoresAdubo;
using Solribex.Maquina.Embarcado.Componentes.Mensagens.ModuloAnalogico.SensoresAdubo.Dados;
using Solribex.Maquina.Mensagens.ModuloControlador.TiposControlador.Dados;
using Solribex.Maquina.Mensagens.ModuloEmbarcado.Componentes.Dados;
using Solribex.Maquina.Mensagens.ModuloEmbarcado.Microcontroladores.Dados;
using Solribex.Maquina.Mensagens.ModuloOperacao.ApontamentosAlarme.Dados;
using Solribex.Maquina.Mensagens.ModuloOperacao.ApontamentosAlarmeResumido.Dados;
using Solribex.Maquina.Mensagens.ModuloOperacao.SessoesDeTrabalho.Dados;

namespace Solribex.Maquina.Controladores.ModeloAplicacao.Fertil.ModeloAplicacaoControlador;

public partial class ModeloAplicacaoControladorFertilMotorPosicional : ModeloAplicacaoControladorFertil
{
    /// <summary>
    /// Legend for the "Pintura" polygon created in InitializeCollections; the legend and its paint
    /// use the same colour value.
    /// </summary>
    private readonly Mathematics.Model.Drawing.LegendWithPaint legendaPintarTrajetoria =
       new Mathematics.Model.Legends.LegendaFixa(new Mathematics.Model.Drawing.Color(150, 118, 253, 158), new Mathematics.Model.Drawing.Paint(0f, new Mathematics.Model.Drawing.Color(150, 118, 253, 158), true));
    /// <summary>
    /// Raised through SynchronizationContext.Send, so subscribers run on that context, and the bus
    /// handler waits until they finish.
    /// </summary>
    public event Action<ApontamentoAlarmeAlterada<SensoresFertil>>? ShowPopupAlarme;
    public event Action<ApontamentoAlarmeResumidoAlterada<SensoresFertil>>? ShowPopupAlarmeResumido;
    /// <summary>
    /// Holds the bus handler registrations made in Inicializar. Each new Inicializar swaps in a new
    /// container and disposes the old one, and Finalizar disposes the current one.
    /// </summary>
    private DisposableContainer? disposable;
    /// <summary>
    /// Fertilizer sensor identities in ascending Identidade.Valor order. The field is only assigned
    /// when the sensor query succeeds with at least one sensor; otherwise it keeps its previous
    /// value, or null if it was never set.
    /// </summary>
    private IdentidadeComponente[] sensoresAduboIdentidadeComponente;
    /// <summary>
    /// Sum of all section widths in metres, computed in Inicializar; LarguraImplemento holds the
    /// same value as a float for binding.
    /// </summary>
    private Metre larguraImplemento;

    /// <summary>
    /// ComandoEditavel starts from a clone of the new ComandoAtual. From then on, ComandoAtual only
    /// changes in ComandoControladorAlterado, while AlterarComando sends ComandoEditavel.
    /// </summary>
    public ModeloAplicacaoControladorFertilMotorPosicional(Bus bus, MessageDialog messageDialog, SynchronizationContext synchronizationContext) : base(bus, messageDialog, synchronizationContext)
    {
        ComandoAtual = new();
        ComandoEditavel = ComandoAtual.Clone();
        InitializeCollections();
    }

    private float larguraImplementoValor;
    
    public float LarguraImplemento
    {
        get => larguraImplementoValor;
        set
        {
            // Exact float comparison, so only a value that differs in any bit raises
            // PropertyChanged.
            if (larguraImplementoValor == value)
                return;

            larguraImplementoValor = value;
            OnPropertyChanged(nameof(LarguraImplemento));
        }
    }
    
    public override IdentidadeTipoControlador IdentidadeTipoControlador => new(IdentidadeTipoAplicacao, (byte)2);

    public override ComandoFertil ComandoFertil => ComandoAtual;
    
    private ComandoFertilMotorPosicional comandoAtual;
    
    /// <summary>
    /// ComandoFertil returns this property, so the setter notifies both names to keep bindings to
    /// either one current.
    /// </summary>
    public ComandoFertilMotorPosicional ComandoAtual
    {
        get => comandoAtual;
        private set
        {
            if (Equals(comandoAtual, value))
                return;

            comandoAtual = value;
            OnPropertyChanged(nameof(ComandoFertil));
            OnPropertyChanged(nameof(ComandoAtual));
        }
    }

    private ComandoFertilMotorPosicional comandoEditavel;
    
    public ComandoFertilMotorPosicional ComandoEditavel
    {
        get => comandoEditavel;
        set
        {
            if (Equals(comandoEditavel, value))
                return;

            comandoEditavel = value;

            OnPropertyChanged(nameof(ComandoEditavel));
        }
    }

    
    private ObservableCollection<InformacaoShapePonto> colecaoDeInformacaoShapePontoMutable = new();
    public ObservableCollection<InformacaoShapePonto> ColecaoDeInformacaoShapePontoMutable
    {
        get => colecaoDeInformacaoShapePontoMutable;
        private set
        {
            if (Equals(colecaoDeInformacaoShapePontoMutable, value))
                return;

            colecaoDeInformacaoShapePontoMutable = value;
            OnPropertyChanged(nameof(ColecaoDeInformacaoShapePontoMutable));
        }
    }
    
    private ObservableCollection<InformacaoShapeLinha> colecaoDeInformacaoShapeLinhaMutable = new();

    public ObservableCollection<InformacaoShapeLinha> ColecaoDeInformacaoShapeLinhaMutable
    {
        get => colecaoDeInformacaoShapeLinhaMutable;
        private set
        {
            if (Equals(colecaoDeInformacaoShapeLinhaMutable, value))
                return;

            colecaoDeInformacaoShapeLinhaMutable = value;
            OnPropertyChanged(nameof(ColecaoDeInformacaoShapeLinhaMutable));
        }
    }

    private ObservableCollection<InformacaoShapePoligono> colecaoDeInformacaoShapePolygonMutable = new();
    public ObservableCollection<InformacaoShapePoligono> ColecaoDeInformacaoShapePolygonMutable
    {
        get => colecaoDeInformacaoShapePolygonMutable;
        private set
        {
            if (Equals(colecaoDeInformacaoShapePolygonMutable, value))
                return;

            colecaoDeInformacaoShapePolygonMutable = value;
            OnPropertyChanged(nameof(ColecaoDeInformacaoShapePolygonMutable));
        }
    }
    
    private bool statusFertil;
    
    public bool StatusFertil
    {
        get => statusFertil;
        private set
        {
            if (statusFertil == value)
                return;

            statusFertil = value;
            OnPropertyChanged(nameof(StatusFertil));
        }
    }
    
    private bool statusCorteSecao;
    
    public bool StatusCorteSecao
    {
        get => statusCorteSecao;
        private set
        {
            if (statusCorteSecao == value)
                return;

            statusCorteSecao = value;
            OnPropertyChanged(nameof(StatusCorteSecao));
        }
    }
    
    /// <summary>
    /// Starts true, and Inicializar sets it back to true on both its failure and success paths.
    /// </summary>
    private bool menuEnabled = true;
    
    public bool MenuEnabled
    {
        get => menuEnabled;
        set
        {
            if (menuEnabled == value)
                return;

            menuEnabled = value;
            OnPropertyChanged(nameof(MenuEnabled));
        }
    }

    /// <summary>
    /// Returns true after forwarding to the base AlterarStatusSecao, and false when the change is
    /// refused. With more than two sections, a section whose Status is true can change only at
    /// either end or beside a false neighbour. A section whose Status is false can change only
    /// beside a true neighbour, unless every section is false. Example with five sections
    /// [true,true,true,false,false]: index 1 is refused (both neighbours true), index 2 is accepted
    /// (index 3 false), index 3 is accepted (index 2 true) and index 4 is refused.
    /// </summary>
    public async Task<bool> AlterarStatusSecaoManual(object arg)
    {
        if (arg is not ConfiguracaoSecao secao ||
            Controlador is null ||
            !Controlador.StatusControlador.Status)
        {
            return false;
        }

        // Sections are matched by Nome, so the position comes from StatusDasSessoes and not from
        // the passed object.
        var indexSecao = StatusDasSessoes.IndexOf(x => x.Nome == secao.Nome);

        // One or two sections have no middle to protect, so every change is accepted.
        if (StatusDasSessoes.Count <= 2)
        {
            await AlterarStatusSecao<AvisosFertilMotorPosicional>(arg).WithSync();
            return true;
        }

        if (secao.Status)
        {
            if (indexSecao == 0 || indexSecao == StatusDasSessoes.Count - 1)
            {
                await AlterarStatusSecao<AvisosFertilMotorPosicional>(arg).WithSync();
                return true;
            }

            // The end cases returned above, so indexSecao is between 1 and Count - 2 here and both
            // neighbour lookups stay in range.
            if (!StatusDasSessoes[indexSecao - 1].Status || !StatusDasSessoes[indexSecao + 1].Status)
            {
                await AlterarStatusSecao<AvisosFertilMotorPosicional>(arg).WithSync();
                return true;
            }

            return false;
        }

        // When no section is true, any section may be the first one chosen.
        if (StatusDasSessoes.All(x => !x.Status))
        {
            await AlterarStatusSecao<AvisosFertilMotorPosicional>(arg).WithSync();
            return true;
        }

        // Count is at least three here, so index 1 exists.
        if (indexSecao == 0)
        {
            if (!StatusDasSessoes[1].Status)
            {
                return false;
            }

            await AlterarStatusSecao<AvisosFertilMotorPosicional>(arg).WithSync();
            return true;
        }

        if (indexSecao == StatusDasSessoes.Count - 1)
        {
            // ^2 is the second-to-last section, the only neighbour of the last one.
            if (!StatusDasSessoes[^2].Status)
            {
                return false;
            }

            await AlterarStatusSecao<AvisosFertilMotorPosicional>(arg).WithSync();
            return true;
        }

        // A middle section needs at least one true neighbour, so the new true section extends an
        // existing run rather than starting a separate one.
        if (!StatusDasSessoes[indexSecao - 1].Status && !StatusDasSessoes[indexSecao + 1].Status)
        {
            return false;
        }

        await AlterarStatusSecao<AvisosFertilMotorPosicional>(arg).WithSync();
        return true;
    }
    #region override_methods

    protected override async Task Inicializar()
    {
        // If the generic base startup fails, only the menu is re-enabled. Width, sensors and alarm
        // handlers are left unset or as they were.
        if (!await Inicializar<AvisosFertilMotorPosicional,
            ComandoFertilMotorPosicional,
            MetasSensorFertil,
            MetasAlarmeFertil,
            IndicadoresFertil,
            SensoresFertil>().WithSync())
        {
            MenuEnabled = true;
            return;
        }

        await ComandandoCarregarTrabalho().WithSync();

        // Width is read only after ComandandoCarregarTrabalho has completed. Example: sections of
        // 3, 3 and 4.5 m give 10.5 m, and LarguraImplemento becomes 10.5f.
        larguraImplemento = new(Controlador.ConfiguracaoControlador.SessaoDeTrabalho.Secoes.Sum(x => x.Largura.Value));
        LarguraImplemento = (float)larguraImplemento.Value;

        // Asks the bus for every fertilizer sensor of this controller's device; the null second
        // argument is passed as it stands.
        var cstSensorAdubo = await Bus.Send(new ObterTodosSensoresAdubo(Controlador.Identidade.IdentidadeDispositivo, null)).WithSync();
        if (cstSensorAdubo.TryGetValue(out var sensorAdubo, out AvisosSensorAdubo avisoSensorAdubo)
            && sensorAdubo.Length != 0)
        {
            // Sorting by Identidade.Valor makes each index in sensoresAduboIdentidadeComponente
            // follow ascending identity order.
            sensorAdubo = sensorAdubo.OrderBy(x => x.Identidade.Valor).ToArray();
            sensoresAduboIdentidadeComponente = new IdentidadeComponente[sensorAdubo.Length];
            for (int i = 0; i < sensorAdubo.Length; i++)
            {
                sensoresAduboIdentidadeComponente[i] = sensorAdubo[i].Identidade;
            }
        }

        // The new registrations are built before the old container is disposed, so a repeated
        // Inicializar ends with exactly one set of handlers in the field.
        DisposableContainer disposableContainer = new();

        disposableContainer.Add(Bus.RegisterEventHandler<ApontamentoAlarmeAlterada<SensoresFertil>>(FuncaoEventoApontamentoAlarmeAlterada));
        disposableContainer.Add(Bus.RegisterEventHandler<ApontamentoAlarmeResumidoAlterada<SensoresFertil>>(FuncaoEventoApontamentoAlarmeResumidoAlterada));

        disposable?.Dispose();
        disposable = disposableContainer;

        MenuEnabled = true;

        // Initial doses are set last, after the menu is enabled and the alarm handlers are
        // registered.
        await SetInitialDoses().WithSync();
    }

    protected override Task Finalizar()
    {
        // Alarm handlers are removed before the base shutdown runs, so no popup is raised during
        // or after it.
        disposable?.Dispose();
        return base.Finalizar<AvisosFertilMotorPosicional>();
    }

    protected override Task AlterarCorteSecao()
    {
        return base.AlterarCorteSecao<AvisosFertilMotorPosicional>();
    }

    protected override Task AlterarComando()
    {
        // Sends the user's edited command. ComandoAtual is not touched here and only follows once
        // ComandoControladorAlterado reports the new command.
        return base.AlterarComando(ComandoEditavel);
    }

    protected override Task AlterarStatus()
    {
        return base.AlterarStatus<AvisosFertilMotorPosicional>();
    }

    protected override Task AlterarCorteSecaoSecao(object arg)
    {
        return base.AlterarCorteSecaoSecao<AvisosFertilMotorPosicional>(arg);
    }

    protected override async Task AlterarStatusSecao(object arg)
    {
        // Every section change goes through the adjacency rules; the accepted or refused result is
        // discarded here.
        await AlterarStatusSecaoManual(arg).WithSync();
    }

    protected override Task AlterarParametros()
    {
        return base.AlterarParametros<AvisosFertilMotorPosicional>();
    }

    protected override Task AlterarContorno()
    {
        return base.AlterarContorno<AvisosFertilMotorPosicional>();
    }

    protected override Task AlterarLinha()
    {
        return base.AlterarLinha<AvisosFertilMotorPosicional>();
    }

    protected override Task AlterarReta()
    {
        return base.AlterarReta<AvisosFertilMotorPosicional>();
    }

    protected override Task PausarLinha()
    {
        return base.PausarLinha<AvisosFertilMotorPosicional>();
    }

    protected override Task CancelarLinha()
    {
        return base.CancelarLinha<AvisosFertilMotorPosicional>();
    }

    protected override void ComandoControladorAlterado<TComando>(TComando comando)
    {
        // Commands of any other type are ignored, so ComandoAtual keeps its last value. A clone is
        // stored rather than the received instance.
        if (comando is ComandoFertilMotorPosicional comandoPosicional)
        {
            ComandoAtual = comandoPosicional.Clone();
        }
    }
    
    /// <summary>
    /// Handles only alarms whose applying device and application type match this controller.
    /// </summary>
    private Task FuncaoEventoApontamentoAlarmeAlterada(ApontamentoAlarmeAlterada<SensoresFertil> notification, CancellationToken cancellationtoken)
    {
        if (Controlador is not null &&
            notification.ApontamentoAlarme.Identidade.IdentidadeDispositivoAplicando.IdentidadeDispositivo == Controlador.Identidade.IdentidadeDispositivo &&
            notification.ApontamentoAlarme.Identidade.IdentidadeDispositivoAplicando.IdentidadeTipoAplicacao == IdentidadeTipoAplicacao)
        {
            // A GPS-signal-loss alarm while the controller status is on runs ComandoAlterarStatus
            // with a null argument, using the same path as the user's status action.
            if (notification.ApontamentoAlarme.Identidade.IdentidadeAlarme == FabricaIdentidadeAlarmeFertil.PerdaSinalGps &&
                Controlador.StatusControlador.Status)
            {
                ComandoAlterarStatus.Execute(null);
            }

            SynchronizationContext.Send(_ =>
            {
                ShowPopupAlarme?.Invoke(notification);
            }, null);
        }

        return Task.CompletedTask;
    }

    /// <summary>
    /// Same filtering and GPS-loss handling as FuncaoEventoApontamentoAlarmeAlterada, but for
    /// summarized alarm notifications and ShowPopupAlarmeResumido.
    /// </summary>
    private Task FuncaoEventoApontamentoAlarmeResumidoAlterada(ApontamentoAlarmeResumidoAlterada<SensoresFertil> notification, CancellationToken cancellationtoken)
    {
        if (Controlador is not null &&
            notification.ApontamentoAlarmeResumido.Identidade.IdentidadeDispositivoAplicando.IdentidadeDispositivo == Controlador.Identidade.IdentidadeDispositivo &&
            notification.ApontamentoAlarmeResumido.Identidade.IdentidadeDispositivoAplicando.IdentidadeTipoAplicacao == IdentidadeTipoAplicacao)
        {
            if (notification.ApontamentoAlarmeResumido.Identidade.IdentidadeAlarme == FabricaIdentidadeAlarmeFertil.PerdaSinalGps &&
                Controlador.StatusControlador.Status)
            {
                ComandoAlterarStatus.Execute(null);
            }

            SynchronizationContext.Send(_ =>
            {
                ShowPopupAlarmeResumido?.Invoke(notification);
            }, null);
        }

        return Task.CompletedTask;
    }
    #endregion override_methods

    /// <summary>
    /// Creates the single "Pintura" polygon that uses legendaPintarTrajetoria. It is called from
    /// the constructor, where the collection is still empty, so the guard only matters if it is
    /// called again.
    /// </summary>
    private void InitializeCollections()
    {
        if (!ColecaoDeInformacaoShapePolygonMutable.Any())
            ColecaoDeInformacaoShapePolygonMutable = new(new List<InformacaoShapePoligono>()
            {
                new () { Nome = "Pintura", Legenda = legendaPintarTrajetoria }
            });
    }
}
