/*
 * Runs the fertilizer application controllers (positional, hydraulic and none) on a simulated
 * machine. The tests cover start-up, section switching, command and parameter edits, shutdown on
 * GPS loss, combined indicators, tank and speed display, and loading shapes. Each test resolves
 * the controller from the terminal's services before IniciarControlador, so it holds the instance
 * that is started. It then drives the controller through commands and machine events, and waits
 * with Terminal.Ate for effects that arrive asynchronously.
 */
using Solribex.Maquina.Cadastro.DominioControlador.Mensagens.ModuloBase.Controladores;
using Solribex.Maquina.Cadastro.DominioControlador.Mensagens.ModuloFertil.Indicadores;
using Solribex.Maquina.Cadastro.DominioControlador.Mensagens.ModuloFertil.TiposAplicacao;
using Solribex.Maquina.Controladores.Mensagens.Controladores;
using Solribex.Maquina.Controladores.ModeloAplicacao.Fertil.ModeloAplicacaoControlador;
using Solribex.Maquina.Mensagens.ModuloCapacidade.TrabalhosPorAplicacao.Dados;
using Solribex.Maquina.Mensagens.ModuloControlador.Alarmes.Dados;
using Solribex.Maquina.Simulacao;
using Solribex.Mathematics.Model.Dimensions.Length;
using Solribex.Presentation.View;

namespace Fertil.Tests;

public class ControladorTests
{
    /// <summary>
    /// This seed adds sections 4 and 5, giving five sections, and sets Dose1 to 100 on device 2
    /// before the controller starts.
    /// </summary>
    private static void CincoSecoes(MaquinaSimulada maquina)
    {
        for (var s = 4; s <= 5; s++) maquina.Secoes.Add(new ConfiguracaoSecao { Nome = $"Secao {s}", Largura = new Metre(1.5), Status = true });
        var dispositivo = maquina.LerDispositivoControlando(2)!;
        dispositivo.Parametros.Dose1 = 100;
        // The edited device is stored back, so the controller reads Dose1 as 100 when it starts.
        maquina.GuardarDispositivoControlando(dispositivo);
    }

    [Fact]
    public async Task PosicionalStartsTogglesKeepsSectionsContiguousSendsCommandsAndStopsOnGpsLoss()
    {
        using var terminal = Terminal.Novo(semente: CincoSecoes);
        var controlador = terminal.Obter<ModeloAplicacaoControladorFertilMotorPosicional>();
        await terminal.IniciarControlador();
        Assert.Equal(4.5f, controlador.LarguraImplemento);
        // Start-up rewrites Dose1 from 100 to 120 asynchronously, so the test waits for it.
        await Terminal.Ate(() => terminal.Maquina.LerDispositivoControlando(2)!.Parametros.Dose1 == 120);
        Assert.Equal(80, controlador.Dose2);

        await Terminal.Executar(controlador.ComandoAlterarStatus);
        Assert.True(controlador.Controlador!.StatusControlador.Status);
        var secoes = controlador.StatusDasSessoes;
        // Positional sections stay contiguous. Middle section 3 cannot be switched off, sections 5
        // and then 4 can go off from the end, and section 5 cannot come back on while section 4 is
        // off.
        Assert.False(await controlador.AlterarStatusSecaoManual(secoes[2]));
        Assert.True(await controlador.AlterarStatusSecaoManual(secoes[4]));
        Assert.True(await controlador.AlterarStatusSecaoManual(secoes[3]));
        Assert.False(await controlador.AlterarStatusSecaoManual(secoes[4]));
        Assert.Equal([true, true, true, false, false], terminal.Maquina.Secoes.Select(s => s.Status));

        controlador.ComandoEditavel.Dose1 = 130;
        await Terminal.Executar(controlador.ComandoAlterarComando);
        Assert.Equal(130, controlador.ComandoAtual.Dose1);
        // Applying the edited command puts a separate instance in force.
        Assert.NotSame(controlador.ComandoEditavel, controlador.ComandoAtual);

        var alarmes = 0;
        controlador.ShowPopupAlarme += _ => alarmes++;
        controlador.ShowPopupAlarmeResumido += _ => alarmes++;
        // A published GPS-loss alarm on its own raises no popup and leaves the machine on.
        await terminal.Maquina.PublicarAlarme(AlarmeFertilEnum.PerdaSinalGps, new(5));
        Assert.Equal((0, true), (alarmes, terminal.Maquina.Ligado));
        // An actual signal loss shuts the machine down and raises both the full and the summarized
        // popup, which is why the count reaches 2.
        await terminal.Maquina.PerderSinalGps();
        await Terminal.Ate(() => !terminal.Maquina.Ligado);
        Assert.Equal(2, alarmes);
    }

    [Fact]
    public async Task HidraulicoLetsAnySectionToggleAndStopsOnGpsLoss()
    {
        using var terminal = Terminal.Novo(tipo: 1);
        var controlador = terminal.Obter<ModeloAplicacaoControladorFertilMotorHidraulico>();
        await terminal.IniciarControlador();
        Assert.Equal(4.5f, controlador.LarguraImplemento);
        await Terminal.Executar(controlador.ComandoAlterarStatus);
        // The hydraulic controller lets middle section 2 go off, which the positional controller
        // refuses.
        await Terminal.Executar(controlador.ComandoAlterarStatusSecao, controlador.StatusDasSessoes[1]);
        Assert.Equal([true, false, true], terminal.Maquina.Secoes.Select(s => s.Status));

        var alarmes = 0;
        controlador.ShowPopupAlarme += _ => alarmes++;
        await terminal.Maquina.PerderSinalGps();
        await Terminal.Ate(() => !terminal.Maquina.Ligado);
        // Only the full popup handler is attached here, so the single alarm counts once.
        Assert.Equal(1, alarmes);
    }

    [Fact]
    public async Task NenhumStartsNothingButGuidanceLineWarningsComeBack()
    {
        using var terminal = Terminal.Novo(tipo: 0);
        var controlador = terminal.Obter<ModeloAplicacaoControladorFertilNenhum>();
        await terminal.IniciarControlador();
        // The none type starts no controller, yet guidance-line commands still reach the machine
        // and bring back warnings.
        Assert.Null(controlador.Controlador);
        await Terminal.Executar(controlador.ComandoCancelarLinha);
        Assert.Equal("Aviso: CancelarLinha: SemLinhaGuia", terminal.MessageDialog.Mensagens[^1]);
        await Terminal.Executar(controlador.ComandoAlterarLinha);
        Assert.Equal(EstadoLinhaGuia.Gravando, terminal.Maquina.LinhaGuia);
    }

    [Fact]
    public async Task SharedWorkCombinesIndicatorsShowsTankAndSpeedSavesParametersAndMetasAndLoadsShapes()
    {
        using var terminal = Terminal.Novo(semente: maquina =>
        {
            for (var i = 0; i < maquina.SessoesDeTrabalho.Count; i++)
            {
                var sessao = maquina.SessoesDeTrabalho[i];
                // Each session gets a minimum-speed indicator of 4 minus its index, and the
                // combined value asserted below is 3.
                maquina.SessoesDeTrabalho[i] = sessao with { ColecaoValorIndicador = new(sessao.ColecaoValorIndicador.ListaIndicadores.Append(new(FabricaIdentidadeIndicadorFertil.VelocidadeMinima, 4 - i))) };
            }
            // The list holds replaced records, so the current session is pointed at the rewritten
            // first entry.
            maquina.SessaoDeTrabalho = maquina.SessoesDeTrabalho[0];
        });
        var controlador = terminal.Obter<ModeloAplicacaoControladorFertilMotorPosicional>();
        await terminal.IniciarControlador();
        // The test waits for the combined indicators to arrive before it checks the other totals.
        await Terminal.Ate(() => controlador.IndicadoresParaTela.AreaTrabalhada == 5.5f);
        Assert.Equal((15f, 12f, 3f), (controlador.IndicadoresParaTela.TempoProdutivo, controlador.IndicadoresParaTela.VelocidadeMaxima, controlador.IndicadoresParaTela.VelocidadeMinima));
        Assert.Equal(25, controlador.PorcentagemTanque1);
        // Filling with 1200 takes tank 1 from 25 % to full and reports no warning.
        Assert.Equal(AvisosControlador.Nenhum, await controlador.AbastecerTanque(1200));
        Assert.Equal(100, controlador.PorcentagemTanque1);

        // The displayed speed drops the fraction, so 12.9 shows as 12. Floor lines update at that
        // speed.
        await terminal.Maquina.AlterarVelocidade(12.9);
        Assert.Equal((12f, true), (controlador.Velocidade, controlador.UpdateFloorLines));
        // At 0.5 the speed shows as 0 and floor lines stop updating.
        await terminal.Maquina.AlterarVelocidade(0.5);
        Assert.Equal((0f, false), (controlador.Velocidade, controlador.UpdateFloorLines));

        var anterior = controlador.Controlador;
        controlador.ParametrosEditavel.CapacidadeDoTanqueP1 = 900;
        // Saving the fertilizer parameters stores them on device 2 and replaces the controller
        // with a new instance that carries 900.
        await Terminal.Executar(controlador.ComandoAlteraParametroFertil);
        Assert.Equal(900, terminal.Maquina.LerDispositivoControlando(2)!.Parametros.CapacidadeDoTanqueP1);
        Assert.NotSame(anterior, controlador.Controlador);
        Assert.Equal(900, controlador.Controlador!.ConfiguracaoControlador.ObterParametro<ParametroTipoAplicacaoFertil>().CapacidadeDoTanqueP1);
        // The targets are then pushed to the applying device as well.
        await Terminal.Executar(controlador.ComandoAlteraMetas);
        Assert.Equal(900, terminal.Maquina.LerDispositivoAplicando()!.Parametros.CapacidadeDoTanqueP1);

        // The first load gives one shape with one polygon.
        await Terminal.Executar(controlador.ComandoCarregarShape);
        Assert.Single(Assert.Single(controlador.InformacaoShapePoligono).Poligonos);
        // After the first work's planning information is replaced, loading again still gives a
        // single shape.
        terminal.Maquina.Trabalhos[0] = terminal.Maquina.Trabalhos[0] with { InformacaoPlanejamento = new InformacaoPlanejamento(5) };
        await Terminal.Executar(controlador.ComandoCarregarShape);
        Assert.Single(controlador.InformacaoShapePoligono);
    }
}
