/*
 * Drives a screen for editing positional motor controller configurations across three products and
 * every section of a fertiliser controlling device. OnRunStarting checks that the controller type
 * is Fertil, then loads the device session, the controlling device and a cached configuration per
 * product and section, in that order. Each step needs the state set by the one before it. Changing
 * the product or section selection clones the matching cached entry into
 * ConfiguracaoControladorMotorPosicionalAtual, and any edit to that clone enables saving. Saving
 * writes the edited clone to the stored model first and then to the electronics, folding each
 * result into one success or disconnected message.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows.Input;
using Solribex.Framework.Aplicacao.Messaging;
using Solribex.Mathematics.Model.Dimensions.Length;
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
using Solribex.Maquina.Controladores.ModeloAplicacao.Fertil.Utils;
using Solribex.Maquina.Embarcado.Componentes.Mensagens.ModuloFrequencia.ControladoresMotorPosicional;
using Solribex.Maquina.Embarcado.Componentes.Mensagens.ModuloFrequencia.ControladoresMotorPosicional.Dados;
using Solribex.Maquina.Embarcado.ComponentesTeorico.Mensagens.ModuloFrequencia.ControladoresMotorPosicional;
using Solribex.Maquina.Embarcado.ComponentesTeorico.Mensagens.ModuloFrequencia.ControladoresMotorPosicional.Dados;
using Solribex.Maquina.Mensagens.ModuloControlador.DispositivosAplicando;
using Solribex.Maquina.Mensagens.ModuloControlador.DispositivosControlando;
using Solribex.Maquina.Mensagens.ModuloControlador.DispositivosControlando.Dados;
using Solribex.Maquina.Mensagens.ModuloControlador.TiposControlador.Dados;
using Solribex.Maquina.Mensagens.ModuloEmbarcado.ComponentesTeorico.Dados;
using Solribex.Maquina.Mensagens.ModuloEmbarcado.Componentes.Dados;
using Solribex.Maquina.Mensagens.ModuloOperacao.SessoesDoDispositivo;
using Solribex.Maquina.Mensagens.ModuloOperacao.SessoesDoDispositivo.Dados;
using Solribex.Presentation.View;
using Solribex.Presentation.View.UseCase;

namespace Solribex.Maquina.Controladores.ModeloAplicacao.Fertil;

public class ModeloApresentacaoConfiguracaoMotorPosicional : PresentationModelBase<IdentidadeTipoControlador , Void>
{
    private readonly Bus bus;
    private readonly MessageDialog messageDialog;
    private SessaoDoDispositivo? sessaoDispositivo;
    private DispositivoControlando<ParametroTipoAplicacaoFertil>? dispositivoControlandoFertil;
    /// <summary>
    /// Jagged cache indexed as [produto][secao]. It stays empty until SetarProdutosExistentes fills
    /// three rows, one per product, each as long as the device's section list. Saves write accepted
    /// configurations back into it.
    /// </summary>
    private ConfiguracaoControladorMotorPosicional[][] configuracaoProdutoMotor = [];
    
    public ModeloApresentacaoConfiguracaoMotorPosicional(Bus bus, 
                                                     MessageDialog messageDialog, 
                                                     NavigationController navigationController,
                                                     ServicoStatusEletronicaFertil servicoStatusEletronicaFertil)
    {
        this.bus = bus;
        this.messageDialog = messageDialog;
        ServicoStatusEletronicaFertil = servicoStatusEletronicaFertil;
        // Pops this model off the navigation stack. The error paths in OnRunStarting,
        // SetarSessaoDispositivo and SetarProdutosExistentes also execute it to leave the screen.
        ComandoVoltar = new SynchronizedCommand(
            () => navigationController.PopAsync(this), 
            SynchronizationBehavior.RunSynchronized, runAsync: true);
        ComandoSalvar = new SynchronizedCommand(FuncaoSalvar, 
            SynchronizationBehavior.RunSynchronized, runAsync: true);
    }
    
    public ICommand ComandoVoltar
    {
        get;
        set
        {
            if (Equals(field, value)) return;
            field = value;
            OnPropertyChanged();
        }
    }
    
    public ICommand ComandoSalvar
    {
        get;
        set
        {
            if (Equals(field, value)) return;
            field = value;
            OnPropertyChanged();
        }
    }
    
    public ICommand ShowPopupSalvar
    {
        get;
        set
        {
            if (Equals(field, value)) return;
            field = value;
            OnPropertyChanged();
        }
    }
    
    public bool SalvarHabilitado
    {
        get;
        set
        {
            if (field == value) return;
            field = value;
            OnPropertyChanged();
        }
    }

    public ObservableCollection<string> NomesSecao { get; } = [];
    public ObservableCollection<string> NomesProdutos { get; } = [];

    /// <summary>
    /// The ordinal check skips repeated assignments, so reselecting the same product does not
    /// re-clone the configuration or discard unsaved edits. The change handler runs before the
    /// notification, so the new ConfiguracaoControladorMotorPosicionalAtual is already in place
    /// when bindings react.
    /// </summary>
    public string ProdutoSelecionado
    {
        get => field;
        set
        {
            if (string.Equals(field, value, StringComparison.Ordinal)) return;
            field = value;
            OnProdutoSelecionadoChanged();
            OnPropertyChanged(nameof(ProdutoSelecionado));
        } 
    } 
    = string.Empty;
    
    /// <summary>
    /// Has the same guard and ordering as ProdutoSelecionado. The value "Todas" switches both
    /// loading and saving to all-sections mode.
    /// </summary>
    public string SecaoSelecionada
    {
        get => field;
        set
        {
            if (string.Equals(field, value, StringComparison.Ordinal)) return;
            field = value;
            OnSecaoSelecionadaChanged();
            OnPropertyChanged(nameof(SecaoSelecionada));
        } 
    } 
    = string.Empty;

    /// <summary>
    /// Holds the editable clone shown on screen, never the cached array entry itself. The private
    /// setter means only selection changes replace it.
    /// </summary>
    public ConfiguracaoControladorMotorPosicional ConfiguracaoControladorMotorPosicionalAtual
    {
        get;
        private set
        {
            if (Equals(field, value)) return;
            field = value; 
            OnPropertyChanged();
        }
    }

    public ServicoStatusEletronicaFertil ServicoStatusEletronicaFertil { get; }

    protected override async Task OnRunStarting(IdentidadeTipoControlador identidadeTipoControlador)
    {
        // Any non-Fertil application type shows an error and navigates back before any bus query
        // is made.
        if (identidadeTipoControlador.IdentidadeTipoAplicacao != FabricaIdentidadeTipoAplicacao.Fertil)
        {
            await messageDialog.ShowAsync("Tipo de controlador inválido").WithSync();
            ComandoVoltar.Execute(null);
            return;
        }

        var sessaoDispositivoSetada = await SetarSessaoDispositivo().WithSync();
        if (!sessaoDispositivoSetada || sessaoDispositivo == null) return;
        // This cast is reached only after the Fertil check above.
        var identidadeTipoFertil = (IdentidadeTipoControladorFertil)identidadeTipoControlador.Valor;
        var dispositivoFertilSetado = await SetarDispositivoControlandoFertil(identidadeTipoFertil).WithSync();
        if (!dispositivoFertilSetado || dispositivoControlandoFertil == null) return;
        var configuracoesMotorSetadas = await SetarProdutosExistentes().WithSync();
        if (!configuracoesMotorSetadas) return;
        
        // Ends with saving disabled, so the configuration that was just loaded is not offered for
        // saving until the user edits it.
        SalvarHabilitado = false;
    }

    protected override Task OnRunFinishing()
    {
        // Detaches the handler so the displayed configuration no longer references this model
        // after the screen finishes.
        if(ConfiguracaoControladorMotorPosicionalAtual != null) ConfiguracaoControladorMotorPosicionalAtual.PropertyChanged -= OnConfiguracaoPropriedadeAlterada;
        return base.OnRunFinishing();
    }
    
    private async Task<bool> SetarSessaoDispositivo()
    {
        var consultaSessaoDispositivo = await bus.Send(new ObterSessaoDoDispositivo()).WithSync();
        // A successful query still counts as a failure unless its warning is Neutro. Either way of
        // failing shows an error and leaves the screen.
        if (!consultaSessaoDispositivo.TryGetValue(out sessaoDispositivo!, out var aviso) || aviso != AvisosSessaoDoDispositivo.Neutro)
        {
            await messageDialog.ShowAsync("Erro ao obter sessao do dispositivo").WithSync();
            ComandoVoltar.Execute(null);
            return false;
        }

        return true;
    }

    private async Task<bool> SetarDispositivoControlandoFertil(IdentidadeTipoControladorFertil identidadeTipoControladorFertil)
    {
        // The same device identity is passed for both identity arguments, both here and in the
        // ObterOuInicializar calls below.
        var consultaDispositivoControlando = await RepositorioDispositivoControlandoFertil
            .Obter(bus, sessaoDispositivo.Identidade.IdentidadeDispositivo, sessaoDispositivo.Identidade.IdentidadeDispositivo,identidadeTipoControladorFertil).WithSync();
        
        // When no controlling device exists yet, the applying device is obtained or initialized
        // first. Then the controlling device is initialized with a single Metre(3) entry. The
        // result of the applying-device query is not inspected.
        if (!consultaDispositivoControlando.TryGetValue(out var dispositivoControlando, out var aviso))
        {
            var consultaDispositivoAplicando = await RepositorioDispositivoAplicandoFertil
                .ObterOuInicializar(bus, sessaoDispositivo.Identidade.IdentidadeDispositivo, sessaoDispositivo.Identidade.IdentidadeDispositivo).WithSync();
            consultaDispositivoAplicando.TryGetValue(out var dispositivoAplicandoFertil, out _);
            
            consultaDispositivoControlando = await RepositorioDispositivoControlandoFertil
                .ObterOuInicializar(bus, sessaoDispositivo.Identidade.IdentidadeDispositivo, sessaoDispositivo.Identidade.IdentidadeDispositivo,
                    identidadeTipoControladorFertil, [new Metre(3)]).WithSync();
            consultaDispositivoControlando.TryGetValue(out dispositivoControlando, out aviso);
        }

        // This is reached when neither the plain query nor the initialization produced a device.
        // Unlike the other setup failures, it shows an error without navigating back.
        if (dispositivoControlando == null)
        {
            await messageDialog.ShowAsync("Erro ao obter dispositivo").WithSync();
            return false;
        }

        dispositivoControlandoFertil = dispositivoControlando;
        return true;
    }

    private async Task<bool> SetarProdutosExistentes()
    {
        // The null-forgiving operator relies on OnRunStarting returning early whenever
        // SetarDispositivoControlandoFertil did not set this field.
        var qtdSecoes = dispositivoControlandoFertil!.Secoes.Count;
        configuracaoProdutoMotor =
        [
            new ConfiguracaoControladorMotorPosicional[qtdSecoes],
            new ConfiguracaoControladorMotorPosicional[qtdSecoes],
            new ConfiguracaoControladorMotorPosicional[qtdSecoes],
        ];
        // Queries the bus one at a time, product 0, 1, 2 for each section. For 4 sections that is
        // 12 sequential requests.
        for (var indexSecao = 0; indexSecao < qtdSecoes; indexSecao++)
        {
            configuracaoProdutoMotor[0][indexSecao] = await ObterConfiguracaoMotorProduto(0, indexSecao).WithSync();
            configuracaoProdutoMotor[1][indexSecao] = await ObterConfiguracaoMotorProduto(1, indexSecao).WithSync();
            configuracaoProdutoMotor[2][indexSecao] = await ObterConfiguracaoMotorProduto(2, indexSecao).WithSync();
        }
        
        // "Todas" occupies index 0, so "Secao n" sits at index n.
        // ObterIndicesProdutoMotorSelecionados subtracts one to turn that position back into an
        // array index.
        NomesSecao.Add("Todas");
        NomesSecao.AddRange(Enumerable.Range(1, dispositivoControlandoFertil.Secoes.Count).Select(numeroSecao => $"Secao {numeroSecao}"));
        NomesProdutos.AddRange(Enumerable.Range(1, 3).Select(numeroProduto => $"Produto {numeroProduto}"));
        // Setting ProdutoSelecionado while SecaoSelecionada is still empty gives a section index
        // of -2, and AlterarConfiguracaoSelecionada returns early. The next line then loads
        // product 0, section 0 in "Todas" mode.
        ProdutoSelecionado = NomesProdutos[0];
        SecaoSelecionada = NomesSecao[0];

        // A missing entry leaves the screen, because later saves and selection changes index into
        // these arrays.
        if (configuracaoProdutoMotor.Any(p => p is not { Length: > 0 } || p.Any(m => m == null)))
        {
            await messageDialog.ShowAsync("Erro ao setar configurações dos produtos e motores").WithSync();
            ComandoVoltar.Execute(null);
            return false;
        }

        return true;
    }
    
    private async Task<ConfiguracaoControladorMotorPosicional?> ObterConfiguracaoMotorProduto(int indexProduto, int indexSecao)
    {
        var componenteTeorico = ObterComponenteTeorico(indexProduto, indexSecao);
        // Missing components and failed queries both yield a fresh default configuration instead
        // of null, so one absent motor does not trip the null check in SetarProdutosExistentes.
        if (componenteTeorico == null) return new ConfiguracaoControladorMotorPosicional();

        var consultaControladorMotorTeorico = await bus.Send(new ObterControladorMotorPosicionalTeorico(
            sessaoDispositivo.Identidade.IdentidadeDispositivo,
            componenteTeorico.Identidade
        ),CancellationToken.None).WithSync();
        
        if (!consultaControladorMotorTeorico.TryGetValue(out var controladorMotor, out var aviso))
            return new ConfiguracaoControladorMotorPosicional();
        
        return controladorMotor.Configuracao;
    }

    private void AlterarConfiguracaoSelecionada()
    {
        var (indexProduto, indexSecao) = ObterIndicesProdutoMotorSelecionados();
        // Returns without changing anything for unmatched names (IndexOf gives -1) and for devices
        // with no sections, where section 0 is out of range.
        if(indexProduto < 0 || indexSecao < 0 || indexSecao >= configuracaoProdutoMotor[indexProduto].Length) return;
        
        if (!SecaoSelecionada.Equals("todas", StringComparison.OrdinalIgnoreCase))
        {
            if(ConfiguracaoControladorMotorPosicionalAtual != null) 
                ConfiguracaoControladorMotorPosicionalAtual.PropertyChanged -= OnConfiguracaoPropriedadeAlterada;
            // A clone is edited so that unsaved changes never reach the cache.
            // SalvarConfiguracaoMotor copies it back only after the stored model accepts it.
            ConfiguracaoControladorMotorPosicionalAtual = configuracaoProdutoMotor[indexProduto][indexSecao].Clone();
            // Any property change on the clone, of any kind, enables saving through
            // OnConfiguracaoPropriedadeAlterada.
            ConfiguracaoControladorMotorPosicionalAtual.PropertyChanged += OnConfiguracaoPropriedadeAlterada;
            SalvarHabilitado = false;
        }
        else
        {
            if(ConfiguracaoControladorMotorPosicionalAtual != null) 
                ConfiguracaoControladorMotorPosicionalAtual.PropertyChanged -= OnConfiguracaoPropriedadeAlterada;
            // In "Todas" mode the product's first section serves as the template for the value
            // that will be written to every section.
            ConfiguracaoControladorMotorPosicionalAtual = configuracaoProdutoMotor[indexProduto][0].Clone();
            ConfiguracaoControladorMotorPosicionalAtual.PropertyChanged += OnConfiguracaoPropriedadeAlterada;
            SalvarHabilitado = false;
        }
    }

    private ComponenteTeorico? ObterComponenteTeorico(int indexProduto, int indexSecao)
    {
        // Product index 0, 1 and 2 maps to ComponenteTeorico0, ComponenteTeorico1 and
        // ComponenteTeorico2. Any other index yields null, which callers treat as missing.
        return indexProduto switch
        {
            0 => dispositivoControlandoFertil?.Secoes[indexSecao].ComponenteTeorico0.CriarComponenteTeorico(),
            1 => dispositivoControlandoFertil?.Secoes[indexSecao].ComponenteTeorico1.CriarComponenteTeorico(),
            2 => dispositivoControlandoFertil?.Secoes[indexSecao].ComponenteTeorico2.CriarComponenteTeorico(),
            _ => null
        };
    }
    
    private async Task FuncaoSalvar()
    {
        // This is reached if saving is triggered before any selection has loaded a configuration.
        if (ConfiguracaoControladorMotorPosicionalAtual == null)
        {
            await messageDialog.ShowAsync("Erro ao salvar: configuração atual inexistente").WithSync();
            return;
        }

        // Both flags are captured by the local function SalvarUmaSecao and accumulate across every
        // section saved in one call.
        var sucesso = true;
        var desconectado = false;
        if (!SecaoSelecionada.Equals("Todas", StringComparison.CurrentCultureIgnoreCase))
        {
            var (indexProduto, indexSecao) = ObterIndicesProdutoMotorSelecionados();
            // A single section is saved; the indices come from the current product and section
            // names.
            await SalvarUmaSecao(indexProduto, indexSecao).WithSync();
        }
        else
        {
            // In "Todas" mode, the single edited configuration is written to every section of the
            // selected product. The bound comes from the name list, so it matches the arrays
            // built in SetarProdutosExistentes.
            var (indexProduto, _) = ObterIndicesProdutoMotorSelecionados();
            for (var indexSecao = 0; indexSecao < NomesSecao.Count - 1; indexSecao++)
            {
                await SalvarUmaSecao(indexProduto, indexSecao).WithSync();
            }
        }

        async Task SalvarUmaSecao(int indexProduto, int indexSecao)
        {
            var aviso = await SalvarConfiguracaoMotor(indexProduto, indexSecao).WithSync();
            // A disconnected electronics result still counts as success, because the stored model
            // was already updated. For example, the results Sucesso, EletronicaDesconectada,
            // Sucesso leave sucesso true and desconectado true.
            sucesso = sucesso && aviso is AvisosControladorMotorPosicional.Sucesso or AvisosControladorMotorPosicional.EletronicaDesconectada;
            desconectado = desconectado || aviso is AvisosControladorMotorPosicional.EletronicaDesconectada;
        }
        
        // On failure, saving stays enabled so the user can retry with the same edited values.
        if (sucesso)
        {
            SalvarHabilitado = false;
            if (desconectado) await messageDialog.ShowAsync("Configuração salva com sucesso! Eletronica Desconectada").WithSync();
            else await messageDialog.ShowAsync("Configuração salva com sucesso").WithSync();
        }
        else
        {
            await messageDialog.ShowAsync("Erro ao salvar configuração").WithSync();
            SalvarHabilitado = true;
        }
    }

    private async Task<AvisosControladorMotorPosicional> SalvarConfiguracaoMotor(int indexProduto, int indexSecao)
    {
        // The section's component is rebuilt from the device on every save rather than taken from
        // a cache.
        var componenteTeorico = ObterComponenteTeorico(indexProduto, indexSecao);
        if (componenteTeorico == null || ConfiguracaoControladorMotorPosicionalAtual == null)
            return AvisosControladorMotorPosicional.ErroControladorMotorTeorico;
        
        var consultaTeorica = await bus.Send(new ConfigurarControladorMotorPosicionalTeorico(
            IdentidadeDispositivoEletronica: sessaoDispositivo.Identidade.IdentidadeDispositivo,
            IdentidadeComponenteTeorico: componenteTeorico.Identidade,
            Configuracao: ConfiguracaoControladorMotorPosicionalAtual
            ),CancellationToken.None).WithSync();
        
        // Any warning other than Neutro from the stored model is cast to the electronics warning
        // type and returned. The electronics step is then skipped, and FuncaoSalvar counts the
        // save as failed.
        if(consultaTeorica != AvisosControladorMotorPosicionalTeorico.Neutro)
            return (AvisosControladorMotorPosicional) consultaTeorica;
        
        // The local cache is updated only after the stored model accepts the configuration. This
        // way, switching selection later reloads what was actually persisted, even if the
        // electronics step below fails. A copy is cached, so edits made after the save stay off it.
        configuracaoProdutoMotor[indexProduto][indexSecao] = ConfiguracaoControladorMotorPosicionalAtual.Clone();
        // A null or default component identity means no electronics is linked. The save stops
        // here, reported as disconnected, and the cache keeps the accepted value.
        if (componenteTeorico.IdentidadeComponente == null || 
            componenteTeorico.IdentidadeComponente == new IdentidadeComponente())
            return AvisosControladorMotorPosicional.EletronicaDesconectada;
        
        try
        {
            // The motor controller is queried before configuring it. If the query yields no value,
            // the electronics is treated as disconnected and no configuration is sent.
            var consultaControladorMotor = await bus.Send(new ObterControladorMotorPosicional(
                IdentidadeDispositivoEletronica: sessaoDispositivo.Identidade.IdentidadeDispositivo,
                IdentidadeComponente: componenteTeorico.IdentidadeComponente,
                InformarAoDispositivos: true,
                ForcarSolicitacao: true
            ), CancellationToken.None).WithSync();

            if (!consultaControladorMotor.TryGetValue(out _, out var aviso))
            {
                return AvisosControladorMotorPosicional.EletronicaDesconectada;
            }
            
            var consultaSalvar = await bus.Send(new ConfigurarControladorMotorPosicional(
                IdentidadeDispositivoEletronica: sessaoDispositivo.Identidade.IdentidadeDispositivo,
                IdentidadeComponente: componenteTeorico.IdentidadeComponente,
                Configuracao: ConfiguracaoControladorMotorPosicionalAtual)).WithSync();
            
            // Any result other than Sucesso is reported as EletronicaDesconectada, which
            // FuncaoSalvar treats as a successful save with a warning.
            if (consultaSalvar is not AvisosControladorMotorPosicional.Sucesso)
                return AvisosControladorMotorPosicional.EletronicaDesconectada;
        }
        catch (Exception)
        {
            return AvisosControladorMotorPosicional.EletronicaDesconectada;
        }

        return AvisosControladorMotorPosicional.Sucesso;
    }

    /// <summary>
    /// Example: with "Produto 2" and "Secao 3" selected, the product index is 1 and the section
    /// position 3 becomes index 2, giving (1, 2). An unknown product name yields -1 for the product
    /// index.
    /// </summary>
    private (int indexProduto, int indexSecao) ObterIndicesProdutoMotorSelecionados()
    {
        var indexProduto = NomesProdutos.IndexOf(ProdutoSelecionado);
        // In "Todas" mode the section index is always 0; the product index is taken as it is.
        if (SecaoSelecionada.Equals("Todas", StringComparison.CurrentCultureIgnoreCase))
        {
            return (indexProduto, 0);
        }

        var indexSecao = NomesSecao.IndexOf(SecaoSelecionada) - 1;
        return (indexProduto, indexSecao);
    }

    /// <summary>
    /// Ignores which property changed or on which object; every change re-enables saving.
    /// </summary>
    private void OnConfiguracaoPropriedadeAlterada(object? sender, PropertyChangedEventArgs e) => SalvarHabilitado = true;
    
    private void OnSecaoSelecionadaChanged() => AlterarConfiguracaoSelecionada();
    
    private void OnProdutoSelecionadoChanged() => AlterarConfiguracaoSelecionada();
}
