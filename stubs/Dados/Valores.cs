// Stand-in for the maker's named value sets (parameters, indicators, sensors, metas): each is a
// list of (identity, value) pairs, and the typed classes map those pairs onto their properties.
using System.ComponentModel;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace Solribex.Maquina.Mensagens.ModuloControlador.TiposAplicacao.Dados.Parametros
{
    /// <summary>The identity of a value is the name of the property that holds it.</summary>
    public record IdentidadeValor(string Nome);

    public record ValorParametro(IdentidadeValor Identidade, object? Valor);

    /// <summary>
    /// Base of the typed value sets. SubstituirValores copies each pair onto the property of the
    /// same name; ListarValores gives back the properties that hold a value.
    /// </summary>
    public abstract class ValoresNomeados<TValor> : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler? PropertyChanged;

        protected abstract TValor CriarValor(IdentidadeValor identidade, object? valor);

        protected abstract (IdentidadeValor Identidade, object? Valor) LerValor(TValor valor);

        public void SubstituirValores(IEnumerable<TValor>? valores, bool notificar = false)
        {
            foreach (var valor in valores ?? [])
            {
                var (identidade, conteudo) = LerValor(valor);
                var propriedade = GetType().GetProperty(identidade.Nome, BindingFlags.Public | BindingFlags.Instance);
                if (propriedade is null || !propriedade.CanWrite) continue;
                var tipo = Nullable.GetUnderlyingType(propriedade.PropertyType) ?? propriedade.PropertyType;
                var convertido = conteudo is null || tipo.IsInstanceOfType(conteudo) || !(conteudo is IConvertible)
                    ? conteudo
                    : Convert.ChangeType(conteudo, tipo);
                propriedade.SetValue(this, convertido);
                if (notificar) OnPropertyChanged(identidade.Nome);
            }
        }

        public IEnumerable<TValor> ListarValores() =>
            Propriedades().Select(p => (p, v: p.GetValue(this))).Where(x => x.v is not null)
                .Select(x => CriarValor(new IdentidadeValor(x.p.Name), x.v)).ToArray();

        public override bool Equals(object? obj) =>
            obj is not null && obj.GetType() == GetType() && Propriedades().All(p => Equals(p.GetValue(this), p.GetValue(obj)));

        public override int GetHashCode() => GetType().GetHashCode();

        /// <summary>A copy holding the same values and no subscribers.</summary>
        public object CloneObjeto() => CloneValores<ValoresNomeados<TValor>>();

        protected T CloneValores<T>()
            where T : ValoresNomeados<TValor>
        {
            var copia = (T)MemberwiseClone();
            copia.PropertyChanged = null;
            return copia;
        }

        protected void OnPropertyChanged([CallerMemberName] string? nome = null) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nome));

        private IEnumerable<PropertyInfo> Propriedades() =>
            GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance).Where(p => p.CanWrite && p.CanRead && p.GetIndexParameters().Length == 0);
    }

    public abstract class ParametroTipoAplicacao : ValoresNomeados<ValorParametro>
    {
        protected override ValorParametro CriarValor(IdentidadeValor identidade, object? valor) => new(identidade, valor);

        protected override (IdentidadeValor Identidade, object? Valor) LerValor(ValorParametro valor) => (valor.Identidade, valor.Valor);

        public IEnumerable<ValorParametro> ListarParametros() => ListarValores();
    }
}

namespace Solribex.Maquina.Mensagens.ModuloControlador.TiposAplicacao.Dados
{
    using Solribex.Maquina.Mensagens.ModuloControlador.TiposAplicacao.Dados.Parametros;

    public class ColecaoParametroTipoAplicacao
    {
        public ColecaoParametroTipoAplicacao(IEnumerable<ValorParametro> listaParametros)
        {
            ListaParametros = listaParametros.ToArray();
        }

        public IReadOnlyList<ValorParametro> ListaParametros { get; }
    }
}

namespace Solribex.Maquina.Cadastro.DominioControlador.Mensagens.ModuloFertil.TiposAplicacao
{
    using Solribex.Maquina.Mensagens.ModuloControlador.TiposAplicacao.Dados.Parametros;

    public enum EnumTamanhoDoMotor
    {
        Pequeno,
        Medio,
        Grande,
    }

    /// <summary>The fertilizer parameters of a controlling device or of one of its sections.</summary>
    public class ParametroTipoAplicacaoFertil : ParametroTipoAplicacao
    {
        public string? NomeProdutoP1 { get; set; }
        public string? NomeProdutoP2 { get; set; }
        public string? NomeProdutoP3 { get; set; }
        public float? Dose1 { get; set; }
        public float? Dose2 { get; set; }
        public float? Dose3 { get; set; }
        public float? CapacidadeDoTanqueP1 { get; set; }
        public float? CapacidadeDoTanqueP2 { get; set; }
        public float? CapacidadeDoTanqueP3 { get; set; }
        public float? CalibracaoProdutoUm { get; set; }
        public float? CalibracaoProdutoDois { get; set; }
        public float? CalibracaoProdutoTres { get; set; }
        public float? RpmLimiteMaximoP1 { get; set; }
        public float? RpmLimiteMaximoP2 { get; set; }
        public float? RpmLimiteMaximoP3 { get; set; }
        public float? RpmCalibracao { get; set; }
        public float? VelocidadeSimulada { get; set; }
        public int? QuantidadeDeGirosNoTesteMotor { get; set; }

        public ParametroTipoAplicacaoFertil Clone() => CloneValores<ParametroTipoAplicacaoFertil>();
    }
}

namespace Solribex.Maquina.Mensagens.ModuloControlador.Indicadores.Dados
{
    using Solribex.Maquina.Mensagens.ModuloControlador.TiposAplicacao.Dados.Parametros;

    public record ValorIndicador(IdentidadeValor Identidade, float? Valor);

    public class ColecaoValorIndicador
    {
        public ColecaoValorIndicador(IEnumerable<ValorIndicador> listaIndicadores)
        {
            ListaIndicadores = listaIndicadores.ToArray();
        }

        public IReadOnlyList<ValorIndicador> ListaIndicadores { get; }
    }
}

namespace Solribex.Maquina.Cadastro.DominioControlador.Mensagens.ModuloFertil.Indicadores
{
    using Solribex.Maquina.Mensagens.ModuloControlador.Indicadores.Dados;
    using Solribex.Maquina.Mensagens.ModuloControlador.Sensores.Dados;
    using Solribex.Maquina.Mensagens.ModuloControlador.TiposAplicacao.Dados.Parametros;

    public static class FabricaIdentidadeIndicadorFertil
    {
        public static IdentidadeValor AmperMaximo { get; } = new(nameof(IndicadoresFertil.AmperMaximo));
        public static IdentidadeValor AreaPecorrida { get; } = new(nameof(IndicadoresFertil.AreaPecorrida));
        public static IdentidadeValor AreaTrabalhada { get; } = new(nameof(IndicadoresFertil.AreaTrabalhada));
        public static IdentidadeValor DistanciaTrabalhada { get; } = new(nameof(IndicadoresFertil.DistanciaTrabalhada));
        public static IdentidadeValor MotorOcioso { get; } = new(nameof(IndicadoresFertil.MotorOcioso));
        public static IdentidadeValor Rendimento { get; } = new(nameof(IndicadoresFertil.Rendimento));
        public static IdentidadeValor TempoEmTranslado { get; } = new(nameof(IndicadoresFertil.TempoEmTranslado));
        public static IdentidadeValor TempoImprodutivo { get; } = new(nameof(IndicadoresFertil.TempoImprodutivo));
        public static IdentidadeValor TempoProdutivo { get; } = new(nameof(IndicadoresFertil.TempoProdutivo));
        public static IdentidadeValor VelocidadeMaxima { get; } = new(nameof(IndicadoresFertil.VelocidadeMaxima));
        public static IdentidadeValor VelocidadeMedia { get; } = new(nameof(IndicadoresFertil.VelocidadeMedia));
        public static IdentidadeValor VelocidadeMinima { get; } = new(nameof(IndicadoresFertil.VelocidadeMinima));
        public static IdentidadeValor QuantidadeProduto1 { get; } = new(nameof(IndicadoresFertil.QuantidadeProduto1));
        public static IdentidadeValor QuantidadeProduto2 { get; } = new(nameof(IndicadoresFertil.QuantidadeProduto2));
        public static IdentidadeValor QuantidadeProduto3 { get; } = new(nameof(IndicadoresFertil.QuantidadeProduto3));
    }

    public class IndicadoresFertil : ValoresNomeados<ValorIndicador>
    {
        public float? AmperMaximo { get; set; }
        public float? AreaPecorrida { get; set; }
        public float? AreaTrabalhada { get; set; }
        public float? DistanciaTrabalhada { get; set; }
        public float? MotorOcioso { get; set; }
        public float? Rendimento { get; set; }
        public float? TempoEmTranslado { get; set; }
        public float? TempoImprodutivo { get; set; }
        public float? TempoProdutivo { get; set; }
        public float? VelocidadeMaxima { get; set; }
        public float? VelocidadeMedia { get; set; }
        public float? VelocidadeMinima { get; set; }
        public float? QuantidadeProduto1 { get; set; }
        public float? QuantidadeProduto2 { get; set; }
        public float? QuantidadeProduto3 { get; set; }

        protected override ValorIndicador CriarValor(IdentidadeValor identidade, object? valor) => new(identidade, (float?)valor);

        protected override (IdentidadeValor Identidade, object? Valor) LerValor(ValorIndicador valor) => (valor.Identidade, valor.Valor);
    }

    public class MetasIndicadorFertil : Metas
    {
    }
}

namespace Solribex.Maquina.Mensagens.ModuloControlador.Sensores.Dados
{
    using Solribex.Maquina.Mensagens.ModuloControlador.TiposAplicacao.Dados.Parametros;

    public record ValorSensor(IdentidadeValor Identidade, float? Valor);

    /// <summary>A target: the mean value and the band around it.</summary>
    public record Meta(float? Media, float? Minimo = null, float? Maximo = null);

    public record ValorMeta(IdentidadeValor Identidade, Meta? Meta);

    public class ColecaoMeta
    {
        public ColecaoMeta(IEnumerable<ValorMeta> listaMetas)
        {
            ListaMetas = listaMetas.ToArray();
        }

        public IReadOnlyList<ValorMeta> ListaMetas { get; }
    }

    public abstract class Metas : ValoresNomeados<ValorMeta>
    {
        protected override ValorMeta CriarValor(IdentidadeValor identidade, object? valor) => new(identidade, (Meta?)valor);

        protected override (IdentidadeValor Identidade, object? Valor) LerValor(ValorMeta valor) => (valor.Identidade, valor.Meta);

        public ColecaoMeta ListarMetas() => new(ListarValores());
    }
}

namespace Solribex.Maquina.Cadastro.DominioControlador.Mensagens.ModuloFertil.Sensores
{
    using Solribex.Maquina.Mensagens.ModuloControlador.Sensores.Dados;
    using Solribex.Maquina.Mensagens.ModuloControlador.TiposAplicacao.Dados.Parametros;

    public class MetasSensorFertil : Metas
    {
        public Meta? DoseTeoricaUm { get; set; }
        public Meta? DoseTeoricaDois { get; set; }
        public Meta? DoseTeoricaTres { get; set; }
    }

    /// <summary>The live fertilizer readings.</summary>
    public class SensoresFertil : ValoresNomeados<ValorSensor>
    {
        protected override ValorSensor CriarValor(IdentidadeValor identidade, object? valor) => new(identidade, (float?)valor);

        protected override (IdentidadeValor Identidade, object? Valor) LerValor(ValorSensor valor) => (valor.Identidade, valor.Valor);
    }
}

namespace Solribex.Maquina.Cadastro.DominioControlador.Mensagens.ModuloFertil.Alarmes
{
    using Solribex.Maquina.Mensagens.ModuloControlador.Sensores.Dados;

    public class MetasAlarmeFertil : Metas
    {
    }
}
