/*
 * Exercises the fertilizer test screens against simulated motors: calibration by weighing, maximum
 * RPM, volume, simulated speed and the calibration table. Motor locates a simulated motor by
 * microcontroller number, which is the section, and component number, which is the product, so
 * assertions can read its live RPM. Each test starts a run through a command and polls with
 * Terminal.Ate while the simulation turns the motors. It then checks saved device parameters,
 * motor configuration or dialog messages.
 */
using Solribex.Maquina.Controladores.ModeloAplicacao.Fertil;
using Solribex.Maquina.Controladores.ModeloAplicacao.Fertil.Resources;
using Solribex.Maquina.Mensagens.ModuloControlador.TiposAplicacao.Dados;
using Solribex.Maquina.Mensagens.ModuloControlador.TiposControlador.Dados;
using Solribex.Maquina.Mensagens.ModuloEmbarcado.Componentes.Dados;
using Solribex.Maquina.Mensagens.ModuloEmbarcado.Microcontroladores.Dados;
using Solribex.Maquina.Simulacao;
using Solribex.Presentation.View;

namespace Fertil.Tests;

public class TesteTelasTests
{
    /// <summary>
    /// The product defaults to 1, the first component on each section's microcontroller.
    /// </summary>
    private static MotorSimulado Motor(Solribex.Terminal.TerminalSimulado terminal, int secao, int produto = 1) =>
        terminal.Maquina.Motor(new IdentidadeComponente(new IdentidadeMicrocontrolador(secao), produto));

    [Theory]
    [InlineData(1)]
    [InlineData(2)]
    public async Task TesteCalibracaoCountsTurnsRecordsWeighingsAndSavesCalibrationPerSection(byte tipo)
    {
        // The test runs for both tipo 1 and tipo 2, and reads back the device keyed by the same
        // number.
        using var terminal = Terminal.Novo(tipo);
        var tela = await terminal.Abrir<ModeloApresentacaoTesteCalibracao>();
        // The defaults come from the device: calibration RPM 60, 20 turns and the first motor
        // selected.
        Assert.Equal((60, 20f, "Motor 1"), (tela.RpmCalibracao, tela.QuantidadeDeGirosNoTesteMotor, tela.MotorSelecionado));
        await Terminal.Executar(tela.ComandoIniciarTesteFertilPeso);
        // The run starts and drives motor 1 at the calibration RPM. It ends by itself once the
        // configured 20 turns are reached.
        await Terminal.Ate(() => tela.TesteInicializado);
        Assert.Equal(60, Motor(terminal, 1).Rpm);
        await Terminal.Ate(() => !tela.TesteInicializado);
        Assert.Equal(20u, tela.GiroAtualDoMotor);

        // A weighing of zero is rejected with a message and is not counted.
        tela.PesoColetado = 0;
        await Terminal.Executar(tela.ComandoNovoTeste);
        Assert.Equal(StringsFertil.OPesoColetadoEZero, terminal.MessageDialog.Mensagens[^1]);
        tela.PesoColetado = 4;
        await Terminal.Executar(tela.ComandoNovoTeste);
        tela.PesoColetado = 6;
        await Terminal.Executar(tela.ComandoNovoTeste);
        // The two weighings average (4 + 6) / 2 = 5.
        Assert.Equal((5f, 2), (tela.MediaColetada, tela.TesteNumero));
        await Terminal.Executar(tela.ComandoSalvarNovaCalibracao);
        var salvo = terminal.Maquina.LerDispositivoControlando(tipo)!;
        // Section calibration is the mean weight over the turns, 5 / 20 = 0.25, for section 1.
        Assert.Equal(0.25f, salvo.Secoes[0].Parametros.CalibracaoProdutoUm);
        // The device-level value is expected to be 0.65 / 3 to four decimals, so it combines the
        // sections rather than copying section 1.
        Assert.Equal(0.65f / 3, salvo.Parametros.CalibracaoProdutoUm!.Value, 4);

        // Zeroing clears the weighings and the test count.
        await Terminal.Executar(tela.ComandoZerarTeste);
        Assert.Equal((0f, 0), (tela.MediaColetada, tela.TesteNumero));

        // A device with a single section and the same product name in P1 and P2 still saves
        // section 1's calibration.
        using var umaSecao = Terminal.Novo(tipo, m =>
        {
            var dispositivo = m.LerDispositivoControlando(tipo)!;
            dispositivo.Secoes.RemoveRange(1, 2);
            dispositivo.Parametros.NomeProdutoP1 = dispositivo.Parametros.NomeProdutoP2 = "Ureia-46";
            m.GuardarDispositivoControlando(dispositivo);
        });
        var telaUmaSecao = await umaSecao.Abrir<ModeloApresentacaoTesteCalibracao>();
        await Terminal.Executar(telaUmaSecao.ComandoIniciarTesteFertilPeso);
        // This waits on the turn counter rather than TesteInicializado. The single weighing of 5
        // then gives 5 / 20 = 0.25.
        await Terminal.Ate(() => telaUmaSecao.GiroAtualDoMotor == 20);
        telaUmaSecao.PesoColetado = 5;
        await Terminal.Executar(telaUmaSecao.ComandoSalvarNovaCalibracao);
        Assert.Equal(0.25f, umaSecao.Maquina.LerDispositivoControlando(tipo)!.Secoes[0].Parametros.CalibracaoProdutoUm);

        using var semSecoes = Terminal.Novo(tipo, m =>
        {
            var dispositivo = m.LerDispositivoControlando(tipo)!;
            dispositivo.Secoes.Clear();
            m.GuardarDispositivoControlando(dispositivo);
        });
        await semSecoes.Abrir<ModeloApresentacaoTesteCalibracao>();
        // A device with no sections reports that it has no motors as soon as the screen opens.
        Assert.Equal(StringsFertil.DispositivoControlandoNaoTemMotores, semSecoes.MessageDialog.Mensagens[^1]);
    }

    [Fact]
    public async Task TesteCalibracaoRefusesANonFertilizerType()
    {
        using var terminal = Terminal.Novo();
        // A non-fertilizer application type is refused and the screen closes, so no page is
        // current.
        var tela = await terminal.Abrir<ModeloApresentacaoTesteCalibracao>(new IdentidadeTipoControlador(new IdentidadeTipoAplicacao(7), 2));
        Assert.Equal(StringsFertil.TipoDeControladorInvalidoParaTesteDeCalibracao, terminal.MessageDialog.Mensagens[^1]);
        await Terminal.Ate(() => terminal.NavigationController.Atual is null);
    }

    [Fact]
    public async Task TesteRpmMaximoKeepsEachMotorsMaximumAndSavesLimitsAndSetPoints()
    {
        using var terminal = Terminal.Novo(semente: m =>
        {
            // The seed gives sections 1 to 3 maximum RPMs of 140, 130 and 120.
            for (var s = 1; s <= 3; s++) m.Motor(new IdentidadeComponente(new IdentidadeMicrocontrolador(s), 1)).RpmMaximo = 150 - 10 * s;
            var dispositivo = m.LerDispositivoControlando(2)!;
            dispositivo.Parametros.NomeProdutoP3 = "Produto 2";
            // Section 1's P3 limit is seeded at 200 to show that saving the P1 limits leaves it
            // unchanged.
            dispositivo.Secoes[0].Parametros.RpmLimiteMaximoP3 = 200;
            m.GuardarDispositivoControlando(dispositivo);
        });
        var tela = await terminal.Abrir<ModeloApresentacaoTesteRpmMaximo>();
        Assert.Equal("Todos", tela.MotorSelecionado);
        await Terminal.Executar(tela.ComandoIniciarTesteFertilTestRpm);
        await Terminal.Ate(() => Motor(terminal, 3).Rpm == 120);
        await Terminal.Ate(() => tela.IsSaveEnabled, 15);
        await Terminal.Ate(() => Motor(terminal, 1).Rpm == 0 && tela.RpmAtual == 0);
        Assert.Equal(140, tela.RpmMaximo);

        await Terminal.Executar(tela.ComandoSalvar);
        var salvo = terminal.Maquina.LerDispositivoControlando(2)!;
        // Each section stores its own maximum as its P1 limit, and the device-level P1 limit is
        // the largest one, 140. The motor's positional set point maximum is updated too, for
        // example 130 on section 2.
        Assert.Equal([140f, 130f, 120f], salvo.Secoes.Select(s => s.Parametros.RpmLimiteMaximoP1!.Value));
        Assert.Equal((140f, 200f), (salvo.Parametros.RpmLimiteMaximoP1!.Value, salvo.Secoes[0].Parametros.RpmLimiteMaximoP3!.Value));
        Assert.Equal(130, Motor(terminal, 2).ConfiguracaoPosicional.RpmSetPointMax);
        Assert.StartsWith(StringsFertil.Sucesso + ": " + StringsFertil.ConfiguracoesSalvas, terminal.MessageDialog.Mensagens[^1]);

        // Starting again while a finished run can still be saved begins a new run and disables
        // saving.
        await Terminal.Executar(tela.ComandoIniciarTesteFertilTestRpm);
        await Terminal.Ate(() => tela.IsSaveEnabled, 15);
        await Terminal.Executar(tela.ComandoIniciarTesteFertilTestRpm);
        Assert.False(tela.IsSaveEnabled);
        await Terminal.Ate(() => tela.TesteInicializado);
        // Leaving with Voltar stops every motor.
        await Terminal.Executar(tela.ComandoVoltar);
        await Terminal.Ate(() => terminal.Maquina.Motores.All(m => m.Rpm == 0));
    }

    [Fact]
    public async Task TesteVolumeRunsTheMotorForTheTurnsOfTheDesiredWeight()
    {
        using var terminal = Terminal.Novo(semente: m =>
        {
            var dispositivo = m.LerDispositivoControlando(2)!;
            dispositivo.Parametros.RpmCalibracao = 100;
            dispositivo.Parametros.NomeProdutoP3 = "Produto 2";
            dispositivo.Secoes[1].Parametros.CalibracaoProdutoUm = null;
            m.GuardarDispositivoControlando(dispositivo);
        });
        var tela = await terminal.Abrir<ModeloApresentacaoTesteVolume>();
        await Terminal.Executar(tela.ComandoIniciarTesteFertilPeso);
        // With no desired weight the start is refused and the motor stays at 0.
        Assert.Contains(StringsFertil.Erro + ": " + StringsFertil.FavorDefinirPesoDesejado, terminal.MessageDialog.Mensagens);
        Assert.Equal(0, Motor(terminal, 1).Rpm);
        tela.PesoDesejado = 0.1f;
        // A desired weight of 0.1 does not start the motor either.
        await Terminal.Executar(tela.ComandoIniciarTesteFertilPeso);
        Assert.Equal(0, Motor(terminal, 1).Rpm);

        var finalizado = false;
        tela.ShowPopUpTesteFinalizado = new SynchronizedCommand(() => finalizado = true);
        // The turns for 10 are 50, which implies a calibration of 0.2 on motor 1. The time is the
        // turns over the RPM in minutes, 50 / 50 × 60 = 60 s.
        tela.PesoDesejado = 10;
        tela.RpmTest = 50;
        Assert.Equal((50f, 60f), (tela.QuantidadeDeGirosParaPesoDesejado, tela.TempoCalibracaoSeconds));
        // Doubling the RPM to 100 halves the time to 30 s and leaves the turns unchanged.
        tela.RpmTest = 100;
        Assert.Equal((50f, 30f), (tela.QuantidadeDeGirosParaPesoDesejado, tela.TempoCalibracaoSeconds));
        await Terminal.Executar(tela.ComandoIniciarTesteFertilPeso);
        Assert.Equal(100, Motor(terminal, 1).Rpm);
        // The run stops after exactly 50 turns and signals completion through the replaced popup
        // command.
        await Terminal.Ate(() => finalizado);
        Assert.Equal((50u, false), (tela.GiroAtualDoMotor, tela.TesteInicializado));

        // The seed cleared section 2's calibration, so starting motor 2 fails with an unknown
        // error and that motor stays at 0.
        tela.MotorSelecionado = "Motor 2";
        await Terminal.Executar(tela.ComandoIniciarTesteFertilPeso);
        Assert.Equal(0, Motor(terminal, 2).Rpm);
        Assert.Equal($"{StringsFertil.Erro}: {StringsFertil.ErroAlterandoComandoMotorDoisPontos} ErroDesconhecido", terminal.MessageDialog.Mensagens[^1]);
    }

    [Fact]
    public async Task VelocidadeSimuladaDrivesEachSectionsMotorFromDoseSpeedWidthAndCalibration()
    {
        using var terminal = Terminal.Novo(semente: m =>
        {
            var dispositivo = m.LerDispositivoControlando(2)!;
            // Section 3's P1 RPM is capped at 10.
            dispositivo.Secoes[2].Parametros.RpmLimiteMaximoP1 = 10;
            m.GuardarDispositivoControlando(dispositivo);
        });
        var tela = await terminal.Abrir<ModeloApresentacaoVelocidadeSimulada>();
        await Terminal.Executar(tela.ComandoMudarStatus);
        // Starting runs each section's motor from dose, speed, width and calibration. Product 1
        // runs at 15 rpm on sections 1 and 2 and at 8.9 on section 3, and product 2 runs at 10 on
        // every section.
        Assert.Equal([15f, 15f, 8.9f], Enumerable.Range(1, 3).Select(s => MathF.Round(Motor(terminal, s).Rpm, 2)));
        Assert.Equal([10f, 10f, 10f], Enumerable.Range(1, 3).Select(s => MathF.Round(Motor(terminal, s, 2).Rpm, 2)));
        // Once product 1 passes 12.9 rpm, the real dose and the dose error are computed from the
        // live RPM.
        await Terminal.Ate(() => tela.Produto1.RpmAtual > 12.9f);
        Assert.Equal(103.7, tela.Produto1.DoseReal, 0.1);
        Assert.Equal(13.6, tela.Produto1.ErroDaDose, 0.1);

        await Terminal.Executar(tela.ComandoVelocidadeSimulada, "+1");
        // Raising the speed one step from 10 to 11 scales the RPM in proportion: 15 × 11 / 10 =
        // 16.5.
        Assert.Equal((11f, 16.5f), (tela.VelocidadeSimulada, MathF.Round(Motor(terminal, 1).Rpm, 2)));
        tela.DoseTeoricaProduto1 = 60;
        Assert.True(tela.IsDefinirEnabled1);
        await Terminal.Executar(tela.ComandoDose, tela.Produto1);
        // Applying a theoretical dose of 60 halves motor 1 from 16.5 to 8.25.
        Assert.Equal(8.25f, MathF.Round(Motor(terminal, 1).Rpm, 2));

        // Stopping sets every motor to 0, and the table command then navigates to the calibration
        // table.
        await Terminal.Executar(tela.ComandoMudarStatus);
        Assert.All(terminal.Maquina.Motores, m => Assert.Equal(0, m.Rpm));
        await Terminal.Executar(tela.OpenTabelaCalibracaoCommand);
        Assert.IsType<ModeloApresentacaoTabelaCalibracao>(terminal.NavigationController.Atual);

        using var semSecoes = Terminal.Novo(semente: m =>
        {
            var dispositivo = m.LerDispositivoControlando(2)!;
            dispositivo.Secoes.Clear();
            m.GuardarDispositivoControlando(dispositivo);
        });
        // Without sections, the screen reports that there are no motors. The table command then
        // does nothing, so this screen stays current.
        var telaSemSecoes = await semSecoes.Abrir<ModeloApresentacaoVelocidadeSimulada>();
        Assert.Equal(StringsFertil.DispositivoControlandoNaoTemMotores, semSecoes.MessageDialog.Mensagens[^1]);
        await Terminal.Executar(telaSemSecoes.OpenTabelaCalibracaoCommand);
        Assert.Same(telaSemSecoes, semSecoes.NavigationController.Atual);
    }

    [Fact]
    public async Task TabelaCalibracaoBuildsSevenRowsAndFollowsWeightProductAndMotor()
    {
        using var terminal = Terminal.Novo(semente: m =>
        {
            var dispositivo = m.LerDispositivoControlando(2)!;
            dispositivo.Secoes[1].Parametros.RpmLimiteMaximoP2 = 140;
            // Section 2 gets a P2 limit of 140 and a width of 2 m, so changing the product and
            // motor selection shows up in the rows.
            dispositivo.Secoes[1].Largura = new(2);
            m.GuardarDispositivoControlando(dispositivo);
        });
        var tela = await terminal.Abrir<ModeloApresentacaoTabelaCalibracao>();
        // The table has seven rows, at speeds 7 to 13.
        Assert.Equal([7f, 8, 9, 10, 11, 12, 13], tela.TabelaView.Select(l => l.Velocidade));
        Assert.Equal(4f, tela.PesoCalibracao);
        tela.PesoCalibracao = 5;
        // Each row's calibration matches the weight over 20 turns, 5 / 20 = 0.25.
        Assert.All(tela.TabelaView, l => Assert.Equal(0.25f, l.Calibracao));
        tela.Velocidade = 12;
        // Calibration stays at 0.25 when the speed is changed.
        Assert.All(tela.TabelaView, l => Assert.Equal(0.25f, l.Calibracao));
        tela.RpmMinimo = 10;
        // Calibration also stays at 0.25 when the minimum RPM changes, and each row takes the new
        // minimum.
        Assert.All(tela.TabelaView, l => Assert.Equal((0.25f, 10f), (l.Calibracao, l.MinimaRpm)));

        tela.ProdutoSelecionado = "Produto 2";
        tela.MotorSelecionado = "Motor 2";
        Assert.Equal((140f, 2f), (tela.RpmMaximo, tela.Largura));
        Assert.All(tela.TabelaView, l => Assert.Equal((140f, 2f), (l.MaximoRpm, l.Largura)));
        tela.ProdutoSelecionado = "Produto 1";
        tela.MotorSelecionado = "Motor 1";
        // Going back to motor 1 restores its 1.5 m width in every row.
        Assert.All(tela.TabelaView, l => Assert.Equal(1.5f, l.Largura));
    }
}
