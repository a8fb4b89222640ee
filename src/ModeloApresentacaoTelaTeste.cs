/*
 * Backs a test screen whose controller model is the MotorPosicional one, exposing bindable rpm,
 * weight and volume test fields and six buttons as commands. The weight and number of turns typed
 * on the screen feed a private calibration value, weight divided by turns, which either setter
 * recomputes. Saving checks the turn count, loads the controlling-device record for the session's
 * device through the bus, writes that calibration into its parameters, stores it back and reports
 * the result in a dialog. Confirm and back both pop the screen, and Dispose releases every command
 * before the base.
 */
using System.Threading;
using System.Threading.Tasks;
using Solribex;
using Solribex.Framework.Aplicacao.Messaging;
using Solribex.Presentation.View;
using Solribex.Maquina.Mensagens.ModuloControlador.DispositivosControlando;
using Solribex.Maquina.Mensagens.ModuloControlador.DispositivosControlando.Dados;
using Solribex.Maquina.Cadastro.DominioControlador.Mensagens.ModuloFertil.DispositivosControlando;

namespace Solribex.Maquina.Controladores.ModeloAplicacao.Fertil;



/// <summary>
/// Bound through the base class to the MotorPosicional controller model, whose device session
/// supplies the identity used when saving. IDisposable is listed again so interface calls reach
/// this class's own Dispose.
/// </summary>
public class ModeloApresentacaoTelaTeste : ModeloApresentacaoConfiguracaoFertil<ModeloAplicacaoControlador.ModeloAplicacaoControladorFertilMotorPosicional>, System.IDisposable
{
    /// <summary>
    /// Each command wraps one private task method below and is exposed as an ICommand further down
    /// for the view to bind.
    /// </summary>
    private readonly SynchronizedCommand comandoBtnConfirmar;
    private readonly SynchronizedCommand comandoBtnVoltar;
    private readonly SynchronizedCommand comandoBtnComandoTesteRpm;
    private readonly SynchronizedCommand comandoBtnComandoTestePeso;
    private readonly SynchronizedCommand comandoBtnComandoTesteVolume;
    private readonly SynchronizedCommand comandoBtnSalvarDispositivoControlando;

    
    /// <summary>
    /// Weight per turn, set only by the weight and turn setters and read only when saving. It
    /// starts at 0, so saving with turns entered but no weight writes 0.
    /// </summary>
    private float calibracao;
    /// <summary>
    /// Backing field of TestePesoCalibracaoProdutoUm, the weighed amount that is divided by the
    /// turns.
    /// </summary>
    private float peso;
    

    public ModeloApresentacaoTelaTeste(
        Bus bus,
        MessageDialog messageDialog,
        SynchronizationContext synchronizationContext,
        NavigationController navigationController,
        ModeloAplicacaoControlador.ModeloAplicacaoControladorFertilMotorPosicional modeloAplicacaoControladorFertil) :
        base(bus,
            messageDialog,
            synchronizationContext,
            navigationController,
            modeloAplicacaoControladorFertil)
    {
        comandoBtnConfirmar = new SynchronizedCommand(TaskBtnConfirmar, SynchronizationBehavior.AllowParallelExecution, true);
        comandoBtnVoltar = new SynchronizedCommand(TaskBtnVoltar, SynchronizationBehavior.AllowParallelExecution, true);
        comandoBtnComandoTesteRpm =
            new SynchronizedCommand(TaskBtnComandoTesteRpm, SynchronizationBehavior.AllowParallelExecution, true);
        comandoBtnComandoTestePeso =
            new SynchronizedCommand(TaskBtnComandoTestePeso, SynchronizationBehavior.AllowParallelExecution, true);
        comandoBtnComandoTesteVolume = new SynchronizedCommand(TaskBtnComandoTesteVolume,
            SynchronizationBehavior.AllowParallelExecution, true);
        comandoBtnSalvarDispositivoControlando =
                new SynchronizedCommand(TaskBtnSalvarDispositivoControlando, SynchronizationBehavior.AllowParallelExecution, true);        
    }

    /// <summary>
    /// Each property returns the same command instance for the life of the screen, so bindings
    /// never see it change.
    /// </summary>
    public System.Windows.Input.ICommand BtnConfirmar => comandoBtnConfirmar;
    public System.Windows.Input.ICommand BtnVoltar => comandoBtnVoltar;
    public System.Windows.Input.ICommand BtnComandoTesteRpm => comandoBtnComandoTesteRpm;
    public System.Windows.Input.ICommand BtnComandoTestePeso => comandoBtnComandoTestePeso;
    public System.Windows.Input.ICommand BtnComandoTesteVolume => comandoBtnComandoTesteVolume;
    public System.Windows.Input.ICommand BtnSalvarDispositivoControlando => comandoBtnSalvarDispositivoControlando;
    
    
    private float testeRpmMaximo;
    public float TesteRpmMaximo
    {
        get => testeRpmMaximo;
        set
        {
            // Setters return early when the value is unchanged, so no redundant change
            // notification fires. A NaN compares unequal even to itself, so assigning NaN always
            // notifies.
            if (testeRpmMaximo == value) return;
            testeRpmMaximo = value;
            OnPropertyChanged(nameof(TesteRpmMaximo));
        }
    }
    
    private float testeRpmReal;
    public float TesteRpmReal
    {
        get => testeRpmReal;
        set
        {
            if (testeRpmReal == value) return;
            testeRpmReal = value;
            OnPropertyChanged(nameof(TesteRpmReal));
        }
    }


    private float testePesoRpmTeste;
    public float TestePesoRpmTeste
    {
        get => testePesoRpmTeste;
        set
        {
            if (testePesoRpmTeste == value) return;
            testePesoRpmTeste = value;
            OnPropertyChanged(nameof(TestePesoRpmTeste));
        }
    }
    
    private int testePesoQuantidadeDeVoltas;
    public int TestePesoQuantidadeDeVoltas
    {
        get => testePesoQuantidadeDeVoltas;
        set
        {
            if (testePesoQuantidadeDeVoltas == value) return;
            testePesoQuantidadeDeVoltas = value;
            OnPropertyChanged(nameof(TestePesoQuantidadeDeVoltas));
            // With 4 turns and a weight of 10 this leaves 2.5. Because both setters recompute it,
            // it matches the current weight and turns whenever the save runs.
            calibracao = peso / TestePesoQuantidadeDeVoltas;
        }
    }

    private int testePesoSessao;
    public int TestePesoSessao
    {
        get => testePesoSessao;
        set
        {
            if (testePesoSessao == value) return;
            testePesoSessao = value;
            OnPropertyChanged(nameof(TestePesoSessao));
        }
    }

    
    /// <summary>
    /// Shown under a calibration name but holds the raw weight; the derived per-turn value stays
    /// private.
    /// </summary>
    public float TestePesoCalibracaoProdutoUm
    {
        get
        {
            return peso;
        }
        set
        {
            if (peso == value) return;
            peso = value;
            OnPropertyChanged(nameof(TestePesoCalibracaoProdutoUm));
            // The calibration is weight per turn, e.g. 12.5 over 5 turns gives 2.5. It is worked
            // out again whenever the weight or the turns change. Float division by zero turns
            // gives Infinity, or NaN for a zero weight, rather than an exception, so saving
            // refuses zero turns.
            calibracao = peso / TestePesoQuantidadeDeVoltas;
        }
    }

    

    private float testeVolumeRpmTeste;
    public float TesteVolumeRpmTeste
    {
        get => testeVolumeRpmTeste;
        set
        {
            if (testeVolumeRpmTeste == value) return;
            testeVolumeRpmTeste = value;
            OnPropertyChanged(nameof(TesteVolumeRpmTeste));
        }
    }

    private float testeVolumePeso;
    public float TesteVolumePeso
    {
        get => testeVolumePeso;
        set
        {
            if (testeVolumePeso == value) return;
            testeVolumePeso = value;
            OnPropertyChanged(nameof(TesteVolumePeso));
        }
    }

    private int testeVolumeSessao;
    public int TesteVolumeSessao
    {
        get => testeVolumeSessao;
        set
        {
            if (testeVolumeSessao == value) return;
            testeVolumeSessao = value;
            OnPropertyChanged(nameof(TesteVolumeSessao));
        }
    }

    private float testeVolumePesoRetorno;
    public float TesteVolumePesoRetorno
    {
        get => testeVolumePesoRetorno;
        set
        {
            if (testeVolumePesoRetorno == value) return;
            testeVolumePesoRetorno = value;
            OnPropertyChanged(nameof(TesteVolumePesoRetorno));
        }
    }
    
    /// <summary>
    /// Declared with new, so it hides the base Dispose. Callers holding this type or the
    /// IDisposable interface reach it, while a call through a base-class reference runs only the
    /// base version. Commands are released first, then the base.
    /// </summary>
    public new void Dispose()
    {
        comandoBtnConfirmar.Dispose();
        comandoBtnVoltar.Dispose();
        comandoBtnComandoTesteRpm.Dispose();
        comandoBtnComandoTestePeso.Dispose();
        comandoBtnComandoTesteVolume.Dispose();
        comandoBtnSalvarDispositivoControlando.Dispose();
        base.Dispose();
    }

    protected override Task OnRunStarting(IdentidadeDispositivoControlando input)
    {
        return Task.CompletedTask;
    }

    /// <summary>
    /// Confirm leaves the screen without saving; storing the calibration needs the separate save
    /// command.
    /// </summary>
    private async Task TaskBtnConfirmar()
    {
        await NavigationController.PopAsync(this).WithSync();
    }

    /// <summary>
    /// Pops this screen exactly as confirm does, leaving any unsaved inputs behind.
    /// </summary>
    private async Task TaskBtnVoltar()
    {
        await NavigationController.PopAsync(this).WithSync();
    }

    private async Task TaskBtnSalvarDispositivoControlando()
    {
        // Zero or negative turns make the weight-per-turn value meaningless. The save stops here
        // before any bus call, shows the fixed error text and leaves the record untouched.
        if (TestePesoQuantidadeDeVoltas <= 0)
        {
            await MessageDialog.ShowAsync(Resources.StringsFertil.ErroSalvandoNovaCalibracao, "Ocorreu um erro - Dispositivo Controlando",
                EventLevel.Error, MessageDialogResult.Ok).WithSync();
            return;
        }

        // Loads the current controlling-device record for the session's device identity, passed as
        // both identity arguments, with the MotorPosicional controller type. The other parameters
        // on the loaded object are therefore sent back unchanged.
        var dispositivoControlandoResult = await RepositorioDispositivoControlandoFertil.Obter(
            Bus,
            ModeloAplicacaoControladorFertil.SessaoDoDispositivo.Identidade.IdentidadeDispositivo,
            ModeloAplicacaoControladorFertil.SessaoDoDispositivo.Identidade.IdentidadeDispositivo,
            Cadastro.DominioControlador.Mensagens.ModuloFertil.TiposControlador.IdentidadeTipoControladorFertil.MotorPosicional).WithSync();
        // On failure the error's text is shown and nothing is written.
        if (!dispositivoControlandoResult.TryGetValue(out var dispositivoControlando, out var erro))
        {
            await MessageDialog.ShowAsync(erro.ToString(), "Ocorreu um erro - Dispositivo Controlando",
                EventLevel.Error, MessageDialogResult.Ok).WithSync();
            return;
        }

        // Only the product-one calibration is changed on the loaded object before it is sent back.
        dispositivoControlando.Parametros.CalibracaoProdutoUm = calibracao;

        // Stores the modified record for the session's device; the returned warning value decides
        // which dialog follows.
        var dispositivoControlandoResultado = await RepositorioDispositivoControlandoFertil.Alterar(
            Bus,
            ModeloAplicacaoControladorFertil.SessaoDoDispositivo.Identidade.IdentidadeDispositivo,
            dispositivoControlando).WithSync();
        // Nenhum is the only result that counts as no warning. Either way a dialog with the result
        // text is shown, as information or as an error, and the screen stays open.
        if (dispositivoControlandoResultado == AvisosDispositivoControlando.Nenhum)
        {
            await MessageDialog.ShowAsync(dispositivoControlandoResultado.ToString(), "CalibracaoProdutoUm Adicionada - Dispositivo Controlando",
                EventLevel.Information, MessageDialogResult.Ok).WithSync();
        }
        else
        {
            await MessageDialog.ShowAsync(dispositivoControlandoResultado.ToString(), "Ocorreu um erro - Dispositivo Controlando",
                EventLevel.Error, MessageDialogResult.Ok).WithSync();
        }
    }

    private Task TaskBtnComandoTesteVolume()
    {
        return Task.CompletedTask;
    }

    private Task TaskBtnComandoTestePeso()
    {
        return Task.CompletedTask;
    }

    private Task TaskBtnComandoTesteRpm()
    {
        return Task.CompletedTask;
    }
}
