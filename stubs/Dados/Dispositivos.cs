// Stand-in for the maker's device records: the device session, the controlling device with its
// sections and components, the applying device with its metas, and their repositories, which ask
// the machine over the Bus.
using Solribex.Dominio.Mensagens.ModuloCapacidade.Dados;
using Solribex.Maquina.Mensagens.ModuloControlador.TiposAplicacao.Dados;
using Solribex.Maquina.Mensagens.ModuloControlador.TiposAplicacao.Dados.Parametros;
using Solribex.Maquina.Mensagens.ModuloControlador.TiposControlador.Dados;
using Solribex.Maquina.Mensagens.ModuloEmbarcado.Componentes.Dados;
using Solribex.Mathematics.Model.Dimensions.Length;

namespace Solribex.Maquina.Mensagens.ModuloControlador.DispositivosControlando.Dados
{
    /// <summary>
    /// Device data shaped by generic parameter and meta types: the generic devices fill the
    /// abstract collection properties from their typed sets. ColecaoParametros wraps a new
    /// collection on every read. Clone copies parameters and metas through CloneObjeto and clones
    /// each component slot, while Identidade and each section's Largura are assigned unchanged.
    /// CriarComponenteTeorico gives null while a slot's identity still equals, by record value, a
    /// freshly constructed IdentidadeComponenteTeorico. In the warning enums None, Nenhum and
    /// Sucesso are one value and compare equal.
    /// </summary>
    public record IdentidadeDispositivoControlando(IdentidadeDispositivo IdentidadeDispositivo, IdentidadeTipoControlador IdentidadeTipoControlador);

    /// <summary>A controlling device as its changed event carries it.</summary>
    public abstract class DispositivoControlando
    {
        public IdentidadeDispositivoControlando Identidade { get; set; } = new(new IdentidadeDispositivo(), new IdentidadeTipoControlador());

        public abstract ColecaoParametroTipoAplicacao ColecaoParametros { get; }
    }
}

namespace Solribex.Maquina.Mensagens.ModuloControlador.DispositivosAplicando.Dados
{
    using Solribex.Maquina.Mensagens.ModuloControlador.Sensores.Dados;

    public record IdentidadeDispositivoAplicando(IdentidadeDispositivo IdentidadeDispositivo, IdentidadeTipoAplicacao IdentidadeTipoAplicacao);

    /// <summary>An applying device as its changed event carries it.</summary>
    public abstract class DispositivoAplicando
    {
        public IdentidadeDispositivoAplicando Identidade { get; set; } = new(new IdentidadeDispositivo(), new IdentidadeTipoAplicacao());

        public abstract ColecaoMeta ColecaoMetaSensor { get; }

        public abstract ColecaoMeta ColecaoMetaAlarme { get; }

        public abstract ColecaoMeta ColecaoMetaIndicador { get; }
    }
}

namespace Solribex.Maquina.Mensagens.ModuloEmbarcado.ComponentesTeorico.Dados
{
    public record IdentidadeComponenteTeorico(int Valor = 0);

    /// <summary>The stored (theoretical) side of a component and the electronics one bound to it.</summary>
    public record ComponenteTeorico(IdentidadeComponenteTeorico Identidade, IdentidadeComponente? IdentidadeComponente);

    /// <summary>A component slot of a device or section.</summary>
    public class ComponenteTeoricoSlot
    {
        public IdentidadeComponenteTeorico Identidade { get; set; } = new();

        public IdentidadeComponente? IdentidadeComponente { get; set; } = new();

        public ComponenteTeorico? CriarComponenteTeorico() => Identidade == new IdentidadeComponenteTeorico() ? null : new(Identidade, IdentidadeComponente);

        public ComponenteTeoricoSlot Clone() => (ComponenteTeoricoSlot)MemberwiseClone();
    }
}

namespace Solribex.Maquina.Cadastro.DominioControlador.Mensagens.ModuloBase.DispositivosControlando
{
    using Solribex.Maquina.Mensagens.ModuloControlador.DispositivosControlando.Dados;
    using Solribex.Maquina.Mensagens.ModuloEmbarcado.ComponentesTeorico.Dados;

    /// <summary>One section: its width, parameters and the motor component of each product.</summary>
    public class SecaoDispositivoControlando<TParametros>
        where TParametros : ParametroTipoAplicacao, new()
    {
        public Metre? Largura { get; set; } = new(0);

        public TParametros Parametros { get; set; } = new();

        public ComponenteTeoricoSlot ComponenteTeorico0 { get; set; } = new();
        public ComponenteTeoricoSlot ComponenteTeorico1 { get; set; } = new();
        public ComponenteTeoricoSlot ComponenteTeorico2 { get; set; } = new();
    }

    public class DispositivoControlando<TParametros> : DispositivoControlando
        where TParametros : ParametroTipoAplicacao, new()
    {
        public TParametros Parametros { get; set; } = new();

        public List<SecaoDispositivoControlando<TParametros>> Secoes { get; set; } = new();

        /// <summary>The device's own component slots (slot 1 holds the depth sensor).</summary>
        public ComponenteTeoricoSlot ComponenteTeorico0 { get; set; } = new();
        public ComponenteTeoricoSlot ComponenteTeorico1 { get; set; } = new();

        public override ColecaoParametroTipoAplicacao ColecaoParametros => new(Parametros.ListarParametros());

        public DispositivoControlando<TParametros> Clone() => new()
        {
            Identidade = Identidade,
            Parametros = (TParametros)Parametros.CloneObjeto(),
            ComponenteTeorico0 = ComponenteTeorico0.Clone(),
            ComponenteTeorico1 = ComponenteTeorico1.Clone(),
            Secoes = Secoes.Select(s => new SecaoDispositivoControlando<TParametros>
            {
                Largura = s.Largura,
                Parametros = (TParametros)s.Parametros.CloneObjeto(),
                ComponenteTeorico0 = s.ComponenteTeorico0.Clone(),
                ComponenteTeorico1 = s.ComponenteTeorico1.Clone(),
                ComponenteTeorico2 = s.ComponenteTeorico2.Clone(),
            }).ToList(),
        };
    }
}

namespace Solribex.Maquina.Cadastro.DominioControlador.Mensagens.ModuloBase.DispositivosAplicando
{
    using Solribex.Maquina.Mensagens.ModuloControlador.DispositivosAplicando.Dados;
    using Solribex.Maquina.Mensagens.ModuloControlador.Sensores.Dados;

    public class DispositivoAplicando<TMetasSensor, TMetasAlarme, TMetasIndicador, TParametros> : DispositivoAplicando
        where TMetasSensor : Metas, new()
        where TMetasAlarme : Metas, new()
        where TMetasIndicador : Metas, new()
        where TParametros : ParametroTipoAplicacao, new()
    {
        public TMetasSensor MetasSensor { get; set; } = new();

        public TMetasAlarme MetasAlarme { get; set; } = new();

        public TMetasIndicador MetasIndicador { get; set; } = new();

        public TParametros Parametros { get; set; } = new();

        public override ColecaoMeta ColecaoMetaSensor => MetasSensor.ListarMetas();

        public override ColecaoMeta ColecaoMetaAlarme => MetasAlarme.ListarMetas();

        public override ColecaoMeta ColecaoMetaIndicador => MetasIndicador.ListarMetas();

        public DispositivoAplicando<TMetasSensor, TMetasAlarme, TMetasIndicador, TParametros> Clone() => new()
        {
            Identidade = Identidade,
            MetasSensor = (TMetasSensor)MetasSensor.CloneObjeto(),
            MetasAlarme = (TMetasAlarme)MetasAlarme.CloneObjeto(),
            MetasIndicador = (TMetasIndicador)MetasIndicador.CloneObjeto(),
            Parametros = (TParametros)Parametros.CloneObjeto(),
        };
    }
}

namespace Solribex.Maquina.Mensagens.ModuloControlador.DispositivosControlando
{
    public enum AvisosDispositivoControlando
    {
        None = 0,
        Nenhum = 0,
        Sucesso = 0,
        DispositivoNaoEncontrado,
        SessaoNaoEncontrada,
    }
}

namespace Solribex.Maquina.Mensagens.ModuloControlador.DispositivosAplicando
{
    public enum AvisosDispositivoAplicando
    {
        None = 0,
        Nenhum = 0,
        Sucesso = 0,
        DispositivoNaoEncontrado,
    }
}
