/*
 * Backs a screen that edits the configuration of a depth sensor on the current device. When a run
 * starts, OnRunStarting reads the device session and then the controlling device for the given
 * controller type. If no controlling device exists yet, it creates the applying and controlling
 * records first. It takes the sensor identity from the device's first theoretical component and
 * copies the sensor's stored configuration into the bindable properties. AtualizarAngulos and
 * Salvar rely on the two identities it stores, and they return without doing anything until both
 * are set.
 */
using System;
using System.Threading.Tasks;

using Solribex.Dominio.Mensagens.ModuloCapacidade.Dados;
using Solribex.Maquina.Cadastro.DominioControlador.Mensagens.ModuloFertil.DispositivosAplicando;
using Solribex.Maquina.Cadastro.DominioControlador.Mensagens.ModuloFertil.DispositivosControlando;
using Solribex.Maquina.Cadastro.DominioControlador.Mensagens.ModuloBase.DispositivosAplicando;
using Solribex.Maquina.Cadastro.DominioControlador.Mensagens.ModuloBase.DispositivosControlando;
using Solribex.Maquina.Cadastro.DominioControlador.Mensagens.ModuloFertil.TiposAplicacao;
using Solribex.Maquina.Cadastro.DominioControlador.Mensagens.ModuloFertil.Sensores;
using Solribex.Maquina.Cadastro.DominioControlador.Mensagens.ModuloFertil.Alarmes;
using Solribex.Maquina.Cadastro.DominioControlador.Mensagens.ModuloFertil.Indicadores;
using Solribex.Maquina.Embarcado.Componentes.Mensagens.ModuloAnalogico.SensoresProfundidade.Dados;
using Solribex.Framework.Aplicacao.Messaging;

using Solribex.Maquina.Mensagens.ModuloEmbarcado.Componentes.Dados;
using Solribex.Maquina.Mensagens.ModuloOperacao.SessoesDoDispositivo;
using Solribex.Maquina.Mensagens.ModuloOperacao.SessoesDoDispositivo.Dados;
using Solribex.Maquina.Mensagens.ModuloControlador.TiposControlador.Dados;
using Solribex.Maquina.Mensagens.ModuloControlador.DispositivosControlando;
using Solribex.Maquina.Mensagens.ModuloControlador.DispositivosAplicando;
using Solribex.Maquina.Embarcado.Componentes.Mensagens.ModuloAnalogico.SensoresProfundidade;
using Solribex.Maquina.Cadastro.DominioControlador.Mensagens.ModuloFertil.TiposControlador;

using System.Threading;
using System.Windows.Input;

using Solribex.Presentation.View;
using Solribex.Presentation.View.UseCase;
using Solribex.Mathematics.Model.Dimensions.Length;
using Solribex.Threading;


namespace Solribex.Maquina.Controladores.ModeloAplicacao.Fertil
{
    /// <summary>
    /// The run input is a controller-type identity, and the run produces no result value.
    /// </summary>
    public class ModeloApresentacaoConfiguracaoSensorDeProfundidade : PresentationModelBase<IdentidadeTipoControlador, Solribex.Void>, IDisposable
    {
        private readonly Bus bus;
        private readonly MessageDialog messageDialog;
        private readonly SynchronizationContext synchronizationContext;
        /// <summary>
        /// Stays null until OnRunStarting finds a component identity on the controlling device, and
        /// each command checks it before sending any message.
        /// </summary>
        private IdentidadeComponente? identidadeSensorProfundidade;
        /// <summary>
        /// Set from the device session early in OnRunStarting, so it can be non-null while the
        /// sensor identity is still null.
        /// </summary>
        private IdentidadeDispositivo? identidadeDispositivo;

        public ModeloApresentacaoConfiguracaoSensorDeProfundidade(
            Bus bus,
            NavigationController navigationController,
            MessageDialog messageDialog,
            SynchronizationContext synchronizationContext)
        {
            this.bus = bus;
            this.messageDialog = messageDialog;
            this.synchronizationContext = synchronizationContext;
            // Each action is wrapped in a SynchronizedCommand. The back command pops this model
            // from navigation, and OnRunStarting also executes it to leave the screen when the
            // session can't be read.
            ComandoSalvar = new SynchronizedCommand(Salvar);
            ComandoAtualizarAngulos = new SynchronizedCommand(AtualizarAngulos);
            ComandoVoltar = new SynchronizedCommand(() => navigationController.PopAsync(this));
        }

        public ICommand ComandoSalvar { get; }

        public ICommand ComandoVoltar { get; }

        public ICommand ComandoAtualizarAngulos { get; }

        /// <summary>
        /// Assigned from outside this class. Salvar executes it only after a save with no warning,
        /// and the null-conditional call skips it when unset. Assigning the same command instance
        /// again raises no notification.
        /// </summary>
        public ICommand? ShowPopupSalvar
        {
            get => field;
            set { if (Equals(field, value)) return; field = value; OnPropertyChanged(nameof(ShowPopupSalvar)); }
        }

        #region Propriedades Bindables

        /// <summary>
        /// Each setter in this region raises change notification only when the value differs, so
        /// assigning 12.5 over 12.5 updates no binding.
        /// </summary>
        public float DistanciaCm
        {
            get => field;
            set { if (field == value) return; field = value; OnPropertyChanged(nameof(DistanciaCm)); }
        }

        public float AlturaCm
        {
            get => field;
            set { if (field == value) return; field = value; OnPropertyChanged(nameof(AlturaCm)); }
        }

        public float TratorDegree
        {
            get => field;
            set { if (field == value) return; field = value; OnPropertyChanged(nameof(TratorDegree)); }
        }

        public float ImplementoDegree
        {
            get => field;
            set { if (field == value) return; field = value; OnPropertyChanged(nameof(ImplementoDegree)); }
        }

        public byte Filtro
        {
            get => field;
            set { if (field == value) return; field = value; OnPropertyChanged(nameof(Filtro)); }
        }

        #endregion

        /// <summary>
        /// Every failed lookup below ends the method early and leaves the bindable properties at
        /// their defaults.
        /// </summary>
        protected override async Task OnRunStarting(
            IdentidadeTipoControlador identidadeTipoControlador)
        {
            // 1. Sessão do dispositivo
            Result<SessaoDoDispositivo, AvisosSessaoDoDispositivo> resultadoSessao =
                await bus.Send(new ObterSessaoDoDispositivo()).WithSync();
            // Any warning value other than default counts as failure, even when a session value
            // came back.
            if (!resultadoSessao.TryGetValue(out SessaoDoDispositivo sessaoDispositivo, out AvisosSessaoDoDispositivo avisosSessao)
                || avisosSessao != default)
            {

                await messageDialog.ShowAsync("Erro obtendo sessao do dispositivo").WithSync();
                // Pops this screen before the method returns.
                ComandoVoltar.Execute(null);
                return;
            }

            identidadeDispositivo = sessaoDispositivo.Identidade.IdentidadeDispositivo;

            // 2. Dispositivo controlando

            Result<
                    DispositivoControlando<ParametroTipoAplicacaoFertil>,
                    AvisosDispositivoControlando>
                resultadoDispositivoControlando =
                    await RepositorioDispositivoControlandoFertil.Obter(
                        bus: bus,
                        identidadeDispositivo: sessaoDispositivo.Identidade.IdentidadeDispositivo,
                        identidadeSessaoDoDispositivo: sessaoDispositivo.Identidade.IdentidadeDispositivo,
                        identidadeTipoControlador: (IdentidadeTipoControladorFertil)identidadeTipoControlador.Valor
                    ).NoSync();


            // When this lookup fails, an applying device is obtained or created first. The
            // controlling device is then obtained or created with one flow entry of 3 metres. If
            // either step fails, the method returns with no dialog.
            if (!resultadoDispositivoControlando
                    .TryGetValue(
                        out DispositivoControlando<ParametroTipoAplicacaoFertil> dispositivoControlando,
                        out _))
            {
                Result<DispositivoAplicando<MetasSensorFertil, MetasAlarmeFertil, MetasIndicadorFertil, ParametroTipoAplicacaoFertil>, AvisosDispositivoAplicando> resultadoDispositivoAplicando =
                    await RepositorioDispositivoAplicandoFertil.ObterOuInicializar(
                                    bus: bus,
                                    identidadeDispositivo: sessaoDispositivo.Identidade.IdentidadeDispositivo,
                                    identidadeSessaoDoDispositivo: sessaoDispositivo.Identidade.IdentidadeDispositivo
                            ).NoSync();

                // Only success matters here, so the applying device value itself is discarded.
                if (!resultadoDispositivoAplicando.TryGetValue(out _, out _))
                {
                    return;
                }


                Result<
                    DispositivoControlando<ParametroTipoAplicacaoFertil>,
                    AvisosDispositivoControlando>
                resultadoControlandoInicializado =
                            await RepositorioDispositivoControlandoFertil.ObterOuInicializar(
                                    bus: bus,
                                    identidadeDispositivo: sessaoDispositivo.Identidade.IdentidadeDispositivo,
                                    identidadeSessaoDoDispositivo: sessaoDispositivo.Identidade.IdentidadeDispositivo,
                                    identidadeTipoControlador: (IdentidadeTipoControladorFertil)identidadeTipoControlador.Valor,
                                    vazoes: [new Metre(3)]
                            ).NoSync();


                // This assigns the same dispositivoControlando variable, so the code after the
                // block reads it whichever path filled it.
                if (!resultadoControlandoInicializado
                        .TryGetValue(
                            out dispositivoControlando,
                            out _))
                    return;
            }


            // Without a component identity there is no sensor to query, so the properties keep
            // their defaults and both commands stay inert.
            if (dispositivoControlando.ComponenteTeorico1.IdentidadeComponente == null) return;


            identidadeSensorProfundidade = dispositivoControlando.ComponenteTeorico1.IdentidadeComponente;

            // Asks for the sensor with comSated and comSoma both false, and only Configuracao is
            // read from the reply.
            var resultadoSensor = await bus.Send(new ObterSensorProfundidade(
                            identidadeDispositivo: identidadeDispositivo,
                            identidadeSensorProfundidade: identidadeSensorProfundidade,
                            comSated: false,
                            comSoma: false)
                ).NoSync();

            // Resumes on the supplied synchronization context before the bindable properties are
            // assigned, so their change notifications are raised there.
            await ContextSwitcher.SwitchTo(synchronizationContext);
            // A sensor that comes back with any warning other than Nenhum is treated as not found.
            if (resultadoSensor.TryGetValue(out SensorProfundidade sensorProfundidade, out AvisosSensorProfundidade avisos) && avisos == AvisosSensorProfundidade.Nenhum)
            {
                DistanciaCm = sensorProfundidade.Configuracao.DistanciaCm;
                AlturaCm = sensorProfundidade.Configuracao.AlturaCm;
                TratorDegree = sensorProfundidade.Configuracao.TratorDegree;
                ImplementoDegree = sensorProfundidade.Configuracao.ImplementoDegree;
                Filtro = sensorProfundidade.Configuracao.Filtro;
            }
            else
            {
                // The warning from TryGetValue is shown as the dialog's second argument, by its
                // enum name.
                await messageDialog.ShowAsync("Nenhum Sensor Digital De Posicao encontrado", avisos.ToString()).WithSync();
            }

        }

        // ----- Comandos -----
        private async Task AtualizarAngulos()
        {
            // Reads the live rotations from the sensor's Status, not its stored configuration, and
            // overwrites only the two angle properties. Distance, height and filter keep whatever
            // the user has edited. A failure or warning leaves every property unchanged and shows
            // no dialog.
            if (identidadeDispositivo == null || identidadeSensorProfundidade == null) return;
            var resultadoSensor = await bus.Send(new ObterSensorProfundidade(
                            identidadeDispositivo: identidadeDispositivo,
                            identidadeSensorProfundidade: identidadeSensorProfundidade,
                            comSated: false,
                            comSoma: false)
                ).WithSync();
            if (resultadoSensor.TryGetValue(out SensorProfundidade sensorProfundidade, out AvisosSensorProfundidade avisos) && avisos == AvisosSensorProfundidade.Nenhum)
            {
                TratorDegree = sensorProfundidade.Status.RotationTrator;
                ImplementoDegree = sensorProfundidade.Status.RotationImplemento;
            }
        }

        private async Task Salvar()
        {
            // Builds the configuration from the current property values, so edits and refreshed
            // angles are sent together. The order is distance, height, tractor angle, implement
            // angle, filter.
            if (identidadeDispositivo == null || identidadeSensorProfundidade == null) return;
            var configuracao = new ConfiguracaoSensorProfundidade(
                DistanciaCm,
                AlturaCm,
                TratorDegree,
                ImplementoDegree,
                Filtro);

            var avisoSalvar = await bus.Send(new ConfigurarSensorProfundidade(
                identidadeDispositivo,
                identidadeSensorProfundidade,
                configuracao)).WithSync();

            // Any warning other than Nenhum is shown by its enum name, and the save confirmation
            // is skipped.
            if (avisoSalvar != AvisosSensorProfundidade.Nenhum)
            {
                await messageDialog.ShowAsync(avisoSalvar.ToString(), "Erro Sensor Profunidade").WithSync();
                return;
            }
            ShowPopupSalvar?.Execute(null);
        }

        /// <summary>
        /// This explicit implementation is reached only through an IDisposable reference, and it
        /// forwards to the base class Dispose.
        /// </summary>
        void IDisposable.Dispose() => base.Dispose();
    }
}
