// Stand-in for the machine's controller (part of the in-memory machine): status, sections, the
// applied command, the work session and its job, guidance lines and alarms. Every change publishes
// its event on the Bus.
using Solribex.Dominio.Mensagens.ModuloCapacidade.Dados;
using Solribex.Framework.Aplicacao.Messaging;
using Solribex.Framework.Modelo.Consulta;
using Solribex.Maquina.Cadastro.DominioCapacidade.Mensagens.ModuloBase.Trabalhos;
using Solribex.Maquina.Cadastro.DominioCapacidade.Mensagens.ModuloBase.Trabalhos.Dados;
using Solribex.Maquina.Cadastro.DominioControlador.Mensagens.ModuloBase.Controladores;
using Solribex.Maquina.Cadastro.DominioControlador.Mensagens.ModuloBase.TiposAplicacao;
using Solribex.Maquina.Cadastro.DominioControlador.Mensagens.ModuloFertil.Alarmes;
using Solribex.Maquina.Cadastro.DominioControlador.Mensagens.ModuloFertil.Sensores;
using Solribex.Maquina.Cadastro.DominioOperacao.Mensagens.ApontamentosAlarme;
using Solribex.Maquina.Cadastro.DominioOperacao.Mensagens.ApontamentosAlarmeResumido;
using Solribex.Maquina.Controladores.Mensagens.Controladores;
using Solribex.Maquina.Controladores.Mensagens.Fertil;
using Solribex.Maquina.Controladores.Mensagens.Fertil.ComandoFertilEspecifico;
using Solribex.Maquina.Controladores.Mensagens.Fertil.ControlandoFertilMotorHidraulico;
using Solribex.Maquina.Controladores.Mensagens.Fertil.ControlandoFertilMotorPosicional;
using Solribex.Maquina.Controladores.Mensagens.Fertil.ControlandoFertilNenhum;
using Solribex.Maquina.Embarcado.Componentes.Mensagens.ModuloAnalogico.SensoresAdubo;
using Solribex.Maquina.Embarcado.Componentes.Mensagens.ModuloAnalogico.SensoresAdubo.Dados;
using Solribex.Maquina.Mensagens.ModuloCapacidade.TrabalhosPorAplicacao;
using Solribex.Maquina.Mensagens.ModuloCapacidade.TrabalhosPorAplicacao.Dados;
using Solribex.Maquina.Mensagens.ModuloControlador.Alarmes.Dados;
using Solribex.Maquina.Mensagens.ModuloControlador.Indicadores.Dados;
using Solribex.Maquina.Mensagens.ModuloControlador.Sensores.Dados;
using Solribex.Maquina.Mensagens.ModuloControlador.TiposAplicacao.Dados;
using Solribex.Maquina.Mensagens.ModuloControlador.TiposAplicacao.Dados.Parametros;
using Solribex.Maquina.Mensagens.ModuloControlador.TiposControlador.Dados;
using Solribex.Maquina.Mensagens.ModuloEmbarcado.Microcontroladores.Dados;
using Solribex.Maquina.Mensagens.ModuloOperacao.ApontamentosAlarme.Dados;
using Solribex.Maquina.Mensagens.ModuloOperacao.ApontamentosAlarmeResumido.Dados;
using Solribex.Maquina.Mensagens.ModuloOperacao.SessoesDeTrabalho;
using Solribex.Maquina.Mensagens.ModuloOperacao.SessoesDeTrabalho.Dados;
using Solribex.Mathematics.Model.Dimensions.PlaneAngle;
using Solribex.Mathematics.Model.Geographic;

namespace Solribex.Maquina.Simulacao;

public enum EstadoLinhaGuia
{
    Nenhuma,
    Gravando,
    Pausada,
    Pronta,
}

public partial class MaquinaSimulada
{
    private readonly object trava = new();

    /// <summary>The controller type in use (0 none, 1 hydraulic, 2 positional).</summary>
    public byte TipoControlador { get; set; } = 2;

    public bool Ligado { get; private set; }

    public bool CorteSecao { get; private set; }

    public double Velocidade { get; private set; }

    public ArcDegree Heading { get; set; }

    public Position2D Posicao { get; set; }

    public List<ValorSensor> Sensores { get; } = new();

    public List<ConfiguracaoSecao> Secoes { get; } = new();

    public ComandoFertil? Comando { get; private set; }

    public EstadoLinhaGuia LinhaGuia { get; private set; }

    /// <summary>The live work session; the controller exists only while there is one.</summary>
    public SessaoDeTrabalho? SessaoDeTrabalho { get; set; }

    /// <summary>Every work session of every job (the live one among them).</summary>
    public List<SessaoDeTrabalho> SessoesDeTrabalho { get; } = new();

    public List<TrabalhoPorAplicacao> Trabalhos { get; } = new();

    public Dictionary<InformacaoPlanejamento, InformacaoShapePoligono> Shapes { get; } = new();

    public List<SensorAdubo> SensoresAdubo { get; } = new();

    public IdentidadeControlador IdentidadeControlador =>
        new(Dispositivo, new IdentidadeTipoControlador(FabricaIdentidadeTipoAplicacao.Fertil, TipoControlador));

    /// <summary>The controller as the machine has it now.</summary>
    public Controlador? MontarControlador()
    {
        if (SessaoDeTrabalho is null) return null;
        var aplicandoAtual = LerDispositivoAplicando();
        var parametros = LerDispositivoControlando(TipoControlador)?.ColecaoParametros ?? new ColecaoParametroTipoAplicacao([]);
        lock (trava)
        {
            var configuracao = new ConfiguracaoControlador(SessaoDeTrabalho, true, null,
                aplicandoAtual?.ColecaoMetaSensor ?? new ColecaoMeta([]), aplicandoAtual?.ColecaoMetaAlarme ?? new ColecaoMeta([]),
                aplicandoAtual?.ColecaoMetaIndicador ?? new ColecaoMeta([]), parametros, new IdentidadeMicrocontrolador(1));
            return new Controlador(IdentidadeControlador, new StatusControlador(Ligado, Velocidade, Heading, Posicao, Sensores.ToArray(), CorteSecao),
                configuracao, Secoes.Select(s => s.Clone()).ToArray());
        }
    }

    public Task AlterarVelocidade(double velocidade)
    {
        Velocidade = velocidade;
        return PublicarControlador();
    }

    public Task AlterarSessaoDeTrabalho(SessaoDeTrabalho sessao)
    {
        SessaoDeTrabalho = sessao;
        SessoesDeTrabalho.RemoveAll(s => s.Identidade == sessao.Identidade);
        SessoesDeTrabalho.Add(sessao);
        return bus.Publish(new SessaoDeTrabalhoAlterada(Dispositivo, sessao));
    }

    /// <summary>Raises an alarm of a device (this one by default), full and summarized.</summary>
    public async Task PublicarAlarme(AlarmeFertilEnum alarme, IdentidadeDispositivo? dispositivo = null)
    {
        var identidade = new IdentidadeApontamentoAlarme(new(dispositivo ?? Dispositivo, FabricaIdentidadeTipoAplicacao.Fertil), FabricaIdentidadeAlarmeFertil.Criar(alarme));
        var sensores = new SensoresFertil();
        sensores.SubstituirValores(Sensores);
        await bus.Publish(new ApontamentoAlarmeAlterada<SensoresFertil>(new ApontamentoAlarme(identidade, DateTime.Now), sensores));
        await bus.Publish(new ApontamentoAlarmeResumidoAlterada<SensoresFertil>(new ApontamentoAlarmeResumido(identidade, DateTime.Now), sensores));
    }

    public Task PerderSinalGps() => PublicarAlarme(AlarmeFertilEnum.PerdaSinalGps);

    private void ConectarControlador()
    {
        Responder<ObterControlador, Result<Controlador, AvisosControlador>>(r =>
            r.IdentidadeDispositivo != Dispositivo || r.IdentidadeTipoControlador.Valor != TipoControlador ? AvisosControlador.ControladorNaoEncontrado
            : MontarControlador() is { } controlador ? controlador : AvisosControlador.SessaoNaoEncontrada);
        ResponderAcao<AvisosFertilMotorPosicional>();
        ResponderAcao<AvisosFertilMotorHidraulico>();
        ResponderAcao<AvisosFertilNenhum>();
        ResponderAsync<AlterarComandoControlador, AvisosControlador>(async r =>
        {
            if (r.IdentidadeControlador != IdentidadeControlador) return AvisosControlador.ControladorNaoEncontrado;
            Comando = r.Comando;
            await bus.Publish(new ComandoControladorAlterado(r.IdentidadeControlador, r.Comando));
            return AvisosControlador.Nenhum;
        });
        ResponderAsync<ComandoAbastecerTanque, AvisosControlador>(async r =>
        {
            if (r.IdentidadeControlador != IdentidadeControlador || SessaoDeTrabalho is not { } sessao) return AvisosControlador.ControladorNaoEncontrado;
            var indicadores = sessao.ColecaoValorIndicador.ListaIndicadores.Where(i => i.Identidade.Nome != "QuantidadeProduto1")
                .Append(new ValorIndicador(new IdentidadeValor("QuantidadeProduto1"), r.NivelDeTanqueEmKg));
            await AlterarSessaoDeTrabalho(sessao with { ColecaoValorIndicador = new ColecaoValorIndicador(indicadores) });
            return AvisosControlador.Nenhum;
        });
        Responder<ObterTrabalhoPorAplicacao, Result<TrabalhoPorAplicacao, AvisosTrabalhoPorAplicacao>>(r =>
            Trabalhos.FirstOrDefault(t => t.Identidade == r.IdentidadeTrabalhoPorAplicacao) is { } t ? t : AvisosTrabalhoPorAplicacao.TrabalhoNaoEncontrado);
        Responder<ObterTodasSessoesDeTrabalhoPorTrabalhoPorAplicacao, Result<PaginaResultado<SessaoDeTrabalho>, AvisosSessaoDeTrabalho>>(r =>
        {
            var todas = SessoesDeTrabalho.Where(s => s.IdentidadeTrabalhoPorAplicacaoApontado == r.IdentidadeTrabalhoPorAplicacao).ToArray();
            return new PaginaResultado<SessaoDeTrabalho>(todas.Skip(r.Pagina * r.TamanhoPagina).Take(r.TamanhoPagina).ToArray(), r.Pagina, todas.Length);
        });
        Responder<ObterInformacaoTrabalho<InformacaoShapePoligono>, Result<InformacaoShapePoligono, AvisosTrabalho>>(r =>
            Shapes.TryGetValue(r.InformacaoPlanejamento, out var shape) ? shape.Clone() : AvisosTrabalho.InformacaoNaoEncontrada);
        Responder<ObterTodosSensoresAdubo, Result<SensorAdubo[], AvisosSensorAdubo>>(_ => SensoresAdubo.ToArray());
    }

    private void ResponderAcao<TAvisos>()
        where TAvisos : struct, Enum =>
        ResponderAsync<ExecutarAcaoControlador<TAvisos>, TAvisos>(async r =>
        {
            if (r.IdentidadeControlador != IdentidadeControlador) return Enum.Parse<TAvisos>("ControladorNaoEncontrado");
            var semLinha = false;
            lock (trava)
            {
                switch (r.Acao)
                {
                    case AcaoControlador.Finalizar:
                        Ligado = false;
                        break;
                    case AcaoControlador.AlterarStatus:
                        Ligado = !Ligado;
                        break;
                    case AcaoControlador.AlterarCorteSecao:
                        CorteSecao = !CorteSecao;
                        break;
                    case AcaoControlador.AlterarStatusSecao when Secoes.FirstOrDefault(s => s.Nome == r.Secao) is { } secao:
                        secao.Status = !secao.Status;
                        break;
                    case AcaoControlador.AlterarCorteSecaoSecao when Secoes.FirstOrDefault(s => s.Nome == r.Secao) is { } secao:
                        secao.Corte = !secao.Corte;
                        break;
                    case AcaoControlador.AlterarLinha:
                        LinhaGuia = LinhaGuia == EstadoLinhaGuia.Gravando ? EstadoLinhaGuia.Pronta : EstadoLinhaGuia.Gravando;
                        break;
                    case AcaoControlador.AlterarReta:
                    case AcaoControlador.AlterarContorno:
                        LinhaGuia = EstadoLinhaGuia.Pronta;
                        break;
                    case AcaoControlador.PausarLinha:
                        semLinha = LinhaGuia is not (EstadoLinhaGuia.Gravando or EstadoLinhaGuia.Pausada);
                        if (!semLinha) LinhaGuia = LinhaGuia == EstadoLinhaGuia.Gravando ? EstadoLinhaGuia.Pausada : EstadoLinhaGuia.Gravando;
                        break;
                    case AcaoControlador.CancelarLinha:
                        semLinha = LinhaGuia == EstadoLinhaGuia.Nenhuma;
                        LinhaGuia = EstadoLinhaGuia.Nenhuma;
                        break;
                }
            }

            if (semLinha) return Enum.Parse<TAvisos>("SemLinhaGuia");
            await PublicarControlador();
            return default;
        });

    private Task PublicarControlador() => MontarControlador() is { } controlador ? bus.Publish(new ControladorAlterado(controlador)) : Task.CompletedTask;
}
