/*
 * Drives the fertilizer configuration screens against a simulated terminal and checks what each
 * one writes back to the simulated machine. Every test builds a Terminal, optionally seeding the
 * machine, opens a screen through it, sets properties and runs a command with Terminal.Executar.
 * It then reads the stored device, motor or sensor state, or the last dialog message. Terminal.Ate
 * polls until a condition holds, for effects that arrive asynchronously. The device read back is
 * keyed by the same number as tipo, and by 2 when tipo is not passed.
 */
using Solribex.Maquina.Controladores.ModeloAplicacao.Fertil;
using Solribex.Maquina.Controladores.ModeloAplicacao.Fertil.ModeloAplicacaoControlador;
using Solribex.Maquina.Mensagens.ModuloControlador.TiposAplicacao.Dados;
using Solribex.Maquina.Mensagens.ModuloControlador.TiposControlador.Dados;
using Solribex.Maquina.Mensagens.ModuloEmbarcado.Componentes.Dados;
using Solribex.Maquina.Mensagens.ModuloEmbarcado.Microcontroladores.Dados;
using Solribex.Mathematics.Model.Dimensions.Mass;
using Solribex.Presentation.View;

namespace Fertil.Tests;

public class ConfiguracaoTests
{
    [Fact]
    public async Task TelaTesteSavesWeightPerTurnAsCalibration()
    {
        using var terminal = Terminal.Novo();
        await terminal.IniciarControlador();
        var tela = await terminal.Abrir<ModeloApresentacaoTelaTeste>();
        tela.TestePesoQuantidadeDeVoltas = 5;
        tela.TestePesoCalibracaoProdutoUm = 12.5f;
        // Calibration is the weighed amount divided by the turns, so 12.5 / 5 stores 2.5 in
        // CalibracaoProdutoUm.
        await Terminal.Executar(tela.BtnSalvarDispositivoControlando);
        Assert.Equal(2.5f, terminal.Maquina.LerDispositivoControlando(2)!.Parametros.CalibracaoProdutoUm);
        Assert.StartsWith("CalibracaoProdutoUm Adicionada", terminal.MessageDialog.Mensagens[^1]);

        tela.TestePesoQuantidadeDeVoltas = 10;
        await Terminal.Executar(tela.BtnSalvarDispositivoControlando);
        // Doubling the turns halves the result, so 12.5 / 10 gives 1.25.
        Assert.Equal(1.25f, terminal.Maquina.LerDispositivoControlando(2)!.Parametros.CalibracaoProdutoUm);
        tela.TestePesoQuantidadeDeVoltas = 0;
        // With zero turns the save stores nothing new, and the earlier 1.25 stays.
        await Terminal.Executar(tela.BtnSalvarDispositivoControlando);
        Assert.Equal(1.25f, terminal.Maquina.LerDispositivoControlando(2)!.Parametros.CalibracaoProdutoUm);
    }

    [Fact]
    public async Task ConfiguracaoFertilEditsTankCapacityThroughTheControllerInUse()
    {
        using var terminal = Terminal.Novo(tipo: 1);
        await terminal.IniciarControlador();
        var tela = await terminal.Abrir<ModeloApresentacaoConfiguracaoFertil<ModeloAplicacaoControladorFertil>>();
        // InicializarParametros loads the tank capacity of the controller in use, which starts at
        // 1000 on the simulated machine.
        tela.InicializarParametros();
        Assert.Equal(1000f, tela.CapacidadeDoTanque.Value);
        tela.CapacidadeDoTanque = new Kilogram(800);
        await Terminal.Executar(tela.Confirmar!);
        // The new capacity reaches device 1 asynchronously, hence the poll. Confirming also closes
        // the screen, so no page is current.
        await Terminal.Ate(() => terminal.Maquina.LerDispositivoControlando(1)!.Parametros.CapacidadeDoTanqueP1 == 800);
        Assert.Null(terminal.NavigationController.Atual);
    }

    [Fact]
    public async Task ConfiguracaoControladorLoadsSavesAndReportsAMissingSession()
    {
        using var terminal = Terminal.Novo();
        var tela = await terminal.Abrir<ModeloApresentacaoConfiguracaoControlador>();
        // These values are loaded from the session of the default device.
        Assert.Equal((10f, 20, 60f, 3, 4.5f), (tela.VelocidadeSimulada, tela.QuantidadeDeGirosNoTesteMotor, tela.RpmCalibracao, tela.QuantidadeSessao, tela.LarguraDoTrabalho));
        Assert.False(tela.IsSalvarEnabled);
        Assert.True(tela.IsSalvarEnabled);
        // A calibration RPM of zero disables saving.
        tela.RpmCalibracao = 0;
        Assert.False(tela.IsSalvarEnabled);

        tela.RpmCalibracao = 45;
        tela.VelocidadeSimulada = 7.9f;
        await Terminal.Executar(tela.ComandoSalvar);
        var salvo = terminal.Maquina.LerDispositivoControlando(2)!.Parametros;
        Assert.Equal((7.9f, 45f), (salvo.VelocidadeSimulada, salvo.RpmCalibracao));

        // Opening with a location that has no session reports that in a dialog. Saving from that
        // screen then leaves device 2 at the 7.9 saved before.
        var semSessao = await terminal.Abrir<ModeloApresentacaoConfiguracaoControlador>(terminal.IdentidadeTipoControlador with { Localizacao = 9 });
        Assert.Equal("Não foi encontrado sessão para este dispositivo", terminal.MessageDialog.Mensagens[^1]);
        (semSessao.VelocidadeSimulada, semSessao.QuantidadeDeGirosNoTesteMotor, semSessao.RpmCalibracao) = (5, 4, 30);
        await Terminal.Executar(semSessao.ComandoSalvar);
        Assert.Equal(7.9f, terminal.Maquina.LerDispositivoControlando(2)!.Parametros.VelocidadeSimulada);
    }

    [Fact]
    public async Task ConfiguracaoMotorHidraulicoShowsAndSavesPidPerMotorOrForAll()
    {
        var identidadeMotor2 = new IdentidadeComponente(new IdentidadeMicrocontrolador(2), 1);
        // The seed gives motor 2 (microcontroller 2, component 1) a different proportional gain,
        // so changing the selection shows a different value.
        using var terminal = Terminal.Novo(tipo: 1, semente: m => m.Motor(identidadeMotor2).Configuracao.Proporcional = 3);
        var tela = await terminal.Abrir<ModeloApresentacaoConfiguracaoMotorHidraulico>();
        // The list starts with the all-motors option, followed by one entry per motor.
        Assert.Equal(["Todos", "Motor 1", "Motor 2", "Motor 3"], tela.Motores);
        var salvos = 0;
        // The save popup is replaced with a counter, so the test can count how many saves were
        // confirmed.
        tela.ShowPopupSalvar = new SynchronizedCommand(() => salvos++);
        var motor2 = terminal.Maquina.Motor(identidadeMotor2);
        Assert.Equal(1.2f, tela.Proporcional);
        tela.MotorSelecionado = "Motor 2";
        // FuncaoAlterarMotor reloads the PID fields from the selected motor: 3 for motor 2,
        // against 1.2 for the first motor.
        tela.FuncaoAlterarMotor();
        Assert.Equal(3f, tela.Proporcional);

        tela.Proporcional = 2.5f;
        // When one motor is selected, saving writes only that motor, and motor 1 keeps 1.2.
        await Terminal.Executar(tela.ComandoSalvar);
        Assert.Equal(2.5f, motor2.Configuracao.Proporcional);
        Assert.Equal(1.2f, terminal.Maquina.Motores[0].Configuracao.Proporcional);

        tela.MotorSelecionado = "Todos";
        tela.Integral = 0.9f;
        await Terminal.Executar(tela.ComandoSalvar);
        Assert.Equal(3, terminal.Maquina.Motores.Count(m => m.Configuracao.Integral == 0.9f));
        // Each of the two saves showed the popup once.
        Assert.Equal(2, salvos);

        // A machine without a session reports that when the screen opens, and saving from that
        // screen is still run afterwards.
        using var semSessao = Terminal.Novo(tipo: 1, semente: m => m.Sessao = null);
        var telaSemSessao = await semSessao.Abrir<ModeloApresentacaoConfiguracaoMotorHidraulico>();
        Assert.EndsWith("Sessao do Dispositivo fechada", semSessao.MessageDialog.Mensagens[^1]);
        await Terminal.Executar(telaSemSessao.ComandoSalvar);
    }

    [Fact]
    public async Task ConfiguracaoMotorPosicionalSavesTheoreticalAndElectronicsConfiguration()
    {
        // Theoretical record 11 is seeded with RpmSetPointMax 110, and the screen shows it once
        // Produto 2 is selected.
        using var terminal = Terminal.Novo(semente: m => m.GuardarTeorico(new(11), new() { RpmSetPointMax = 110 }));
        var tela = await terminal.Abrir<ModeloApresentacaoConfiguracaoMotorPosicional>();
        Assert.Equal(["Todas", "Secao 1", "Secao 2", "Secao 3"], tela.NomesSecao);
        tela.ProdutoSelecionado = "Produto 2";
        Assert.Equal(110, tela.ConfiguracaoControladorMotorPosicionalAtual.RpmSetPointMax);
        tela.ProdutoSelecionado = "Produto 1";
        tela.SecaoSelecionada = "Secao 1";
        // Saving stays disabled until the loaded configuration is edited.
        Assert.False(tela.SalvarHabilitado);
        tela.ConfiguracaoControladorMotorPosicionalAtual.RpmSetPointMax = 120;
        Assert.True(tela.SalvarHabilitado);
        // One save writes both the theoretical record, key 10 for Produto 1 and Secao 1, and the
        // positional configuration of the matching motor.
        await Terminal.Executar(tela.ComandoSalvar);
        Assert.Equal(120, terminal.Maquina.LerTeorico(new(10))!.RpmSetPointMax);
        Assert.Equal(120, terminal.Maquina.Motor(new IdentidadeComponente(new IdentidadeMicrocontrolador(1), 1)).ConfiguracaoPosicional.RpmSetPointMax);
        Assert.Equal("Configuração salva com sucesso", terminal.MessageDialog.Mensagens[^1]);
        // An unsaved edit is dropped when the section changes: switching away and back reloads the
        // saved 120.
        tela.ConfiguracaoControladorMotorPosicionalAtual.RpmSetPointMax = 130;
        tela.SecaoSelecionada = "Secao 2";
        tela.SecaoSelecionada = "Secao 1";
        Assert.Equal(120, tela.ConfiguracaoControladorMotorPosicionalAtual.RpmSetPointMax);

        tela.ProdutoSelecionado = "Produto 2";
        tela.SecaoSelecionada = "Secao 2";
        tela.ConfiguracaoControladorMotorPosicionalAtual.Aceleracao = 60;
        await Terminal.Executar(tela.ComandoSalvar);
        Assert.Equal("Configuração salva com sucesso", terminal.MessageDialog.Mensagens[^1]);
        Assert.Equal(60, terminal.Maquina.Motor(new IdentidadeComponente(new IdentidadeMicrocontrolador(2), 2)).ConfiguracaoPosicional.Aceleracao);

        // For Produto 3 the save reports the electronics as disconnected, yet it still stores the
        // value in theoretical record 22.
        tela.ProdutoSelecionado = "Produto 3";
        tela.ConfiguracaoControladorMotorPosicionalAtual.Aceleracao = 70;
        await Terminal.Executar(tela.ComandoSalvar);
        Assert.Equal("Configuração salva com sucesso! Eletronica Desconectada", terminal.MessageDialog.Mensagens[^1]);
        Assert.Equal(70, terminal.Maquina.LerTeorico(new(22))!.Aceleracao);

        tela.ProdutoSelecionado = "Produto 1";
        tela.SecaoSelecionada = "Todas";
        tela.ConfiguracaoControladorMotorPosicionalAtual.PulsosPorVolta = 800;
        await Terminal.Executar(tela.ComandoSalvar);
        Assert.Equal((800f, 400f), (terminal.Maquina.LerTeorico(new(30))!.PulsosPorVolta, terminal.Maquina.LerTeorico(new(31))!.PulsosPorVolta));

        // An application type other than fertilizer is refused with a message, and navigation
        // returns to the earlier screen.
        await terminal.Abrir<ModeloApresentacaoConfiguracaoMotorPosicional>(new IdentidadeTipoControlador(new IdentidadeTipoAplicacao(7), 2));
        Assert.Equal("Tipo de controlador inválido", terminal.MessageDialog.Mensagens[^1]);
        await Terminal.Ate(() => terminal.NavigationController.Atual == tela);
    }

    [Fact]
    public async Task SensorDeProfundidadeLoadsRefreshesAndSaves()
    {
        using var terminal = Terminal.Novo();
        var tela = await terminal.Abrir<ModeloApresentacaoConfiguracaoSensorDeProfundidade>();
        // Distance, height, both angles and the filter are loaded from the simulated sensor.
        Assert.Equal((40f, 60f, 2f, 5f, (byte)3), (tela.DistanciaCm, tela.AlturaCm, tela.TratorDegree, tela.ImplementoDegree, tela.Filtro));
        // Refreshing replaces only the two angles, using the sensor's live readings.
        await Terminal.Executar(tela.ComandoAtualizarAngulos);
        Assert.Equal((1.5f, 4.5f), (tela.TratorDegree, tela.ImplementoDegree));
        tela.AlturaCm = 55;
        await Terminal.Executar(tela.ComandoSalvar);
        // Saving sends the edited height together with the refreshed angles as one configuration.
        Assert.Equal(new(40, 55, 1.5f, 4.5f, 3), terminal.Maquina.SensorProfundidade!.Configuracao);

        // The simulated sensor is set to reject configurations, so the save shows the sensor's
        // error text.
        terminal.Maquina.RecusarConfiguracaoSensor = true;
        await Terminal.Executar(tela.ComandoSalvar);
        Assert.Equal("Erro Sensor Profunidade: ConfiguracaoRecusada", terminal.MessageDialog.Mensagens[^1]);
    }
}
