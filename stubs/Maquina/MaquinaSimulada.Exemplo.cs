// Stand-in machine (part of the in-memory machine): the seed the example starts with.
using Solribex.Maquina.Cadastro.DominioCapacidade.Mensagens.ModuloBase.Trabalhos.Dados;
using Solribex.Maquina.Cadastro.DominioControlador.Mensagens.ModuloBase.Controladores;
using Solribex.Maquina.Cadastro.DominioControlador.Mensagens.ModuloBase.DispositivosControlando;
using Solribex.Maquina.Cadastro.DominioControlador.Mensagens.ModuloBase.TiposAplicacao;
using Solribex.Maquina.Cadastro.DominioControlador.Mensagens.ModuloFertil.Sensores;
using Solribex.Maquina.Cadastro.DominioControlador.Mensagens.ModuloFertil.TiposAplicacao;
using Solribex.Maquina.Embarcado.Componentes.Mensagens.ModuloAnalogico.SensoresAdubo.Dados;
using Solribex.Maquina.Embarcado.Componentes.Mensagens.ModuloAnalogico.SensoresProfundidade.Dados;
using Solribex.Maquina.Embarcado.Componentes.Mensagens.ModuloFrequencia.ControladoresMotor.Dados;
using Solribex.Maquina.Embarcado.Componentes.Mensagens.ModuloFrequencia.ControladoresMotorPosicional.Dados;
using Solribex.Maquina.Mensagens.ModuloCapacidade.TrabalhosPorAplicacao.Dados;
using Solribex.Maquina.Mensagens.ModuloControlador.DispositivosAplicando.Dados;
using Solribex.Maquina.Mensagens.ModuloControlador.DispositivosControlando.Dados;
using Solribex.Maquina.Mensagens.ModuloControlador.Indicadores.Dados;
using Solribex.Maquina.Mensagens.ModuloControlador.Sensores.Dados;
using Solribex.Maquina.Mensagens.ModuloControlador.TiposAplicacao.Dados.Parametros;
using Solribex.Maquina.Mensagens.ModuloControlador.TiposControlador.Dados;
using Solribex.Maquina.Mensagens.ModuloEmbarcado.Componentes.Dados;
using Solribex.Maquina.Mensagens.ModuloEmbarcado.ComponentesTeorico.Dados;
using Solribex.Maquina.Mensagens.ModuloEmbarcado.Microcontroladores.Dados;
using Solribex.Maquina.Mensagens.ModuloOperacao.SessoesDeTrabalho.Dados;
using Solribex.Maquina.Mensagens.ModuloOperacao.SessoesDoDispositivo.Dados;
using Solribex.Mathematics.Model.Dimensions;
using Solribex.Mathematics.Model.Dimensions.Length;
using Solribex.Mathematics.Model.Geographic;
using DispositivoAplicandoFertil = Solribex.Maquina.Cadastro.DominioControlador.Mensagens.ModuloBase.DispositivosAplicando.DispositivoAplicando<
    Solribex.Maquina.Cadastro.DominioControlador.Mensagens.ModuloFertil.Sensores.MetasSensorFertil,
    Solribex.Maquina.Cadastro.DominioControlador.Mensagens.ModuloFertil.Alarmes.MetasAlarmeFertil,
    Solribex.Maquina.Cadastro.DominioControlador.Mensagens.ModuloFertil.Indicadores.MetasIndicadorFertil,
    Solribex.Maquina.Cadastro.DominioControlador.Mensagens.ModuloFertil.TiposAplicacao.ParametroTipoAplicacaoFertil>;

namespace Solribex.Maquina.Simulacao;

public partial class MaquinaSimulada
{
    /// <summary>
    /// A fertilizer machine with a controller of the given type: three 1.5 m sections, a motor for
    /// products 1 and 2 on every section (hydraulic for type 1, positional otherwise), their
    /// configurations, a depth sensor, a work session on a shape-planned job and one earlier session.
    /// </summary>
    public MaquinaSimulada SemearExemplo(byte tipoControlador)
    {
        TipoControlador = tipoControlador;
        var tipo = new IdentidadeTipoControlador(FabricaIdentidadeTipoAplicacao.Fertil, tipoControlador);
        Sessao = new SessaoDoDispositivo(new(Dispositivo), new LocalizacaoSessao(new(Dispositivo, FabricaIdentidadeTipoAplicacao.Fertil), 1, 1),
            new DispositivoControlado(new(Dispositivo, tipo)));

        var controlandoExemplo = new DispositivoControlando<ParametroTipoAplicacaoFertil>
        {
            Identidade = new(Dispositivo, tipo),
            Parametros = new()
            {
                VelocidadeSimulada = 10, QuantidadeDeGirosNoTesteMotor = 20, RpmCalibracao = 60, CapacidadeDoTanqueP1 = 1000,
                CalibracaoProdutoUm = 0.2f, CalibracaoProdutoDois = 0.2f, RpmLimiteMaximoP1 = 150, RpmLimiteMaximoP2 = 150, Dose1 = 120, Dose2 = 80,
            },
            ComponenteTeorico1 = new() { Identidade = new(99), IdentidadeComponente = new(new IdentidadeMicrocontrolador(9), 1) },
        };
        for (var s = 1; s <= 3; s++)
        {
            var motor1 = new IdentidadeComponente(new IdentidadeMicrocontrolador(s), 1);
            var motor2 = new IdentidadeComponente(new IdentidadeMicrocontrolador(s), 2);
            foreach (var motor in new[] { motor1, motor2 })
            {
                Motores.Add(new MotorSimulado
                {
                    Identidade = motor, Posicional = tipoControlador != 1, RpmMaximo = 150,
                    Configuracao = new() { Proporcional = 1.2f, Integral = 0.3f, Derivativa = 0.05f, PulsosPorVolta = 400, PotenciaInicial = new Percent(20) },
                    ConfiguracaoPosicional = new() { RpmSetPointMax = 150, RpmSetPointMin = 5, PulsosPorVolta = 400, Aceleracao = 50 },
                });
            }

            var secao = new SecaoDispositivoControlando<ParametroTipoAplicacaoFertil>
            {
                Largura = new Metre(1.5),
                Parametros = new() { CalibracaoProdutoUm = 0.2f, CalibracaoProdutoDois = 0.2f, RpmLimiteMaximoP1 = 150, RpmLimiteMaximoP2 = 150 },
                ComponenteTeorico0 = new() { Identidade = new(s * 10), IdentidadeComponente = motor1 },
                ComponenteTeorico1 = new() { Identidade = new(s * 10 + 1), IdentidadeComponente = motor2 },
                ComponenteTeorico2 = new() { Identidade = new(s * 10 + 2) },
            };
            controlandoExemplo.Secoes.Add(secao);
            foreach (var slot in new[] { secao.ComponenteTeorico0, secao.ComponenteTeorico1, secao.ComponenteTeorico2 })
            {
                GuardarTeorico(slot.Identidade, new() { RpmSetPointMax = 150, RpmSetPointMin = 5, PulsosPorVolta = 400, Aceleracao = 50 });
            }

            Secoes.Add(new ConfiguracaoSecao { Nome = $"Secao {s}", Largura = new Metre(1.5), Status = true });
            SensoresAdubo.Add(new SensorAdubo(new IdentidadeComponente(new IdentidadeMicrocontrolador(8), 4 - s)));
        }

        GuardarDispositivoControlando(controlandoExemplo);
        var aplicandoExemplo = new DispositivoAplicandoFertil { Identidade = new(Dispositivo, FabricaIdentidadeTipoAplicacao.Fertil) };
        aplicandoExemplo.MetasSensor.DoseTeoricaUm = new Meta(100);
        GuardarDispositivoAplicando(aplicandoExemplo);
        SensorProfundidade = new SensorProfundidade(controlandoExemplo.ComponenteTeorico1.IdentidadeComponente!, new(40, 60, 2, 5, 3), new(1.5f, 4.5f));

        var trabalho = new IdentidadeTrabalhoPorAplicacao(new IdentidadeTrabalho(1), FabricaIdentidadeTipoAplicacao.Fertil);
        var planejamento = new InformacaoPlanejamento(6, "talhao1.shp");
        Trabalhos.Add(new TrabalhoPorAplicacao(trabalho, "Talhão 1", planejamento,
            new ColecaoMeta([new(new IdentidadeValor(nameof(MetasSensorFertil.DoseTeoricaUm)), new Meta(120)), new(new IdentidadeValor(nameof(MetasSensorFertil.DoseTeoricaDois)), new Meta(80))])));
        Shapes[planejamento] = new InformacaoShapePoligono([new ShapePoligono([new Position2D(0, 0), new Position2D(100, 0), new Position2D(100, 50), new Position2D(0, 50)])]);
        var secoesSessao = Secoes.Select(s => new SecaoSessaoDeTrabalho(s.Nome, s.Largura)).ToArray();
        SessaoDeTrabalho = new SessaoDeTrabalho(new(1), trabalho, Indicadores(("AreaTrabalhada", 2), ("TempoProdutivo", 5), ("QuantidadeProduto1", 250), ("VelocidadeMaxima", 9)), secoesSessao);
        SessoesDeTrabalho.Add(SessaoDeTrabalho);
        SessoesDeTrabalho.Add(new SessaoDeTrabalho(new(2), trabalho, Indicadores(("AreaTrabalhada", 3.5f), ("TempoProdutivo", 10), ("VelocidadeMaxima", 12)), secoesSessao));
        return this;
    }

    private static ColecaoValorIndicador Indicadores(params (string Nome, float Valor)[] valores) =>
        new(valores.Select(v => new ValorIndicador(new IdentidadeValor(v.Nome), v.Valor)));
}
