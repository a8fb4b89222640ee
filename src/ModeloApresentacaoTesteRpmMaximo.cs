/*
 * Runs a timed maximum-RPM test on the motors of a fertilizer controller and saves the peaks it
 * measures. OnRunStarting checks the controller type and subscribes to the status event for that
 * type. It then loads the device session and controller record and fills the three product names.
 * Last, PreencherIdentidadesMotores builds the motor list, the limit per product and motor, and
 * the positional configuration of each section. Starting a test sends a command to the selected
 * motor or to all motors, zeroes their stored peaks and arms a one-shot timer. Status events raise
 * those peaks while TesteInicializado is true, and the timer or the stop command sends a zero
 * command. FuncaoSalvar writes the peaks into the controller record and the motor configurations.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Timers;
using System.Windows.Input;
using Solribex.Framework.Aplicacao.Messaging;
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
using Solribex.Maquina.Embarcado.Componentes.Mensagens.ModuloFrequencia.ControladoresMotor;
using Solribex.Maquina.Embarcado.Componentes.Mensagens.ModuloFrequencia.ControladoresMotor.Dados;
using Solribex.Maquina.Embarcado.Componentes.Mensagens.ModuloFrequencia.ControladoresMotor.Eventos;
using Solribex.Maquina.Embarcado.Componentes.Mensagens.ModuloFrequencia.ControladoresMotorPosicional;
using Solribex.Maquina.Embarcado.Componentes.Mensagens.ModuloFrequencia.ControladoresMotorPosicional.Dados;
using Solribex.Maquina.Embarcado.Componentes.Mensagens.ModuloFrequencia.ControladoresMotorPosicional.Eventos;
using Solribex.Maquina.Mensagens.ModuloControlador.DispositivosAplicando;
using Solribex.Maquina.Mensagens.ModuloControlador.DispositivosControlando;
using Solribex.Maquina.Mensagens.ModuloControlador.TiposControlador.Dados;
using Solribex.Maquina.Mensagens.ModuloEmbarcado.Componentes.Dados;
using Solribex.Maquina.Mensagens.ModuloOperacao.SessoesDoDispositivo;
using Solribex.Maquina.Mensagens.ModuloOperacao.SessoesDoDispositivo.Dados;
using Solribex.Mathematics.Model.Dimensions;
using Solribex.Mathematics.Model.Dimensions.Length;
using Solribex.Presentation.View;
using Solribex.Presentation.View.UseCase;
using Solribex.Threading;
using Solribex.Maquina.Controladores.ModeloAplicacao.Fertil.Resources;


namespace Solribex.Maquina.Controladores.ModeloAplicacao.Fertil
{
    /// <summary>
    /// Takes the controller type identity as input and produces no result. The explicit IDisposable
    /// implementation at the end forwards to the base Dispose.
    /// </summary>
    public class ModeloApresentacaoTesteRpmMaximo : PresentationModelBase<IdentidadeTipoControlador, Void>, IDisposable
    {
        /// <summary>
        /// Carries the queries, the motor commands and the status event registrations.
        /// </summary>
        private readonly Bus bus;

        private readonly MessageDialog messageDialog;

        /// <summary>
        /// The screen's context. Property changes and dialogs are sent, posted or switched onto it,
        /// because timer and bus callbacks can arrive on other threads.
        /// </summary>
        private readonly SynchronizationContext synchronizationContext;

        /// <summary>
        /// Holds the status event registration made by the latest OnRunStarting. It is replaced on
        /// each start and disposed with the model.
        /// </summary>
        private DisposableContainer disposable;

        /// <summary>
        /// Stays null until the session query succeeds. Most methods return early while it is null.
        /// </summary>
        private SessaoDoDispositivo sessaoDispositivo;

        /// <summary>
        /// A one-shot timer of TempoCalibracao milliseconds. Its Elapsed handler ends the test and
        /// enables saving.
        /// </summary>
        private System.Timers.Timer timerTestRpm;

        /// <summary>
        /// Time since the test started. The status handlers use it to ignore readings for RpmMaximo
        /// during the first second.
        /// </summary>
        private Stopwatch timeElapsed;

        /// <summary>
        /// Picks the command and event path: electrohydraulic or positional. Any other value falls
        /// to the default cases, where no command is sent.
        /// </summary>
        private IdentidadeTipoControlador identidadeTipoControlador = new IdentidadeTipoControlador();

        /// <summary>
        /// Controller record loaded at start. Its sections give the motor count and the component
        /// identity of each product.
        /// </summary>
        private DispositivoControlando<ParametroTipoAplicacaoFertil> dispositivoControlandoFertil;

        /// <summary>
        /// Indexed as [product 0..2][section]. Each entry's RpmSetPointMax is the command the
        /// positional test sends, and FuncaoSalvar overwrites it with the measured peak before
        /// sending it back.
        /// </summary>
        private ConfiguracaoControladorMotorPosicional[][] configuracaoProdutoMotor;

        /// <summary>
        /// Maps a component identity to its "product-motor" key so that a status event can be
        /// matched to a motor. Events from components missing here are ignored.
        /// </summary>
        private Dictionary<IdentidadeComponente, string> stringIdentidadeComponenteDictionary = new Dictionary<IdentidadeComponente, string>();

        /// <summary>
        /// Limit per "product-motor" key. It is seeded from the saved section limits, set to 0 when
        /// a test starts on that motor, raised by status events during the test and read by
        /// FuncaoSalvar.
        /// </summary>
        private Dictionary<string, float> rpmsMaximosDictionary = new Dictionary<string, float>();

        /// <summary>
        /// Last filtered RPM reported for each key. RpmAtual shows the largest value across all
        /// entries.
        /// </summary>
        private Dictionary<string, float> rpmsAtualDictionary = new Dictionary<string, float>();

        public ObservableCollection<string> Motores { get; } = new ObservableCollection<string>();

        /// <summary>
        /// Filled with exactly three entries at start. The position matches the product index used
        /// by ObterIdentidadeComponente and configuracaoProdutoMotor.
        /// </summary>
        public ObservableCollection<string> Produtos { get;} = new ObservableCollection<string>();

        private string motorSelecionado = string.Empty;

        private string produtoSelecionado = string.Empty;

        public ModeloApresentacaoTesteRpmMaximo(
            Bus bus,
            NavigationController navigationController,
            MessageDialog messageDialog,
            SynchronizationContext synchronizationContext)
        {
            this.bus = bus;
            this.messageDialog = messageDialog;
            this.synchronizationContext = synchronizationContext;

            // Stays empty until PreencherIdentidadesMotores fills one array per product. Indexing
            // it before then throws.
            configuracaoProdutoMotor = Array.Empty<ConfiguracaoControladorMotorPosicional[]>();

            ComandoIniciarTesteFertilTestRpm = new SynchronizedCommand(FuncaoComandoIniciarTesteFertilTestRpm, SynchronizationBehavior.Block, true);
            ComandoPararTesteFertilTestRpm = new SynchronizedCommand(FuncaoComandoPararTesteFertilTestRpm, SynchronizationBehavior.Block, true);
            // Pops this model off the navigation stack. OnRunStarting also runs it to leave the
            // screen when input or the session is invalid.
            ComandoVoltar = new SynchronizedCommand(() => navigationController.PopAsync<IdentidadeTipoControlador>(this), SynchronizationBehavior.Block, true);
            ComandoSalvar = new SynchronizedCommand(FuncaoSalvar, SynchronizationBehavior.Block, true);

            // The interval is 10000 ms. With AutoReset false, Elapsed fires once for each Start.
            timerTestRpm = new System.Timers.Timer(TempoCalibracao) { AutoReset = false };

            timeElapsed = new Stopwatch();
        }

        /// <summary>
        /// Raised once a test's motor commands have succeeded and the timer has started.
        /// </summary>
        public event EventHandler EventoTesteInicializado;

        /// <summary>
        /// Comando para salvar as velocidades do motor selecionado.
        /// </summary>
        public ICommand ComandoSalvar { get; }

        /// <summary>
        /// Comando para voltar para a tela anterior.
        /// </summary>
        public ICommand ComandoVoltar { get; }

        /// <summary>
        /// Comando para iniciar RPM Maximo do motor selecionado.
        /// </summary>
        public ICommand ComandoIniciarTesteFertilTestRpm { get; }

        /// <summary>
        /// Comando para parar RPM Maximo do motor selecionado.
        /// </summary>
        public ICommand ComandoPararTesteFertilTestRpm { get; }

        private bool testeInicializado;

        /// <summary>
        /// Se foi inicializado o teste ou não.
        /// </summary>
        public bool TesteInicializado
        {
            get => testeInicializado;
            set
            {
                // Notifies only on a real change, as the other properties here do.
                if (testeInicializado == value)
                {
                    return;
                }

                testeInicializado = value;
                OnPropertyChanged(nameof(TesteInicializado));
            }
        }

        private float rpmAtual;

        /// <summary>
        /// RPM atual do teste
        /// </summary>
        public float RpmAtual
        {
            get => rpmAtual;
            private set
            {
                // Compares floats exactly, so any tiny change in the reading raises a
                // notification.
                if (rpmAtual == value)
                {
                    return;
                }

                rpmAtual = value;
                OnPropertyChanged(nameof(RpmAtual));
            }
        }

        private float rpmMaximo;

        /// <summary>
        /// RPM máximo atual.
        /// </summary>
        public float RpmMaximo
        {
            get => rpmMaximo;
            private set
            {
                if (rpmMaximo == value)
                {
                    return;
                }

                rpmMaximo = value;
                OnPropertyChanged(nameof(RpmMaximo));
            }
        }

        /// <summary>
        /// Motor atualmente selecionado.
        /// </summary>
        public string MotorSelecionado
        {
            get => motorSelecionado;
            set
            {
                // Changing the selection does not refresh RpmMaximo. UpdateRpmMaximoSelecionado
                // has to be called for that.
                if (string.Equals(motorSelecionado, value, StringComparison.Ordinal))
                {
                    return;
                }

                motorSelecionado = value;

                OnPropertyChanged(nameof(MotorSelecionado));
            }
        }

        /// <summary>
        /// Produto atualmente selecionado.
        /// </summary>
        public string ProdutoSelecionado
        {
            get => produtoSelecionado;
            set
            {
                if (string.Equals(produtoSelecionado, value, StringComparison.Ordinal))
                {
                    return;
                }

                produtoSelecionado = value;

                OnPropertyChanged(nameof(ProdutoSelecionado));
            }
        }

        /// <summary>
        /// Tempo de duração do teste de RPM Maximo.
        /// </summary>
        public int TempoCalibracao => 10000;

        /// <summary>
        /// Set true only when the timer ends a test. A new test, a new run and an accepted motor
        /// configuration save set it back to false.
        /// </summary>
        private bool isSaveEnabled = false;

        /// <summary>
        /// Habilita ou desabilita o botão de salvar.
        /// </summary>
        public bool IsSaveEnabled
        {
            get => isSaveEnabled;
            set
            {
                if (isSaveEnabled == value)
                {
                    return;
                }

                isSaveEnabled = value;
                OnPropertyChanged(nameof(IsSaveEnabled));
            }
        }

        public void UpdateRpmMaximoSelecionado()
        {
            // "Todos" alone means there is no motor to read.
            if (Motores.Count < 2)
            {
                return;
            }

            string newKey = GetStringNomeMotor(ProdutoSelecionado, MotorSelecionado != Motores[0] ? MotorSelecionado : Motores[1]);
            RpmMaximo = rpmsMaximosDictionary.GetValueOrDefault(newKey, 0);
        }

        /// <inheritdoc/>
        protected override void Dispose(bool disposing)
        {
            // Disposes the base, then the timer, then the event registration, which may be null if
            // no run started.
            base.Dispose(disposing);
            timerTestRpm.Dispose();
            disposable?.Dispose();
        }

        /// <inheritdoc/>
        protected async override Task OnRunStarting(IdentidadeTipoControlador input)
        {
            try
            {
                // Saving stays off until a test on this run is finished by its timer.
                IsSaveEnabled = false;

                if (input.IdentidadeTipoAplicacao != FabricaIdentidadeTipoAplicacao.Fertil)
                {
                    await messageDialog.ShowAsync(
                        StringsFertil.TipoDeControladorInvalidoParaTesteDeCalibracao,
                        eventLevel: EventLevel.Error).WithSync();

                    ComandoVoltar.Execute(null);
                    return;
                }

                identidadeTipoControlador = input;

                // Each valid start adds one Elapsed handler and OnRunFinishing removes one. Starts
                // and finishes must pair, or the handler runs more than once.
                timerTestRpm.Elapsed += TimerTestRpmElapsed;

                DisposableContainer newDisposable = new DisposableContainer();

                // Only the status event matching the controller type is subscribed. Any other type
                // gets no registration, so no readings arrive.
                switch (identidadeTipoControlador.Valor)
                {
                    case FabricaIdentidadeTipoControladorFertil.IdentidadeTipoControladorEletrohidraulico:
                        newDisposable.Add(bus.RegisterEventHandler<StatusControladorMotorAlterado>(
                    new TransientEventMessageHandler<StatusControladorMotorAlterado>(FuncaoEventoStatusControladorMotorAlterado)));
                        break;
                    case FabricaIdentidadeTipoControladorFertil.IdentidadeTipoControladorPosicional:
                        newDisposable.Add(bus.RegisterEventHandler<StatusControladorMotorPosicionalAlterado>(
                    new TransientEventMessageHandler<StatusControladorMotorPosicionalAlterado>(FuncaoEventoStatusControladorMotorPosicionalAlterado)));
                        break;
                    default:
                        break;
                }

                // The new registrations are built before the old ones are disposed.
                disposable?.Dispose();
                disposable = newDisposable;

                Result<SessaoDoDispositivo, AvisosSessaoDoDispositivo> consultaSessao =
                                    await
                                    bus.Send(
                                        new ObterSessaoDoDispositivo()).WithSync();

                // Fails unless a value is returned and the notice is Sucesso.
                if (!consultaSessao.TryGetValue(out sessaoDispositivo, out var aviso)
                    || aviso != AvisosSessaoDoDispositivo.Sucesso)
                {
                    await messageDialog.ShowAsync(
                        StringsFertil.ErroObtendoSessaoDoDispositivo,
                        eventLevel: EventLevel.Error).WithSync();

                    ComandoVoltar.Execute(null);
                    return;
                }

                Result<DispositivoControlando<ParametroTipoAplicacaoFertil>, AvisosDispositivoControlando> consulta =
                    await
                    RepositorioDispositivoControlandoFertil.Obter(
                        bus,
                        sessaoDispositivo.Identidade.IdentidadeDispositivo,
                        sessaoDispositivo.Identidade.IdentidadeDispositivo,
                        (IdentidadeTipoControladorFertil)identidadeTipoControlador.Valor,
                        CancellationToken.None).WithSync();

                // When no controller record exists yet, the device's applying record is obtained
                // or created first, then the controller record is created with a 3 metre value. If
                // either step fails, the screen stays empty and shows an error.
                if (!consulta.TryGetValue(out dispositivoControlandoFertil, out _))
                {
                    var consultaAplicando = await RepositorioDispositivoAplicandoFertil.ObterOuInicializar(
                        bus,
                        sessaoDispositivo.Identidade.IdentidadeDispositivo,
                        sessaoDispositivo.Identidade.IdentidadeDispositivo,
                        CancellationToken.None
                        ).WithSync();

                    // Only success is checked here. The applying record itself is not used
                    // further.
                    if (!consultaAplicando.TryGetValue(out _, out _))
                    {
                        await messageDialog.ShowAsync(StringsFertil.DispositivoControlandoENulo, StringsFertil.Erro, eventLevel: EventLevel.Error).WithSync();
                        return;
                    }

                    Result<DispositivoControlando<ParametroTipoAplicacaoFertil>, AvisosDispositivoControlando> consultaControlador =
                    await
                    RepositorioDispositivoControlandoFertil.ObterOuInicializar(
                        bus,
                        sessaoDispositivo.Identidade.IdentidadeDispositivo,
                        sessaoDispositivo.Identidade.IdentidadeDispositivo,
                        (IdentidadeTipoControladorFertil)identidadeTipoControlador.Valor,
                        new Metre(3)
                        ).WithSync();

                    if (!consultaControlador.TryGetValue(out dispositivoControlandoFertil, out _))
                    {
                        await messageDialog.ShowAsync(StringsFertil.DispositivoControlandoENulo, StringsFertil.Erro, eventLevel: EventLevel.Error).WithSync();
                        return;
                    }
                }

                // A null product name falls back to a default label. Positions 0, 1 and 2
                // correspond to P1, P2 and P3.
                Produtos.Clear();
                Produtos.Add(dispositivoControlandoFertil.Parametros.NomeProdutoP1 ?? StringsFertil.ApresentacaoVelocidadeSimuladaProduto1);
                Produtos.Add(dispositivoControlandoFertil.Parametros.NomeProdutoP2 ?? StringsFertil.ApresentacaoVelocidadeSimuladaProduto2);
                Produtos.Add(dispositivoControlandoFertil.Parametros.NomeProdutoP3 ?? StringsFertil.ApresentacaoVelocidadeSimuladaProduto3);
                ProdutoSelecionado = Produtos[0];
                // The dictionary keys are built from these product names. Two products with the
                // same name share a key, which keeps the first product's stored limit; saving leaves
                // the later product's limits as they are.
                await PreencherIdentidadesMotores().WithSync();
            }
            catch (Exception ex)
            {
                // Any exception shows its full text, and the screen stays open in whatever state
                // it reached.
                await messageDialog.ShowAsync(
                    ex.ToString(),
                    StringsFertil.Erro,
                    eventLevel: EventLevel.Error).WithSync();
            }
        }

        /// <summary>
        /// Removes the timer handler so a late Elapsed no longer ends a test or enables saving.
        /// </summary>
        protected override Task OnRunFinishing()
        {
            base.OnRunFinishing();
            timerTestRpm.Elapsed -= TimerTestRpmElapsed;
            // A test still running is stopped, so leaving the screen does not leave the motors
            // turning.
            return FuncaoComandoPararTesteFertilTestRpm();
        }

        /// <summary>
        /// Preenche os motores, os RPMs máximos e as configurações dos controladores de motor de cada seção.
        /// </summary>
        private Task PreencherIdentidadesMotores()
        {
            if (sessaoDispositivo is null || dispositivoControlandoFertil == null)
            {
                return Task.CompletedTask;
            }

            // Both dictionaries are cleared before reseeding. The component map is only
            // overwritten per key.
            rpmsMaximosDictionary.Clear();
            rpmsAtualDictionary.Clear();

            synchronizationContext.Send(
                async (_) =>
                {
                    // Shows the record-level P1 limit when it has one; otherwise RpmMaximo keeps
                    // its previous value.
                    if (dispositivoControlandoFertil.Parametros.RpmLimiteMaximoP1.HasValue)
                        RpmMaximo = dispositivoControlandoFertil.Parametros.RpmLimiteMaximoP1.Value;

                    Motores.Clear();
                    Motores.Add("Todos");
                    for (int i = 0; i < dispositivoControlandoFertil.Secoes.Count; i++)
                    {
                        Motores.Add("Motor " + (i + 1));
                    }

                    // Seeds one key per product and section. TryAdd keeps the first value when
                    // keys repeat, and a missing section limit becomes 0.
                    for (int i = 0; i < dispositivoControlandoFertil.Secoes.Count; i++)
                    {
                        rpmsMaximosDictionary.TryAdd(GetStringNomeMotor(Produtos[0], Motores[i + 1]), dispositivoControlandoFertil.Secoes[i].Parametros.RpmLimiteMaximoP1.GetValueOrDefault());
                    }

                    for (int i = 0; i < dispositivoControlandoFertil.Secoes.Count; i++)
                    {
                        rpmsMaximosDictionary.TryAdd(GetStringNomeMotor(Produtos[1], Motores[i + 1]), dispositivoControlandoFertil.Secoes[i].Parametros.RpmLimiteMaximoP2.GetValueOrDefault());
                    }

                    for (int i = 0; i < dispositivoControlandoFertil.Secoes.Count; i++)
                    {
                        rpmsMaximosDictionary.TryAdd(GetStringNomeMotor(Produtos[2], Motores[i + 1]), dispositivoControlandoFertil.Secoes[i].Parametros.RpmLimiteMaximoP3.GetValueOrDefault());
                    }

                    MotorSelecionado = Motores[0];

                    int qtdSecoes = dispositivoControlandoFertil.Secoes.Count;
                    // Three arrays, one per product, each with qtdSecoes entries.
                    configuracaoProdutoMotor = new ConfiguracaoControladorMotorPosicional[][]
                    {
                        new ConfiguracaoControladorMotorPosicional[qtdSecoes], new ConfiguracaoControladorMotorPosicional[qtdSecoes], new ConfiguracaoControladorMotorPosicional[qtdSecoes]
                    };

                    // For each section, reads the three configurations in product order, then maps
                    // each product's component to its key.
                    for (int indexMotor = 0; indexMotor < qtdSecoes; indexMotor++)
                    {
                        configuracaoProdutoMotor[0][indexMotor] = await ObterConfiguracaoMotorProduto(0, indexMotor).WithSync();
                        configuracaoProdutoMotor[1][indexMotor] = await ObterConfiguracaoMotorProduto(1, indexMotor).WithSync();
                        configuracaoProdutoMotor[2][indexMotor] = await ObterConfiguracaoMotorProduto(2, indexMotor).WithSync();

                        // A section without a component for this product gets no mapping, so its
                        // events are ignored. When two products share a component, the later
                        // product's key wins.
                        var id0 = ObterIdentidadeComponente(0, indexMotor);
                        if (id0 != null)
                        {
                            stringIdentidadeComponenteDictionary[id0] = GetStringNomeMotor(Produtos[0], Motores[indexMotor + 1]);
                        }

                        var id1 = ObterIdentidadeComponente(1, indexMotor);
                        if (id1 != null)
                        {
                            stringIdentidadeComponenteDictionary[id1] = GetStringNomeMotor(Produtos[1], Motores[indexMotor + 1]);
                        }

                        var id2 = ObterIdentidadeComponente(2, indexMotor);
                        if (id2 != null)
                        {
                            stringIdentidadeComponenteDictionary[id2] = GetStringNomeMotor(Produtos[2], Motores[indexMotor + 1]);
                        }
                    }
                }, CancellationToken.None);

            return Task.CompletedTask;
        }

        /// <summary>
        /// Returns a default configuration without asking the bus when there is no session, no
        /// component, or the component equals the default identity. A failed query also returns the
        /// default.
        /// </summary>
        private async Task<ConfiguracaoControladorMotorPosicional> ObterConfiguracaoMotorProduto(int indexProduto, int indexMotor)
        {
            var identidadeComponente = ObterIdentidadeComponente(indexProduto, indexMotor);
            if (sessaoDispositivo is null || identidadeComponente is null || identidadeComponente == new IdentidadeComponente())
            {
                return new ConfiguracaoControladorMotorPosicional();
            }

            var consultaControladorMotor =
                await
                bus.Send(
                    new ObterControladorMotorPosicional(
                        sessaoDispositivo.Identidade.IdentidadeDispositivo,
                        identidadeComponente,
                        true,
                        true)).WithSync();

            if (consultaControladorMotor.TryGetValue(out var controladorMotor, out _))
            {
                return controladorMotor.Configuracao;
            }

            return new ConfiguracaoControladorMotorPosicional();
        }

        /// <summary>
        /// Product 0, 1 or 2 selects ComponenteTeorico0, 1 or 2 of section indexMotor. Any other
        /// index, including -1 from IndexOf for an unknown product, gives null, and a null record
        /// also gives null.
        /// </summary>
        private IdentidadeComponente ObterIdentidadeComponente(int indexProduto, int indexMotor)
        {
            return indexProduto switch
            {
                0 => dispositivoControlandoFertil?.Secoes[indexMotor].ComponenteTeorico0.IdentidadeComponente,
                1 => dispositivoControlandoFertil?.Secoes[indexMotor].ComponenteTeorico1.IdentidadeComponente,
                2 => dispositivoControlandoFertil?.Secoes[indexMotor].ComponenteTeorico2.IdentidadeComponente,
                _ => null,
            };
        }

        /// <summary>
        /// Inicia o Teste de RPM Maximo.
        /// </summary>
        private async Task FuncaoComandoIniciarTesteFertilTestRpm()
        {
            // A start while a test is running does nothing.
            if (TesteInicializado)
            {
                return;
            }

            // Clears the displayed readings before the new test.
            RpmMaximo = 0.0f;
            RpmAtual = 0.0f;
            // The maxima are reset below, so an earlier test's results can no longer be saved.
            IsSaveEnabled = false;

            switch (identidadeTipoControlador.Valor)
            {
                case FabricaIdentidadeTipoControladorFertil.IdentidadeTipoControladorEletrohidraulico:
                    // Sends the start command to the selected motor or to all motors. That call
                    // also sets their stored peaks to 0. It then returns to the screen's context
                    // for the dialog and the later steps.
                    var avisoHidraulico = await AlterarComandoControladorMotorHidraulico(1000.0f).NoSync();
                    await ContextSwitcher.SwitchTo(synchronizationContext);
                    if (avisoHidraulico != AvisosControladorMotor.Sucesso)
                    {
                        await ContextSwitcher.SwitchTo(synchronizationContext);
                        await messageDialog.ShowAsync(
                            StringsFertil.ErroAlterandoComandoMotor,
                            StringsFertil.Erro,
                            eventLevel: EventLevel.Error).WithSync();
                        // Returns before the timer starts, so TesteInicializado stays false. The
                        // affected peaks have already been set to 0.
                        return;
                    }
                    break;
                case FabricaIdentidadeTipoControladorFertil.IdentidadeTipoControladorPosicional:
                    // For positional controllers, 1000 only chooses the start command over the
                    // stop command. The speed sent comes from each section's configuration.
                    var avisoPosicional = await AlterarComandoControladorPosicional(1000.0f).NoSync();
                    await ContextSwitcher.SwitchTo(synchronizationContext);
                    if (avisoPosicional != AvisosControladorMotorPosicional.Sucesso)
                    {
                        await messageDialog.ShowAsync(
                            StringsFertil.ErroAlterandoComandoMotor,
                            StringsFertil.Erro,
                            eventLevel: EventLevel.Error).WithSync();
                        return;
                    }
                    break;
                default:
                    break;
            }

            // Started only after the command succeeded. TesteInicializado becomes true only when
            // the posted callback runs, so readings that arrive earlier do not raise peaks.
            timerTestRpm.Start();
            synchronizationContext.Post((_) =>
            {
                TesteInicializado = true;
            }, null);

            EventoTesteInicializado?.Invoke(this, EventArgs.Empty);
            // Restarted last. RpmMaximo ignores readings during the first second after this point.
            timeElapsed.Restart();
        }

        /// <summary>
        /// Para o Teste de RPM Maximo.
        /// </summary>
        private async Task FuncaoComandoPararTesteFertilTestRpm()
        {
            // A stop while no test is running does nothing, so OnRunFinishing can always call it.
            if (!TesteInicializado)
            {
                return;
            }

            switch (identidadeTipoControlador.Valor)
            {
                case FabricaIdentidadeTipoControladorFertil.IdentidadeTipoControladorEletrohidraulico:
                    await AlterarComandoControladorMotorHidraulico(0.0f).NoSync();
                    break;

                case FabricaIdentidadeTipoControladorFertil.IdentidadeTipoControladorPosicional:
                    await AlterarComandoControladorPosicional(0.0f).NoSync();
                    break;

                default:
                    break;
            }

            // Stopping the timer here keeps Elapsed from firing, so a manual stop never enables
            // saving.
            timerTestRpm.Stop();
            synchronizationContext.Post((_) =>
            {
                TesteInicializado = false;
            }, null);
            timeElapsed.Stop();
        }

        /// <summary> 
        /// Termina o Teste de Rpm Maximo.
        /// </summary>
        private async void TimerTestRpmElapsed(object sender, ElapsedEventArgs e)
        {
            try
            {
                timeElapsed.Stop();
                timerTestRpm.Stop();
                // Posted before the stop command is sent, so readings handled after this callback
                // no longer raise peaks.
                synchronizationContext.Post((_) =>
                {
                    TesteInicializado = false;
                    IsSaveEnabled = true;
                }, null);

                switch (identidadeTipoControlador.Valor)
                {
                    case FabricaIdentidadeTipoControladorFertil.IdentidadeTipoControladorEletrohidraulico:
                        var avisoHidraulico = await AlterarComandoControladorMotorHidraulico(0.0f).NoSync();
                        if (avisoHidraulico != AvisosControladorMotor.Sucesso)
                        {
                            await ContextSwitcher.SwitchTo(synchronizationContext);
                            await messageDialog.ShowAsync(
                                StringsFertil.ErroAlterandoComandoMotor,
                                StringsFertil.Erro,
                                eventLevel: EventLevel.Error).WithSync();
                        }
                        break;
                    case FabricaIdentidadeTipoControladorFertil.IdentidadeTipoControladorPosicional:
                        var avisoPosicional = await AlterarComandoControladorPosicional(0.0f).NoSync();
                        if (avisoPosicional != AvisosControladorMotorPosicional.Sucesso)
                        {
                            await ContextSwitcher.SwitchTo(synchronizationContext);
                            await messageDialog.ShowAsync(
                                StringsFertil.ErroAlterandoComandoMotor,
                                StringsFertil.Erro,
                                eventLevel: EventLevel.Error).WithSync();
                        }
                        break;
                    default:
                        break;
                }
            }
            catch (Exception ex)
            {
                await ContextSwitcher.SwitchTo(synchronizationContext);
                await messageDialog.ShowAsync(
                    ex.Message,
                    eventLevel: EventLevel.Error).WithSync();
            }

        }

        /// <summary>
        /// Salva o valor setado do RPM Maximo no IOT.
        /// </summary>
        private async Task FuncaoSalvar()
        {
            // Loads a fresh controller record instead of reusing the one from start. It copies the
            // measured limits into it, recomputes the record-level maxima, writes it, then sends
            // the motor configurations.
            try
            {
                // An empty Motores means PreencherIdentidadesMotores never filled the screen.
                if (sessaoDispositivo is null || Motores.Count == 0)
                {
                    return;
                }

                Result<DispositivoControlando<ParametroTipoAplicacaoFertil>, AvisosDispositivoControlando> consulta =
                    await
                    RepositorioDispositivoControlandoFertil.Obter(
                        bus,
                        sessaoDispositivo.Identidade.IdentidadeDispositivo,
                        sessaoDispositivo.Identidade.IdentidadeDispositivo,
                        (IdentidadeTipoControladorFertil)identidadeTipoControlador.Valor).NoSync();

                // Leaves silently when the record cannot be read.
                if (!consulta.TryGetValue(out var dispositivoControlando, out var avisoConsulta)
                    || avisoConsulta != AvisosDispositivoControlando.Sucesso)
                {
                    return;
                }

                for (int i = 0; i < dispositivoControlando.Secoes.Count; i++)
                {
                    string nomeMotor = GetStringNomeMotor(Produtos[0], Motores[i + 1]);
                    if (rpmsMaximosDictionary.TryGetValue(nomeMotor, out var rpmMaximoMotor))
                    {
                        dispositivoControlando.Secoes[i].Parametros.RpmLimiteMaximoP1 = rpmMaximoMotor;
                        if (MotorSelecionado.Equals("TODOS", StringComparison.CurrentCultureIgnoreCase) || Motores.IndexOf(MotorSelecionado) - 1 == i)
                        {
                            configuracaoProdutoMotor[0][i].RpmSetPointMax = rpmMaximoMotor;
                        }
                    }
                }

                for (int i = 0; i < dispositivoControlando.Secoes.Count; i++)
                {
                    string nomeMotor = GetStringNomeMotor(Produtos[1], Motores[i + 1]);
                    // A product named like an earlier one shares its keys, so its own limits stay.
                    if (Produtos.IndexOf(Produtos[1]) == 1 && rpmsMaximosDictionary.TryGetValue(nomeMotor, out var rpmMaximoMotor))
                    {
                        dispositivoControlando.Secoes[i].Parametros.RpmLimiteMaximoP2 = rpmMaximoMotor;
                        if (MotorSelecionado.Equals("TODOS", StringComparison.CurrentCultureIgnoreCase) || Motores.IndexOf(MotorSelecionado) - 1 == i)
                        {
                            configuracaoProdutoMotor[1][i].RpmSetPointMax = rpmMaximoMotor;
                        }
                    }
                }

                for (int i = 0; i < dispositivoControlando.Secoes.Count; i++)
                {
                    string nomeMotor = GetStringNomeMotor(Produtos[2], Motores[i + 1]);
                    // IndexOf returns the first match, so this holds only when no earlier product
                    // has the same name.
                    if (Produtos.IndexOf(Produtos[2]) == 2 && rpmsMaximosDictionary.TryGetValue(nomeMotor, out var rpmMaximoMotor))
                    {
                        dispositivoControlando.Secoes[i].Parametros.RpmLimiteMaximoP3 = rpmMaximoMotor;
                        if (MotorSelecionado.Equals("TODOS", StringComparison.CurrentCultureIgnoreCase) || Motores.IndexOf(MotorSelecionado) - 1 == i)
                        {
                            configuracaoProdutoMotor[2][i].RpmSetPointMax = rpmMaximoMotor;
                        }
                    }
                }

                // Each record-level limit becomes the largest section limit. Example: 120, 150 and
                // null give 150. If every section is null, the result is null.
                dispositivoControlando.Parametros.RpmLimiteMaximoP1 = dispositivoControlando.Secoes.Max(x => x.Parametros.RpmLimiteMaximoP1);
                dispositivoControlando.Parametros.RpmLimiteMaximoP2 = dispositivoControlando.Secoes.Max(x => x.Parametros.RpmLimiteMaximoP2);
                dispositivoControlando.Parametros.RpmLimiteMaximoP3 = dispositivoControlando.Secoes.Max(x => x.Parametros.RpmLimiteMaximoP3);

                // A failed write shows an error and returns before any motor configuration is
                // sent.
                AvisosDispositivoControlando avisoAlteracao =
                    await
                    RepositorioDispositivoControlandoFertil.Alterar(
                        bus,
                        sessaoDispositivo.Identidade.IdentidadeDispositivo,
                        dispositivoControlando).NoSync();

                if (avisoAlteracao != AvisosDispositivoControlando.Sucesso)
                {
                    await ContextSwitcher.SwitchTo(synchronizationContext);
                    await messageDialog.ShowAsync(
                        StringsFertil.ErroSalvandoConfiguracoes,
                        StringsFertil.Erro,
                        eventLevel: EventLevel.Error).WithSync();
                    return;
                }

                // Becomes true once any motor accepts its configuration.
                bool testeSalvo = false;

                if (!MotorSelecionado.Equals("TODOS", StringComparison.CurrentCultureIgnoreCase))
                {
                    // Only the selected product's configuration is sent. The other products'
                    // entries change in memory but are not sent.
                    var aviso = await SalvarConfiguracaoMotor(Produtos.IndexOf(ProdutoSelecionado), Motores.IndexOf(MotorSelecionado) - 1).NoSync();
                    testeSalvo |= aviso == AvisosControladorMotorPosicional.Sucesso;
                }
                else
                {
                    for (int i = 0; i < (Motores.Count - 1); i++)
                    {
                        var aviso = await SalvarConfiguracaoMotor(Produtos.IndexOf(ProdutoSelecionado), i).NoSync();
                        testeSalvo |= aviso == AvisosControladorMotorPosicional.Sucesso;
                        if (!testeSalvo)
                        {
                            break;
                        }
                    }
                }

                await ContextSwitcher.SwitchTo(synchronizationContext);
                // Saving stays enabled when no motor accepted its configuration, so it can be
                // tried again.
                if (testeSalvo)
                {
                    IsSaveEnabled = false;
                }

                // The set point line is added to the success message only when a configuration was
                // accepted.
                string valoresSetPointConfiguracaoMotor = $"\n{StringsFertil.SetPointControladorMotorConfigurado}";

                await messageDialog.ShowAsync(
                    $"{StringsFertil.ConfiguracoesSalvas}{(testeSalvo ? valoresSetPointConfiguracaoMotor : string.Empty)}",
                    StringsFertil.Sucesso,
                    eventLevel: EventLevel.Info).WithSync();
            }
            catch (Exception ex)
            {
                await ContextSwitcher.SwitchTo(synchronizationContext);
                await messageDialog.ShowAsync(
                    ex.Message,
                    eventLevel: EventLevel.Error).WithSync();
            }
        }

        /// <summary>
        /// Returns null without sending when there is no session, no component, or only the default
        /// identity. Otherwise it sends the stored configuration for that product and section.
        /// </summary>
        private async Task<AvisosControladorMotorPosicional?> SalvarConfiguracaoMotor(int indexProduto, int indexMotor)
        {
            var identidadeComponente = ObterIdentidadeComponente(indexProduto, indexMotor);
            if (sessaoDispositivo is null || identidadeComponente is null || identidadeComponente == new IdentidadeComponente())
                return null;

            return
                await
                bus.Send(
                    new ConfigurarControladorMotorPosicional(
                        sessaoDispositivo.Identidade.IdentidadeDispositivo,
                        identidadeComponente,
                        configuracaoProdutoMotor[indexProduto][indexMotor])).NoSync();
        }

        /// <summary>
        /// Altera o Set Point do controlador de motor de acordo com o valor do RPM, Produto e Motor selecionado.
        /// </summary>
        /// <param name="rpm">RPM que o motor irá chegar.</param>
        private async Task<AvisosControladorMotor> AlterarComandoControladorMotorHidraulico(float rpm)
        {
            AvisosControladorMotor aviso = AvisosControladorMotor.ErroInternoIrrecuperavel;
            if (sessaoDispositivo == null || Motores.Count == 0)
            {
                return aviso;
            }

            if (MotorSelecionado == Motores[0])
            {
                for (int i = 1; i < Motores.Count; i++)
                {
                    string nomeMotor = GetStringNomeMotor(ProdutoSelecionado, Motores[i]);
                    IdentidadeComponente? componente = ObterIdentidadeComponente(Produtos.IndexOf(ProdutoSelecionado), (i - 1));
                    if (componente != null)
                    {
                        aviso =
                        await
                        bus.Send(
                            new AlterarComandoControladorMotor(
                                sessaoDispositivo.Identidade.IdentidadeDispositivo,
                                componente,
                                rpm > 0 ? new ComandoControladorMotor(rpm) : new ComandoControladorMotor()),
                            CancellationToken.None).NoSync();
                    }
                    // Starting a test sets the stored peak to 0 so the test records it again. This
                    // happens even when the section has no component.
                    if (rpm > 0 && rpmsMaximosDictionary.ContainsKey(nomeMotor))
                    {
                        rpmsMaximosDictionary[nomeMotor] = 0;
                    }
                }
            }
            else
            {
                string nomeMotor = GetStringNomeMotor(ProdutoSelecionado, MotorSelecionado);
                // IndexOf - 1 turns "Motor n" into section n-1.
                IdentidadeComponente? componente = ObterIdentidadeComponente(Produtos.IndexOf(ProdutoSelecionado), (Motores.IndexOf(MotorSelecionado) - 1));
                if (componente != null)
                {
                    aviso =
                    await
                    bus.Send(
                        new AlterarComandoControladorMotor(
                            sessaoDispositivo.Identidade.IdentidadeDispositivo,
                            componente,
                            rpm > 0 ? new ComandoControladorMotor(rpm) : new ComandoControladorMotor()),
                        CancellationToken.None).NoSync();
                }
                if (rpm > 0 && rpmsMaximosDictionary.ContainsKey(nomeMotor))
                {
                    rpmsMaximosDictionary[nomeMotor] = 0;
                }
            }

            return aviso;
        }

        /// <summary>
        /// Altera o Set Point do controlador de motor de acordo com o valor do RPM, Produto e Motor selecionado.
        /// </summary>
        /// <param name="rpm">RPM que o motor irá chegar.</param>
        private async Task<AvisosControladorMotorPosicional> AlterarComandoControladorPosicional(float rpm)
        {
            AvisosControladorMotorPosicional aviso = AvisosControladorMotorPosicional.ErroInternoIrrecuperavel;
            if (sessaoDispositivo == null || Motores.Count == 0)
            {
                return aviso;
            }

            if (MotorSelecionado == Motores[0])
            {
                for (int i = 1; i < Motores.Count; i++)
                {
                    string nomeMotor = GetStringNomeMotor(ProdutoSelecionado, Motores[i]);
                    IdentidadeComponente? componente = ObterIdentidadeComponente(Produtos.IndexOf(ProdutoSelecionado), (i - 1));
                    // Reading the configuration needs PreencherIdentidadesMotores to have filled
                    // configuracaoProdutoMotor. Otherwise this index is out of range.
                    var rpmTest = configuracaoProdutoMotor[Produtos.IndexOf(ProdutoSelecionado)][i - 1].RpmSetPointMax;
                    if (componente != null)
                    {
                        aviso =
                        await
                        bus.Send(
                            new AlterarComandoControladorMotorPosicional(
                                sessaoDispositivo.Identidade.IdentidadeDispositivo,
                                componente,
                                rpm > 0 ? new ComandoControladorMotorPosicional(rpmTest) : new ComandoControladorMotorPosicional()),
                            CancellationToken.None).NoSync();
                    }
                    if (rpm > 0 && rpmsMaximosDictionary.ContainsKey(nomeMotor))
                    {
                        rpmsMaximosDictionary[nomeMotor] = 0;
                    }
                }
            }
            else
            {
                string nomeMotor = GetStringNomeMotor(ProdutoSelecionado, MotorSelecionado);
                IdentidadeComponente? componente = ObterIdentidadeComponente(Produtos.IndexOf(ProdutoSelecionado), (Motores.IndexOf(MotorSelecionado) - 1));
                // Indexes by product and section, so an unknown product or motor name gives index
                // -1 here.
                var rpmTest = configuracaoProdutoMotor[Produtos.IndexOf(ProdutoSelecionado)][Motores.IndexOf(MotorSelecionado) - 1].RpmSetPointMax;
                if (componente != null)
                {
                    aviso =
                    await
                    bus.Send(
                        new AlterarComandoControladorMotorPosicional(
                            sessaoDispositivo.Identidade.IdentidadeDispositivo,
                            componente,
                            rpm > 0 ? new ComandoControladorMotorPosicional(rpmTest) : new ComandoControladorMotorPosicional()),
                        CancellationToken.None).NoSync();
                }
                if (rpm > 0 && rpmsMaximosDictionary.ContainsKey(nomeMotor))
                {
                    rpmsMaximosDictionary[nomeMotor] = 0;
                }
            }

            return aviso;
        }

        /// <summary>
        /// Updates the readings from an electrohydraulic status event on the screen's context.
        /// Events from components that are not mapped are ignored.
        /// </summary>
        private async Task FuncaoEventoStatusControladorMotorAlterado(StatusControladorMotorAlterado notification, CancellationToken cancellationToken)
        {
            if (!stringIdentidadeComponenteDictionary.TryGetValue(notification.IdentidadeComponente, out var nomeMotor))
            {
                return;
            }

            await ContextSwitcher.SwitchTo(synchronizationContext);
            // RpmMaximo keeps the highest reading from any mapped motor, counted only after the
            // first second and while a test runs.
            if (RpmMaximo < notification.StatusControladorMotor.RotacoesPorMinutoFiltrado && timeElapsed.Elapsed.TotalSeconds > 1 && TesteInicializado)
            {
                RpmMaximo = notification.StatusControladorMotor.RotacoesPorMinutoFiltrado;
            }
            rpmsAtualDictionary[nomeMotor] = notification.StatusControladorMotor.RotacoesPorMinutoFiltrado;
            var rpmAtual = rpmsAtualDictionary.Max(x => x.Value);
            // Readings under 10 are shown as 0. Example: motors at 8 and 5 show 0, and at 8 and 40
            // show 40.
            RpmAtual = rpmAtual >= 10 ? rpmAtual : 0;

            if (!rpmsMaximosDictionary.TryGetValue(nomeMotor, out var rpmMaximoAtual))
            {
                return;
            }
            // The per-motor peak rises whenever a test runs, with no one-second delay. This is the
            // value FuncaoSalvar stores.
            if (rpmMaximoAtual < notification.StatusControladorMotor.RotacoesPorMinutoFiltrado && TesteInicializado)
            {
                rpmsMaximosDictionary[nomeMotor] = notification.StatusControladorMotor.RotacoesPorMinutoFiltrado;
            }
        }

        /// <summary>
        /// Same logic as the electrohydraulic handler, reading the positional status.
        /// </summary>
        private async Task FuncaoEventoStatusControladorMotorPosicionalAlterado(StatusControladorMotorPosicionalAlterado notification, CancellationToken cancellationToken)
        {
            if (!stringIdentidadeComponenteDictionary.TryGetValue(notification.IdentidadeComponente, out var nomeMotor))
            {

                return;
            }

            await ContextSwitcher.SwitchTo(synchronizationContext);
            if (RpmMaximo < notification.StatusControladorMotorPosicional.RotacoesPorMinutoFiltrado && timeElapsed.Elapsed.TotalSeconds > 1 && TesteInicializado)
            {
                RpmMaximo = notification.StatusControladorMotorPosicional.RotacoesPorMinutoFiltrado;
            }
            rpmsAtualDictionary[nomeMotor] = notification.StatusControladorMotorPosicional.RotacoesPorMinutoFiltrado;
            var rpmAtual = rpmsAtualDictionary.Max(x => x.Value);
            RpmAtual = rpmAtual >= 10 ? rpmAtual : 0;

            if (!rpmsMaximosDictionary.TryGetValue(nomeMotor, out var rpmMaximoAtual))
            {
                return;
            }
            if (rpmMaximoAtual < notification.StatusControladorMotorPosicional.RotacoesPorMinutoFiltrado && TesteInicializado)
            {
                rpmsMaximosDictionary[nomeMotor] = notification.StatusControladorMotorPosicional.RotacoesPorMinutoFiltrado;
            }
        }

        /// <summary>
        /// Builds the dictionary key. Example: "Produto 1" and "Motor 2" give "Produto 1-Motor 2".
        /// </summary>
        private string GetStringNomeMotor(string produto, string motor) => produto + "-" + motor;

        void IDisposable.Dispose() => base.Dispose();
    }
}
