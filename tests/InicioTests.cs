/*
 * Checks the dependency registrations of the fertilizer module. Controllers and the electronics
 * status service resolve as singletons, and every screen resolves as a new instance on each
 * request. The generic configuration screen receives the controller that matches the terminal's
 * type.
 */
using Solribex.Maquina.Controladores.ModeloAplicacao.Fertil;
using Solribex.Maquina.Controladores.ModeloAplicacao.Fertil.ModeloAplicacaoControlador;
using Solribex.Maquina.Controladores.ModeloAplicacao.Fertil.Utils;
using Solribex.Presentation.View.UseCase;

namespace Fertil.Tests;

public class InicioTests
{
    [Fact]
    public void RegistrationGivesSingletonControllersFreshScreensAndTheControllerInUse()
    {
        using var terminal = Terminal.Novo(tipo: 1);
        Type[] controladores = [typeof(ModeloAplicacaoControladorFertilMotorPosicional), typeof(ModeloAplicacaoControladorFertilMotorHidraulico), typeof(ModeloAplicacaoControladorFertilNenhum), typeof(ServicoStatusEletronicaFertil)];
        // Resolving a singleton twice returns the same object.
        foreach (var tipo in controladores) Assert.Same(terminal.Servicos.GetService(tipo), terminal.Servicos.GetService(tipo));

        Type[] telas =
        [
            typeof(ModeloApresentacaoTelaTeste), typeof(ModeloApresentacaoConfiguracaoMotorHidraulico), typeof(ModeloApresentacaoConfiguracaoMotorPosicional),
            typeof(ModeloApresentacaoConfiguracaoSensorDeProfundidade), typeof(ModeloApresentacaoConfiguracaoFertil<ModeloAplicacaoControladorFertil>),
            typeof(ModeloApresentacaoConfiguracaoControlador), typeof(ModeloApresentacaoTesteCalibracao), typeof(ModeloApresentacaoTesteRpmMaximo),
            typeof(ModeloApresentacaoTabelaCalibracao), typeof(ModeloApresentacaoTesteVolume), typeof(ModeloApresentacaoVelocidadeSimulada),
        ];
        // Resolving a screen twice returns two distinct objects.
        foreach (var tipo in telas) Assert.NotSame(terminal.Servicos.GetService(tipo), terminal.Servicos.GetService(tipo));

        var configuracao = terminal.Obter<ModeloApresentacaoConfiguracaoFertil<ModeloAplicacaoControladorFertil>>();
        // With tipo 1, the base ModeloAplicacaoControladorFertil is supplied by the hydraulic
        // controller singleton.
        Assert.Same(terminal.Obter<ModeloAplicacaoControladorFertilMotorHidraulico>(), configuracao.ModeloAplicacaoControladorFertil);
    }
}
