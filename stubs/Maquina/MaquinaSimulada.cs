// Stand-in for the machine's electronics and stored records: a plain in-memory machine. It answers
// on the Bus every request the module sends, from its own state, which the host seeds. Saving a
// record stores a copy and publishes its changed event; a motor command with rpm > 0 starts a
// simulated motor that publishes its status until it has made the commanded turns or gets rpm 0.
using System.Collections.Concurrent;
using Solribex.Dominio.Mensagens.ModuloCapacidade.Dados;
using Solribex.Framework.Aplicacao.Messaging;
using Solribex.Maquina.Cadastro.DominioControlador.Mensagens.ModuloBase.DispositivosAplicando;
using Solribex.Maquina.Cadastro.DominioControlador.Mensagens.ModuloBase.DispositivosControlando;
using Solribex.Maquina.Cadastro.DominioControlador.Mensagens.ModuloBase.TiposAplicacao;
using Solribex.Maquina.Cadastro.DominioControlador.Mensagens.ModuloFertil.Alarmes;
using Solribex.Maquina.Cadastro.DominioControlador.Mensagens.ModuloFertil.Indicadores;
using Solribex.Maquina.Cadastro.DominioControlador.Mensagens.ModuloFertil.Sensores;
using Solribex.Maquina.Cadastro.DominioControlador.Mensagens.ModuloFertil.TiposAplicacao;
using Solribex.Maquina.Embarcado.Componentes.Mensagens.ModuloAnalogico.SensoresProfundidade;
using Solribex.Maquina.Embarcado.Componentes.Mensagens.ModuloAnalogico.SensoresProfundidade.Dados;
using Solribex.Maquina.Embarcado.Componentes.Mensagens.ModuloFrequencia.ControladoresMotor;
using Solribex.Maquina.Embarcado.Componentes.Mensagens.ModuloFrequencia.ControladoresMotor.Dados;
using Solribex.Maquina.Embarcado.Componentes.Mensagens.ModuloFrequencia.ControladoresMotor.Eventos;
using Solribex.Maquina.Embarcado.Componentes.Mensagens.ModuloFrequencia.ControladoresMotorPosicional;
using Solribex.Maquina.Embarcado.Componentes.Mensagens.ModuloFrequencia.ControladoresMotorPosicional.Dados;
using Solribex.Maquina.Embarcado.Componentes.Mensagens.ModuloFrequencia.ControladoresMotorPosicional.Eventos;
using Solribex.Maquina.Embarcado.ComponentesTeorico.Mensagens.ModuloFrequencia.ControladoresMotorPosicional;
using Solribex.Maquina.Embarcado.ComponentesTeorico.Mensagens.ModuloFrequencia.ControladoresMotorPosicional.Dados;
using Solribex.Maquina.Mensagens.ModuloControlador.DispositivosAplicando;
using Solribex.Maquina.Mensagens.ModuloControlador.DispositivosAplicando.Dados;
using Solribex.Maquina.Mensagens.ModuloControlador.DispositivosControlando;
using Solribex.Maquina.Mensagens.ModuloControlador.DispositivosControlando.Dados;
using Solribex.Maquina.Mensagens.ModuloControlador.TiposControlador.Dados;
using Solribex.Maquina.Mensagens.ModuloEmbarcado.Componentes.Dados;
using Solribex.Maquina.Mensagens.ModuloEmbarcado.ComponentesTeorico.Dados;
using Solribex.Maquina.Mensagens.ModuloOperacao.SessoesDoDispositivo;
using Solribex.Maquina.Mensagens.ModuloOperacao.SessoesDoDispositivo.Dados;
using Solribex.Mathematics.Model.Dimensions.Length;
using DispositivoAplicandoFertil = Solribex.Maquina.Cadastro.DominioControlador.Mensagens.ModuloBase.DispositivosAplicando.DispositivoAplicando<
    Solribex.Maquina.Cadastro.DominioControlador.Mensagens.ModuloFertil.Sensores.MetasSensorFertil,
    Solribex.Maquina.Cadastro.DominioControlador.Mensagens.ModuloFertil.Alarmes.MetasAlarmeFertil,
    Solribex.Maquina.Cadastro.DominioControlador.Mensagens.ModuloFertil.Indicadores.MetasIndicadorFertil,
    Solribex.Maquina.Cadastro.DominioControlador.Mensagens.ModuloFertil.TiposAplicacao.ParametroTipoAplicacaoFertil>;
using DispositivoControlandoFertil = Solribex.Maquina.Cadastro.DominioControlador.Mensagens.ModuloBase.DispositivosControlando.DispositivoControlando<
    Solribex.Maquina.Cadastro.DominioControlador.Mensagens.ModuloFertil.TiposAplicacao.ParametroTipoAplicacaoFertil>;

namespace Solribex.Maquina.Simulacao;

/// <summary>A simulated motor: its set-up, its maximum rpm and what it is doing now.</summary>
public class MotorSimulado
{
    public required IdentidadeComponente Identidade { get; init; }

    public bool Posicional { get; init; }

    public float RpmMaximo { get; set; } = 200;

    public ConfiguracaoControladorMotor Configuracao { get; set; } = new();

    public ConfiguracaoControladorMotorPosicional ConfiguracaoPosicional { get; set; } = new();

    public float Rpm { get; internal set; }

    public double TotalDeVoltas { get; internal set; } = 1000;

    internal double VoltasAlvo;

    internal CancellationTokenSource? Giro;
}

public partial class MaquinaSimulada : IDisposable
{
    private readonly ConcurrentDictionary<(IdentidadeDispositivo, byte), DispositivoControlandoFertil> controlando = new();
    private readonly ConcurrentDictionary<IdentidadeDispositivo, DispositivoAplicandoFertil> aplicando = new();
    private readonly ConcurrentDictionary<IdentidadeComponenteTeorico, ConfiguracaoControladorMotorPosicional> teoricos = new();
    private Bus bus = new();

    public IdentidadeDispositivo Dispositivo { get; set; } = new(1);

    /// <summary>This terminal's session; null answers that the session is closed.</summary>
    public SessaoDoDispositivo? Sessao { get; set; }

    public List<MotorSimulado> Motores { get; } = new();

    public SensorProfundidade? SensorProfundidade { get; set; }

    public bool RecusarConfiguracaoSensor { get; set; }

    /// <summary>How many simulated seconds pass per real second (1 runs in real time).</summary>
    public double FatorTempo { get; set; } = 1;

    /// <summary>Status period of a running motor, in milliseconds.</summary>
    public int PeriodoStatusMs { get; set; } = 100;

    public MotorSimulado Motor(IdentidadeComponente identidade) => Motores.Single(m => m.Identidade == identidade);

    public void GuardarDispositivoControlando(DispositivoControlandoFertil dispositivo) =>
        controlando[(dispositivo.Identidade.IdentidadeDispositivo, dispositivo.Identidade.IdentidadeTipoControlador.Valor)] = dispositivo.Clone();

    public DispositivoControlandoFertil? LerDispositivoControlando(byte tipo) =>
        controlando.TryGetValue((Dispositivo, tipo), out var d) ? d.Clone() : null;

    public void GuardarDispositivoAplicando(DispositivoAplicandoFertil dispositivo) => aplicando[dispositivo.Identidade.IdentidadeDispositivo] = dispositivo.Clone();

    public DispositivoAplicandoFertil? LerDispositivoAplicando() => aplicando.TryGetValue(Dispositivo, out var d) ? d.Clone() : null;

    public void GuardarTeorico(IdentidadeComponenteTeorico identidade, ConfiguracaoControladorMotorPosicional configuracao) => teoricos[identidade] = configuracao.Clone();

    public ConfiguracaoControladorMotorPosicional? LerTeorico(IdentidadeComponenteTeorico identidade) => teoricos.TryGetValue(identidade, out var c) ? c.Clone() : null;

    /// <summary>Registers a handler on the Bus for every request the module sends.</summary>
    public void Conectar(Bus bus)
    {
        this.bus = bus;
        Responder<ObterSessaoDoDispositivo, Result<SessaoDoDispositivo, AvisosSessaoDoDispositivo>>(_ =>
            Sessao is null ? AvisosSessaoDoDispositivo.SessaoFechada : Sessao);
        Responder<ObterSessaoDoDispositivoPorLocalizacaoEImplementoSolicitacao, Result<SessaoDoDispositivo, AvisosSessaoDoDispositivo>>(r =>
            Sessao is not null && r.IdentidadeDispositivo == Sessao.Identidade.IdentidadeDispositivo && r.Localizacao == Sessao.Localizacao.Localizacao
            && r.Secao == Sessao.Localizacao.Secao ? Sessao : AvisosSessaoDoDispositivo.SessaoNaoEncontrada);

        Responder<ObterDispositivoControlando, Result<DispositivoControlando, AvisosDispositivoControlando>>(r =>
            controlando.TryGetValue((r.IdentidadeDispositivo, r.IdentidadeTipoControlador.Valor), out var encontrado)
                ? encontrado.Clone() : AvisosDispositivoControlando.DispositivoNaoEncontrado);
        Responder<ObterOuInicializarDispositivoControlando, Result<DispositivoControlando, AvisosDispositivoControlando>>(r =>
            controlando.GetOrAdd((r.IdentidadeDispositivo, r.IdentidadeTipoControlador.Valor), _ => new DispositivoControlandoFertil
            {
                Identidade = new(r.IdentidadeDispositivo, r.IdentidadeTipoControlador),
                Secoes = r.Larguras.Select(l => new SecaoDispositivoControlando<ParametroTipoAplicacaoFertil> { Largura = l }).ToList(),
            }).Clone());
        ResponderAsync<AlterarDispositivoControlando, AvisosDispositivoControlando>(async r =>
        {
            if (r.DispositivoControlando is not DispositivoControlandoFertil dispositivo) return AvisosDispositivoControlando.DispositivoNaoEncontrado;
            GuardarDispositivoControlando(dispositivo);
            await bus.Publish(new DispositivoControlandoAlterado(dispositivo.Clone()));
            return AvisosDispositivoControlando.Nenhum;
        });

        Responder<ObterDispositivoAplicando, Result<DispositivoAplicando, AvisosDispositivoAplicando>>(r =>
            aplicando.TryGetValue(r.IdentidadeDispositivo, out var d) ? d.Clone() : AvisosDispositivoAplicando.DispositivoNaoEncontrado);
        Responder<ObterOuInicializarDispositivoAplicando, Result<DispositivoAplicando, AvisosDispositivoAplicando>>(r =>
            aplicando.GetOrAdd(r.IdentidadeDispositivo, _ => new DispositivoAplicandoFertil
            {
                Identidade = new(r.IdentidadeDispositivo, FabricaIdentidadeTipoAplicacao.Fertil),
            }).Clone());
        ResponderAsync<AlterarDispositivoAplicando, AvisosDispositivoAplicando>(async r =>
        {
            if (r.DispositivoAplicando is not DispositivoAplicandoFertil dispositivo) return AvisosDispositivoAplicando.DispositivoNaoEncontrado;
            GuardarDispositivoAplicando(dispositivo);
            await bus.Publish(new DispositivoAplicandoAlterado(dispositivo.Clone()));
            return AvisosDispositivoAplicando.Nenhum;
        });

        Responder<ObterTodosControladoresMotor, Result<ControladorMotor[], AvisosControladorMotor>>(_ =>
            Motores.Where(m => !m.Posicional).Select(m => new ControladorMotor(m.Identidade, m.Configuracao.Clone(), StatusMotor(m))).ToArray());
        Responder<ConfigurarControladorMotor, AvisosControladorMotor>(r =>
        {
            var motor = Conectado(r.IdentidadeComponente, false);
            if (motor is null) return AvisosControladorMotor.EletronicaDesconectada;
            motor.Configuracao = r.Configuracao.Clone();
            return AvisosControladorMotor.Nenhum;
        });
        Responder<AlterarComandoControladorMotor, AvisosControladorMotor>(r =>
        {
            var motor = Conectado(r.IdentidadeComponente, false);
            if (motor is null) return AvisosControladorMotor.EletronicaDesconectada;
            Comandar(motor, r.Comando.Rpm, r.Comando.Voltas);
            return AvisosControladorMotor.Nenhum;
        });

        Responder<ObterControladorMotorPosicional, Result<ControladorMotorPosicional, AvisosControladorMotorPosicional>>(r =>
            Conectado(r.IdentidadeComponente, true) is { } m
                ? new ControladorMotorPosicional(m.Identidade, m.ConfiguracaoPosicional.Clone(), new(m.Rpm, m.Rpm, (uint)m.TotalDeVoltas))
                : AvisosControladorMotorPosicional.EletronicaDesconectada);
        Responder<ConfigurarControladorMotorPosicional, AvisosControladorMotorPosicional>(r =>
        {
            var motor = Conectado(r.IdentidadeComponente, true);
            if (motor is null) return AvisosControladorMotorPosicional.EletronicaDesconectada;
            motor.ConfiguracaoPosicional = r.Configuracao.Clone();
            return AvisosControladorMotorPosicional.Sucesso;
        });
        Responder<AlterarComandoControladorMotorPosicional, AvisosControladorMotorPosicional>(r =>
        {
            var motor = Conectado(r.IdentidadeComponente, true);
            if (motor is null) return AvisosControladorMotorPosicional.EletronicaDesconectada;
            Comandar(motor, r.Comando.Rpm, r.Comando.Voltas);
            return AvisosControladorMotorPosicional.Sucesso;
        });
        Responder<ObterControladorMotorPosicionalTeorico, Result<ControladorMotorPosicionalTeorico, AvisosControladorMotorPosicionalTeorico>>(r =>
            LerTeorico(r.IdentidadeComponenteTeorico) is { } c
                ? new ControladorMotorPosicionalTeorico(r.IdentidadeComponenteTeorico, c)
                : AvisosControladorMotorPosicionalTeorico.ComponenteNaoEncontrado);
        Responder<ConfigurarControladorMotorPosicionalTeorico, AvisosControladorMotorPosicionalTeorico>(r =>
        {
            GuardarTeorico(r.IdentidadeComponenteTeorico, r.Configuracao);
            return AvisosControladorMotorPosicionalTeorico.Neutro;
        });

        Responder<ObterSensorProfundidade, Result<SensorProfundidade, AvisosSensorProfundidade>>(r =>
            SensorProfundidade is { } s && s.Identidade == r.identidadeSensorProfundidade ? s : AvisosSensorProfundidade.SensorNaoEncontrado);
        Responder<ConfigurarSensorProfundidade, AvisosSensorProfundidade>(r =>
        {
            if (SensorProfundidade is null || SensorProfundidade.Identidade != r.IdentidadeSensorProfundidade) return AvisosSensorProfundidade.SensorNaoEncontrado;
            if (RecusarConfiguracaoSensor) return AvisosSensorProfundidade.ConfiguracaoRecusada;
            SensorProfundidade = SensorProfundidade with { Configuracao = r.Configuracao };
            return AvisosSensorProfundidade.Nenhum;
        });

        ConectarControlador();
    }

    private void Responder<TRequest, TResposta>(Func<TRequest, TResposta> resposta) =>
        bus.RegisterRequestHandler<TRequest, TResposta>((r, _) => Task.FromResult(resposta(r)));

    private void ResponderAsync<TRequest, TResposta>(Func<TRequest, Task<TResposta>> resposta) =>
        bus.RegisterRequestHandler<TRequest, TResposta>((r, _) => resposta(r));

    private MotorSimulado? Conectado(IdentidadeComponente identidade, bool posicional) =>
        Motores.FirstOrDefault(m => m.Identidade == identidade && m.Posicional == posicional);

    private static StatusControladorMotor StatusMotor(MotorSimulado m) => new(m.Rpm, m.Rpm, (uint)m.TotalDeVoltas);

    /// <summary>Starts (rpm > 0, capped at the motor's maximum) or stops (rpm 0) a motor; voltas 0 runs until stopped.</summary>
    private void Comandar(MotorSimulado motor, float rpm, uint voltas)
    {
        lock (motor)
        {
            motor.Giro?.Cancel();
            motor.Rpm = Math.Min(rpm, motor.RpmMaximo);
            motor.VoltasAlvo = voltas == 0 ? double.MaxValue : motor.TotalDeVoltas + voltas;
            motor.Giro = new CancellationTokenSource();
            _ = motor.Rpm > 0 ? Girar(motor, motor.Giro.Token) : Parar(motor, motor.Giro.Token);
        }
    }

    /// <summary>A stopped motor reports its rest once, a period after the command, unless commanded again.</summary>
    private async Task Parar(MotorSimulado motor, CancellationToken parar)
    {
        await Task.Delay(PeriodoStatusMs);
        if (!parar.IsCancellationRequested) await PublicarStatus(motor);
    }

    /// <summary>Publishes the motor's status every period until it has made its turns or is stopped.</summary>
    private async Task Girar(MotorSimulado motor, CancellationToken parar)
    {
        var chegou = false;
        while (!chegou)
        {
            await Task.Delay(PeriodoStatusMs);
            lock (motor)
            {
                if (parar.IsCancellationRequested) return;
                motor.TotalDeVoltas = Math.Min(motor.VoltasAlvo, motor.TotalDeVoltas + motor.Rpm / 60.0 * PeriodoStatusMs / 1000.0 * FatorTempo);
                chegou = motor.TotalDeVoltas >= motor.VoltasAlvo;
            }

            await PublicarStatus(motor);
        }

        lock (motor)
        {
            if (parar.IsCancellationRequested) return;
            motor.Rpm = 0;
        }

        await PublicarStatus(motor);
    }

    private Task PublicarStatus(MotorSimulado motor) => motor.Posicional
        ? bus.Publish(new StatusControladorMotorPosicionalAlterado(motor.Identidade, new(motor.Rpm, motor.Rpm, (uint)motor.TotalDeVoltas)))
        : bus.Publish(new StatusControladorMotorAlterado(motor.Identidade, StatusMotor(motor)));

    public void Dispose()
    {
        foreach (var motor in Motores)
        {
            lock (motor) motor.Giro?.Cancel();
        }
    }
}
