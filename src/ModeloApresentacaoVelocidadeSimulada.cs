/*
 * Runs a fertiliser motor test at a simulated ground speed, for up to three products per section,
 * and shows the measured rpm, dose and dose error. OnRunStarting loads the device's sections,
 * doses and calibrations over the bus, subscribes to the motor status events for the chosen
 * controller type, and fills Secoes with three component identities per section, in the same order
 * as DispositivoControlando.Secoes. While Status is on, AlterarComandoVelocidadeSimulada turns the
 * simulated speed and each theoretical dose into one rpm command per motor; turning Status off
 * sends zero commands instead. Motor status events come back through StatusMotorChanged, which
 * turns each reported rpm into a dose and averages it over the enabled sections into the three
 * product displays. The command handlers change speed, status or dose and then resend the
 * commands.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Input;
using Solribex.Framework.Aplicacao.Messaging;
using Solribex.Maquina.Cadastro.DominioControlador.Mensagens.ModuloBase.DispositivosControlando;
using Solribex.Maquina.Cadastro.DominioControlador.Mensagens.ModuloFertil.DispositivosAplicando;
using Solribex.Maquina.Cadastro.DominioControlador.Mensagens.ModuloFertil.DispositivosControlando;
using Solribex.Maquina.Cadastro.DominioControlador.Mensagens.ModuloFertil.TiposAplicacao;
using Solribex.Maquina.Cadastro.DominioControlador.Mensagens.ModuloFertil.TiposControlador;
using Solribex.Maquina.Controladores.ModeloAplicacao.Fertil.Resources;
using Solribex.Maquina.Controladores.ModeloAplicacao.Fertil.Utils;
using Solribex.Maquina.Embarcado.Componentes.Mensagens.ModuloFrequencia.ControladoresMotor;
using Solribex.Maquina.Embarcado.Componentes.Mensagens.ModuloFrequencia.ControladoresMotor.Dados;
using Solribex.Maquina.Embarcado.Componentes.Mensagens.ModuloFrequencia.ControladoresMotor.Eventos;
using Solribex.Maquina.Embarcado.Componentes.Mensagens.ModuloFrequencia.ControladoresMotorPosicional;
using Solribex.Maquina.Embarcado.Componentes.Mensagens.ModuloFrequencia.ControladoresMotorPosicional.Dados;
using Solribex.Maquina.Embarcado.Componentes.Mensagens.ModuloFrequencia.ControladoresMotorPosicional.Eventos;
using Solribex.Maquina.Mensagens.ModuloControlador.TiposControlador.Dados;
using Solribex.Maquina.Mensagens.ModuloOperacao.SessoesDoDispositivo;
using Solribex.Maquina.Mensagens.ModuloOperacao.SessoesDoDispositivo.Dados;
using Solribex.Presentation.View;
using Solribex.Presentation.View.UseCase;
using Solribex.Threading;

namespace Solribex.Maquina.Controladores.ModeloAplicacao.Fertil;

/// <summary>
/// Takes the controller type as its run input; that type picks the event subscription in
/// OnRunStarting and the message used for each motor command.
/// </summary>
public class ModeloApresentacaoVelocidadeSimulada : PresentationModelBase<IdentidadeTipoControlador, Void>
{
    private readonly Bus bus;
    private readonly NavigationController navigationController;
    private readonly MessageDialog messageDialog;
    private readonly Factory<PresenterBase<ModeloApresentacaoTabelaCalibracao, IdentidadeTipoControlador, Void>> fabricaModeloApresentacaoTabelaCalibracao;
    private readonly SynchronizationContext synchronizationContext;
    private          DispositivoControlando<ParametroTipoAplicacaoFertil>                                        dispositivoControlando;
    private          DisposableContainer                                                                         disposable;
    /// <summary>
    /// Set from the run input in OnRunStarting and passed on when the calibration table is opened;
    /// its Valor chooses between motor and positional-motor commands in every switch below.
    /// </summary>
    private          Maquina.Mensagens.ModuloControlador.TiposControlador.Dados.IdentidadeTipoControlador        identidadeTipoControlador = new();
    private          SessaoDoDispositivo                                                                         sessaoDispositivo;
    /// <summary>
    /// True while the test runs; see the Status setter for what changing it triggers.
    /// </summary>
    private          bool                                                                                        status;
    private          ICommand                                                                                    comandoVelocidadeSimulada;
    private          ICommand                                                                                    comandoDose;
    private          double                                                                                      largura;
    /// <summary>
    /// Starting value only; OnRunStarting replaces it with the device's stored speed, or 0 when
    /// none is stored.
    /// </summary>
    private          float                                                                                       velocidadeSimulada = 10f;
    private          float                                                                                       doseTeoricaProduto1;
    private          float                                                                                       doseTeoricaProduto2;
    private          float                                                                                       doseTeoricaProduto3;
    /// <summary>
    /// Enable flags for the three apply actions: raised when a typed dose changes, cleared when
    /// ComandoDose applies it or when loading finishes.
    /// </summary>
    private          bool                                                                                        isDefinirEnabled1;
    private          bool                                                                                        isDefinirEnabled2;
    private          bool                                                                                        isDefinirEnabled3;
    /// <summary>
    /// Gates the speed controls while AlterarComandoVelocidadeSimulada is sending commands.
    /// </summary>
    private          bool                                                                                        isChangingVelocidadeEnabled = true;

    /// <summary>
    /// Null until OnRunStarting loads a device; the command-sending paths check it before doing
    /// anything.
    /// </summary>
    public DispositivoControlando<ParametroTipoAplicacaoFertil> DispositivoControlando
    {
        get => dispositivoControlando;
        set
        {
            if(dispositivoControlando == value)
            {
                return;
            }

            dispositivoControlando = value;
            OnPropertyChanged();
        }
    }

    /// <summary>
    /// One entry per device section, in the order of DispositivoControlando.Secoes, so the same
    /// index i addresses both lists throughout the class.
    /// </summary>
    public ObservableCollection<SecoesSimulacao> Secoes { get; } = new();

    public bool Status
    {
        get => status;
        set
        {
            if(status == value)
            {
                return;
            }

            status = value;
            // OnStatusChanged runs before the change notification, so the sections already carry
            // the new status and, when stopping, the zero commands have already been started.
            OnStatusChanged();
            OnPropertyChanged();
        }
    }

    public ICommand ComandoMudarStatus { get; }

    public ICommand ComandoVelocidadeSimulada
    {
        get => comandoVelocidadeSimulada;
        set
        {
            if(Equals(comandoVelocidadeSimulada,
                      value))
            {
                return;
            }

            comandoVelocidadeSimulada = value;
            OnPropertyChanged();
        }
    }

    public ICommand ComandoVoltar { get; }

    public ICommand OpenTabelaCalibracaoCommand { get; }

    public ICommand ComandoDose
    {
        get => comandoDose;
        set
        {
            if(Equals(comandoDose,
                      value))
            {
                return;
            }

            comandoDose = value;
            OnPropertyChanged();
        }
    }

    /// <summary>
    /// Indexed by product (0 to 2), then by section: the last rpm reported by each motor, the dose
    /// computed from it, and turn counts. Empty until OnRunStarting sizes them to 3 x section
    /// count; voltasArray is zeroed when the test stops.
    /// </summary>
    private volatile float[][] doseRealList = { };
    private volatile float[][] rpmRealList  = { };
    private volatile uint[][]  voltasArray  = { };

    public double Largura
    {
        get => largura;
        set
        {
            if(largura == value)
            {
                return;
            }

            largura = value;
            OnPropertyChanged();
        }
    }

    public float VelocidadeSimulada
    {
        get => velocidadeSimulada;
        set
        {
            if(velocidadeSimulada == value)
            {
                return;
            }

            velocidadeSimulada = value;
            OnPropertyChanged();
        }
    }

    /// <summary>
    /// Display data for product 1: the dose the motors are driven to (DoseTeorica), the calibration
    /// weight, and the averaged rpm, dose and dose error written by StatusMotorChanged.
    /// </summary>
    public DadosSimularTrabalho Produto1 { get; } = new(StringsFertil.ApresentacaoVelocidadeSimuladaProduto1);

    /// <summary>
    /// Dose being typed for product 1. It reaches Produto1.DoseTeorica, and so the motor commands,
    /// only when ComandoDose runs for that product.
    /// </summary>
    public float DoseTeoricaProduto1
    {
        get => doseTeoricaProduto1;
        set
        {
            if(doseTeoricaProduto1 == value)
            {
                return;
            }

            doseTeoricaProduto1 = value;
            // Any edit enables the apply action for product 1 until it is applied.
            OnDoseTeoricaProduto1Changed();
            OnPropertyChanged();
        }
    }

    public DadosSimularTrabalho Produto2 { get; } = new(StringsFertil.ApresentacaoVelocidadeSimuladaProduto2);

    public float DoseTeoricaProduto2
    {
        get => doseTeoricaProduto2;
        set
        {
            if(doseTeoricaProduto2 == value)
            {
                return;
            }

            doseTeoricaProduto2 = value;
            OnDoseTeoricaProduto2Changed();
            OnPropertyChanged();
        }
    }

    public DadosSimularTrabalho Produto3 { get; } = new(StringsFertil.ApresentacaoVelocidadeSimuladaProduto3);

    public float DoseTeoricaProduto3
    {
        get => doseTeoricaProduto3;
        set
        {
            if(doseTeoricaProduto3 == value)
            {
                return;
            }

            doseTeoricaProduto3 = value;
            OnDoseTeoricaProduto3Changed();
            OnPropertyChanged();
        }
    }

    public bool IsDefinirEnabled1
    {
        get => isDefinirEnabled1;
        set
        {
            if(isDefinirEnabled1 == value)
            {
                return;
            }

            isDefinirEnabled1 = value;
            OnPropertyChanged();
        }
    }

    public bool IsDefinirEnabled2
    {
        get => isDefinirEnabled2;
        set
        {
            if(isDefinirEnabled2 == value)
            {
                return;
            }

            isDefinirEnabled2 = value;
            OnPropertyChanged();
        }
    }

    public bool IsDefinirEnabled3
    {
        get => isDefinirEnabled3;
        set
        {
            if(isDefinirEnabled3 == value)
            {
                return;
            }

            isDefinirEnabled3 = value;
            OnPropertyChanged();
        }
    }

    public bool IsChangingVelocidadeEnabled
    {
        get => isChangingVelocidadeEnabled;
        set
        {
            if(isChangingVelocidadeEnabled == value)
            {
                return;
            }

            isChangingVelocidadeEnabled = value;
            OnPropertyChanged();
        }
    }

    public ModeloApresentacaoVelocidadeSimulada(Bus bus,
                                                NavigationController navigationController,
                                                SynchronizationContext synchronizationContext,
                                                MessageDialog messageDialog,
                                                Factory<PresenterBase<ModeloApresentacaoTabelaCalibracao, IdentidadeTipoControlador, Void>> fabricaModeloApresentacaoTabelaCalibracao)
    {
        this.bus = bus;
        this.navigationController = navigationController;
        this.synchronizationContext = synchronizationContext;
        this.messageDialog = messageDialog;
        this.fabricaModeloApresentacaoTabelaCalibracao = fabricaModeloApresentacaoTabelaCalibracao;
        // Status toggles the run, dose applies a typed dose, back stops the motors before leaving,
        // speed steps the simulated speed, and the last command opens the calibration table.
        ComandoMudarStatus = new SynchronizedCommand(FuncaoComandoMudarStatus,
                                                     SynchronizationBehavior.Enqueued);
        ComandoDose = new SynchronizedCommand(TaskAlterarDose,
                                              SynchronizationBehavior.Enqueued);
        ComandoVoltar = new SynchronizedCommand(TaskFuncaoVoltar,
                                                SynchronizationBehavior.Enqueued);
        ComandoVelocidadeSimulada = new SynchronizedCommand(TaskComandoAlteraVelocidadeSimulada,
                                                            SynchronizationBehavior.Enqueued);
        OpenTabelaCalibracaoCommand = new SynchronizedCommand(TaskOpenTabelaCalibracaoCommand,
                                                              SynchronizationBehavior.Enqueued);
    }

    /// <summary>
    /// Sends one command per motor to match the current state: zero to every motor of every section
    /// when Status is off, otherwise a theoretical rpm per product and section. Products are sent
    /// in order 1, 2, 3, each across all sections. The first rejected command shows an error and
    /// ends the pass, so motors after it keep their previous command.
    /// </summary>
    public async Task AlterarComandoVelocidadeSimulada()
    {
        // Speed controls stay disabled while commands are being sent. They are re-enabled at the
        // end, when no device is loaded, or by ShowErroTesteRpm when a warning aborts.
        IsChangingVelocidadeEnabled = false;
        if(DispositivoControlando is null)
        {
            IsChangingVelocidadeEnabled = true;
            return;
        }

        // Stop path: each of the three component slots of every section receives 0, without
        // skipping default identities or checking the returned warnings.
        if(!Status)
        {
            // Turn counts start from zero for the next run.
            for(int j = 0;
                j < voltasArray.Length;
                j++)
            {
                for(int i = 0;
                    i < voltasArray[j].Length;
                    i++)
                {
                    voltasArray[j][i] = 0;
                }
            }
            
            for(int i = 0;
                i < Secoes.Count;
                i++)
            {
                switch(identidadeTipoControlador.Valor)
                {
                    case FabricaIdentidadeTipoControladorFertil.IdentidadeTipoControladorEletrohidraulico:
                        // Slots 0, 1 and 2 of the section are sent in that order.
                        await FuncaoAlterarControladorMotor(0,
                                                            Secoes[i]
                                                               .IdentidadesComponente[0]);
                        await FuncaoAlterarControladorMotor(0,
                                                            Secoes[i]
                                                               .IdentidadesComponente[1]);
                        await FuncaoAlterarControladorMotor(0,
                                                            Secoes[i]
                                                               .IdentidadesComponente[2]);
                        break;
                    case FabricaIdentidadeTipoControladorFertil.IdentidadeTipoControladorPosicional:
                        await FuncaoAlterarControladorMotorPosicional(0,
                                                                      Secoes[i]
                                                                         .IdentidadesComponente[0]);
                        await FuncaoAlterarControladorMotorPosicional(0,
                                                                      Secoes[i]
                                                                         .IdentidadesComponente[1]);

                        await FuncaoAlterarControladorMotorPosicional(0,
                                                                      Secoes[i]
                                                                         .IdentidadesComponente[2]);
                        break;
                    case FabricaIdentidadeTipoControladorFertil.IdentidadeTipoControladorNenhum: break;
                    case 3: break;
                }
            }
        }
        else
        {
            // Divides the simulated speed by 3.6 (x1000/3600), as for km/h to m/s: a speed of 10
            // gives about 2.778.
            var velocidadeMs = (VelocidadeSimulada * 1000) / 3600;

            // Per-product factor shared by all sections: dose x speed x 60 / 10000. With dose 200
            // and 2.778 this is 200 x 2.778 x 60 / 10000 ≈ 3.333.
            var fatorProd1 = Produto1.DoseTeorica * velocidadeMs * 60 / 10000;
            var fatorProd2 = Produto2.DoseTeorica * velocidadeMs * 60 / 10000;
            var fatorProd3 = Produto3.DoseTeorica * velocidadeMs * 60 / 10000;

            for(int i = 0;
                i < Secoes.Count;
                i++)
            {
                // Slot 0 holds this section's motor for product 1.
                var identidadeComponente = Secoes[i]
                                          .IdentidadesComponente[0];

                // A default identity marks a section with no motor for this product, so nothing is
                // sent to it.
                if(identidadeComponente == new Maquina.Mensagens.ModuloEmbarcado.Componentes.Dados.IdentidadeComponente())
                {
                    continue;
                }

                float rpmTeoricoProd1;

                // A section switched off in the list gets a zero command while the others run.
                if(Secoes[i]
                      .Status)
                {
                    // rpm = factor x section width / product 1 calibration, using 0.2 when the
                    // section has none. Continuing the example with width 3 and calibration 0.2:
                    // 3.333 x 3 / 0.2 = 50 rpm. DispositivoControlando.Secoes[i] is the same
                    // section as Secoes[i] because both lists share their order.
                    rpmTeoricoProd1 = (float)(fatorProd1 * DispositivoControlando.Secoes[i]
                                                                                 .Largura.Value /
                                              (DispositivoControlando.Secoes[i]
                                                                     .Parametros.CalibracaoProdutoUm ?? 0.2));
                }
                else
                {
                    rpmTeoricoProd1 = 0;
                }

                switch(identidadeTipoControlador.Valor)
                {
                    case FabricaIdentidadeTipoControladorFertil.IdentidadeTipoControladorEletrohidraulico:
                        var aviso = await FuncaoAlterarControladorMotor(rpmTeoricoProd1,
                                                                        identidadeComponente);

                        // Only Sucesso counts as accepted; any other warning is shown, and the
                        // motors not yet reached keep their current command.
                        if(aviso != AvisosControladorMotor.Sucesso)
                        {
                            // The dialog, and the re-enabling done inside ShowErroTesteRpm, run on
                            // the captured context.
                            await ContextSwitcher.SwitchTo(synchronizationContext);
                            await ShowErroTesteRpm(aviso.ToString());
                            return;
                        }

                        break;
                    case FabricaIdentidadeTipoControladorFertil.IdentidadeTipoControladorPosicional:
                        var avisoPosicional = await FuncaoAlterarControladorMotorPosicional(rpmTeoricoProd1,
                                                                                            identidadeComponente);
                        // For positional motors, both Vazio and FragmentandoBatelada count as
                        // accepted.
                        if(avisoPosicional != AvisosControladorMotorPosicional.Vazio && avisoPosicional != AvisosControladorMotorPosicional.FragmentandoBatelada)
                        {
                            await ContextSwitcher.SwitchTo(synchronizationContext);
                            await ShowErroTesteRpm(avisoPosicional.ToString());
                            return;
                        }

                        break;
                    case FabricaIdentidadeTipoControladorFertil.IdentidadeTipoControladorNenhum: break;
                    case 3: break;
                }
            }

            // Same pass for product 2, using slot 1 and CalibracaoProdutoDois.
            for(int i = 0;
                i < Secoes.Count;
                i++)
            {
                var identidadeComponente = Secoes[i]
                                          .IdentidadesComponente[1];

                if(identidadeComponente == new Maquina.Mensagens.ModuloEmbarcado.Componentes.Dados.IdentidadeComponente())
                {
                    continue;
                }

                float rpmTeoricoProd2;

                if(Secoes[i]
                      .Status)
                {
                    rpmTeoricoProd2 = (float)(fatorProd2 * DispositivoControlando.Secoes[i]
                                                                                 .Largura.Value /
                                              (DispositivoControlando.Secoes[i]
                                                                     .Parametros.CalibracaoProdutoDois ?? 0.2));
                }
                else
                {
                    rpmTeoricoProd2 = 0;
                }

                switch(identidadeTipoControlador.Valor)
                {
                    case FabricaIdentidadeTipoControladorFertil.IdentidadeTipoControladorEletrohidraulico:
                        var aviso = await FuncaoAlterarControladorMotor(rpmTeoricoProd2,
                                                                        identidadeComponente);

                        if(aviso != AvisosControladorMotor.Sucesso)
                        {
                            await ContextSwitcher.SwitchTo(synchronizationContext);
                            await ShowErroTesteRpm(aviso.ToString());
                            return;
                        }

                        break;
                    case FabricaIdentidadeTipoControladorFertil.IdentidadeTipoControladorPosicional:
                        var avisoPosicional = await FuncaoAlterarControladorMotorPosicional(rpmTeoricoProd2,
                                                                                            identidadeComponente);
                        if(avisoPosicional != AvisosControladorMotorPosicional.Vazio && avisoPosicional != AvisosControladorMotorPosicional.FragmentandoBatelada)
                        {
                            await ContextSwitcher.SwitchTo(synchronizationContext);
                            await ShowErroTesteRpm(avisoPosicional.ToString());
                            return;
                        }

                        break;
                    case FabricaIdentidadeTipoControladorFertil.IdentidadeTipoControladorNenhum: break;
                    case 3: break;
                }
            }

            // Same pass for product 3, using slot 2 and CalibracaoProdutoTres.
            for(int i = 0;
                i < Secoes.Count;
                i++)
            {
                var identidadeComponente = Secoes[i]
                                          .IdentidadesComponente[2];

                if(identidadeComponente == new Maquina.Mensagens.ModuloEmbarcado.Componentes.Dados.IdentidadeComponente())
                {
                    continue;
                }

                float rpmTeoricoProd3;

                if(Secoes[i]
                      .Status)
                {
                    rpmTeoricoProd3 = (float)(fatorProd3 * DispositivoControlando.Secoes[i]
                                                                                 .Largura.Value /
                                              (DispositivoControlando.Secoes[i]
                                                                     .Parametros.CalibracaoProdutoTres ?? 0.2));
                }
                else
                {
                    rpmTeoricoProd3 = 0;
                }

                switch(identidadeTipoControlador.Valor)
                {
                    case FabricaIdentidadeTipoControladorFertil.IdentidadeTipoControladorEletrohidraulico:
                        var aviso = await FuncaoAlterarControladorMotor(rpmTeoricoProd3,
                                                                        identidadeComponente);

                        if(aviso != AvisosControladorMotor.Sucesso)
                        {
                            await ContextSwitcher.SwitchTo(synchronizationContext);
                            await ShowErroTesteRpm(aviso.ToString());
                            return;
                        }

                        break;
                    case FabricaIdentidadeTipoControladorFertil.IdentidadeTipoControladorPosicional:
                        var avisoPosicional = await FuncaoAlterarControladorMotorPosicional(rpmTeoricoProd3,
                                                                                            identidadeComponente);
                        if(avisoPosicional != AvisosControladorMotorPosicional.Vazio && avisoPosicional != AvisosControladorMotorPosicional.FragmentandoBatelada)
                        {
                            await ContextSwitcher.SwitchTo(synchronizationContext);
                            await ShowErroTesteRpm(avisoPosicional.ToString());
                            return;
                        }

                        break;
                    case FabricaIdentidadeTipoControladorFertil.IdentidadeTipoControladorNenhum: break;
                    case 3: break;
                }
            }
        }

        IsChangingVelocidadeEnabled = true;
    }

    /// <summary>
    /// Releases the bus event subscriptions from the last OnRunStarting together with the base
    /// resources.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
        base.Dispose(disposing);
        disposable?.Dispose();
    }

    /// <summary>
    /// Leaving the screen stops the test. Setting Status to false already starts a stop pass when
    /// it was true, and the explicit call ensures zero commands go out even when Status was already
    /// false.
    /// </summary>
    protected override async Task OnRunFinishing()
    {
        await base.OnRunFinishing();
        Status = false;
        await AlterarComandoVelocidadeSimulada();
    }

    /// <summary>
    /// Prepares a run for the given controller type. DispositivoControlando must be loaded before
    /// the arrays, doses and Secoes are built, because all of them are sized or read from it.
    /// </summary>
    protected override async Task OnRunStarting(Maquina.Mensagens.ModuloControlador.TiposControlador.Dados.IdentidadeTipoControlador input)
    {
        // Only the fertiliser application type can be tested; any other type shows a message and
        // navigates back.
        if(input.IdentidadeTipoAplicacao != Cadastro.DominioControlador.Mensagens.ModuloBase.TiposAplicacao.FabricaIdentidadeTipoAplicacao.Fertil)
        {
            await messageDialog.ShowAsync(StringsFertil.TipoDeControladorInvalidoParaTesteDeCalibracao);
            ComandoVoltar.Execute(null);
            return;
        }

        identidadeTipoControlador = input;

        // Subscriptions are collected in a new container and swapped in after the old one is
        // disposed, so handlers registered by an earlier run are released before the new set takes
        // over.
        var disposableLocal = new DisposableContainer();

        // Listens to the status event that matches the controller: motor status for
        // electrohydraulic, positional status for positional. Other types get no subscription and
        // so never receive readings.
        switch(identidadeTipoControlador.Valor)
        {
            case FabricaIdentidadeTipoControladorFertil.IdentidadeTipoControladorEletrohidraulico:
                disposableLocal.Add(bus.RegisterEventHandler<StatusControladorMotorAlterado>(FuncaoEventoStatusControladorMotorAlterado));
                break;
            case FabricaIdentidadeTipoControladorFertil.IdentidadeTipoControladorPosicional:
                disposableLocal.Add(bus.RegisterEventHandler<StatusControladorMotorPosicionalAlterado>(FuncaoEventoStatusControladorMotorPosicionalAlterado));
                break;
            case FabricaIdentidadeTipoControladorFertil.IdentidadeTipoControladorNenhum:  break;
            case 3:  break;
            default: break;
        }

        disposable?.Dispose();
        disposable = disposableLocal;

        // The current device session supplies the device identity used in every lookup below;
        // without it the screen goes back.
        var resultSessaoDispositivo = await bus.Send(new ObterSessaoDoDispositivo());

        // Fails both when no session value comes back and when its warning is anything but
        // Sucesso.
        if(!resultSessaoDispositivo.TryGetValue(out sessaoDispositivo,
                                                out var error) ||
           error != AvisosSessaoDoDispositivo.Sucesso)
        {
            await messageDialog.ShowAsync(StringsFertil.ErroObtendoSessaoDoDispositivo);
            ComandoVoltar.Execute(null);
            IsChangingVelocidadeEnabled = true;
            return;
        }

        // Looks up the controlling device for this controller type, passing the session's device
        // identity for both identity arguments.
        var resultDispositivoControlando = await RepositorioDispositivoControlandoFertil.Obter(bus,
                                                                                               sessaoDispositivo
                                                                                                  .Identidade
                                                                                                  .IdentidadeDispositivo,
                                                                                               sessaoDispositivo
                                                                                                  .Identidade
                                                                                                  .IdentidadeDispositivo,
                                                                                               (Cadastro.DominioControlador.Mensagens.ModuloFertil.TiposControlador.IdentidadeTipoControladorFertil)identidadeTipoControlador
                                                                                                  .Valor)
                                                                                        .NoSync();

        // When no controlling device exists, the applying device is obtained or created first. The
        // controlling device is then obtained or created with a one-element array holding a
        // 3-metre length.
        if(!resultDispositivoControlando.TryGetValue(out var dispositivo,
                                                     out var aviso))
        {
            var resultAparelhoAplicando = await RepositorioDispositivoAplicandoFertil.ObterOuInicializar(bus,
                                                                                                         sessaoDispositivo
                                                                                                            .Identidade
                                                                                                            .IdentidadeDispositivo,
                                                                                                         sessaoDispositivo
                                                                                                            .Identidade
                                                                                                            .IdentidadeDispositivo)
                                                                                     .NoSync();

            if(!resultAparelhoAplicando.TryGetValue(out _,
                                                    out _))
            {
                // On failure here a message is shown, the screen stays without a device, and the
                // speed commands return early.
                await messageDialog.ShowAsync(StringsFertil.DispositivoControlandoENulo);
                return;
            }

            var resultDispositivoControlandoOuInicializar = await RepositorioDispositivoControlandoFertil.ObterOuInicializar(bus,
                                                                                                                   sessaoDispositivo
                                                                                                                      .Identidade
                                                                                                                      .IdentidadeDispositivo,
                                                                                                                   sessaoDispositivo
                                                                                                                      .Identidade
                                                                                                                      .IdentidadeDispositivo,
                                                                                                                   (Cadastro.DominioControlador.Mensagens.ModuloFertil.TiposControlador.IdentidadeTipoControladorFertil)identidadeTipoControlador
                                                                                                                      .Valor,
                                                                                                                   new[]
                                                                                                                   {
                                                                                                                       new Mathematics.Model.Dimensions.Length.Metre(3)
                                                                                                                   })
                                                                                                        .NoSync();

            if(!resultDispositivoControlandoOuInicializar.TryGetValue(out dispositivo,
                                                                      out aviso))
            {
                await messageDialog.ShowAsync(StringsFertil.DispositivoControlandoENulo);
                return;
            }
        }

        // From here on, bound properties and the Secoes collection are changed on the captured
        // context.
        await ContextSwitcher.SwitchTo(synchronizationContext);

        DispositivoControlando = dispositivo;

        // Rows 0 to 2 are products 1 to 3, and columns follow the section index. The rows are
        // sized from the loaded sections, so the section indices used later in StatusMotorChanged
        // fit.
        rpmRealList = new float[3][];
        doseRealList = new float[3][];
        voltasArray = new uint[3][];
        for(var i = 0;
            i < 3;
            i++)
        {
            doseRealList[i] = new float[DispositivoControlando.Secoes.Count];
            rpmRealList[i] = new float[DispositivoControlando.Secoes.Count];
            voltasArray[i] = new uint[DispositivoControlando.Secoes.Count];
        }

        // Setting these through the properties raises the three apply flags, and they are cleared
        // again at the end of this method.
        DoseTeoricaProduto1 = DispositivoControlando.Parametros.Dose1.GetValueOrDefault();
        DoseTeoricaProduto2 = DispositivoControlando.Parametros.Dose2.GetValueOrDefault();
        DoseTeoricaProduto3 = DispositivoControlando.Parametros.Dose3.GetValueOrDefault();

        // The loaded doses are also applied directly, so the test starts from the stored values
        // without pressing apply.
        Produto1.DoseTeorica = DoseTeoricaProduto1;
        Produto2.DoseTeorica = DoseTeoricaProduto2;
        Produto3.DoseTeorica = DoseTeoricaProduto3;

        // Average calibration across sections, using 0.2 for sections without one, and 0.2 when
        // there are no sections, which the check after the section list reports.
        var calibracaoMediaProduto1 = DispositivoControlando.Secoes.Select(x => x.Parametros.CalibracaoProdutoUm ?? 0.2f).DefaultIfEmpty(0.2f).Average();
        var calibracaoMediaProduto2 = DispositivoControlando.Secoes.Select(x => x.Parametros.CalibracaoProdutoDois ?? 0.2f).DefaultIfEmpty(0.2f).Average();
        var calibracaoMediaProduto3 = DispositivoControlando.Secoes.Select(x => x.Parametros.CalibracaoProdutoTres ?? 0.2f).DefaultIfEmpty(0.2f).Average();

        // Turns in the motor test: the stored count, or 50 when it is missing or 0.
        var quantidadeDeVoltas = DispositivoControlando.Parametros.QuantidadeDeGirosNoTesteMotor == null || DispositivoControlando.Parametros.QuantidadeDeGirosNoTesteMotor == 0
                                       ? 50
                                       : DispositivoControlando.Parametros.QuantidadeDeGirosNoTesteMotor.Value;

        // Calibration weight = average calibration x turns; an average of 0.2 with 50 turns gives
        // 10.
        Produto1.PesoCalibracao = calibracaoMediaProduto1 * quantidadeDeVoltas;
        Produto2.PesoCalibracao = calibracaoMediaProduto2 * quantidadeDeVoltas;
        Produto3.PesoCalibracao = calibracaoMediaProduto3 * quantidadeDeVoltas;

        // Total width of all sections; for example, two sections of 1.5 give 3.
        Largura = DispositivoControlando.Secoes.Sum(x => x.Largura.Value);
        // A device without a stored speed starts at 0, which gives a zero factor and so empty
        // commands until the speed is raised.
        VelocidadeSimulada = DispositivoControlando.Parametros.VelocidadeSimulada ?? 0;

        // Rebuilt on every run; slots 0, 1 and 2 of each entry are the motors of products 1, 2 and
        // 3.
        Secoes.Clear();
        for(var i = 0;
            i < DispositivoControlando.Secoes.Count;
            i++)
        {
            var dispositivoControlandoSecao = DispositivoControlando.Secoes[i];
            var identidadesComponente = new Maquina.Mensagens.ModuloEmbarcado.Componentes.Dados.IdentidadeComponente[3];

            // A missing component becomes a default identity, which the running pass skips.
            identidadesComponente[0] = dispositivoControlandoSecao.ComponenteTeorico0.IdentidadeComponente ?? new();
            identidadesComponente[1] = dispositivoControlandoSecao.ComponenteTeorico1.IdentidadeComponente ?? new();
            identidadesComponente[2] = dispositivoControlandoSecao.ComponenteTeorico2.IdentidadeComponente ?? new();

            Secoes.Add(new SecoesSimulacao(identidadesComponente,
                                           i + 1));
        }

        // With no sections, the screen stays open but no motor can be commanded.
        if(Secoes.Count == 0)
        {
            await messageDialog.ShowAsync(StringsFertil.DispositivoControlandoNaoTemMotores);
        }

        // Clears the apply flags raised by the dose assignments above, since the loaded doses are
        // already applied.
        IsDefinirEnabled1 = false;
        IsDefinirEnabled2 = false;
        IsDefinirEnabled3 = false;

        IsChangingVelocidadeEnabled = true;
    }
    /// <summary>
    /// Sends one rpm command to an electrohydraulic motor and returns the bus warning. An rpm of 0
    /// or less sends an empty command, which is how the stop path halts motors.
    /// </summary>
    private async Task<AvisosControladorMotor> FuncaoAlterarControladorMotor(float rpm,
                                                                             Maquina.Mensagens.ModuloEmbarcado.Componentes.Dados.IdentidadeComponente identidadeComponente)
    {
        var aviso = AvisosControladorMotor.DispositivoControlandoNulo;
        
        if(DispositivoControlando.IsNull())
            return aviso;
        
        var novoRpm = rpm;
        // Only positive requests are capped; 0 stays a stop.
        if(novoRpm > 0)
        {
            // Finds the entry whose three slots include this motor; the cap below reads that
            // section's limits.
            var index = Secoes.IndexOf(x => x.IdentidadesComponente.Contains(identidadeComponente));
            // Commands are capped at 89% of the section's maximum rpm for the motor's product (its
            // place in IdentidadesComponente). Example: limit 100 -> cap 89, and a request of 95 is
            // sent as 89. A null limit makes the cap null, the comparison false, and the rpm is
            // sent unchanged. A limit of 0 or less also disables the cap.
            var rpmLimiteMaximo = RpmLimiteMaximoDoProduto(index, identidadeComponente) * 0.89f;

            if(novoRpm > rpmLimiteMaximo && rpmLimiteMaximo > 0)
            {
                novoRpm = rpmLimiteMaximo.GetValueOrDefault();
            }
        }

        // Addressed with the loaded controlling device's identity and the motor's component
        // identity.
        aviso = await bus.Send(new AlterarComandoControladorMotor(DispositivoControlando.Identidade.IdentidadeDispositivo,
                                                                  identidadeComponente,
                                                                  novoRpm > 0
                                                                      ? new ComandoControladorMotor(novoRpm)
                                                                      : new ComandoControladorMotor()));

        if(aviso != AvisosControladorMotor.Sucesso)
        {
            return aviso;
        }

        return aviso;
    }

    /// <summary>
    /// The section's stored maximum rpm for the product whose motor this is: products 1, 2 and 3
    /// sit at places 0, 1 and 2 of the section's IdentidadesComponente.
    /// </summary>
    private float? RpmLimiteMaximoDoProduto(int index, Maquina.Mensagens.ModuloEmbarcado.Componentes.Dados.IdentidadeComponente identidadeComponente)
    {
        var parametros = DispositivoControlando.Secoes[index].Parametros;
        // Array.IndexOf gives the first slot holding this identity; slot 0, and -1 when the
        // identity is absent, both use product 1's limit.
        return Array.IndexOf(Secoes[index].IdentidadesComponente, identidadeComponente) switch
        {
            1 => parametros.RpmLimiteMaximoP2,
            2 => parametros.RpmLimiteMaximoP3,
            _ => parametros.RpmLimiteMaximoP1
        };
    }

    /// <summary>
    /// Positional version of FuncaoAlterarControladorMotor: same null check, 89% cap and empty
    /// command for 0, but with the positional message and warning type.
    /// </summary>
    private async Task<AvisosControladorMotorPosicional>
        FuncaoAlterarControladorMotorPosicional(float rpm,
                                                Maquina.Mensagens.ModuloEmbarcado.Componentes.Dados.IdentidadeComponente identidadeComponente)
    {
        var aviso = AvisosControladorMotorPosicional.DispositivoControlandoNulo;
        if(DispositivoControlando.IsNull()) return aviso;

        var novoRpm = rpm;
        if(novoRpm > 0)
        {
            var index = Secoes.IndexOf(x => x.IdentidadesComponente.Contains(identidadeComponente));
            var rpmLimiteMaximo = RpmLimiteMaximoDoProduto(index, identidadeComponente) * 0.89f;
            if(novoRpm > rpmLimiteMaximo && rpmLimiteMaximo > 0)
            {
                novoRpm = rpmLimiteMaximo.GetValueOrDefault();
            }
        }

        aviso = await bus.Send(new AlterarComandoControladorMotorPosicional(DispositivoControlando.Identidade.IdentidadeDispositivo,
                                                                            identidadeComponente,
                                                                            novoRpm > 0
                                                                                ? new ComandoControladorMotorPosicional(novoRpm)
                                                                                : new ComandoControladorMotorPosicional()));

        if(aviso != AvisosControladorMotorPosicional.Vazio && aviso != AvisosControladorMotorPosicional.FragmentandoBatelada)
        {
            return aviso;
        }

        return aviso;
    }

    /// <summary>
    /// Shows the warning text as an error dialog, then gives the speed controls back, since
    /// AlterarComandoVelocidadeSimulada returns early on errors without doing so.
    /// </summary>
    private async Task ShowErroTesteRpm(string message)
    {
        await messageDialog.ShowAsync(message,
                                      StringsFertil.ComandoTesteRPMComErro,
                                      EventLevel.Error,
                                      MessageDialogResult.Yes)
                           .NoSync();
        IsChangingVelocidadeEnabled =   true;
    }

    /// <summary>
    /// Copies the run status to every section entry. Turning off also starts a pass that sends zero
    /// to every motor. Turning on sends nothing here, so the code that starts a run sends the
    /// commands itself.
    /// </summary>
    private void OnStatusChanged()
    {
        foreach(var secoesSimulacao in Secoes)
        {
            secoesSimulacao.Status = Status;
        }

        if(Status)
        {
            return;
        }

        AlterarComandoVelocidadeSimulada()
           .WithSync();
    }

    /// <summary>
    /// Stops the test before leaving if it is running; the stop commands are awaited before the
    /// page is popped.
    /// </summary>
    private async Task TaskFuncaoVoltar()
    {
        if(Status)
        {
            Status = false;
            await AlterarComandoVelocidadeSimulada();
        }

        await navigationController.PopAsync(this);
    }

    /// <summary>
    /// Electrohydraulic motors report their filtered rpm.
    /// </summary>
    private async Task FuncaoEventoStatusControladorMotorAlterado(StatusControladorMotorAlterado notification,
                                                                  CancellationToken              cancellationToken)
    {
        var rpm = notification.StatusControladorMotor.RotacoesPorMinutoFiltrado;
        await StatusMotorChanged(notification.IdentidadeComponente,
                                 rpm);
    }

    /// <summary>
    /// Positional motors use the filtered rpm, and fall back to the unfiltered value when the
    /// filtered one is 0.
    /// </summary>
    private async Task FuncaoEventoStatusControladorMotorPosicionalAlterado(StatusControladorMotorPosicionalAlterado notification,
                                                                            CancellationToken                       cancellationToken)
    {
        var rpm = notification.StatusControladorMotorPosicional.RotacoesPorMinutoFiltrado != 0
                      ? notification.StatusControladorMotorPosicional.RotacoesPorMinutoFiltrado
                      : notification.StatusControladorMotorPosicional.RotacoesPorMinuto;
        await StatusMotorChanged(notification.IdentidadeComponente,
                                 rpm);
    }

    /// <summary>
    /// Turns one motor's reported rpm into the displayed averages for its product. Readings are
    /// ignored unless a device is loaded, the test is running and there are sections.
    /// </summary>
    private async Task StatusMotorChanged(Maquina.Mensagens.ModuloEmbarcado.Componentes.Dados.IdentidadeComponente identidadeComponente,
                                          float                                                                    rotacoesPorMinuto)
    {
        if(DispositivoControlando == null ||
           !Status ||
           Secoes.Count == 0)
        {
            return;
        }

        // Locates the motor by matching its identity against the three component slots of every
        // device section. Product 1 is checked first, then 2, then 3, so an identity found in two
        // slots counts for the earlier product.
        var indexProduto1 = DispositivoControlando.Secoes
                                                  .IndexOf(x => x.ComponenteTeorico0.IdentidadeComponente == identidadeComponente);

        var indexProduto2 = DispositivoControlando.Secoes
                                                  .IndexOf(x => x.ComponenteTeorico1.IdentidadeComponente == identidadeComponente);

        var indexProduto3 = DispositivoControlando.Secoes
                                                  .IndexOf(x => x.ComponenteTeorico2.IdentidadeComponente == identidadeComponente);

        int indexMotor;
        int indexProduto;

        if(indexProduto1 >= 0)
        {
            indexMotor = indexProduto1;
            indexProduto = 0;
        }
        else if(indexProduto2 >= 0)
        {
            indexMotor = indexProduto2;
            indexProduto = 1;
        }
        else if(indexProduto3 >= 0)
        {
            indexMotor = indexProduto3;
            indexProduto = 2;
        }
        else
            return;

        // The array writes and product updates below run on the captured context.
        await ContextSwitcher.SwitchTo(synchronizationContext);

        // Keeps the latest rpm per motor, so the averages include every section and not only the
        // one that just reported.
        rpmRealList[indexProduto][indexMotor] = rotacoesPorMinuto;

        var velocidadeMs = (VelocidadeSimulada * 1000) / 3600;

        // At zero speed no dose can be derived, so 0 is stored instead of dividing by zero.
        if(velocidadeMs > 0)
        {
            // Inverse of the command formula: dose = rpm x calibration x 10000 / (speed x width x
            // 60). With 50 rpm, calibration 0.2, width 3 and speed 2.778: 50 x 0.2 x 10000 /
            // (2.778 x 3 x 60) ≈ 200, the dose that produced the command.
            double doseReal = indexProduto switch
            {
                0 => rotacoesPorMinuto * (DispositivoControlando.Secoes[indexMotor]
                                                                .Parametros.CalibracaoProdutoUm ?? 0.2) * 10000 /
                     (velocidadeMs * DispositivoControlando.Secoes[indexMotor].Largura.Value * 60),
                1 => rotacoesPorMinuto * (DispositivoControlando.Secoes[indexMotor]
                                                                .Parametros.CalibracaoProdutoDois ?? 0.2) * 10000 /
                     (velocidadeMs * DispositivoControlando.Secoes[indexMotor].Largura.Value * 60),
                2 => rotacoesPorMinuto * (DispositivoControlando.Secoes[indexMotor]
                                                                .Parametros.CalibracaoProdutoTres ?? 0.2) * 10000 /
                     (velocidadeMs * DispositivoControlando.Secoes[indexMotor].Largura.Value * 60),
                _ => 0,
            };

            doseRealList[indexProduto][indexMotor] = (float)doseReal;
        }
        else
        {
            doseRealList[indexProduto][indexMotor] = 0;
        }

        // Averages only over sections whose entry is on; values stored for switched-off sections
        // stay in the arrays but are skipped.
        float sumatoriaDoses = 0;
        float sumatoriaRpms = 0;

        for(var i = 0;
            i < Secoes.Count;
            i++)
        {
            if(!Secoes[i]
                  .Status)
            {
                continue;
            }

            sumatoriaRpms    += rpmRealList[indexProduto][i];
            sumatoriaDoses   += doseRealList[indexProduto][i];
        }

        // count is the number of enabled sections; with none, rpm and dose show 0.
        var count = Secoes.Count(x => x.Status);
        switch(indexProduto)
        {
            case 0:
                Produto1.RpmAtual = count > 0
                                        ? sumatoriaRpms / count
                                        : 0;

                Produto1.DoseReal = count > 0
                                        ? sumatoriaDoses / count
                                        : 0;

                // Error as a percentage of the target: a target of 200 and a measured 190 give
                // (200 - 190) / 200 x 100 = 5, and a dose above the target gives a negative value.
                Produto1.ErroDaDose = (Produto1.DoseTeorica - Produto1.DoseReal) / Produto1.DoseTeorica * 100;
                break;
            case 1:
                Produto2.RpmAtual = count > 0
                                        ? sumatoriaRpms / count
                                        : 0;

                Produto2.DoseReal = count > 0
                                        ? sumatoriaDoses / count
                                        : 0;

                Produto2.ErroDaDose = (Produto2.DoseTeorica - Produto2.DoseReal) / Produto2.DoseTeorica * 100;
                break;
            case 2:
                Produto3.RpmAtual = count > 0
                                        ? sumatoriaRpms / count
                                        : 0;

                Produto3.DoseReal = count > 0
                                        ? sumatoriaDoses / count
                                        : 0;

                Produto3.ErroDaDose = (Produto3.DoseTeorica - Produto3.DoseReal) / Produto3.DoseTeorica * 100;
                break;
            default:
                Produto1.RpmAtual = 0;
                Produto1.DoseReal = 0;
                Produto1.ErroDaDose = 0;

                Produto2.RpmAtual = 0;
                Produto2.DoseReal = 0;
                Produto2.ErroDaDose = 0;

                Produto3.RpmAtual = 0;
                Produto3.DoseReal = 0;
                Produto3.ErroDaDose = 0;
                break;
        }
    }

    /// <summary>
    /// The command parameter is the speed step, parsed as an integer; a parameter that does not
    /// parse is ignored.
    /// </summary>
    private async Task TaskComandoAlteraVelocidadeSimulada(object velocidade)
    {
        if(DispositivoControlando is null)
        {
            await messageDialog.ShowAsync(StringsFertil.DispositivoControlandoENulo);
            return;
        }

        if(!int.TryParse(velocidade?.ToString(),
                         out var passo))
        {
            return;
        }

        // The step is also added to the device's stored speed parameter.
        DispositivoControlando.Parametros.VelocidadeSimulada += passo;

        // The shown speed drops its fraction before the step is added and never goes below 0: 10.7
        // with step -1 gives 9, and 3 with step -5 gives 0.
        VelocidadeSimulada = Math.Max(0,
                                      (int)VelocidadeSimulada + passo);
        // Resends the commands so a running test follows the new speed; when stopped, this sends
        // zeros.
        await AlterarComandoVelocidadeSimulada();
    }

    /// <summary>
    /// Toggles the run. Stopping clears the shown readings. The final call then sends the
    /// theoretical rpm when starting, or zero commands when stopping, in addition to the stop pass
    /// the Status setter has already started.
    /// </summary>
    private async Task FuncaoComandoMudarStatus()
    {
        Status = !Status;

        if(!Status)
        {
            Produto1.RpmAtual = 0;
            Produto2.RpmAtual = 0;
            Produto3.RpmAtual = 0;

            Produto1.DoseReal = 0;
            Produto2.DoseReal = 0;
            Produto3.DoseReal = 0;

            Produto1.ErroDaDose = 0;
            Produto2.ErroDaDose = 0;
            Produto3.ErroDaDose = 0;
        }

        await AlterarComandoVelocidadeSimulada();
    }

    /// <summary>
    /// The command parameter is the product whose typed dose should be applied. It is matched to
    /// Produto1, Produto2 or Produto3 by Name, and any other parameter is ignored.
    /// </summary>
    private async Task TaskAlterarDose(object obj)
    {
        if(obj is not DadosSimularTrabalho produto)
        {
            return;
        }

        if(produto.Name == Produto1.Name)
        {
            IsDefinirEnabled1 = false;
            Produto1.DoseTeorica = DoseTeoricaProduto1;
        }

        if(produto.Name == Produto2.Name)
        {
            IsDefinirEnabled2 = false;
            Produto2.DoseTeorica = DoseTeoricaProduto2;
        }

        if(produto.Name == Produto3.Name)
        {
            IsDefinirEnabled3 = false;
            Produto3.DoseTeorica = DoseTeoricaProduto3;
        }

        // Resends the commands so the applied dose changes the motor rpm right away when the test
        // is running.
        await AlterarComandoVelocidadeSimulada();
    }

    /// <summary>
    /// Opens the calibration table for the same controller type.
    /// </summary>
    private async Task TaskOpenTabelaCalibracaoCommand()
    {
        await navigationController.PushAsync(fabricaModeloApresentacaoTabelaCalibracao.Create(),
                                             identidadeTipoControlador);
    }

#region ApplyDoseSwitch

    /// <summary>
    /// A newly typed dose stays pending until ComandoDose applies it.
    /// </summary>
    private void OnDoseTeoricaProduto1Changed()
    {
        IsDefinirEnabled1 = true;
    }

    private void OnDoseTeoricaProduto2Changed()
    {
        IsDefinirEnabled2 = true;
    }

    private void OnDoseTeoricaProduto3Changed()
    {
        IsDefinirEnabled3 = true;
    }

#endregion
}
