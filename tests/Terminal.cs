using Solribex.Maquina.Controladores.ModeloAplicacao.Fertil.DependencyInversion;
using Solribex.Maquina.Controladores.ModeloAplicacao.Fertil.ModeloAplicacaoControlador;
using Solribex.Maquina.Simulacao;
using Solribex.Presentation.View;
using Solribex.Terminal;

namespace Fertil.Tests;

/// <summary>Starts the module on the stand-in terminal over the example machine, as the example does.</summary>
public static class Terminal
{
    public static TerminalSimulado Novo(byte tipo = 2, Action<MaquinaSimulada>? semente = null)
    {
        var maquina = new MaquinaSimulada { FatorTempo = 20, PeriodoStatusMs = 20 }.SemearExemplo(tipo);
        semente?.Invoke(maquina);
        Type controlador = tipo switch
        {
            0 => typeof(ModeloAplicacaoControladorFertilNenhum),
            1 => typeof(ModeloAplicacaoControladorFertilMotorHidraulico),
            _ => typeof(ModeloAplicacaoControladorFertilMotorPosicional),
        };
        return new TerminalSimulado(new ControladorModeloAplicacaoFertilRegistration(), maquina, typeof(ModeloAplicacaoControladorFertil), controlador);
    }

    /// <summary>Runs a bound command and waits for it, as a view's button does.</summary>
    public static Task Executar(System.Windows.Input.ICommand comando, object? argumento = null) => ((SynchronizedCommand)comando).ExecuteAsync(argumento);

    /// <summary>Waits until the condition holds (at most the given seconds).</summary>
    public static async Task Ate(Func<bool> condicao, int segundos = 10)
    {
        for (var fim = DateTime.UtcNow.AddSeconds(segundos); !condicao() && DateTime.UtcNow < fim;) await Task.Delay(20);
        Assert.True(condicao());
    }
}
