// Stand-in for the maker's base application-model controller
// (Solribex.Maquina.Controladores.ModeloAplicacao): the controller life cycle over the machine's
// controller, the commands a view binds, and the generic helpers the fertilizer controllers call.
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows.Input;
using Solribex.Framework.Aplicacao.Messaging;
using Solribex.Maquina.Cadastro.DominioCapacidade.Mensagens.ModuloBase.Trabalhos.Dados;
using Solribex.Maquina.Cadastro.DominioControlador.Mensagens.ModuloBase.Controladores;
using Solribex.Maquina.Cadastro.DominioControlador.Mensagens.ModuloBase.DispositivosControlando;
using Solribex.Maquina.Controladores.Mensagens.Controladores;
using Solribex.Maquina.Controladores.Mensagens.Fertil;
using Solribex.Maquina.Mensagens.ModuloCapacidade.TrabalhosPorAplicacao;
using Solribex.Maquina.Mensagens.ModuloControlador.DispositivosAplicando;
using Solribex.Maquina.Mensagens.ModuloControlador.DispositivosControlando;
using Solribex.Maquina.Mensagens.ModuloControlador.TiposAplicacao.Dados.Parametros;
using Solribex.Maquina.Mensagens.ModuloControlador.TiposControlador.Dados;
using Solribex.Maquina.Mensagens.ModuloOperacao.SessoesDeTrabalho;
using Solribex.Maquina.Mensagens.ModuloOperacao.SessoesDoDispositivo;
using Solribex.Maquina.Mensagens.ModuloOperacao.SessoesDoDispositivo.Dados;
using Solribex.Presentation.View;
using ControladorAlteradoEvento = Solribex.Maquina.Controladores.Mensagens.Controladores.ControladorAlterado;
using ComandoControladorAlteradoEvento = Solribex.Maquina.Controladores.Mensagens.Controladores.ComandoControladorAlterado;
using DispositivoAplicandoDados = Solribex.Maquina.Mensagens.ModuloControlador.DispositivosAplicando.Dados.DispositivoAplicando;
using DispositivoControlandoDados = Solribex.Maquina.Mensagens.ModuloControlador.DispositivosControlando.Dados.DispositivoControlando;

namespace Solribex.Maquina.Controladores.ModeloAplicacao;

public abstract class ModeloAplicacaoControlador : INotifyPropertyChanged, IDisposable
{
    private readonly DisposableContainer assinaturas = new();

    protected ModeloAplicacaoControlador(Bus bus, MessageDialog messageDialog, SynchronizationContext synchronizationContext)
    {
        Bus = bus;
        MessageDialog = messageDialog;
        SynchronizationContext = synchronizationContext;
        ComandoInicializar = new SynchronizedCommand(Inicializar, SynchronizationBehavior.Ignore, true);
        ComandoFinalizar = new SynchronizedCommand(Finalizar, SynchronizationBehavior.Ignore, true);
        ComandoAlterarStatus = new SynchronizedCommand(AlterarStatus, SynchronizationBehavior.Enqueued, true);
        ComandoAlterarStatusSecao = new SynchronizedCommand(AlterarStatusSecao, SynchronizationBehavior.Enqueued, true);
        ComandoAlterarCorteSecao = new SynchronizedCommand(AlterarCorteSecao, SynchronizationBehavior.Enqueued, true);
        ComandoAlterarCorteSecaoSecao = new SynchronizedCommand(AlterarCorteSecaoSecao, SynchronizationBehavior.Enqueued, true);
        ComandoAlterarComando = new SynchronizedCommand(AlterarComando, SynchronizationBehavior.Enqueued, true);
        ComandoAlterarParametros = new SynchronizedCommand(AlterarParametros, SynchronizationBehavior.Enqueued, true);
        ComandoAlterarContorno = new SynchronizedCommand(AlterarContorno, SynchronizationBehavior.Enqueued, true);
        ComandoAlterarLinha = new SynchronizedCommand(AlterarLinha, SynchronizationBehavior.Enqueued, true);
        ComandoAlterarReta = new SynchronizedCommand(AlterarReta, SynchronizationBehavior.Enqueued, true);
        ComandoPausarLinha = new SynchronizedCommand(PausarLinha, SynchronizationBehavior.Enqueued, true);
        ComandoCancelarLinha = new SynchronizedCommand(CancelarLinha, SynchronizationBehavior.Enqueued, true);
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    public Bus Bus { get; }

    public MessageDialog MessageDialog { get; }

    public SynchronizationContext SynchronizationContext { get; }

    public abstract IdentidadeTipoControlador IdentidadeTipoControlador { get; }

    public Controlador? Controlador
    {
        get;
        set
        {
            if (ReferenceEquals(field, value)) return;
            field = value;
            OnPropertyChanged();
        }
    }

    /// <summary>The machine's controller identity, or this device and type before a controller is read.</summary>
    public IdentidadeControlador? Identidade =>
        Controlador?.Identidade ?? (SessaoDoDispositivo is { } sessao ? new(sessao.Identidade.IdentidadeDispositivo, IdentidadeTipoControlador) : null);

    public SessaoDoDispositivo? SessaoDoDispositivo { get; private set; }

    public Trabalho? TrabalhoSelecionado { get; private set; }

    /// <summary>The sections, each with Nome and Status: the items a view hands to the section toggle.</summary>
    public ObservableCollection<ConfiguracaoSecao> StatusDasSessoes { get; } = new();

    public ICommand ComandoInicializar { get; }
    public ICommand ComandoFinalizar { get; }
    public ICommand ComandoAlterarStatus { get; }
    public ICommand ComandoAlterarStatusSecao { get; }
    public ICommand ComandoAlterarCorteSecao { get; }
    public ICommand ComandoAlterarCorteSecaoSecao { get; }
    public ICommand ComandoAlterarComando { get; }
    public ICommand ComandoAlterarParametros { get; }
    public ICommand ComandoAlterarContorno { get; }
    public ICommand ComandoAlterarLinha { get; }
    public ICommand ComandoAlterarReta { get; }
    public ICommand ComandoPausarLinha { get; }
    public ICommand ComandoCancelarLinha { get; }

    protected abstract Task Inicializar();
    protected abstract Task Finalizar();
    protected abstract Task AlterarStatus();
    protected abstract Task AlterarStatusSecao(object arg);
    protected abstract Task AlterarCorteSecao();
    protected abstract Task AlterarCorteSecaoSecao(object arg);
    protected abstract Task AlterarComando();
    protected abstract Task AlterarParametros();
    protected abstract Task AlterarContorno();
    protected abstract Task AlterarLinha();
    protected abstract Task AlterarReta();
    protected abstract Task PausarLinha();
    protected abstract Task CancelarLinha();

    protected virtual void ControladorInicializado()
    {
    }

    protected virtual void ControladorFinalizado()
    {
    }

    protected virtual void ControladorAlterado()
    {
    }

    protected virtual void SessaoDeTrabalhoAlterado()
    {
    }

    protected virtual void DispositivoAplicandoAlterado(DispositivoAplicandoDados dispositivoAplicando)
    {
    }

    protected virtual void DispositivoControlandoAlterado(DispositivoControlandoDados dispositivoControlando)
    {
    }

    protected abstract void ComandoControladorAlterado<TComando>(TComando comando);

    /// <summary>
    /// Reads the device session and the machine's controller of IdentidadeTipoControlador, fills
    /// StatusDasSessoes, subscribes to the machine's changes and calls ControladorInicializado.
    /// False, with a dialog, when the machine refuses.
    /// </summary>
    protected async Task<bool> Inicializar<TAvisos, TComando, TMetasSensor, TMetasAlarme, TIndicadores, TSensores>()
    {
        if (await ObterSessao() is not { } sessaoDoDispositivo) return false;
        var consulta = await Bus.Send(new ObterControlador(sessaoDoDispositivo.Identidade.IdentidadeDispositivo, IdentidadeTipoControlador));
        if (!consulta.TryGetValue(out var controlador, out var aviso))
        {
            await MessageDialog.ShowAsync($"{aviso}", "Erro: Obter Controlador", EventLevel.Error);
            return false;
        }

        Controlador = controlador;
        AtualizarSecoes();
        assinaturas.Dispose();
        assinaturas.Add(Bus.RegisterEventHandler<ControladorAlteradoEvento>(AoAlterarControlador));
        assinaturas.Add(Bus.RegisterEventHandler<ComandoControladorAlteradoEvento>(AoAlterarComando));
        assinaturas.Add(Bus.RegisterEventHandler<SessaoDeTrabalhoAlterada>(AoAlterarSessaoDeTrabalho));
        assinaturas.Add(Bus.RegisterEventHandler<DispositivoAplicandoAlterado>((e, _) => Executar(() => DispositivoAplicandoAlterado(e.DispositivoAplicando))));
        assinaturas.Add(Bus.RegisterEventHandler<DispositivoControlandoAlterado>((e, _) => Executar(() => DispositivoControlandoAlterado(e.DispositivoControlando))));
        ControladorInicializado();
        return true;
    }

    /// <summary>Takes TrabalhoSelecionado from the job the work session points to.</summary>
    protected async Task ComandandoCarregarTrabalho()
    {
        if (Controlador is null) return;
        var consulta = await Bus.Send(new ObterTrabalhoPorAplicacao(Controlador.Identidade.IdentidadeDispositivo,
            Controlador.ConfiguracaoControlador.SessaoDeTrabalho.IdentidadeTrabalhoPorAplicacaoApontado));
        if (consulta.TryGetValue(out var trabalho, out _))
        {
            TrabalhoSelecionado = new Trabalho(trabalho.Identidade.IdentidadeTrabalho, trabalho.Nome);
            OnPropertyChanged(nameof(TrabalhoSelecionado));
        }
    }

    protected async Task Finalizar<TAvisos>()
    {
        await Acao<TAvisos>(AcaoControlador.Finalizar);
        assinaturas.Dispose();
        ControladorFinalizado();
    }

    protected Task AlterarStatus<TAvisos>() => Acao<TAvisos>(AcaoControlador.AlterarStatus);

    protected Task AlterarStatusSecao<TAvisos>(object arg) => Acao<TAvisos>(AcaoControlador.AlterarStatusSecao, (arg as ConfiguracaoSecao)?.Nome ?? arg?.ToString());

    protected Task AlterarCorteSecao<TAvisos>() => Acao<TAvisos>(AcaoControlador.AlterarCorteSecao);

    protected Task AlterarCorteSecaoSecao<TAvisos>(object arg) => Acao<TAvisos>(AcaoControlador.AlterarCorteSecaoSecao, (arg as ConfiguracaoSecao)?.Nome ?? arg?.ToString());

    protected Task AlterarParametros<TAvisos>() => Acao<TAvisos>(AcaoControlador.AlterarParametros);

    protected Task AlterarContorno<TAvisos>() => Acao<TAvisos>(AcaoControlador.AlterarContorno);

    protected Task AlterarLinha<TAvisos>() => Acao<TAvisos>(AcaoControlador.AlterarLinha);

    protected Task AlterarReta<TAvisos>() => Acao<TAvisos>(AcaoControlador.AlterarReta);

    protected Task PausarLinha<TAvisos>() => Acao<TAvisos>(AcaoControlador.PausarLinha);

    protected Task CancelarLinha<TAvisos>() => Acao<TAvisos>(AcaoControlador.CancelarLinha);

    /// <summary>Sends the command to the machine; ComandoControladorAlterado follows its reply.</summary>
    protected async Task AlterarComando<TComando>(TComando comando)
        where TComando : ComandoFertil
    {
        if (Identidade is null) return;
        var aviso = await Bus.Send(new AlterarComandoControlador(Identidade, comando));
        if (aviso != AvisosControlador.Nenhum) await MessageDialog.ShowAsync($"{aviso}", "Erro: Alterar Comando", EventLevel.Error);
    }

    /// <summary>The controlling device of this controller's device, or null with a dialog.</summary>
    protected async Task<DispositivoControlando<TParametros>?> ObterDispositivoControlando<TParametros>()
        where TParametros : ParametroTipoAplicacao, new()
    {
        if (SessaoDoDispositivo is null) return null;
        var consulta = await Bus.Send(new ObterDispositivoControlando(SessaoDoDispositivo.Identidade.IdentidadeDispositivo, IdentidadeTipoControlador));
        if (consulta.TryGetValue(out var dispositivo, out var aviso) && dispositivo is DispositivoControlando<TParametros> tipado) return tipado;
        await MessageDialog.ShowAsync($"{aviso}", "Erro: Obter Dispositivo Controlando", EventLevel.Error);
        return null;
    }

    protected void OnPropertyChanged([CallerMemberName] string? propertyName = null) =>
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));

    protected void Notify(params string[] propertyNames)
    {
        foreach (var nome in propertyNames) OnPropertyChanged(nome);
    }

    public virtual void Dispose()
    {
        assinaturas.Dispose();
    }

    private async Task<SessaoDoDispositivo?> ObterSessao()
    {
        var sessao = await Bus.Send(new ObterSessaoDoDispositivo());
        if (sessao.TryGetValue(out var sessaoDoDispositivo, out var avisoSessao)) return SessaoDoDispositivo = sessaoDoDispositivo;
        await MessageDialog.ShowAsync($"{avisoSessao}", "Erro: Obter Sessão do Dispositivo", EventLevel.Error);
        return null;
    }

    /// <summary>Sends an action to the machine and shows any warning it answers with.</summary>
    private async Task Acao<TAvisos>(AcaoControlador acao, string? secao = null)
    {
        if (Identidade is null && await ObterSessao() is null) return;
        var aviso = await Bus.Send(new ExecutarAcaoControlador<TAvisos>(Identidade!, acao, secao));
        if (!EqualityComparer<TAvisos>.Default.Equals(aviso, default!)) await MessageDialog.ShowAsync($"{aviso}", $"Aviso: {acao}", EventLevel.Alert);
    }

    private Task AoAlterarControlador(ControladorAlteradoEvento evento, CancellationToken token)
    {
        if (Controlador is null || evento.Controlador.Identidade != Controlador.Identidade) return Task.CompletedTask;
        return Executar(() =>
        {
            Controlador = evento.Controlador;
            AtualizarSecoes();
            ControladorAlterado();
        });
    }

    private Task AoAlterarComando(ComandoControladorAlteradoEvento evento, CancellationToken token) =>
        Identidade is null || evento.IdentidadeControlador != Identidade ? Task.CompletedTask : Executar(() => ComandoControladorAlterado(evento.Comando));

    private Task AoAlterarSessaoDeTrabalho(SessaoDeTrabalhoAlterada evento, CancellationToken token)
    {
        if (Controlador is null || evento.IdentidadeDispositivo != Controlador.Identidade.IdentidadeDispositivo) return Task.CompletedTask;
        return Executar(() =>
        {
            Controlador.ConfiguracaoControlador.SessaoDeTrabalho = evento.SessaoDeTrabalho;
            SessaoDeTrabalhoAlterado();
        });
    }

    /// <summary>Runs a change on the screen's synchronization context and waits for it.</summary>
    private Task Executar(Action acao)
    {
        SynchronizationContext.Send(_ => acao(), null);
        return Task.CompletedTask;
    }

    private void AtualizarSecoes()
    {
        if (Controlador is null) return;
        var secoes = Controlador.Secoes;
        if (StatusDasSessoes.Count != secoes.Count || StatusDasSessoes.Where((s, i) => s.Nome != secoes[i].Nome).Any())
        {
            StatusDasSessoes.Clear();
            foreach (var secao in secoes) StatusDasSessoes.Add(secao.Clone());
            return;
        }

        for (var i = 0; i < secoes.Count; i++)
        {
            StatusDasSessoes[i].Status = secoes[i].Status;
            StatusDasSessoes[i].Corte = secoes[i].Corte;
        }
    }
}
