/*
 * Drives a fertilizer calibration test screen: it loads or creates the controlling device on run
 * start, fills product and motor lists, and sends a motor run or stop command to the component of
 * the chosen product and motor. On run start it validates the application type and reads the
 * device session. It fills two dictionaries keyed "product-motor" with component identities and
 * calibrations, registers one status-event handler chosen by controller type, and creates a fresh
 * finish timer. Changing target weight, product, motor or RPM recomputes duration and turn target
 * through UpdateTempoVariables. A test ends when status events report the target turns, minus two,
 * counted from the first status, or when the timer fires.
 */
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Windows.Input;
using System.Timers;
using Solribex.Framework.Aplicacao.Messaging;
using Solribex.Maquina.Cadastro.DominioCapacidade.Mensagens;
using Solribex.Maquina.Cadastro.DominioControlador.Mensagens.ModuloBase.DispositivosAplicando;
using Solribex.Maquina.Cadastro.DominioControlador.Mensagens.ModuloBase.DispositivosControlando;
using Solribex.Maquina.Cadastro.DominioControlador.Mensagens.ModuloBase.TiposAplicacao;
using Solribex.Maquina.Cadastro.DominioControlador.Mensagens.ModuloFertil.Alarmes;
using Solribex.Maquina.Cadastro.DominioControlador.Mensagens.ModuloFertil.DispositivosAplicando;
using Solribex.Maquina.Cadastro.DominioControlador.Mensagens.ModuloFertil.DispositivosControlando;
using Solribex.Maquina.Cadastro.DominioControlador.Mensagens.ModuloFertil.Indicadores;
using Solribex.Maquina.Cadastro.DominioControlador.Mensagens.ModuloFertil.Sensores;
using Solribex.Maquina.Cadastro.DominioControlador.Mensagens.ModuloFertil.TiposAplicacao;
using Solribex.Maquina.Cadastro.DominioControlador.Mensagens.ModuloFertil.TiposControlador;
using Solribex.Maquina.Cadastro.DominioOperacao.Mensagens;
using Solribex.Maquina.Controladores.ModeloAplicacao.Fertil.Resources;
using IdentidadeTipoControlador = Solribex.Maquina.Mensagens.ModuloControlador.TiposControlador.Dados.IdentidadeTipoControlador;
using Solribex.Maquina.Mensagens.ModuloControlador.TiposControlador;
using Solribex.Maquina.Mensagens.ModuloEmbarcado.Componentes.Dados;
using Solribex.Maquina.Mensagens.ModuloOperacao.SessoesDoDispositivo;
using Solribex.Maquina.Mensagens.ModuloOperacao.SessoesDoDispositivo.Dados;
using Solribex.Mathematics.Model.Dimensions.Length;
using Solribex.Presentation.View;
using Solribex.Presentation.View.UseCase;
using Solribex.Threading;
using Solribex.Maquina.Embarcado.Componentes.Mensagens;
using Solribex.Maquina.Embarcado.Componentes.Mensagens.ModuloFrequencia.ControladoresMotor;
using Solribex.Maquina.Embarcado.Componentes.Mensagens.ModuloFrequencia.ControladoresMotor.Eventos;
using Solribex.Maquina.Embarcado.Componentes.Mensagens.ModuloFrequencia.ControladoresMotorPosicional;
using Solribex.Maquina.Embarcado.Componentes.Mensagens.ModuloFrequencia.ControladoresMotorPosicional.Eventos;
using Solribex.Maquina.Embarcado.Componentes.Mensagens.ModuloFrequencia.ControladoresMotorPosicional.Dados;
using Solribex.Maquina.Embarcado.Componentes.Mensagens.ModuloFrequencia.ControladoresMotor.Dados;

namespace Solribex.Maquina.Controladores.ModeloAplicacao.Fertil;

/// <summary>
/// Takes the controller type identity as run input and produces no output value; its disposal
/// releases the event registrations and the timer.
/// </summary>
public class ModeloApresentacaoTesteVolume : PresentationModelBase<IdentidadeTipoControlador, Void>, IDisposable
{
    private readonly SynchronizationContext synchronizationContext;
    private readonly Bus bus;
    private readonly MessageDialog messageDialog;
    private SessaoDoDispositivo? sessaoDispositivo;
    /// <summary>
    /// Keys come from GetStringNomeMotor; the value is null when the section's theoretical
    /// component equals a default IdentidadeComponente, which makes the command methods refuse to
    /// send.
    /// </summary>
    private readonly Dictionary<string, IdentidadeComponente?> identidadeComponenteDictionary = new();
    /// <summary>
    /// Taken from QuantidadeDeGirosNoTesteMotor, or 50 when absent, and used only to scale
    /// CalibracaoAtualEmKg.
    /// </summary>
    private int quantidadesDeGiros;
    private DisposableContainer? disposable;
    /// <summary>
    /// Null means "not captured yet". The first status after the start stores TotalDeVoltas here,
    /// so progress is measured from that point.
    /// </summary>
    private uint? giroInicialMotor;
    /// <summary>
    /// Replaced by the run input; its Valor chooses both the registered status handler and the
    /// command path in the start and stop commands.
    /// </summary>
    private IdentidadeTipoControlador identidadeTipoControlador = new IdentidadeTipoControlador();
    /// <summary>
    /// Same keys as identidadeComponenteDictionary; each value is that section's calibration for
    /// that product, or 0 when the section has none.
    /// </summary>
    private readonly Dictionary<string, float> calibracaoDictionary = new();
    /// <summary>
    /// Component that the last command was sent to; status events from any other component are
    /// ignored.
    /// </summary>
    private IdentidadeComponente? idComponente;
    /// <summary>
    /// Created without an interval at run start; the start command sets Interval and starts it, and
    /// both finishing paths stop it.
    /// </summary>
    private System.Timers.Timer? timerFinishTest;
    /// <summary>
    /// Holds "Motor 1" to "Motor N", one entry per section of the controlling device.
    /// </summary>
    public ObservableCollection<string> Motores { get; } = new();
    /// <summary>
    /// Always three entries in this order, so index 0, 1 and 2 match ComponenteTeorico0, 1, 2 and
    /// calibrations Um, Dois, Tres.
    /// </summary>
    public ObservableCollection<string> Produtos { get; } = new();

    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    private ICommand showPopUpTesteFinalizado;

    public ModeloApresentacaoTesteVolume(Bus bus,
        NavigationController navigationController,
        SynchronizationContext synchronizationContext, MessageDialog messageDialog)
    {
        this.bus = bus;
        this.synchronizationContext = synchronizationContext;
        this.messageDialog = messageDialog;
        ComandoIniciarTesteFertilPeso =
            new SynchronizedCommand(FuncaoComandoIniciarTesteFertilPeso, SynchronizationBehavior.ContextBehavior);
        ComandoPararTesteFertilPeso =
            new SynchronizedCommand(FuncaoComandoPararTesteFertilPeso, SynchronizationBehavior.ContextBehavior);

        ComandoVoltar = new SynchronizedCommand(() => navigationController.PopAsync(this),
            SynchronizationBehavior.ContextBehavior);

        // Starts as a no-op; the public setter lets a view put its own finish popup here, and it
        // is executed when a test ends by turns or by timer.
        ShowPopUpTesteFinalizado = new SynchronizedCommand
        (
            () => { }, SynchronizationBehavior.ContextBehavior
        );
    }

    public ICommand ComandoVoltar { get; }

    public ICommand ComandoPararTesteFertilPeso { get; }
    public ICommand ComandoIniciarTesteFertilPeso { get; }

    public ICommand ShowPopUpTesteFinalizado
    {
        get => showPopUpTesteFinalizado;
        set
        {
            if (Equals(showPopUpTesteFinalizado, value)) return;
            showPopUpTesteFinalizado = value;
            OnPropertyChanged();
        }
    }

    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    private float calibracaoAtual;

    /// <summary>
    /// Amount delivered per motor turn: UpdateTempoVariables divides the target weight by it to get
    /// the turn target.
    /// </summary>
    public float CalibracaoAtual
    {
        get => calibracaoAtual;
        private set
        {
            if (calibracaoAtual == value) return;
            calibracaoAtual = value;
            OnPropertyChanged();
        }
    }

    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    private float pesoDesejado;

    /// <summary>
    /// The recompute runs before this property's own notification, so dependent values are already
    /// updated when listeners see the new weight.
    /// </summary>
    public float PesoDesejado
    {
        get => pesoDesejado;
        set
        {
            if (pesoDesejado == value) return;
            pesoDesejado = value;
            OnPesoDesejadoChanged();
            OnPropertyChanged();
        }
    }

    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    private float calibracaoAtualEmKg;

    /// <summary>
    /// Calibration times quantidadesDeGiros, for example 0.2 × 50 = 10.
    /// </summary>
    public float CalibracaoAtualEmKg
    {
        get => calibracaoAtualEmKg;
        private set
        {
            if (calibracaoAtualEmKg == value) return;
            calibracaoAtualEmKg = value;
            OnPropertyChanged();
        }
    }

    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    private float rpmTest;

    /// <summary>
    /// Changing the test RPM recomputes the estimated duration; the turn target does not depend on
    /// RPM.
    /// </summary>
    public float RpmTest
    {
        get => rpmTest;
        set
        {
            if (rpmTest == value) return;
            rpmTest = value;
            UpdateTempoVariables();
            OnPropertyChanged();
        }
    }

    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    private float tempoCalibracaoSeconds;

    /// <summary>
    /// Estimated run length; the start command sets the finish timer to this plus 2 seconds.
    /// </summary>
    public float TempoCalibracaoSeconds
    {
        get => tempoCalibracaoSeconds;
        set
        {
            if (tempoCalibracaoSeconds == value) return;
            tempoCalibracaoSeconds = value;
            OnPropertyChanged();
        }
    }

    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    private bool testeInicializado;

    /// <summary>
    /// Gates the start and stop commands and the status handlers: only starts when false, only
    /// stops when true, and events are ignored while false.
    /// </summary>
    public bool TesteInicializado
    {
        get => testeInicializado;
        set
        {
            if (testeInicializado == value) return;
            testeInicializado = value;
            OnPropertyChanged();
        }
    }

    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    private string motorSelecionado = string.Empty;

    public string MotorSelecionado
    {
        get => motorSelecionado;
        set
        {
            if (string.Equals(motorSelecionado, value, StringComparison.Ordinal)) return;
            motorSelecionado = value;
            OnMotorSelecionadoChanged();
            OnPropertyChanged();
        }
    }

    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    private string produtoSelecionado = string.Empty;

    public string ProdutoSelecionado
    {
        get => produtoSelecionado;
        set
        {
            if (string.Equals(produtoSelecionado, value, StringComparison.Ordinal)) return;
            produtoSelecionado = value;
            OnProdutoSelecionadoChanged();
            OnPropertyChanged();
        }
    }

    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    private float quantidadeDeGirosParaPesoDesejado;

    /// <summary>
    /// Kept as a float and truncated to uint when sent; for example 5 / 0.2 = 25 turns.
    /// </summary>
    public float QuantidadeDeGirosParaPesoDesejado
    {
        get => quantidadeDeGirosParaPesoDesejado;
        private set
        {
            if (quantidadeDeGirosParaPesoDesejado == value) return;
            quantidadeDeGirosParaPesoDesejado = value;
            OnPropertyChanged();
        }
    }

    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    private uint giroAtualDoMotor;

    /// <summary>
    /// Turns counted from the first status after a start, set to the target value when the test
    /// finishes.
    /// </summary>
    public uint GiroAtualDoMotor
    {
        get => giroAtualDoMotor;
        set
        {
            if (giroAtualDoMotor == value) return;
            giroAtualDoMotor = value;
            OnPropertyChanged();
        }
    }

    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    private float rpmReal;

    public float RpmReal
    {
        get => rpmReal;
        private set
        {
            if (rpmReal == value) return;
            rpmReal = value;
            OnPropertyChanged();
        }
    }

    /// <summary>
    /// Releases the bus event registrations and the finish timer after the base disposal.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
        base.Dispose(disposing);
        disposable?.Dispose();
        timerFinishTest?.Dispose();
    }

    /// <summary>
    /// Loads the device and wires the screen for one run; each early return leaves previous lists,
    /// handlers and timer as they were.
    /// </summary>
    protected override async Task OnRunStarting(IdentidadeTipoControlador input)
    {
        // Only the Fertil application type is accepted; anything else shows an error and navigates
        // back.
        if (input.IdentidadeTipoAplicacao != FabricaIdentidadeTipoAplicacao.Fertil)
        {
            await messageDialog.ShowAsync(
                StringsFertil.TipoDeControladorInvalidoParaTesteDeCalibracao,
                null,
                EventLevel.Error,
                MessageDialogResult.None);
            ComandoVoltar.Execute(null);
            return;
        }

        identidadeTipoControlador = input;
        TesteInicializado = false;
        var resultSessao = await bus.Send<Result<SessaoDoDispositivo, AvisosSessaoDoDispositivo>>(new ObterSessaoDoDispositivo());

        // A non-zero warning counts as failure even when a session value was returned.
        if (!resultSessao.TryGetValue(out sessaoDispositivo, out var aviso)
            || aviso != 0)
        {
            await messageDialog.ShowAsync(
                StringsFertil.ErroObtendoSessaoDoDispositivo,
                null,
                EventLevel.Error,
                MessageDialogResult.None);

            ComandoVoltar.Execute(null);
            return;
        }

        var identidadeTipoControladorFertil = (IdentidadeTipoControladorFertil)identidadeTipoControlador.Valor;
        var result =
            await RepositorioDispositivoControlandoFertil.Obter(bus, sessaoDispositivo.Identidade.IdentidadeDispositivo,
                sessaoDispositivo.Identidade.IdentidadeDispositivo, identidadeTipoControladorFertil, default).NoSync();

        // When no controlling device exists yet, the applying device is initialised first and then
        // the controlling one, with one 3 m section. If either step fails, the method shows an
        // error and returns, and the screen stays without motors or handlers.
        if (!result.TryGetValue(out var dispositivoControlando, out _))
        {
            var resultAplicando =
                await RepositorioDispositivoAplicandoFertil.ObterOuInicializar(bus, sessaoDispositivo.Identidade.IdentidadeDispositivo,
                    sessaoDispositivo.Identidade.IdentidadeDispositivo, CancellationToken.None).NoSync();
            if (!resultAplicando.TryGetValue(out _, out _))
            {
                await messageDialog.ShowAsync(StringsFertil.DispositivoControlandoENulo, StringsFertil.Erro, EventLevel.Error, MessageDialogResult.None);
                return;
            }

            result =
                await RepositorioDispositivoControlandoFertil.ObterOuInicializar(bus, sessaoDispositivo.Identidade.IdentidadeDispositivo,
                    sessaoDispositivo.Identidade.IdentidadeDispositivo, identidadeTipoControladorFertil,
                    new[] { new Metre(3d) }, CancellationToken.None).NoSync();
            if (!result.TryGetValue(out dispositivoControlando, out _))
            {
                await messageDialog.ShowAsync(StringsFertil.DispositivoControlandoENulo, StringsFertil.Erro, EventLevel.Error, MessageDialogResult.None);
                return;
            }
        }

        // Fallbacks: 50 turns, calibration 0.2, and RPM 100 when the stored RPM is null or below
        // 10, so 8 becomes 100 while 25 stays 25.
        quantidadesDeGiros = dispositivoControlando.Parametros.QuantidadeDeGirosNoTesteMotor ?? 50;
        CalibracaoAtual = dispositivoControlando.Parametros.CalibracaoProdutoUm ?? 0.2f;
        CalibracaoAtualEmKg = CalibracaoAtual * quantidadesDeGiros;
        RpmTest = dispositivoControlando.Parametros.RpmCalibracao is { } rpmCalibracao && rpmCalibracao >= 10 ? rpmCalibracao : 100;
        // Product names are rebuilt each run, falling back to the default product labels when a
        // name is null.
        Produtos.Clear();
        Produtos.Add(dispositivoControlando.Parametros.NomeProdutoP1 ?? StringsFertil.ApresentacaoVelocidadeSimuladaProduto1);
        Produtos.Add(dispositivoControlando.Parametros.NomeProdutoP2 ?? StringsFertil.ApresentacaoVelocidadeSimuladaProduto2);
        Produtos.Add(dispositivoControlando.Parametros.NomeProdutoP3 ?? StringsFertil.ApresentacaoVelocidadeSimuladaProduto3);
    
        // This selection can trigger UpdateTempoVariables, which does nothing while Motores is
        // empty; the dictionaries are only refilled by the next call.
        ProdutoSelecionado = Produtos[0];
        
        // Ends by selecting the first motor, which recomputes duration and turns from the freshly
        // filled dictionaries.
        PreencherIdentidadesMotores(dispositivoControlando);

        // Nenhum and value 3 register no handler, so turns never advance and only the finish timer
        // can end a test; handlers go into a new container so that the previous run's
        // registrations can be released afterwards.
        var newDisposable = new DisposableContainer();
        switch (identidadeTipoControlador.Valor)
        {
            case FabricaIdentidadeTipoControladorFertil.IdentidadeTipoControladorNenhum:
            case 3:
                break;
            case FabricaIdentidadeTipoControladorFertil.IdentidadeTipoControladorEletrohidraulico:
                newDisposable.Add(bus.RegisterEventHandler(new
                    TransientEventMessageHandler<StatusControladorMotorAlterado
                    >(FuncaoEventoStatusControladorMotorAlterado)));
                break;
            case FabricaIdentidadeTipoControladorFertil.IdentidadeTipoControladorPosicional:
                newDisposable.Add(bus.RegisterEventHandler
                    (new TransientEventMessageHandler<StatusControladorMotorPosicionalAlterado>(
                        FuncaoEventoStatusControladorMotorPosicionalAlterado)));
                break;
                
        }
        
        // The old registrations are disposed only after the new container is built, so a second
        // run never keeps two handlers for the same event.
        disposable?.Dispose();
        disposable = newDisposable;
        
        GiroAtualDoMotor = 0;
        // Null or zero gives 100; any later change of weight, product, motor or RPM overwrites
        // this with weight / calibration.
        QuantidadeDeGirosParaPesoDesejado = dispositivoControlando.Parametros.QuantidadeDeGirosNoTesteMotor is null or 0 ? 100 :  dispositivoControlando.Parametros.QuantidadeDeGirosNoTesteMotor.Value;
        // A new timer is created on every run start. The one from a previous run is disposed
        // here.
        timerFinishTest?.Dispose();
        // System.Timers.Timer repeats by default, so TimerCallBack stops it after the first
        // firing.
        timerFinishTest = new System.Timers.Timer();
        timerFinishTest.Elapsed += TimerCallBack;
    }

    /// <summary>
    /// Only detaches the timer callback; the timer object and the bus handlers stay until the next
    /// run start or disposal.
    /// </summary>
    protected override Task OnRunFinishing()
    {
        base.OnRunFinishing();
        if (timerFinishTest != null)
        {
            timerFinishTest.Elapsed -= TimerCallBack;
        }
        return Task.CompletedTask;
    }

    /// <summary>
    /// Runs synchronously on the synchronization context because it changes observable collections
    /// and bound properties.
    /// </summary>
    private void PreencherIdentidadesMotores(DispositivoControlando<ParametroTipoAplicacaoFertil> dispositivoControlando)
    {
        if (sessaoDispositivo is null) return;
        calibracaoDictionary.Clear();
        synchronizationContext.Send
        (
            _ =>
            {
                // Provisional; the motor selection at the end recomputes CalibracaoAtual from the
                // per-section dictionary.
                if(dispositivoControlando.Parametros.CalibracaoProdutoUm!=null) CalibracaoAtual = dispositivoControlando.Parametros.CalibracaoProdutoUm.Value;

                identidadeComponenteDictionary.Clear();
                Motores.Clear();
                for (var i = 0; i < dispositivoControlando.Secoes.Count; i++)
                {
                    var nomeMotor = $"Motor {i + 1}";
                    Motores.Add(nomeMotor);
                }

                for (var index = 0; index < dispositivoControlando.Secoes.Count; index++)
                {
                    // Key is product name plus motor label, for example "A-Motor 2" for
                    // Produtos[0] "A" and section index 1.
                    identidadeComponenteDictionary[GetStringNomeMotor(Produtos[0], Motores[index])] =
                        dispositivoControlando.Secoes[index].ComponenteTeorico0.IdentidadeComponente !=
                        new IdentidadeComponente()
                            ? dispositivoControlando.Secoes[index].ComponenteTeorico0.IdentidadeComponente
                            : null;
                    // Two equal product names give the same key; like the identity above, the
                    // later product's entry then replaces the earlier one.
                    calibracaoDictionary[GetStringNomeMotor(Produtos[0], Motores[index])] =
                        dispositivoControlando.Secoes[index].Parametros.CalibracaoProdutoUm ?? 0;
                }

                for (var index = 0; index < dispositivoControlando.Secoes.Count; index++)
                {
                    identidadeComponenteDictionary[GetStringNomeMotor(Produtos[1], Motores[index])] =
                        dispositivoControlando.Secoes[index].ComponenteTeorico1.IdentidadeComponente !=
                        new IdentidadeComponente()
                            ? dispositivoControlando.Secoes[index].ComponenteTeorico1.IdentidadeComponente
                            : null;
                    calibracaoDictionary[GetStringNomeMotor(Produtos[1], Motores[index])] =
                        dispositivoControlando.Secoes[index].Parametros.CalibracaoProdutoDois ?? 0;
                }

                for (var index = 0; index < dispositivoControlando.Secoes.Count; index++)
                {
                    identidadeComponenteDictionary[GetStringNomeMotor(Produtos[2], Motores[index])] =
                        dispositivoControlando.Secoes[index].ComponenteTeorico2.IdentidadeComponente !=
                        new IdentidadeComponente()
                            ? dispositivoControlando.Secoes[index].ComponenteTeorico2.IdentidadeComponente
                            : null;
                    calibracaoDictionary[GetStringNomeMotor(Produtos[2], Motores[index])] =
                        dispositivoControlando.Secoes[index].Parametros.CalibracaoProdutoTres ?? 0;
                }

                // Motores is empty when there are no sections, and this indexing then throws
                // ArgumentOutOfRangeException.
                MotorSelecionado = Motores[0];
            },
            CancellationToken.None
        );
    }

    /// <summary>
    /// Sends the run command for the selected component, then arms the finish timer and marks the
    /// test started.
    /// </summary>
    private async Task FuncaoComandoIniciarTesteFertilPeso()
    {
        if (TesteInicializado)
        { 
            return;
        }
        // Cleared so that the first status after this start becomes the new baseline for counting
        // turns.
        giroInicialMotor = null;
        switch (identidadeTipoControlador.Valor)
        {
            case FabricaIdentidadeTipoControladorFertil.IdentidadeTipoControladorEletrohidraulico:
                var avisoHidraulico = await AlterarComandoControladorMotor().NoSync();
                // Any non-default warning, including the ErroDesconhecido the command methods
                // return for local checks, aborts the start before the timer is armed.
                if (avisoHidraulico != default)
                {
                    await synchronizationContext.SwitchTo();
                    await messageDialog.ShowAsync(
                        $"{StringsFertil.ErroAlterandoComandoMotorDoisPontos} {avisoHidraulico}",
                        StringsFertil.Erro,
                        EventLevel.Error,
                        MessageDialogResult.None);
                    return;
                }
                break;
            
            case FabricaIdentidadeTipoControladorFertil.IdentidadeTipoControladorPosicional:
                var avisoPosicional = await AlterarComandoControladorMotorPosicional().NoSync();
                if (avisoPosicional != default)
                {
                    await synchronizationContext.SwitchTo();
                    await messageDialog.ShowAsync(
                        $"{StringsFertil.ErroAlterandoComandoMotorDoisPontos} {avisoPosicional}",
                        StringsFertil.Erro,
                        EventLevel.Error,
                        MessageDialogResult.None);
                    return;
                }
                break;
        }

        // Controller types with no case here send no command, but the timer is still armed and the
        // test still marked started.
        if (timerFinishTest != null)
        {
            // For example an estimate of 10 s gives 12000 ms; an estimate of 0 gives 2000 ms.
            timerFinishTest.Interval = TempoCalibracaoSeconds * 1000 + 2000;
            timerFinishTest?.Start();
        }
        // Posted rather than sent, so status events that arrive before this runs still see
        // TesteInicializado false and are ignored.
        synchronizationContext.Post
        (
            _ =>
            {
                TesteInicializado = true;
                GiroAtualDoMotor = 0;
            },
            null
        );
    }

    /// <summary>
    /// Raised on a thread-pool thread, so all state changes are posted to the synchronization
    /// context; it finishes the test on screen but sends no stop command to the motor.
    /// </summary>
    private void TimerCallBack(object? sender, ElapsedEventArgs e)
    {
        synchronizationContext.Post
        (
            _ =>
            {
                ShowPopUpTesteFinalizado.Execute(null);
                GiroAtualDoMotor = (uint) QuantidadeDeGirosParaPesoDesejado; 
                TesteInicializado = false;
                timerFinishTest?.Stop();
            },
            null
        );
    }

    /// <summary>
    /// Sends an empty command to the selected component, then resets the counters and stops the
    /// timer.
    /// </summary>
    private async Task FuncaoComandoPararTesteFertilPeso()
    {
        if (!TesteInicializado)
        {
            return;
        }
        switch (identidadeTipoControlador.Valor)
        {
            case FabricaIdentidadeTipoControladorFertil.IdentidadeTipoControladorEletrohidraulico:
                // Passing true skips the weight and calibration checks, so a stop is sent even
                // with no target set.
                var avisoHidraulico = await AlterarComandoControladorMotor(true).NoSync();
                await synchronizationContext.SwitchTo();
                if (avisoHidraulico != default)
                {
                    await synchronizationContext.SwitchTo();
                    await messageDialog.ShowAsync(
                        $"{StringsFertil.ErroAlterandoComandoMotor} {avisoHidraulico}",
                        StringsFertil.Erro,
                        EventLevel.Error,
                        MessageDialogResult.None);
                    return;
                }
                break;
            
            case FabricaIdentidadeTipoControladorFertil.IdentidadeTipoControladorPosicional:
                var avisoPosicional = await AlterarComandoControladorMotorPosicional(true).NoSync();
                await synchronizationContext.SwitchTo();
                if (avisoPosicional != default)
                {
                    await synchronizationContext.SwitchTo();
                    await messageDialog.ShowAsync(
                        $"{StringsFertil.ErroAlterandoComandoMotor} {avisoPosicional}",
                        StringsFertil.Erro,
                        EventLevel.Error,
                        MessageDialogResult.None);
                    return;
                }
                break;
        }

        // Runs only when the stop command returned no warning; on failure the test stays marked as
        // started.
        synchronizationContext.Post
        (
            _ =>
            {
                TesteInicializado = false; 
                GiroAtualDoMotor = 0;
                timerFinishTest?.Stop();
            },
            null
        );
    }

    /// <summary>
    /// Builds and sends the positional controller command; local failures return ErroDesconhecido
    /// without sending anything.
    /// </summary>
    private async Task<AvisosControladorMotorPosicional> AlterarComandoControladorMotorPosicional(
        bool parar = false)
    {
        const AvisosControladorMotorPosicional aviso = AvisosControladorMotorPosicional.ErroDesconhecido;
        if (sessaoDispositivo is null) return aviso;
        // The no-motor message does not return: an empty dictionary then fails the key lookup
        // below and ErroDesconhecido is returned.
        if (Motores.Count == 0)
        {
            await messageDialog.ShowAsync(
                StringsFertil.NenhumMotorSelecionado,
                StringsFertil.Erro,
                EventLevel.Error,
                MessageDialogResult.None);
        }

        // A target amount of zero or less shows a message and returns ErroDesconhecido. The stop
        // command is sent whatever the target.
        if (!parar && PesoDesejado <= 0)
        {
            await messageDialog.ShowAsync(StringsFertil.FavorDefinirPesoDesejado,
                StringsFertil.Erro,
                EventLevel.Error,
                MessageDialogResult.None);
        }
        else
        {
            var nomeMotor = GetStringNomeMotor(ProdutoSelecionado, MotorSelecionado);
            // Without a calibration the turn target is not finite, and under one turn it is sent as
            // 0, which runs the motor without end, so no start is sent.
            if (!identidadeComponenteDictionary.TryGetValue(nomeMotor, out var idComponenteTeorico) ||
                idComponenteTeorico is null || (!parar && (CalibracaoAtual <= 0 || QuantidadeDeGirosParaPesoDesejado < 1)))
            {
                return aviso;
            }

            // Recorded before sending so the status handler counts turns only for this component.
            idComponente = idComponenteTeorico;
            // For example RpmTest 100 and a target of 25.4 turns send 100 RPM and 25 turns; a stop
            // sends a default command.
            return await bus.Send<AvisosControladorMotorPosicional>(new AlterarComandoControladorMotorPosicional(
                    sessaoDispositivo.Identidade.IdentidadeDispositivo,
                    idComponenteTeorico,
                    parar ? new ComandoControladorMotorPosicional() : new ComandoControladorMotorPosicional(RpmTest, (uint)QuantidadeDeGirosParaPesoDesejado)
                ), CancellationToken.None).NoSync();
        }

        return aviso;
    }

    /// <summary>
    /// Same checks and flow as the positional version, sending the electro-hydraulic motor command
    /// instead.
    /// </summary>
    private async Task<AvisosControladorMotor> AlterarComandoControladorMotor(bool parar = false)
    {
        const AvisosControladorMotor aviso = AvisosControladorMotor.ErroDesconhecido;
        if (sessaoDispositivo is null) return aviso;
        if (Motores.Count == 0)
        {
            await messageDialog.ShowAsync(
                StringsFertil.NenhumMotorSelecionado,
                StringsFertil.Erro,
                EventLevel.Error,
                MessageDialogResult.None);
        }

        if (!parar && PesoDesejado <= 0)
        {
            await messageDialog.ShowAsync(StringsFertil.FavorDefinirPesoDesejado,
                StringsFertil.Erro,
                EventLevel.Error,
                MessageDialogResult.None);
        }
        else
        {
            var nomeMotor = GetStringNomeMotor(ProdutoSelecionado, MotorSelecionado);
            // Without a calibration the turn target is not finite, and under one turn it is sent as
            // 0, which runs the motor without end, so no start is sent.
            if (!identidadeComponenteDictionary.TryGetValue(nomeMotor, out var idComponenteTeorico) ||
                idComponenteTeorico is null || (!parar && (CalibracaoAtual <= 0 || QuantidadeDeGirosParaPesoDesejado < 1)))
            {
                return aviso;
            }

            idComponente = idComponenteTeorico;
            return await bus.Send<AvisosControladorMotor>(new AlterarComandoControladorMotor(
                    sessaoDispositivo.Identidade.IdentidadeDispositivo,
                    idComponenteTeorico,
                    parar ? new ComandoControladorMotor() : new ComandoControladorMotor(RpmTest, (uint)QuantidadeDeGirosParaPesoDesejado)
                ), CancellationToken.None).NoSync();
        }

        return aviso;
    }

    /// <summary>
    /// Counts turns from electro-hydraulic status events and finishes the test once the target is
    /// nearly reached.
    /// </summary>
    private Task FuncaoEventoStatusControladorMotorAlterado(StatusControladorMotorAlterado notification,
        CancellationToken cancellationToken)
    {
        if (!TesteInicializado) return Task.CompletedTask;

        if (idComponente != notification.IdentidadeComponente)
        {
            return Task.CompletedTask;
        }

        if (giroInicialMotor is null)
        {
            // For example a baseline of 1000 and a later total of 1023 gives 23 turns.
            giroInicialMotor = notification.StatusControladorMotor.TotalDeVoltas;
        }

        synchronizationContext.Send
        (
            _ =>
            {
                // Filtered RPM readings below 10 are shown as 0.
                RpmReal = notification.StatusControladorMotor.RotacoesPorMinutoFiltrado < 10 ? 0 : notification.StatusControladorMotor.RotacoesPorMinutoFiltrado;
                GiroAtualDoMotor = notification.StatusControladorMotor.TotalDeVoltas - giroInicialMotor.Value;
                // The tolerance is two turns: with a target of 25, the test finishes at 23 turns
                // and the display then jumps to 25.
                if (GiroAtualDoMotor >= QuantidadeDeGirosParaPesoDesejado-2) //colocado dois graus de tolerancia.
                {
                    ShowPopUpTesteFinalizado.Execute(null);
                    GiroAtualDoMotor = (uint) QuantidadeDeGirosParaPesoDesejado; 
                    TesteInicializado = false;
                    timerFinishTest?.Stop();
                }
            },
            null
        );
        return Task.CompletedTask;
    }

    /// <summary>
    /// Same flow as the electro-hydraulic handler, except the filtered RPM is shown as received,
    /// with no cut below 10.
    /// </summary>
    private Task FuncaoEventoStatusControladorMotorPosicionalAlterado(StatusControladorMotorPosicionalAlterado notification,
        CancellationToken cancellationToken)
    {
        if (!TesteInicializado) return Task.CompletedTask;

        if (idComponente != notification.IdentidadeComponente)
        {
            return Task.CompletedTask;
        }

        if (giroInicialMotor is null)
        {
            giroInicialMotor = notification.StatusControladorMotorPosicional.TotalDeVoltas;
        }

        synchronizationContext.Send
        (
            _ =>
            {
                RpmReal = notification.StatusControladorMotorPosicional.RotacoesPorMinutoFiltrado;
                GiroAtualDoMotor = notification.StatusControladorMotorPosicional.TotalDeVoltas - giroInicialMotor.Value;
                if (GiroAtualDoMotor >= QuantidadeDeGirosParaPesoDesejado-2) //colocado dois graus de tolerancia.
                {
                    ShowPopUpTesteFinalizado.Execute(null);
                    GiroAtualDoMotor = (uint) QuantidadeDeGirosParaPesoDesejado; 
                    TesteInicializado = false;
                    timerFinishTest?.Stop();
                }
            },
            null
        );
        return Task.CompletedTask;
    }

    /// <summary>
    /// Recomputes calibration, duration and turn target for the selected product and motor; for
    /// example weight 5, calibration 0.2 and RPM 100 give 0.2 × 100 / 60 ≈ 0.333 per second, 15
    /// seconds and 25 turns.
    /// </summary>
    private void UpdateTempoVariables()
    {
        // Skipped until motors are loaded, so the property changes made during run start do
        // nothing before the lists exist.
        if (Motores.Count == 0) return;
 
        var nomeMotor = GetStringNomeMotor(ProdutoSelecionado, MotorSelecionado);

        // An unknown key gives calibration 0. The duration is then 0, and the turns become
        // infinity (or NaN when the target is also 0), which the start command refuses to send.
        CalibracaoAtual = calibracaoDictionary.GetValueOrDefault(nomeMotor, 0);
        CalibracaoAtualEmKg = CalibracaoAtual * quantidadesDeGiros;
        var calibracaoEmLitrosPorSegundo = CalibracaoAtual * RpmTest / 60;
        TempoCalibracaoSeconds = calibracaoEmLitrosPorSegundo > 0 ? PesoDesejado / calibracaoEmLitrosPorSegundo : 0;
        QuantidadeDeGirosParaPesoDesejado = PesoDesejado / CalibracaoAtual;
        // Any change of these inputs also resets the displayed turn count.
        GiroAtualDoMotor = 0;
    }

    /// <summary>
    /// Joins product and motor with a hyphen, for example "A" and "Motor 1" give "A-Motor 1".
    /// </summary>
    private string GetStringNomeMotor(string produto, string motor) =>
        $"{produto}-{motor}";

    /// <summary>
    /// Weight, product and motor changes all go through the same recompute.
    /// </summary>
    private void OnPesoDesejadoChanged() => UpdateTempoVariables();
    private void OnProdutoSelecionadoChanged() => UpdateTempoVariables();
    private void OnMotorSelecionadoChanged() => UpdateTempoVariables();

    void IDisposable.Dispose() => base.Dispose();
}
