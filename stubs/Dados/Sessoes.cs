// Stand-in for the maker's device session messages: which device this terminal is, where it
// sits, and the controlling and applying devices it uses.
using Solribex.Dominio.Mensagens.ModuloCapacidade.Dados;
using Solribex.Framework.Aplicacao.Messaging;
using Solribex.Maquina.Mensagens.ModuloControlador.DispositivosAplicando.Dados;
using Solribex.Maquina.Mensagens.ModuloControlador.DispositivosControlando.Dados;
using Solribex.Maquina.Mensagens.ModuloOperacao.SessoesDoDispositivo.Dados;

namespace Solribex.Maquina.Mensagens.ModuloOperacao.SessoesDoDispositivo.Dados
{
    public record IdentidadeSessaoDoDispositivo(IdentidadeDispositivo IdentidadeDispositivo);

    public record DispositivoControlado(IdentidadeDispositivoControlando CodigoDoDispositivoControlado);

    public record LocalizacaoSessao(IdentidadeDispositivoAplicando CodigoDoDispositivo, int Localizacao, int Secao);

    public record SessaoDoDispositivo(IdentidadeSessaoDoDispositivo Identidade, LocalizacaoSessao Localizacao, DispositivoControlado? DispositivoControlado);
}

namespace Solribex.Maquina.Mensagens.ModuloOperacao.SessoesDoDispositivo
{
    public enum AvisosSessaoDoDispositivo
    {
        None = 0,
        Nenhum = 0,
        Sucesso = 0,
        Neutro = 0,
        SessaoFechada,
        SessaoNaoEncontrada,
    }

    /// <summary>The session of this terminal's device.</summary>
    public record ObterSessaoDoDispositivo : IRequest<Result<SessaoDoDispositivo, AvisosSessaoDoDispositivo>>;

    /// <summary>The session of a device at a location and implement section (sent through PublixSync).</summary>
    public record ObterSessaoDoDispositivoPorLocalizacaoEImplementoSolicitacao(IdentidadeDispositivo IdentidadeDispositivo, int Localizacao, int Secao);
}
