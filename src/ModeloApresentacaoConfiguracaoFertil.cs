/*
 * Edits fertilizer controller configuration held by the TConfig model passed in, exposing valve,
 * pulse, motor-size and tank-capacity values as properties that raise change notifications. Of
 * these, only tank capacity is read from and written to
 * ModeloAplicacaoControladorFertil.ParametrosEditavel. InicializarParametros copies
 * CapacidadeDoTanqueP1 in, and the Confirmar command writes it back, runs
 * ComandoAlteraParametroFertil and then Voltar. InicializarParametros has to be called before
 * confirming, or the save writes back whatever CapacidadeDoTanque holds at that point.
 */
using System;
using System.Threading.Tasks;
using Solribex.Framework.Aplicacao.Messaging;
using Solribex.Maquina.Cadastro.DominioControlador.Mensagens.ModuloFertil.TiposAplicacao;
using Solribex.Maquina.Controladores.ModeloAplicacao.Fertil.ModeloAplicacaoControlador;
using Solribex.Mathematics.Model.Dimensions.Mass;
using Solribex.Presentation.View;

namespace Solribex.Maquina.Controladores.ModeloAplicacao.Fertil
{
    public class ModeloApresentacaoConfiguracaoFertil<TConfig> : Controladores.ModeloAplicacao.ModeloApresentacaoConfiguracaoControlador where TConfig : ModeloAplicacaoControladorFertil
    {
        private readonly Bus bus;
        private float quantidadePulsosVolta;
        private float porcentagemAberturaValvula;
        private float porcentagemMaximaValvula;
        private float nivelSensibilidadeValvula;
        private Kilogram capacidadeDoTanque;
        private EnumTamanhoDoMotor tamanhoMotor;

        public ModeloApresentacaoConfiguracaoFertil(Bus bus, MessageDialog messageDialog,
            System.Threading.SynchronizationContext synchronizationContext, NavigationController navigationController, TConfig modeloAplicacaoControladorFertil) : base(
            bus, messageDialog, synchronizationContext, navigationController)
        {
            this.bus = bus;
            ModeloAplicacaoControladorFertil = modeloAplicacaoControladorFertil;
            // Confirmar is wired to the save method; the base constructor receives the bus,
            // dialog, synchronization context and navigation controller.
            Confirmar = new SynchronizedCommand(TaskSalvarParametrosConfiguracaoControlador);
        }

        public TConfig ModeloAplicacaoControladorFertil { get; }

        public float QuantidadePulsosVolta
        {
            get => quantidadePulsosVolta;
            set
            {
                // Each setter skips equal values, so bindings are notified only on real changes.
                if (quantidadePulsosVolta == value) return;
                quantidadePulsosVolta = value;
                OnPropertyChanged(nameof(QuantidadePulsosVolta));
            }
        }

        public float PorcentagemAberturaValvula
        {
            get => porcentagemAberturaValvula;
            set
            {
                if (porcentagemAberturaValvula == value) return;
                porcentagemAberturaValvula = value;
                OnPropertyChanged(nameof(PorcentagemAberturaValvula));
            }
        }

        public float PorcentagemMaximaValvula
        {
            get => porcentagemMaximaValvula;
            set
            {
                if (porcentagemMaximaValvula == value) return;
                porcentagemMaximaValvula = value;
                OnPropertyChanged(nameof(PorcentagemMaximaValvula));
            }
        }

        public float NivelSensibilidadeValvula
        {
            get => nivelSensibilidadeValvula;
            set
            {
                if (nivelSensibilidadeValvula == value) return;
                nivelSensibilidadeValvula = value;
                OnPropertyChanged(nameof(NivelSensibilidadeValvula));
            }
        }
        public EnumTamanhoDoMotor TamanhoMotor
        {
            get => tamanhoMotor;
            set
            {
                if (tamanhoMotor == value) return;
                tamanhoMotor = value;
                OnPropertyChanged(nameof(TamanhoMotor));
            }
        }

        public Kilogram CapacidadeDoTanque
        {
            get => capacidadeDoTanque;
            set
            {
                if (capacidadeDoTanque == value) return;
                capacidadeDoTanque = value;
                OnPropertyChanged(nameof(CapacidadeDoTanque));
            }
        }

        /// <summary>
        /// Exposes the enum's Type as a bindable property; it returns the same Type object on each
        /// read.
        /// </summary>
        public Type TipoTamanhoDoMotor => typeof(EnumTamanhoDoMotor);

        public void InicializarParametros()
        {
            var parametrosConfiguracaoControlador = ModeloAplicacaoControladorFertil.ParametrosEditavel;

            // With no stored P1 value the current capacity is left unchanged; a stored 500 gives a
            // CapacidadeDoTanque of 500 kg.
            if (parametrosConfiguracaoControlador.CapacidadeDoTanqueP1.HasValue)
            {
                CapacidadeDoTanque = new Kilogram(parametrosConfiguracaoControlador.CapacidadeDoTanqueP1.Value);
            }
        }

        /// <summary>
        /// Does no work; parameters are loaded by InicializarParametros rather than here.
        /// </summary>
        protected override System.Threading.Tasks.Task Inicializando(Void input)
        {
            return Task.CompletedTask;
        }

        protected Task TaskSalvarParametrosConfiguracaoControlador()
        {
            // The capacity is written into ParametrosEditavel before the command runs, so
            // ComandoAlteraParametroFertil sees the new value; Voltar runs only after that
            // command.
            ModeloAplicacaoControladorFertil.ParametrosEditavel.CapacidadeDoTanqueP1 =
                CapacidadeDoTanque.Value;

            ModeloAplicacaoControladorFertil.ComandoAlteraParametroFertil.Execute(null);

            Voltar.Execute(null);
            // The work is synchronous; returning a completed task lets the method serve as a
            // SynchronizedCommand action.
            return Task.CompletedTask;
        }
    }
}
