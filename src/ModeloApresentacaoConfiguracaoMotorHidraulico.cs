using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Input;
using Solribex.Dominio.Mensagens.ModuloCapacidade.Dados;
using Solribex.Framework.Aplicacao.Messaging;
using Solribex.Mathematics.Model.Dimensions;
using Solribex.Mathematics.Model.Dimensions.Length;
using Solribex.Maquina.Cadastro.DominioControlador.Mensagens.ModuloBase.DispositivosAplicando;
using Solribex.Maquina.Cadastro.DominioControlador.Mensagens.ModuloBase.DispositivosControlando;
using Solribex.Maquina.Cadastro.DominioControlador.Mensagens.ModuloFertil.DispositivosAplicando;
using Solribex.Maquina.Cadastro.DominioControlador.Mensagens.ModuloFertil.DispositivosControlando;
using Solribex.Maquina.Cadastro.DominioControlador.Mensagens.ModuloFertil.TiposControlador;
using Solribex.Maquina.Embarcado.Componentes.Mensagens.ModuloFrequencia.ControladoresMotor;
using Solribex.Maquina.Embarcado.Componentes.Mensagens.ModuloFrequencia.ControladoresMotor.Dados;
using Solribex.Maquina.Mensagens.ModuloControlador.TiposControlador.Dados;
using Solribex.Maquina.Mensagens.ModuloEmbarcado.Componentes.Dados;
using Solribex.Maquina.Mensagens.ModuloOperacao.SessoesDoDispositivo;
using Solribex.Maquina.Mensagens.ModuloOperacao.SessoesDoDispositivo.Dados;
using Solribex.Presentation.View;
using Solribex.Presentation.View.UseCase;
using Solribex.Threading;

namespace Solribex.Maquina.Controladores.ModeloAplicacao.Fertil;

public class ModeloApresentacaoConfiguracaoMotorHidraulico : PresentationModelBase<IdentidadeTipoControlador, Void>
{
    private readonly Bus bus;
    private readonly MessageDialog messageDialog;
    /// <summary>
    /// UI context that bound properties, Motores and dialogs are switched back to after bus calls
    /// awaited with NoSync.
    /// </summary>
    private readonly SynchronizationContext synchronizationContext;
    /// <summary>
    /// Set by OnRunStarting and null until a session is obtained, in which case
    /// ObterMotorHidraulico does nothing.
    /// </summary>
    private SessaoDoDispositivo sessaoDispositivo;
    private IdentidadeDispositivo identidadeDispositivo;
    private ICommand comandoVoltar;
    private ICommand comandoSalvar;
    /// <summary>
    /// Nothing in this class assigns it; while it is null, a successful save shows no popup because
    /// FuncaoSalvar calls it through ?.
    /// </summary>
    private ICommand showPopupSalvar;
    /// <summary>
    /// Number of sections on the controlling device: the minimum controller count
    /// ObterMotorHidraulico waits for and the number of named motors it lists.
    /// </summary>
    private int numMotores;
    private float quantidadePulsosPorVolta;
    private float proporcional;
    private float integral;
    private float derivativo;
    private Percent potenciaInicial;
    private string motorSelecionado = string.Empty;

    public ModeloApresentacaoConfiguracaoMotorHidraulico(Bus bus, SynchronizationContext synchronizationContext,
        MessageDialog messageDialog, NavigationController navigationController)
    {
        this.bus = bus;
        this.synchronizationContext = synchronizationContext;
        this.messageDialog = messageDialog;
        // Back pops this model from the navigation stack.
        ComandoVoltar = new SynchronizedCommand(async () => await navigationController.PopAsync(this).WithSync());
        ComandoSalvar = new SynchronizedCommand(FuncaoSalvar);
    }

    public ICommand ComandoVoltar
    {
        get => comandoVoltar;
        set
        {
            // Each setter returns early on an equal value, so bindings get PropertyChanged only on
            // real changes. The event names are plain strings that must match the property names.
            if (Equals(comandoVoltar, value)) return;
            comandoVoltar = value;
            OnPropertyChanged("ComandoVoltar");
        }
    }

    public ICommand ComandoSalvar
    {
        get => comandoSalvar;
        set
        {
            if (Equals(comandoSalvar, value)) return;
            comandoSalvar = value;
            OnPropertyChanged("ComandoSalvar");
        }
    }

    public ICommand ShowPopupSalvar
    {
        get => showPopupSalvar;
        set
        {
            if (Equals(showPopupSalvar, value)) return;
            showPopupSalvar = value;
            OnPropertyChanged("ShowPopupSalvar");
        }
    }

    public int NumMotores
    {
        get => numMotores;
        set
        {
            if (numMotores == value) return;
            numMotores = value;
            OnPropertyChanged("NumMotores");
        }
    }

    public float QuantidadePulsosPorVolta
    {
        get => quantidadePulsosPorVolta;
        set
        {
            // Floats are compared exactly, so any difference, however small, raises
            // PropertyChanged.
            if (quantidadePulsosPorVolta == value) return;
            quantidadePulsosPorVolta = value;
            OnPropertyChanged("QuantidadePulsosPorVolta");
        }
    }

    public float Proporcional
    {
        get => proporcional;
        set
        {
            if (proporcional == value) return;
            proporcional = value;
            OnPropertyChanged("Proporcional");
        }
    }

    public float Integral
    {
        get => integral;
        set
        {
            if (integral == value) return;
            integral = value;
            OnPropertyChanged("Integral");
        }
    }

    public float Derivativo
    {
        get => derivativo;
        set
        {
            if (derivativo == value) return;
            derivativo = value;
            OnPropertyChanged("Derivativo");
        }
    }

    public Percent PotenciaInicial
    {
        get => potenciaInicial;
        set
        {
            if (potenciaInicial == value) return;
            potenciaInicial = value;
            OnPropertyChanged("PotenciaInicial");
        }
    }

    public string MotorSelecionado
    {
        get => motorSelecionado;
        set
        {
            // Ordinal comparison, consistent with the default string equality used by
            // Motores.IndexOf and the dictionary keys.
            if (string.Equals(motorSelecionado, value, StringComparison.Ordinal)) return;
            motorSelecionado = value;
            OnPropertyChanged("MotorSelecionado");
        }
    }

    /// <summary>
    /// Configurations of the loaded controllers in identity order. FuncaoSalvar edits these objects
    /// in place, so a later FuncaoAlterarMotor shows the saved values.
    /// </summary>
    private List<ConfiguracaoControladorMotor> configuracoesMotor = new();
    public ObservableCollection<string> Motores { get; } = new();
    /// <summary>
    /// Maps each name in Motores to the component identity that FuncaoSalvar sends the
    /// configuration to.
    /// </summary>
    private Dictionary<string, IdentidadeComponente> nomeMotoresDictionary = new();

    public void FuncaoAlterarMotor()
    {
        if (MotorSelecionado == Motores[0])
        {
            Proporcional = configuracoesMotor[0].Proporcional;
            Integral = configuracoesMotor[0].Integral;
            Derivativo = configuracoesMotor[0].Derivativa;
            QuantidadePulsosPorVolta = configuracoesMotor[0].PulsosPorVolta;
            PotenciaInicial = configuracoesMotor[0].PotenciaInicial;
        }
        else
        {
            var index = Motores.IndexOf(MotorSelecionado) - 1;
            Proporcional = configuracoesMotor[index].Proporcional;
            Integral = configuracoesMotor[index].Integral;
            Derivativo = configuracoesMotor[index].Derivativa;
            QuantidadePulsosPorVolta = configuracoesMotor[index].PulsosPorVolta;
            PotenciaInicial = configuracoesMotor[index].PotenciaInicial;
        }
    }

    /// <summary>
    /// Resolves the session and motor count, then loads the controllers. Each early return skips
    /// ObterMotorHidraulico and leaves Motores empty, so FuncaoSalvar then does nothing.
    /// </summary>
    protected override async Task OnRunStarting(IdentidadeTipoControlador idControlador)
    {
        var resultadoSessao = await bus.Send(new ObterSessaoDoDispositivo()).WithSync();

        // Without a session nothing else can be addressed, so the alert shows the returned warning
        // and the load stops.
        if (!resultadoSessao.TryGetValue(out sessaoDispositivo, out var avisoSessaoDispositivo))
        {
            await messageDialog.ShowAsync("Sessao do Dispositivo fechada", $"{avisoSessaoDispositivo}",
                EventLevel.Alert).WithSync();
            return;
        }

        identidadeDispositivo = sessaoDispositivo.Identidade.IdentidadeDispositivo;

        // The controller type value is converted through int into the fertilizer controller type
        // the repository takes.
        var resultadoDispositivo = await RepositorioDispositivoControlandoFertil
            .Obter(bus, identidadeDispositivo, identidadeDispositivo,
                (IdentidadeTipoControladorFertil)(int)idControlador.Valor).WithSync();
        if (resultadoDispositivo.TryGetValue(out var dispositivo, out _))
        {
            // Each section of the controlling device counts as one motor.
            NumMotores = dispositivo.Secoes.Count;
        }
        else
        {
            // With no controlling device, the applying device is fetched or created first. The
            // controlling device is then fetched or created with a single 3-metre value. A failure
            // of either ends the run without any message.
            var resultadoAplicando = await RepositorioDispositivoAplicandoFertil
                .ObterOuInicializar(bus, identidadeDispositivo, identidadeDispositivo).WithSync();
            if (resultadoAplicando.TryGetValue(out _, out _))
            {
                var resultadoControlando = await RepositorioDispositivoControlandoFertil
                    .ObterOuInicializar(bus, identidadeDispositivo, identidadeDispositivo,
                        (IdentidadeTipoControladorFertil)(int)idControlador.Valor, new[] { new Metre(3) }).WithSync();
                if (resultadoControlando.TryGetValue(out var dispositivoControlando, out _))
                {
                    NumMotores = dispositivoControlando.Secoes.Count;
                }
                else
                {
                    return;
                }
            }
            else
            {
                return;
            }
        }

        await ObterMotorHidraulico().WithSync();
    }

    /// <summary>
    /// Polls the bus until at least NumMotores controllers come back. It then fills the cached
    /// configurations, the bound properties and the motor list on the UI context.
    /// </summary>
    private async Task ObterMotorHidraulico()
    {
        if (sessaoDispositivo is null)
            return;
        var tentativas = 0;
        while (true)
        {
            // NoSync lets the continuation and the retry delay run off the UI context; each UI
            // update below is preceded by a switch back.
            var resultado = await bus.Send(new ObterTodosControladoresMotor(sessaoDispositivo.Identidade.IdentidadeDispositivo)).NoSync();
            if (!resultado.TryGetValue(out var controladoresMotor, out _) || controladoresMotor.Length < NumMotores)
            {
                // A failed or short read waits one second and retries; after the fifth failed
                // attempt the method gives up, says so and leaves the motor list empty.
                await Task.Delay(1000).NoSync();
                if (tentativas++ > 3)
                {
                    // Switch to the UI context before showing the error dialog.
                    await ContextSwitcher.SwitchTo(synchronizationContext);
                    await messageDialog.ShowAsync("Erro ao obter controladores do motor").WithSync();
                    return;
                }
                continue;
            }

            await ContextSwitcher.SwitchTo(synchronizationContext);
            // Sorting by identity value gives stable numbering: identities 7, 3 and 5 become Motor
            // 1 → 3, Motor 2 → 5, Motor 3 → 7.
            controladoresMotor = controladoresMotor.OrderBy(x => x.Identidade.Valor).ToArray();
            // This list is indexed in the same order as controladoresMotor, which FuncaoSalvar
            // relies on when pairing a configuration with its component.
            configuracoesMotor = controladoresMotor.Select(x => x.Configuracao).ToList();

            Proporcional = configuracoesMotor[0].Proporcional;
            Integral = configuracoesMotor[0].Integral;
            Derivativo = configuracoesMotor[0].Derivativa;
            QuantidadePulsosPorVolta = configuracoesMotor[0].PulsosPorVolta;
            PotenciaInicial = configuracoesMotor[0].PotenciaInicial;

            // Both collections are emptied before refilling, because Dictionary.Add throws on a
            // name already present and Motores would otherwise list duplicates.
            nomeMotoresDictionary.Clear();
            Motores.Clear();
            nomeMotoresDictionary.Add("Todos",
                new IdentidadeComponente(new(), 52));
            Motores.Add("Todos");
            // cont numbers the names from 1 while i indexes the sorted controllers from 0.
            // Controllers beyond NumMotores keep a configuration but get no name.
            for (int cont = 1, i = 0; i < NumMotores; i++)
            {
                var motorName = "Motor " + cont++;
                nomeMotoresDictionary.Add(motorName, controladoresMotor[i].Identidade);
                Motores.Add(motorName);
            }

            MotorSelecionado = Motores[0];
            FuncaoAlterarMotor();
            break;
        }
    }

    private async Task FuncaoSalvar()
    {
        var avisoCommandoAlterado = AvisosControladorMotor.CommandoAlterado;
        // A failed load leaves no motors, so there is nothing to save.
        if (Motores.Count == 0) return;
        if (MotorSelecionado == Motores[0])
        {
            for (var i = 1; i < Motores.Count; i++)
            {
                configuracoesMotor[i - 1].Derivativa = Derivativo;
                configuracoesMotor[i - 1].Proporcional = Proporcional;
                configuracoesMotor[i - 1].Integral = Integral;
                configuracoesMotor[i - 1].PulsosPorVolta = QuantidadePulsosPorVolta;
                configuracoesMotor[i - 1].PotenciaInicial = PotenciaInicial;
                if (nomeMotoresDictionary.TryGetValue(Motores[i], out var idComponente))
                {
                    // The first reply other than None is kept, so the success popup shows only
                    // when every motor took the configuration.
                    var aviso = await bus.Send(new ConfigurarControladorMotor(
                        sessaoDispositivo!.Identidade.IdentidadeDispositivo, idComponente,
                        configuracoesMotor[i - 1])).NoSync();
                    if (i == 1 || avisoCommandoAlterado == AvisosControladorMotor.None)
                        avisoCommandoAlterado = aviso;
                }
            }
        }
        else
        {
            // A name missing from Motores gives IndexOf -1, so index -2, and the save stops
            // without sending.
            var index = Motores.IndexOf(MotorSelecionado) - 1;
            if (index < 0)
            {
                return;
            }

            configuracoesMotor[index].Derivativa = Derivativo;
            configuracoesMotor[index].Proporcional = Proporcional;
            configuracoesMotor[index].Integral = Integral;
            configuracoesMotor[index].PulsosPorVolta = QuantidadePulsosPorVolta;
            configuracoesMotor[index].PotenciaInicial = PotenciaInicial;
            // Motores[index + 1] is the selected name, so only that motor's component is
            // configured, and its reply alone decides the popup.
            if (nomeMotoresDictionary.TryGetValue(Motores[index + 1], out var componente))
            {
                avisoCommandoAlterado = await bus.Send(new ConfigurarControladorMotor(
                    sessaoDispositivo!.Identidade.IdentidadeDispositivo, componente,
                    configuracoesMotor[index])).NoSync();
            }
        }


        // The popup is shown only when the kept reply is None; any other reply, including the
        // initial CommandoAlterado when nothing was sent, shows nothing.
        if (avisoCommandoAlterado == AvisosControladorMotor.None)
        {
            // Bus replies were awaited with NoSync, so the popup command runs only after switching
            // back to the UI context.
            await ContextSwitcher.SwitchTo(synchronizationContext);
            ShowPopupSalvar?.Execute(null);
        }
    }
}
