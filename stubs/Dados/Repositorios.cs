// Stand-in for the maker's stored-record repositories: each call is a request on the Bus, which
// the machine answers from its records.
using Solribex.Dominio.Mensagens.ModuloCapacidade.Dados;
using Solribex.Framework.Aplicacao.Messaging;
using Solribex.Maquina.Cadastro.DominioControlador.Mensagens.ModuloBase.DispositivosAplicando;
using Solribex.Maquina.Cadastro.DominioControlador.Mensagens.ModuloBase.DispositivosControlando;
using Solribex.Maquina.Cadastro.DominioControlador.Mensagens.ModuloBase.TiposAplicacao;
using Solribex.Maquina.Cadastro.DominioControlador.Mensagens.ModuloFertil.Alarmes;
using Solribex.Maquina.Cadastro.DominioControlador.Mensagens.ModuloFertil.Indicadores;
using Solribex.Maquina.Cadastro.DominioControlador.Mensagens.ModuloFertil.Sensores;
using Solribex.Maquina.Cadastro.DominioControlador.Mensagens.ModuloFertil.TiposAplicacao;
using Solribex.Maquina.Cadastro.DominioControlador.Mensagens.ModuloFertil.TiposControlador;
using Solribex.Maquina.Mensagens.ModuloControlador.DispositivosAplicando;
using Solribex.Maquina.Mensagens.ModuloControlador.DispositivosAplicando.Dados;
using Solribex.Maquina.Mensagens.ModuloControlador.DispositivosControlando;
using Solribex.Maquina.Mensagens.ModuloControlador.DispositivosControlando.Dados;
using Solribex.Maquina.Mensagens.ModuloControlador.TiposControlador.Dados;
using Solribex.Mathematics.Model.Dimensions.Length;

namespace Solribex.Framework.Aplicacao.Messaging
{
    public static class ResultadoTipado
    {
        /// <summary>The answer as its fertilizer type; a record of another type answers naoEncontrado.</summary>
        public static async Task<Result<T, TAvisos>> Converter<TBase, T, TAvisos>(Task<Result<TBase, TAvisos>> consulta, TAvisos naoEncontrado)
            where T : TBase
            where TAvisos : struct, Enum
        {
            var resultado = await consulta;
            return resultado.TryGetValue(out var dispositivo, out var aviso) && dispositivo is T tipado
                ? new(tipado, aviso)
                : new(EqualityComparer<TAvisos>.Default.Equals(aviso, default) ? naoEncontrado : aviso);
        }
    }
}

namespace Solribex.Maquina.Mensagens.ModuloControlador.DispositivosControlando
{
    /// <summary>The controlling device of a device and controller type.</summary>
    public record ObterDispositivoControlando(IdentidadeDispositivo IdentidadeDispositivo, IdentidadeTipoControlador IdentidadeTipoControlador)
        : IRequest<Result<DispositivoControlando, AvisosDispositivoControlando>>;

    /// <summary>Creates the record, with one section per width, when there is none.</summary>
    public record ObterOuInicializarDispositivoControlando(IdentidadeDispositivo IdentidadeDispositivo, IdentidadeTipoControlador IdentidadeTipoControlador, Metre[] Larguras)
        : IRequest<Result<DispositivoControlando, AvisosDispositivoControlando>>;

    public record AlterarDispositivoControlando(IdentidadeDispositivo IdentidadeDispositivo, DispositivoControlando DispositivoControlando)
        : IRequest<AvisosDispositivoControlando>;

    /// <summary>Published when a controlling device record is saved.</summary>
    public record DispositivoControlandoAlterado(DispositivoControlando DispositivoControlando);
}

namespace Solribex.Maquina.Mensagens.ModuloControlador.DispositivosAplicando
{
    public record ObterDispositivoAplicando(IdentidadeDispositivo IdentidadeDispositivo)
        : IRequest<Result<DispositivoAplicando, AvisosDispositivoAplicando>>;

    public record ObterOuInicializarDispositivoAplicando(IdentidadeDispositivo IdentidadeDispositivo)
        : IRequest<Result<DispositivoAplicando, AvisosDispositivoAplicando>>;

    public record AlterarDispositivoAplicando(IdentidadeDispositivo IdentidadeDispositivo, DispositivoAplicando DispositivoAplicando)
        : IRequest<AvisosDispositivoAplicando>;

    /// <summary>Published when an applying device record is saved.</summary>
    public record DispositivoAplicandoAlterado(DispositivoAplicando DispositivoAplicando);
}

namespace Solribex.Maquina.Cadastro.DominioControlador.Mensagens.ModuloFertil.DispositivosControlando
{
    public static class RepositorioDispositivoControlandoFertil
    {
        public static Task<Result<DispositivoControlando<ParametroTipoAplicacaoFertil>, AvisosDispositivoControlando>> Obter(Bus bus,
            IdentidadeDispositivo identidadeDispositivo, IdentidadeDispositivo identidadeSessaoDoDispositivo,
            IdentidadeTipoControladorFertil identidadeTipoControlador, CancellationToken cancellationToken = default) =>
            Tipado(bus.Send(new ObterDispositivoControlando(identidadeDispositivo, Tipo(identidadeTipoControlador)), cancellationToken));

        public static Task<Result<DispositivoControlando<ParametroTipoAplicacaoFertil>, AvisosDispositivoControlando>> ObterPorIdentidade(Bus bus,
            IdentidadeDispositivoControlando identidade, CancellationToken cancellationToken = default) =>
            Tipado(bus.Send(new ObterDispositivoControlando(identidade.IdentidadeDispositivo, identidade.IdentidadeTipoControlador), cancellationToken));

        public static Task<Result<DispositivoControlando<ParametroTipoAplicacaoFertil>, AvisosDispositivoControlando>> ObterOuInicializar(Bus bus,
            IdentidadeDispositivo identidadeDispositivo, IdentidadeDispositivo identidadeSessaoDoDispositivo,
            IdentidadeTipoControladorFertil identidadeTipoControlador, Metre[] vazoes, CancellationToken cancellationToken = default) =>
            Tipado(bus.Send(new ObterOuInicializarDispositivoControlando(identidadeDispositivo, Tipo(identidadeTipoControlador), vazoes), cancellationToken));

        public static Task<Result<DispositivoControlando<ParametroTipoAplicacaoFertil>, AvisosDispositivoControlando>> ObterOuInicializar(Bus bus,
            IdentidadeDispositivo identidadeDispositivo, IdentidadeDispositivo identidadeSessaoDoDispositivo,
            IdentidadeTipoControladorFertil identidadeTipoControlador, Metre vazao, CancellationToken cancellationToken = default) =>
            ObterOuInicializar(bus, identidadeDispositivo, identidadeSessaoDoDispositivo, identidadeTipoControlador, [vazao], cancellationToken);

        public static Task<AvisosDispositivoControlando> Alterar(Bus bus, IdentidadeDispositivo identidadeDispositivo,
            DispositivoControlando dispositivoControlando) =>
            bus.Send(new AlterarDispositivoControlando(identidadeDispositivo, dispositivoControlando));

        private static IdentidadeTipoControlador Tipo(IdentidadeTipoControladorFertil tipo) =>
            new(FabricaIdentidadeTipoAplicacao.Fertil, (byte)tipo);

        private static Task<Result<DispositivoControlando<ParametroTipoAplicacaoFertil>, AvisosDispositivoControlando>> Tipado(
            Task<Result<DispositivoControlando, AvisosDispositivoControlando>> consulta) =>
            ResultadoTipado.Converter<DispositivoControlando, DispositivoControlando<ParametroTipoAplicacaoFertil>, AvisosDispositivoControlando>(
                consulta, AvisosDispositivoControlando.DispositivoNaoEncontrado);
    }
}

namespace Solribex.Maquina.Cadastro.DominioControlador.Mensagens.ModuloFertil.DispositivosAplicando
{
    using DispositivoAplicandoFertil = DispositivoAplicando<MetasSensorFertil, MetasAlarmeFertil, MetasIndicadorFertil, ParametroTipoAplicacaoFertil>;

    public static class RepositorioDispositivoAplicandoFertil
    {
        public static Task<Result<DispositivoAplicandoFertil, AvisosDispositivoAplicando>> Obter(Bus bus,
            IdentidadeDispositivo identidadeDispositivo, IdentidadeDispositivo identidadeSessaoDoDispositivo, CancellationToken cancellationToken = default) =>
            Tipado(bus.Send(new ObterDispositivoAplicando(identidadeDispositivo), cancellationToken));

        public static Task<Result<DispositivoAplicandoFertil, AvisosDispositivoAplicando>> ObterPorIdentidade(Bus bus,
            IdentidadeDispositivoAplicando identidade, CancellationToken cancellationToken = default) =>
            Tipado(bus.Send(new ObterDispositivoAplicando(identidade.IdentidadeDispositivo), cancellationToken));

        public static Task<Result<DispositivoAplicandoFertil, AvisosDispositivoAplicando>> ObterOuInicializar(Bus bus,
            IdentidadeDispositivo identidadeDispositivo, IdentidadeDispositivo identidadeSessaoDoDispositivo, CancellationToken cancellationToken = default) =>
            Tipado(bus.Send(new ObterOuInicializarDispositivoAplicando(identidadeDispositivo), cancellationToken));

        public static Task<AvisosDispositivoAplicando> Alterar(Bus bus, IdentidadeDispositivo identidadeDispositivo, DispositivoAplicando dispositivoAplicando) =>
            bus.Send(new AlterarDispositivoAplicando(identidadeDispositivo, dispositivoAplicando));

        private static Task<Result<DispositivoAplicandoFertil, AvisosDispositivoAplicando>> Tipado(
            Task<Result<DispositivoAplicando, AvisosDispositivoAplicando>> consulta) =>
            ResultadoTipado.Converter<DispositivoAplicando, DispositivoAplicandoFertil, AvisosDispositivoAplicando>(
                consulta, AvisosDispositivoAplicando.DispositivoNaoEncontrado);
    }
}
