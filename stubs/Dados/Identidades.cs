// Stand-in for the maker's identity records (devices, components, controller types, alarms,
// sessions): plain values compared by content.
namespace Solribex.Dominio.Mensagens.ModuloCapacidade.Dados
{
    public record IdentidadeDispositivo(int Valor = 0);
}

namespace Solribex.Maquina.Mensagens.ModuloEmbarcado.Microcontroladores.Dados
{
    public record IdentidadeMicrocontrolador(int Valor = 0);
}

namespace Solribex.Maquina.Mensagens.ModuloEmbarcado.Componentes.Dados
{
    using Solribex.Maquina.Mensagens.ModuloEmbarcado.Microcontroladores.Dados;

    /// <summary>A component of the electronics: the microcontroller it sits on and its number.</summary>
    public record IdentidadeComponente(IdentidadeMicrocontrolador Microcontrolador, int Valor)
    {
        public IdentidadeComponente()
            : this(new IdentidadeMicrocontrolador(), 0)
        {
        }
    }
}

namespace Solribex.Maquina.Mensagens.ModuloControlador.TiposAplicacao.Dados
{
    public record IdentidadeTipoAplicacao(int Valor = 0);
}

namespace Solribex.Maquina.Cadastro.DominioControlador.Mensagens.ModuloBase.TiposAplicacao
{
    using Solribex.Maquina.Mensagens.ModuloControlador.TiposAplicacao.Dados;

    public static class FabricaIdentidadeTipoAplicacao
    {
        public static IdentidadeTipoAplicacao Fertil { get; } = new(1);
    }
}

namespace Solribex.Maquina.Mensagens.ModuloControlador.TiposControlador.Dados
{
    using Solribex.Dominio.Mensagens.ModuloCapacidade.Dados;
    using Solribex.Maquina.Mensagens.ModuloControlador.TiposAplicacao.Dados;

    /// <summary>
    /// A controller type: its application type and a byte (0 none, 1 hydraulic, 2 positional); for
    /// the controller configuration screen also the device, location and section it is opened for.
    /// </summary>
    public record IdentidadeTipoControlador(IdentidadeTipoAplicacao IdentidadeTipoAplicacao, byte Valor)
    {
        public IdentidadeTipoControlador()
            : this(new IdentidadeTipoAplicacao(), 0)
        {
        }

        public IdentidadeDispositivo IdentidadeDispositivo { get; init; } = new();

        public int Localizacao { get; init; }

        public int Secao { get; init; }
    }
}

namespace Solribex.Maquina.Cadastro.DominioControlador.Mensagens.ModuloFertil.TiposControlador
{
    public enum IdentidadeTipoControladorFertil : byte
    {
        Nenhum = 0,
        MotorHidraulico = 1,
        MotorPosicional = 2,
    }

    public static class FabricaIdentidadeTipoControladorFertil
    {
        public const byte IdentidadeTipoControladorNenhum = 0;
        public const byte IdentidadeTipoControladorEletrohidraulico = 1;
        public const byte IdentidadeTipoControladorPosicional = 2;
    }
}

namespace Solribex.Maquina.Mensagens.ModuloOperacao.SessoesDeTrabalho.Dados
{
    public record IdentidadeSessaoDeTrabalho(int Valor = 0);
}

namespace Solribex.Maquina.Mensagens.ModuloControlador.Alarmes.Dados
{
    public record IdentidadeAlarme(int Valor = 0);

    public enum AlarmeFertilEnum
    {
        Nenhum = 0,
        CapacidadeDoTanqueP1,
        CapacidadeDoTanqueP2,
        CapacidadeDoTanqueP3,
        RpmMaximoAlcancado,
        DoseRealErro,
        ProfundidadeMinimaAlcancada,
        ProfundidadeMaximaAlcancada,
        AduboNaoAtivo,
        RpmMinimoAlcancado,
        PerdaSinalGps,
        InstabilidadeNaCorrete,
        MotorParado,
        TanqueAbastecido,
        P1Av1RpmMinima,
        TempoProcessamentoGuiaAlarme,
        MudaSolucaoGPS,
        P1Av1Parado,
        P1Av1ValvulaAoMinimo,
        P1Av1ValvulaAoMaximo,
        AduboAv1Parado,
        P1Av1RpmMinimas,
        P2Av1RpmMinimas,
        MonitorAlarmeP1Linha,
        P1Av1ValvulaNaoFecha,
        P1Av1RpmMaximas,
        P1Av1PerdaComunicacao,
        P1Av1MotorBobinaDesconectada,
        ControlePilotoAutomaticoEmTransport,
    }
}

namespace Solribex.Maquina.Cadastro.DominioControlador.Mensagens.ModuloFertil.Alarmes
{
    using Solribex.Maquina.Mensagens.ModuloControlador.Alarmes.Dados;

    /// <summary>Fertilizer alarm identities, numbered by AlarmeFertilEnum.</summary>
    public static class FabricaIdentidadeAlarmeFertil
    {
        public static IdentidadeAlarme Criar(AlarmeFertilEnum alarme) => new((int)alarme);

        public static IdentidadeAlarme CapacidadeDoTanqueP1 { get; } = Criar(AlarmeFertilEnum.CapacidadeDoTanqueP1);
        public static IdentidadeAlarme CapacidadeDoTanqueP2 { get; } = Criar(AlarmeFertilEnum.CapacidadeDoTanqueP2);
        public static IdentidadeAlarme CapacidadeDoTanqueP3 { get; } = Criar(AlarmeFertilEnum.CapacidadeDoTanqueP3);
        public static IdentidadeAlarme RpmMaximoAlcancado { get; } = Criar(AlarmeFertilEnum.RpmMaximoAlcancado);
        public static IdentidadeAlarme PerdaSinalGps { get; } = Criar(AlarmeFertilEnum.PerdaSinalGps);
        public static IdentidadeAlarme InstabilidadeNaCorrete { get; } = Criar(AlarmeFertilEnum.InstabilidadeNaCorrete);
        public static IdentidadeAlarme MotorParado { get; } = Criar(AlarmeFertilEnum.MotorParado);
        public static IdentidadeAlarme TanqueAbastecido { get; } = Criar(AlarmeFertilEnum.TanqueAbastecido);
    }
}
