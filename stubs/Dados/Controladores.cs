// Stand-in for the maker's controller records and messages: the machine's controller (identity,
// status, configuration, sections), its work session and job, the fertilizer commands, the alarm
// events and the actions a controller asks of the machine.
using System.Collections.ObjectModel;
using Solribex.Dominio.Mensagens.ModuloCapacidade.Dados;
using Solribex.Framework.Aplicacao.Messaging;
using Solribex.Framework.Modelo.Consulta;
using Solribex.Maquina.Cadastro.DominioCapacidade.Mensagens.ModuloBase.Trabalhos.Dados;
using Solribex.Maquina.Cadastro.DominioControlador.Mensagens.ModuloBase.Controladores;
using Solribex.Maquina.Mensagens.ModuloCapacidade.TrabalhosPorAplicacao.Dados;
using Solribex.Maquina.Mensagens.ModuloControlador.Alarmes.Dados;
using Solribex.Maquina.Mensagens.ModuloControlador.DispositivosAplicando.Dados;
using Solribex.Maquina.Mensagens.ModuloControlador.Indicadores.Dados;
using Solribex.Maquina.Mensagens.ModuloControlador.Sensores.Dados;
using Solribex.Maquina.Mensagens.ModuloControlador.TiposAplicacao.Dados;
using Solribex.Maquina.Mensagens.ModuloControlador.TiposAplicacao.Dados.Parametros;
using Solribex.Maquina.Mensagens.ModuloControlador.TiposControlador.Dados;
using Solribex.Maquina.Mensagens.ModuloEmbarcado.Microcontroladores.Dados;
using Solribex.Maquina.Mensagens.ModuloOperacao.SessoesDeTrabalho.Dados;
using Solribex.Mathematics.Model.Dimensions.Length;
using Solribex.Mathematics.Model.Dimensions.PlaneAngle;
using Solribex.Mathematics.Model.Drawing;
using Solribex.Mathematics.Model.Geographic;

namespace Solribex.Framework.Modelo.Consulta
{
    /// <summary>
    /// Plain data for a controller and its work. Identities, status, sessions and jobs are records,
    /// configuration and sections are mutable classes, and notifications are records without
    /// IRequest. Requests declare their answer through IRequest, usually a Result pairing a value
    /// with a warning enum whose 0 member is Nenhum. Controlador.Clone copies sections and
    /// configuration but reuses identity and status, while ConfiguracaoControlador.Clone is
    /// member-wise, so the session and parameter collections stay shared. ObterParametro builds a
    /// new T on every call from ColecaoParametros.ListaParametros. ComandoFertil equality needs the
    /// same runtime type and all three doses, so a ComandoFertilMotorHidraulico never equals a
    /// ComandoFertilMotorPosicional.
    /// </summary>
    public record PaginaResultado<T>(IReadOnlyList<T> Itens, int Pagina, int Total);
}

namespace Solribex.Maquina.Cadastro.DominioCapacidade.Mensagens.ModuloBase.Trabalhos.Dados
{
    public record IdentidadeTrabalho(int Valor = 0);

    public record Trabalho(IdentidadeTrabalho Identidade, string Nome);

    public class ShapePoligono(IReadOnlyList<Position2D> pontos)
    {
        public IReadOnlyList<Position2D> Pontos { get; } = pontos;

        public ShapePoligono Clone() => new(Pontos.ToArray());
    }

    /// <summary>A polygon layer of a job's shape: its name, legend and polygons.</summary>
    public class InformacaoShapePoligono
    {
        public InformacaoShapePoligono()
        {
        }

        public InformacaoShapePoligono(IEnumerable<ShapePoligono> poligonos)
        {
            Poligonos = new Collection<ShapePoligono>(poligonos.ToList());
        }

        public string Nome { get; set; } = string.Empty;

        public LegendWithPaint? Legenda { get; set; }

        public Collection<ShapePoligono> Poligonos { get; set; } = new();

        public InformacaoShapePoligono Clone() => new(Poligonos.Select(p => p.Clone())) { Nome = Nome, Legenda = Legenda };
    }

    /// <summary>A point layer of a job's shape.</summary>
    public class InformacaoShapePonto
    {
    }

    /// <summary>A line layer of a job's shape.</summary>
    public class InformacaoShapeLinha
    {
    }
}

namespace Solribex.Maquina.Cadastro.DominioCapacidade.Mensagens.ModuloBase.Trabalhos
{
    public enum AvisosTrabalho
    {
        Nenhum = 0,
        InformacaoNaoEncontrada,
    }

    /// <summary>The planning information of a job, as a T (the shape polygons).</summary>
    public record ObterInformacaoTrabalho<T>(IdentidadeDispositivo IdentidadeDispositivo, InformacaoPlanejamento InformacaoPlanejamento)
        : IRequest<Result<T, AvisosTrabalho>>;
}

namespace Solribex.Maquina.Mensagens.ModuloCapacidade.TrabalhosPorAplicacao.Dados
{
    public record IdentidadeTrabalhoPorAplicacao(IdentidadeTrabalho IdentidadeTrabalho, IdentidadeTipoAplicacao IdentidadeTipoAplicacao);

    /// <summary>How a job was planned; code 6 is a shape file.</summary>
    public record InformacaoPlanejamento(int Code, string Arquivo = "");

    public record TrabalhoPorAplicacao(IdentidadeTrabalhoPorAplicacao Identidade, string Nome, InformacaoPlanejamento InformacaoPlanejamento, ColecaoMeta ColecaoMetaSensor);
}

namespace Solribex.Maquina.Mensagens.ModuloCapacidade.TrabalhosPorAplicacao
{
    public enum AvisosTrabalhoPorAplicacao
    {
        Nenhum = 0,
        TrabalhoNaoEncontrado,
    }

    public record ObterTrabalhoPorAplicacao(IdentidadeDispositivo IdentidadeDispositivo, IdentidadeTrabalhoPorAplicacao IdentidadeTrabalhoPorAplicacao)
        : IRequest<Result<TrabalhoPorAplicacao, AvisosTrabalhoPorAplicacao>>;
}

namespace Solribex.Maquina.Mensagens.ModuloOperacao.SessoesDeTrabalho.Dados
{
    public record SecaoSessaoDeTrabalho(string Nome, Metre Largura);

    public record SessaoDeTrabalho(IdentidadeSessaoDeTrabalho Identidade, IdentidadeTrabalhoPorAplicacao IdentidadeTrabalhoPorAplicacaoApontado,
        ColecaoValorIndicador ColecaoValorIndicador, IReadOnlyList<SecaoSessaoDeTrabalho> Secoes);
}

namespace Solribex.Maquina.Mensagens.ModuloOperacao.SessoesDeTrabalho
{
    public enum AvisosSessaoDeTrabalho
    {
        Nenhum = 0,
        SessaoNaoEncontrada,
    }

    /// <summary>A page of the work sessions of a job.</summary>
    public record ObterTodasSessoesDeTrabalhoPorTrabalhoPorAplicacao(IdentidadeDispositivo IdentidadeDispositivo,
        IdentidadeTrabalhoPorAplicacao IdentidadeTrabalhoPorAplicacao, int Pagina, int TamanhoPagina, bool Decrescente)
        : IRequest<Result<PaginaResultado<SessaoDeTrabalho>, AvisosSessaoDeTrabalho>>;

    /// <summary>Published when the live work session changes.</summary>
    public record SessaoDeTrabalhoAlterada(IdentidadeDispositivo IdentidadeDispositivo, SessaoDeTrabalho SessaoDeTrabalho);
}

namespace Solribex.Maquina.Cadastro.DominioControlador.Mensagens.ModuloBase.Controladores
{
    public record IdentidadeControlador(IdentidadeDispositivo IdentidadeDispositivo, IdentidadeTipoControlador IdentidadeTipoControlador);

    /// <summary>One section of the controller: its name, width and whether it applies.</summary>
    public class ConfiguracaoSecao
    {
        public string Nome { get; set; } = string.Empty;

        public Metre Largura { get; set; } = new(0);

        public bool Status { get; set; }

        public bool Corte { get; set; }

        public ConfiguracaoSecao Clone() => (ConfiguracaoSecao)MemberwiseClone();
    }

    public record StatusControlador(bool Status, double Velocidade, ArcDegree Heading, Position2D Posicao, IReadOnlyList<ValorSensor> Sensores, bool CorteSecao = false);

    public class ConfiguracaoControlador
    {
        public ConfiguracaoControlador(SessaoDeTrabalho sessaoDeTrabalho, bool configurado, string? licenca, ColecaoMeta colecaoMetaSensor,
            ColecaoMeta colecaoMetaAlarme, ColecaoMeta colecaoMetaIndicador, ColecaoParametroTipoAplicacao colecaoParametros,
            IdentidadeMicrocontrolador identidadeMicrocontrolador)
        {
            SessaoDeTrabalho = sessaoDeTrabalho;
            Configurado = configurado;
            Licenca = licenca;
            ColecaoMetaSensor = colecaoMetaSensor;
            ColecaoMetaAlarme = colecaoMetaAlarme;
            ColecaoMetaIndicador = colecaoMetaIndicador;
            ColecaoParametros = colecaoParametros;
            IdentidadeMicrocontrolador = identidadeMicrocontrolador;
        }

        public SessaoDeTrabalho SessaoDeTrabalho { get; set; }
        public bool Configurado { get; }
        public string? Licenca { get; }
        public ColecaoMeta ColecaoMetaSensor { get; }
        public ColecaoMeta ColecaoMetaAlarme { get; }
        public ColecaoMeta ColecaoMetaIndicador { get; }
        public ColecaoParametroTipoAplicacao ColecaoParametros { get; }
        public IdentidadeMicrocontrolador IdentidadeMicrocontrolador { get; }

        /// <summary>The parameters as a typed set.</summary>
        public T ObterParametro<T>()
            where T : ParametroTipoAplicacao, new()
        {
            var parametro = new T();
            parametro.SubstituirValores(ColecaoParametros.ListaParametros);
            return parametro;
        }

        public ConfiguracaoControlador Clone() => (ConfiguracaoControlador)MemberwiseClone();
    }

    public class Controlador
    {
        public Controlador(IdentidadeControlador identidade, StatusControlador statusControlador, ConfiguracaoControlador configuracaoControlador,
            params ConfiguracaoSecao[] secoes)
        {
            Identidade = identidade;
            StatusControlador = statusControlador;
            ConfiguracaoControlador = configuracaoControlador;
            Secoes = secoes;
        }

        public IdentidadeControlador Identidade { get; }
        public StatusControlador StatusControlador { get; set; }
        public ConfiguracaoControlador ConfiguracaoControlador { get; }
        public IReadOnlyList<ConfiguracaoSecao> Secoes { get; }

        public Controlador Clone() => new(Identidade, StatusControlador, ConfiguracaoControlador.Clone(), Secoes.Select(s => s.Clone()).ToArray());
    }
}

namespace Solribex.Maquina.Mensagens.ModuloOperacao.ApontamentosAlarme.Dados
{
    public record IdentidadeApontamentoAlarme(IdentidadeDispositivoAplicando IdentidadeDispositivoAplicando, IdentidadeAlarme IdentidadeAlarme);

    public record ApontamentoAlarme(IdentidadeApontamentoAlarme Identidade, DateTime DataHora);
}

namespace Solribex.Maquina.Mensagens.ModuloOperacao.ApontamentosAlarmeResumido.Dados
{
    using Solribex.Maquina.Mensagens.ModuloOperacao.ApontamentosAlarme.Dados;

    public record ApontamentoAlarmeResumido(IdentidadeApontamentoAlarme Identidade, DateTime DataHora);
}

namespace Solribex.Maquina.Cadastro.DominioOperacao.Mensagens.ApontamentosAlarme
{
    using Solribex.Maquina.Mensagens.ModuloOperacao.ApontamentosAlarme.Dados;

    /// <summary>Published when an alarm is raised, with the sensor readings of its kind.</summary>
    public record ApontamentoAlarmeAlterada<TSensores>(ApontamentoAlarme ApontamentoAlarme, TSensores? Sensores = default);
}

namespace Solribex.Maquina.Cadastro.DominioOperacao.Mensagens.ApontamentosAlarmeResumido
{
    using Solribex.Maquina.Mensagens.ModuloOperacao.ApontamentosAlarmeResumido.Dados;

    public record ApontamentoAlarmeResumidoAlterada<TSensores>(ApontamentoAlarmeResumido ApontamentoAlarmeResumido, TSensores? Sensores = default);
}

namespace Solribex.Maquina.Controladores.Mensagens.Fertil
{
    /// <summary>The command a fertilizer controller applies: the target dose of each product.</summary>
    public abstract class ComandoFertil
    {
        public float Dose1 { get; set; }
        public float Dose2 { get; set; }
        public float Dose3 { get; set; }

        public override bool Equals(object? obj) => obj is ComandoFertil c && c.GetType() == GetType() && c.Dose1 == Dose1 && c.Dose2 == Dose2 && c.Dose3 == Dose3;

        public override int GetHashCode() => HashCode.Combine(Dose1, Dose2, Dose3);
    }
}

namespace Solribex.Maquina.Controladores.Mensagens.Fertil.ControlandoFertilMotorPosicional
{
    public class ComandoFertilMotorPosicional : Solribex.Maquina.Controladores.Mensagens.Fertil.ComandoFertil
    {
        public ComandoFertilMotorPosicional Clone() => (ComandoFertilMotorPosicional)MemberwiseClone();
    }

    public enum AvisosFertilMotorPosicional
    {
        Nenhum = 0,
        ControladorNaoEncontrado,
        SemLinhaGuia,
    }
}

namespace Solribex.Maquina.Controladores.Mensagens.Fertil.ControlandoFertilMotorHidraulico
{
    public class ComandoFertilMotorHidraulico : Solribex.Maquina.Controladores.Mensagens.Fertil.ComandoFertil
    {
        public ComandoFertilMotorHidraulico Clone() => (ComandoFertilMotorHidraulico)MemberwiseClone();
    }

    public enum AvisosFertilMotorHidraulico
    {
        Nenhum = 0,
        ControladorNaoEncontrado,
        SemLinhaGuia,
    }
}

namespace Solribex.Maquina.Controladores.Mensagens.Fertil.ControlandoFertilNenhum
{
    public class ComandoFertilNenhum : Solribex.Maquina.Controladores.Mensagens.Fertil.ComandoFertil
    {
        public ComandoFertilNenhum Clone() => (ComandoFertilNenhum)MemberwiseClone();
    }

    public enum AvisosFertilNenhum
    {
        Nenhum = 0,
        SemLinhaGuia,
        ControladorNaoEncontrado,
    }
}

namespace Solribex.Maquina.Controladores.Mensagens.Controladores
{
    using Solribex.Maquina.Controladores.Mensagens.Fertil;

    public enum AvisosControlador
    {
        Nenhum = 0,
        TempoDeEsperaInsuficiente,
        ControladorNaoEncontrado,
        SessaoNaoEncontrada,
    }

    /// <summary>The actions a controller asks of the machine.</summary>
    public enum AcaoControlador
    {
        Finalizar,
        AlterarStatus,
        AlterarStatusSecao,
        AlterarCorteSecao,
        AlterarCorteSecaoSecao,
        AlterarParametros,
        AlterarContorno,
        AlterarLinha,
        AlterarReta,
        PausarLinha,
        CancelarLinha,
    }

    /// <summary>The machine's controller of a type, with its work session.</summary>
    public record ObterControlador(IdentidadeDispositivo IdentidadeDispositivo, IdentidadeTipoControlador IdentidadeTipoControlador)
        : IRequest<Result<Controlador, AvisosControlador>>;

    /// <summary>An action on the controller; Secao names the section for the section actions. The answer is the controller type's warning.</summary>
    public record ExecutarAcaoControlador<TAvisos>(IdentidadeControlador IdentidadeControlador, AcaoControlador Acao, string? Secao = null)
        : IRequest<TAvisos>;

    public record AlterarComandoControlador(IdentidadeControlador IdentidadeControlador, ComandoFertil Comando) : IRequest<AvisosControlador>;

    /// <summary>Published when the machine's controller changes (status, sections, speed, sensors).</summary>
    public record ControladorAlterado(Controlador Controlador);

    /// <summary>Published when the command the machine applies changes.</summary>
    public record ComandoControladorAlterado(IdentidadeControlador IdentidadeControlador, ComandoFertil Comando);
}

namespace Solribex.Maquina.Controladores.Mensagens.Fertil.ComandoFertilEspecifico
{
    using Solribex.Maquina.Controladores.Mensagens.Controladores;

    public enum EnumProduto
    {
        Fertilizante,
    }

    public record ComandoAbastecerTanque(IdentidadeDispositivo IdentidadeDispositivo, IdentidadeControlador IdentidadeControlador, EnumProduto Produto,
        float NivelDeTanqueEmKg, bool Confirmado) : IRequest<AvisosControlador>;
}
