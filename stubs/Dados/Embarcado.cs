// Stand-in for the maker's electronics messages: hydraulic and positional motor controllers (real
// and theoretical), the depth sensor and the fertilizer sensors, with their commands, statuses and
// events. The machine stand-in answers them.
using Solribex.Dominio.Mensagens.ModuloCapacidade.Dados;
using Solribex.Framework.Aplicacao.Messaging;
using Solribex.Maquina.Mensagens.ModuloEmbarcado.Componentes.Dados;
using Solribex.Maquina.Mensagens.ModuloEmbarcado.ComponentesTeorico.Dados;
using Solribex.Mathematics.Model.Dimensions;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace Solribex.Maquina.Embarcado.Componentes.Mensagens.ModuloFrequencia.ControladoresMotor.Dados
{
    /// <summary>
    /// Electronics data and requests for motor and positional-motor controllers, a theoretical
    /// positional controller sharing the positional configuration class, and the depth and
    /// fertilizer sensors. Each has records for configuration, command and status, plus a warning
    /// enum and requests that name their answer through IRequest.
    /// ConfiguracaoControladorMotorPosicional raises PropertyChanged, with the property's name,
    /// only when Definir sees a changed value. Its Clone clears the copy's PropertyChanged, so
    /// handlers subscribed to the original never run when the copy is edited;
    /// ConfiguracaoControladorMotor.Clone is simply member-wise. Several warning enums give None,
    /// Nenhum, Sucesso and sometimes Vazio the same value 0.
    /// </summary>
    public class ConfiguracaoControladorMotor
    {
        public float Proporcional { get; set; }
        public float Integral { get; set; }
        public float Derivativa { get; set; }
        public float PulsosPorVolta { get; set; }
        public Percent PotenciaInicial { get; set; }

        public ConfiguracaoControladorMotor Clone() => (ConfiguracaoControladorMotor)MemberwiseClone();
    }

    /// <summary>Run at Rpm until Voltas turns are made (0: until told otherwise); Rpm 0 stops.</summary>
    public record ComandoControladorMotor(float Rpm = 0, uint Voltas = 0);

    public record StatusControladorMotor(float RotacoesPorMinuto, float RotacoesPorMinutoFiltrado, uint TotalDeVoltas);

    public record ControladorMotor(IdentidadeComponente Identidade, ConfiguracaoControladorMotor Configuracao, StatusControladorMotor Status);
}

namespace Solribex.Maquina.Embarcado.Componentes.Mensagens.ModuloFrequencia.ControladoresMotor
{
    using Solribex.Maquina.Embarcado.Componentes.Mensagens.ModuloFrequencia.ControladoresMotor.Dados;

    public enum AvisosControladorMotor
    {
        None = 0,
        Nenhum = 0,
        Sucesso = 0,
        CommandoAlterado,
        IdentidadeDispositivoInvalida,
        EletronicaDesconectada,
        ErroDesconhecido,
        ErroInternoIrrecuperavel,
        DispositivoControlandoNulo,
    }

    public record ObterTodosControladoresMotor(IdentidadeDispositivo IdentidadeDispositivo) : IRequest<Result<ControladorMotor[], AvisosControladorMotor>>;

    public record ConfigurarControladorMotor(IdentidadeDispositivo IdentidadeDispositivo, IdentidadeComponente IdentidadeComponente, ConfiguracaoControladorMotor Configuracao)
        : IRequest<AvisosControladorMotor>;

    public record AlterarComandoControladorMotor(IdentidadeDispositivo IdentidadeDispositivo, IdentidadeComponente IdentidadeComponente, ComandoControladorMotor Comando)
        : IRequest<AvisosControladorMotor>;
}

namespace Solribex.Maquina.Embarcado.Componentes.Mensagens.ModuloFrequencia.ControladoresMotor.Eventos
{
    using Solribex.Maquina.Embarcado.Componentes.Mensagens.ModuloFrequencia.ControladoresMotor.Dados;

    public record StatusControladorMotorAlterado(IdentidadeComponente IdentidadeComponente, StatusControladorMotor StatusControladorMotor);
}

namespace Solribex.Maquina.Embarcado.Componentes.Mensagens.ModuloFrequencia.ControladoresMotorPosicional.Dados
{
    /// <summary>The set-up of a positional motor; any edit raises PropertyChanged.</summary>
    public class ConfiguracaoControladorMotorPosicional : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler? PropertyChanged;

        public float RpmSetPointMax { get => field; set => Definir(ref field, value); }

        public float RpmSetPointMin { get => field; set => Definir(ref field, value); }

        public float PulsosPorVolta { get => field; set => Definir(ref field, value); }

        public float Aceleracao { get => field; set => Definir(ref field, value); }

        public ConfiguracaoControladorMotorPosicional Clone()
        {
            var copia = (ConfiguracaoControladorMotorPosicional)MemberwiseClone();
            copia.PropertyChanged = null;
            return copia;
        }

        private void Definir(ref float campo, float valor, [CallerMemberName] string? nome = null)
        {
            if (campo == valor) return;
            campo = valor;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nome));
        }
    }

    public record ComandoControladorMotorPosicional(float Rpm = 0, uint Voltas = 0);

    public record StatusControladorMotorPosicional(float RotacoesPorMinuto, float RotacoesPorMinutoFiltrado, uint TotalDeVoltas);

    public record ControladorMotorPosicional(IdentidadeComponente Identidade, ConfiguracaoControladorMotorPosicional Configuracao, StatusControladorMotorPosicional Status);
}

namespace Solribex.Maquina.Embarcado.Componentes.Mensagens.ModuloFrequencia.ControladoresMotorPosicional
{
    using Solribex.Maquina.Embarcado.Componentes.Mensagens.ModuloFrequencia.ControladoresMotorPosicional.Dados;

    public enum AvisosControladorMotorPosicional
    {
        None = 0,
        Nenhum = 0,
        Sucesso = 0,
        Vazio = 0,
        FragmentandoBatelada,
        EletronicaDesconectada,
        ErroControladorMotorTeorico,
        IdentidadeDispositivoInvalida,
        ErroDesconhecido,
        ErroInternoIrrecuperavel,
        DispositivoControlandoNulo,
    }

    public record ObterControladorMotorPosicional(IdentidadeDispositivo IdentidadeDispositivoEletronica, IdentidadeComponente IdentidadeComponente,
        bool InformarAoDispositivos = false, bool ForcarSolicitacao = false) : IRequest<Result<ControladorMotorPosicional, AvisosControladorMotorPosicional>>;

    public record ConfigurarControladorMotorPosicional(IdentidadeDispositivo IdentidadeDispositivoEletronica, IdentidadeComponente IdentidadeComponente,
        ConfiguracaoControladorMotorPosicional Configuracao) : IRequest<AvisosControladorMotorPosicional>;

    public record AlterarComandoControladorMotorPosicional(IdentidadeDispositivo IdentidadeDispositivo, IdentidadeComponente IdentidadeComponente,
        ComandoControladorMotorPosicional Comando) : IRequest<AvisosControladorMotorPosicional>;
}

namespace Solribex.Maquina.Embarcado.Componentes.Mensagens.ModuloFrequencia.ControladoresMotorPosicional.Eventos
{
    using Solribex.Maquina.Embarcado.Componentes.Mensagens.ModuloFrequencia.ControladoresMotorPosicional.Dados;

    public record StatusControladorMotorPosicionalAlterado(IdentidadeComponente IdentidadeComponente, StatusControladorMotorPosicional StatusControladorMotorPosicional);
}

namespace Solribex.Maquina.Embarcado.ComponentesTeorico.Mensagens.ModuloFrequencia.ControladoresMotorPosicional.Dados
{
    using Solribex.Maquina.Embarcado.Componentes.Mensagens.ModuloFrequencia.ControladoresMotorPosicional.Dados;

    public record ControladorMotorPosicionalTeorico(IdentidadeComponenteTeorico Identidade, ConfiguracaoControladorMotorPosicional Configuracao);
}

namespace Solribex.Maquina.Embarcado.ComponentesTeorico.Mensagens.ModuloFrequencia.ControladoresMotorPosicional
{
    using Solribex.Maquina.Embarcado.Componentes.Mensagens.ModuloFrequencia.ControladoresMotorPosicional.Dados;
    using Solribex.Maquina.Embarcado.ComponentesTeorico.Mensagens.ModuloFrequencia.ControladoresMotorPosicional.Dados;

    public enum AvisosControladorMotorPosicionalTeorico
    {
        Neutro = 0,
        ComponenteNaoEncontrado = 10,
    }

    public record ObterControladorMotorPosicionalTeorico(IdentidadeDispositivo IdentidadeDispositivo, IdentidadeComponenteTeorico IdentidadeComponenteTeorico)
        : IRequest<Result<ControladorMotorPosicionalTeorico, AvisosControladorMotorPosicionalTeorico>>;

    public record ConfigurarControladorMotorPosicionalTeorico(IdentidadeDispositivo IdentidadeDispositivoEletronica, IdentidadeComponenteTeorico IdentidadeComponenteTeorico,
        ConfiguracaoControladorMotorPosicional Configuracao) : IRequest<AvisosControladorMotorPosicionalTeorico>;
}

namespace Solribex.Maquina.Embarcado.Componentes.Mensagens.ModuloAnalogico.SensoresProfundidade.Dados
{
    public record ConfiguracaoSensorProfundidade(float DistanciaCm, float AlturaCm, float TratorDegree, float ImplementoDegree, byte Filtro);

    public record StatusSensorProfundidade(float RotationTrator, float RotationImplemento);

    public record SensorProfundidade(IdentidadeComponente Identidade, ConfiguracaoSensorProfundidade Configuracao, StatusSensorProfundidade Status);
}

namespace Solribex.Maquina.Embarcado.Componentes.Mensagens.ModuloAnalogico.SensoresProfundidade
{
    using Solribex.Maquina.Embarcado.Componentes.Mensagens.ModuloAnalogico.SensoresProfundidade.Dados;

    public enum AvisosSensorProfundidade
    {
        Nenhum = 0,
        SensorNaoEncontrado,
        ConfiguracaoRecusada,
    }

    public record ObterSensorProfundidade(IdentidadeDispositivo identidadeDispositivo, IdentidadeComponente identidadeSensorProfundidade, bool comSated, bool comSoma)
        : IRequest<Result<SensorProfundidade, AvisosSensorProfundidade>>;

    public record ConfigurarSensorProfundidade(IdentidadeDispositivo IdentidadeDispositivo, IdentidadeComponente IdentidadeSensorProfundidade, ConfiguracaoSensorProfundidade Configuracao)
        : IRequest<AvisosSensorProfundidade>;
}

namespace Solribex.Maquina.Embarcado.Componentes.Mensagens.ModuloAnalogico.SensoresAdubo.Dados
{
    public record SensorAdubo(IdentidadeComponente Identidade);
}

namespace Solribex.Maquina.Embarcado.Componentes.Mensagens.ModuloAnalogico.SensoresAdubo
{
    using Solribex.Maquina.Embarcado.Componentes.Mensagens.ModuloAnalogico.SensoresAdubo.Dados;

    public enum AvisosSensorAdubo
    {
        Nenhum = 0,
        SensorNaoEncontrado,
    }

    public record ObterTodosSensoresAdubo(IdentidadeDispositivo IdentidadeDispositivo, IdentidadeComponente? IdentidadeComponente)
        : IRequest<Result<SensorAdubo[], AvisosSensorAdubo>>;
}
