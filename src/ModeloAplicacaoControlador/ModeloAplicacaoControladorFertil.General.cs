/*
 * Holds the view-model state of a fertilizer application controller and keeps it in step with the
 * overridden base hooks. ControladorInicializado loads goals, live indicators, sensors and
 * parameters from the controller configuration, makes an editable copy of the parameters, and then
 * totals the indicators of the other work sessions. ControladorAlterado and
 * SessaoDeTrabalhoAlterado refresh indicators, tank percentages, speed and GPS, and
 * CalcularIndicadoresTela merges live values with the other-session totals into
 * IndicadoresParaTela. User commands send ParametrosEditavel back over the Bus, load shape
 * polygons for the map, or refill the tank. Parametros mirrors the device, while
 * ParametrosEditavel is the copy that edits and SetInitialDoses write to.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Input;
using Solribex.Framework.Aplicacao.Messaging;
using Solribex.Framework.Modelo.Consulta;
using Solribex.Mathematics.Model.Dimensions.PlaneAngle;
using Solribex.Mathematics.Model.Drawing;
using Solribex.Mathematics.Model.Geographic;
using Solribex.Maquina.Cadastro.DominioCapacidade.Mensagens.ModuloBase.Trabalhos;
using Solribex.Maquina.Cadastro.DominioCapacidade.Mensagens.ModuloBase.Trabalhos.Dados;
using Solribex.Maquina.Cadastro.DominioControlador.Mensagens.ModuloBase.Controladores;
using Solribex.Maquina.Cadastro.DominioControlador.Mensagens.ModuloBase.DispositivosAplicando;
using Solribex.Maquina.Cadastro.DominioControlador.Mensagens.ModuloBase.DispositivosControlando;
using Solribex.Maquina.Cadastro.DominioControlador.Mensagens.ModuloBase.TiposAplicacao;
using Solribex.Maquina.Cadastro.DominioControlador.Mensagens.ModuloFertil.Alarmes;
using Solribex.Maquina.Cadastro.DominioControlador.Mensagens.ModuloFertil.DispositivosAplicando;
using Solribex.Maquina.Cadastro.DominioControlador.Mensagens.ModuloFertil.DispositivosControlando;
using Solribex.Maquina.Cadastro.DominioControlador.Mensagens.ModuloFertil.Indicadores;
using Solribex.Maquina.Cadastro.DominioControlador.Mensagens.ModuloFertil.Sensores;
using Solribex.Maquina.Cadastro.DominioControlador.Mensagens.ModuloFertil.TiposAplicacao;
using Solribex.Maquina.Controladores.Mensagens.Controladores;
using Solribex.Maquina.Controladores.Mensagens.Fertil;
using Solribex.Maquina.Controladores.Mensagens.Fertil.ComandoFertilEspecifico;
using Solribex.Maquina.Mensagens.ModuloCapacidade.TrabalhosPorAplicacao;
using Solribex.Maquina.Mensagens.ModuloCapacidade.TrabalhosPorAplicacao.Dados;
using Solribex.Maquina.Mensagens.ModuloControlador.Indicadores.Dados;
using Solribex.Maquina.Mensagens.ModuloControlador.Sensores.Dados;
using Solribex.Maquina.Mensagens.ModuloControlador.TiposAplicacao.Dados;
using Solribex.Maquina.Mensagens.ModuloControlador.TiposAplicacao.Dados.Parametros;
using Solribex.Maquina.Mensagens.ModuloOperacao.SessoesDeTrabalho;
using Solribex.Maquina.Mensagens.ModuloOperacao.SessoesDeTrabalho.Dados;
using Solribex.Presentation.View;

namespace Solribex.Maquina.Controladores.ModeloAplicacao.Fertil.ModeloAplicacaoControlador
{
    /// <summary>
    /// Derived classes supply ComandoFertil, and the message hooks and commands are shared here.
    /// Members reached through the base, such as Controlador, Bus, SessaoDoDispositivo and
    /// TrabalhoSelecionado, are read here but defined in the base.
    /// </summary>
    public abstract class ModeloAplicacaoControladorFertil : Solribex.Maquina.Controladores.ModeloAplicacao.ModeloAplicacaoControlador
    {
        /// <summary>
        /// Speed threshold for UpdateFloorLines. ControladorAlterado compares the raw, unfloored
        /// status speed against it, so 0.69 gives false and 0.7 gives true.
        /// </summary>
        private const float VelocidadeMinima = 0.7f;

        /// <summary>
        /// Raised once ControladorInicializado has loaded goals, indicators, sensors and parameters
        /// and computed the tank levels, so handlers can read them. The other-session totals are
        /// still being fetched at that point.
        /// </summary>
        public event EventHandler EventoControladorInicializado;

        /// <summary>
        /// Supplied by each concrete controller.
        /// </summary>
        public abstract ComandoFertil ComandoFertil { get; }

        /// <summary>
        /// Running totals of every work session of the same work-per-application except the live
        /// one. CriarIndicadoresOutrasSecoesDeTrabalho rebuilds them, and CalcularIndicadoresTela
        /// merges them with Indicadores.
        /// </summary>
        private Maquina.Cadastro.DominioControlador.Mensagens.ModuloFertil.Indicadores.IndicadoresFertil indicadoresOutrasSecoesDeTrabalho = new Maquina.Cadastro.DominioControlador.Mensagens.ModuloFertil.Indicadores.IndicadoresFertil();

        /// <summary>
        /// Creates the three commands around the async handlers and every data object up front.
        /// Bindings and the SubstituirValores calls in the hooks therefore find instances, not
        /// null, before the controller is initialized.
        /// </summary>
        protected ModeloAplicacaoControladorFertil(Bus bus, MessageDialog messageDialog, SynchronizationContext synchronizationContext)
            : base(bus, messageDialog, synchronizationContext)
        {
            ComandoAlteraParametroFertil = new SynchronizedCommand(AlterarParametroFertil, SynchronizationBehavior.Ignore, true);
            ComandoCarregarShape = new SynchronizedCommand(CarregarMapaDeShape, SynchronizationBehavior.Ignore, true);
            ComandoAlteraMetas = new SynchronizedCommand(AlterarMetasFertil, SynchronizationBehavior.Ignore, true);

            MetasIndicador = new MetasIndicadorFertil();
            MetasSensor = new MetasSensorFertil();
            MetasAlarme = new MetasAlarmeFertil();
            Indicadores = new Cadastro.DominioControlador.Mensagens.ModuloFertil.Indicadores.IndicadoresFertil();
            indicadoresOutrasSecoesDeTrabalho = new Cadastro.DominioControlador.Mensagens.ModuloFertil.Indicadores.IndicadoresFertil();
            IndicadoresTrabalho = new Cadastro.DominioControlador.Mensagens.ModuloFertil.Indicadores.IndicadoresFertil();
            Sensores = new SensoresFertil();
            // Parametros and ParametrosEditavel start as separate instances.
            // ControladorInicializado later replaces the editable one with a clone of Parametros.
            Parametros = new ParametroTipoAplicacaoFertil();
            ParametrosEditavel = new ParametroTipoAplicacaoFertil();
        }
     
        #region > Propriedades

        /// <summary>
        /// Goal objects are filled in place by SubstituirValores, from the controller configuration
        /// and from DispositivoAplicandoAlterado. The references themselves are read-only.
        /// </summary>
        public MetasIndicadorFertil MetasIndicador { get; }
        public MetasSensorFertil MetasSensor { get; }
        public MetasAlarmeFertil MetasAlarme { get; }
        /// <summary>
        /// Live indicators of the current session. They are filled in place and never reassigned,
        /// so bindings keep one reference.
        /// </summary>
        public Cadastro.DominioControlador.Mensagens.ModuloFertil.Indicadores.IndicadoresFertil Indicadores { get; }

        private Cadastro.DominioControlador.Mensagens.ModuloFertil.Indicadores.IndicadoresFertil indicadoresTrabalho;



        public Cadastro.DominioControlador.Mensagens.ModuloFertil.Indicadores.IndicadoresFertil IndicadoresTrabalho
        {
            get => indicadoresTrabalho;
            private set
            {
                if (Equals(indicadoresTrabalho, value)) return;
                indicadoresTrabalho = value;
                OnPropertyChanged();
            }
        }

        private SensoresFertil sensores;

        /// <summary>
        /// Refreshed in place from StatusControlador.Sensores on initialization and on every
        /// controller change.
        /// </summary>
        public SensoresFertil Sensores
        {
            get => sensores;
            protected set
            {
                if (Equals(sensores, value)) return;
                sensores = value;
                OnPropertyChanged();
            }
        }

        private ParametroTipoAplicacaoFertil parametros;

        /// <summary>
        /// Mirror of the parameters the device holds. DispositivoControlandoAlterado compares it
        /// against the controller configuration to decide whether to rebuild Controlador.
        /// </summary>
        public ParametroTipoAplicacaoFertil Parametros
        {
            get => parametros;
            protected set
            {
                if (Equals(parametros, value)) return;
                parametros = value;
                OnPropertyChanged();
            }
        }

        private ParametroTipoAplicacaoFertil parametrosEditavel;
        /// <summary>
        /// Working copy that edits and SetInitialDoses write into, so edits here leave Parametros
        /// untouched. AlterarParametroFertil and AlterarMetasFertil hand this very instance to the
        /// device objects they send. DispositivoControlandoAlterado overwrites it with the device
        /// values, which discards edits not yet sent.
        /// </summary>
        public ParametroTipoAplicacaoFertil ParametrosEditavel
        {
            get => parametrosEditavel;
            set
            {
                if (Equals(parametrosEditavel, value)) return;
                parametrosEditavel = value;
                OnPropertyChanged();
            }
        }

        private ObservableCollection<InformacaoShapePoligono> informacaoShapePoligono= new ObservableCollection<InformacaoShapePoligono>();

        /// <summary>
        /// One entry is appended per successful CarregarMapaDeShape call. The collection is not
        /// cleared in this file, so repeated loads add further entries.
        /// </summary>
        public ObservableCollection<InformacaoShapePoligono> InformacaoShapePoligono
        {
            get => informacaoShapePoligono;
            private set
            {
                if (Equals(informacaoShapePoligono, value)) return;
                informacaoShapePoligono = value;
                OnPropertyChanged();
            }
        }

        private Collection<ShapePoligono> polygonosListKdTree = new Collection<ShapePoligono>();
        /// <summary>
        /// Polygons of the last loaded shape, each one cloned. CarregarMapaDeShape assigns a new
        /// collection per load, which raises the change notification, and then fills it.
        /// </summary>
        public Collection<ShapePoligono> PolygonosListKdTree
        {
            get => polygonosListKdTree;
            private set
            {
                if (Equals(polygonosListKdTree, value)) return;
                polygonosListKdTree = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// Each wraps an async handler: ComandoAlteraParametroFertil runs AlterarParametroFertil,
        /// ComandoAlteraMetas runs AlterarMetasFertil and ComandoCarregarShape runs
        /// CarregarMapaDeShape. All three are disposed in Dispose.
        /// </summary>
        public ICommand ComandoAlteraParametroFertil { get; }
        public ICommand ComandoAlteraMetas { get; }
        public ICommand ComandoCarregarShape { get; }

        #endregion > Propriedades

        #region > Indicadores

        private float? porcentagemTanque1 = 0f;

        /// <summary>
        /// Fill level of tank 1 in percent, capped at 100 by AtualizarPorcentagemTanque. Tanks 2
        /// and 3 follow the same rule.
        /// </summary>
        public float? PorcentagemTanque1
        {
            get => porcentagemTanque1;
            private set
            {
                if (Equals(porcentagemTanque1, value)) return;
                porcentagemTanque1 = value;
                OnPropertyChanged();
            }
        }


        private float? porcentagemTanque2 = 0;

        public float? PorcentagemTanque2
        {
            get => porcentagemTanque2;
            private set
            {
                if (Equals(porcentagemTanque2, value)) return;
                porcentagemTanque2 = value;
                OnPropertyChanged();
            }
        }


        private float? porcentagemTanque3 = 0;

        public float? PorcentagemTanque3
        {
            get => porcentagemTanque3;
            private set
            {
                if (Equals(porcentagemTanque3, value)) return;
                porcentagemTanque3 = value;
                OnPropertyChanged();
            }
        }





        private bool updateFloorLines;

        /// <summary>
        /// True while the last reported speed is at or above VelocidadeMinima. It is set on each
        /// ControladorAlterado.
        /// </summary>
        public bool UpdateFloorLines
        {
            get => updateFloorLines;
            set
            {
                if (updateFloorLines == value)
                    return;
                updateFloorLines = value;
                OnPropertyChanged();
            }
        }

        private ArcDegree selectedVehicleGpsHeading;
        /// <summary>
        /// Heading and position of the vehicle, copied from StatusControlador on every controller
        /// change.
        /// </summary>
        public ArcDegree SelectedVehicleGpsHeading
        {
            get => selectedVehicleGpsHeading;
            set
            {
                if (selectedVehicleGpsHeading == value)
                    return;
                selectedVehicleGpsHeading = value;
                OnPropertyChanged();
            }
        }

        private Position2D selectedVehiclePosicaoGps;
        public Position2D SelectedVehiclePosicaoGps
        {
            get => selectedVehiclePosicaoGps;
            set
            {
                if (EqualityComparer<Position2D>.Default.Equals(selectedVehiclePosicaoGps, value)) return;
                selectedVehiclePosicaoGps = value;
                OnPropertyChanged();
            }
        }

        private float velocidade;
        /// <summary>
        /// Whole part of the reported speed, so 5.8 becomes 5. The threshold check for
        /// UpdateFloorLines uses the unfloored value.
        /// </summary>
        public float Velocidade
        {
            get => velocidade;
            private set
            {
                if (velocidade == value)
                    return;
                velocidade = value;
                OnPropertyChanged();
            }
        }

        private float dose1;
        /// <summary>
        /// Dose shown when SetInitialDoses finds no new goal: it copies Parametros.Dose1 here, or 0
        /// when that is null. When a goal differs, the value goes to ParametrosEditavel instead,
        /// and this property keeps its previous value. Dose2 and Dose3 follow the same rule.
        /// </summary>
        public float Dose1
        {
            get => dose1;
            set
            {
                if (dose1 == value)
                    return;
                dose1 = value;
                OnPropertyChanged();
            }
        }

        private float dose2;
        public float Dose2
        {
            get => dose2;
            set
            {
                if (dose2 == value)
                    return;
                dose2 = value;
                OnPropertyChanged();
            }
        }

        private float dose3;
        public float Dose3
        {
            get => dose3;
            set
            {
                if (dose3 == value)
                    return;
                dose3 = value;
                OnPropertyChanged();
            }
        }


        private bool testarSemEletronica;

        public bool TestarSemEletronica
        {
            get => testarSemEletronica;
            set
            {
                if (testarSemEletronica == value)
                    return;
                testarSemEletronica = value;
                OnPropertyChanged();
            }
        }




        private IndicadoresFertil indicadoresParaTela= new IndicadoresFertil();

        /// <summary>
        /// Combined live and other-session indicators shown on screen. A fresh instance is assigned
        /// after the other-session totals are rebuilt, and CalcularIndicadoresTela refills it in
        /// place.
        /// </summary>
        public IndicadoresFertil IndicadoresParaTela
        {
            get => indicadoresParaTela; 
            private set
            {
                if (Equals(indicadoresParaTela, value)) return;
                indicadoresParaTela = value;
                OnPropertyChanged();
            }
        }


        #endregion Propriedades

        #region > Propriedades Protegidas

        /// <summary>
        /// Fertilizer application-type identity. SetInitialDoses combines it with the selected work
        /// to address the work-per-application.
        /// </summary>
        protected IdentidadeTipoAplicacao IdentidadeTipoAplicacao => FabricaIdentidadeTipoAplicacao.Fertil;

        #endregion > Propriedades Protegidas


        /// <summary>
        /// Sends a refill command for fertilizer with the given level in kilograms for this
        /// controller. Without an Identidade nothing is sent, and the method returns
        /// TempoDeEsperaInsuficiente, the value it starts with. Otherwise the Bus reply is returned
        /// as is.
        /// </summary>
        public async Task<AvisosControlador> AbastecerTanque(float nivelDeTanqueEmKg)
        {
            AvisosControlador result = AvisosControlador.TempoDeEsperaInsuficiente;

            if (Identidade != null)
            {
                result = await this.Bus.Send(new ComandoAbastecerTanque(Identidade.IdentidadeDispositivo, Identidade, EnumProduto.Fertilizante, nivelDeTanqueEmKg, true));
            }

            return result;
        }

        #region > Eventos

        /// <summary>
        /// Loads the whole state from the controller configuration. Order matters:
        /// AtualizarPorcentagemTanque divides Indicadores quantities by Parametros capacities, so
        /// both must be filled first, and the event is raised only after that.
        /// </summary>
        protected override void ControladorInicializado()
        {
            MetasIndicador.SubstituirValores(Controlador.ConfiguracaoControlador.ColecaoMetaIndicador.ListaMetas);
            MetasSensor.SubstituirValores(Controlador.ConfiguracaoControlador.ColecaoMetaSensor.ListaMetas);
            MetasAlarme.SubstituirValores(Controlador.ConfiguracaoControlador.ColecaoMetaAlarme.ListaMetas);

            Indicadores.SubstituirValores(Controlador.ConfiguracaoControlador.SessaoDeTrabalho.ColecaoValorIndicador.ListaIndicadores);
            Sensores.SubstituirValores(Controlador.StatusControlador.Sensores);
            Parametros.SubstituirValores(Controlador.ConfiguracaoControlador.ColecaoParametros.ListaParametros);
            // The editable parameters start as a clone, so edits in the view do not alter
            // Parametros before they are sent.
            ParametrosEditavel = parametros.Clone();
            AtualizarPorcentagemTanque();

            EventoControladorInicializado?.Invoke(this, EventArgs.Empty);

            // Started without await. The method returns while the other sessions are still being
            // queried, and CalcularIndicadoresTela runs when that query finishes.
            CriarIndicadoresOutrasSecoesDeTrabalho();
        }

        /// <summary>
        /// Disposes the commands and the base once the controller ends.
        /// </summary>
        protected override void ControladorFinalizado()
        {
            Dispose();
        }

        /// <summary>
        /// Runs on each status update. Sensors and indicators are refreshed with the second
        /// argument true, unlike the first load. Tank levels are then recomputed, speed and GPS
        /// copied, and the screen indicators recalculated from the new live values and the stored
        /// other-session totals.
        /// </summary>
        protected override void ControladorAlterado()
        {
            Sensores.SubstituirValores(Controlador.StatusControlador.Sensores, true);
            Indicadores.SubstituirValores(Controlador.ConfiguracaoControlador.SessaoDeTrabalho.ColecaoValorIndicador.ListaIndicadores, true);
            AtualizarPorcentagemTanque();

            // A speed of 0.9 gives Velocidade 0 but UpdateFloorLines true, because the comparison
            // on the next line uses the raw value.
            Velocidade = MathF.Floor((float)Controlador.StatusControlador.Velocidade);
            UpdateFloorLines = Controlador.StatusControlador.Velocidade >= VelocidadeMinima;
            SelectedVehicleGpsHeading = Controlador.StatusControlador.Heading;
            SelectedVehiclePosicaoGps = Controlador.StatusControlador.Posicao;
            CalcularIndicadoresTela();
        }

        /// <summary>
        /// Refreshes live indicators and tank levels only. IndicadoresParaTela is recomputed on the
        /// next ControladorAlterado.
        /// </summary>
        protected override void SessaoDeTrabalhoAlterado()
        {

            Indicadores.SubstituirValores(Controlador.ConfiguracaoControlador.SessaoDeTrabalho.ColecaoValorIndicador.ListaIndicadores, true);
            AtualizarPorcentagemTanque();
            
        }

        /// <summary>
        /// Replaces the goals with those of the applying device and leaves indicators and
        /// parameters untouched.
        /// </summary>
        protected override void DispositivoAplicandoAlterado(Maquina.Mensagens.ModuloControlador.DispositivosAplicando.Dados.DispositivoAplicando dispositivoAplicando)
        {
            MetasIndicador.SubstituirValores(dispositivoAplicando.ColecaoMetaIndicador.ListaMetas);
            MetasSensor.SubstituirValores(dispositivoAplicando.ColecaoMetaSensor.ListaMetas);
            MetasAlarme.SubstituirValores(dispositivoAplicando.ColecaoMetaAlarme.ListaMetas);
        }

        /// <summary>
        /// Copies the controlling device parameters into Parametros and ParametrosEditavel, and the
        /// latter copy overwrites any edit not yet sent.
        /// </summary>
        protected override void DispositivoControlandoAlterado(Maquina.Mensagens.ModuloControlador.DispositivosControlando.Dados.DispositivoControlando dispositivoControlando)
        {
            if (Controlador == null)
                return;
            
            // Read before Parametros is overwritten, so it holds the configuration values to
            // compare against.
            var parametroTipoAplicacaoFertilAtual = Controlador.ConfiguracaoControlador.ObterParametro<ParametroTipoAplicacaoFertil>();

            Parametros.SubstituirValores(dispositivoControlando.ColecaoParametros.ListaParametros);
            ParametrosEditavel.SubstituirValores(dispositivoControlando.ColecaoParametros.ListaParametros);


            // When the device parameters differ from the configuration, Controlador is rebuilt
            // from a clone with a new ConfiguracaoControlador whose only new part is the parameter
            // collection. Identity, status, session, licence, goals, microcontroller identity and
            // sections are carried over from the clone.
            if (!parametroTipoAplicacaoFertilAtual.Equals(Parametros))
            {
                var controladorClone = Controlador.Clone();

                Controlador = new Cadastro.DominioControlador.Mensagens.ModuloBase.Controladores.Controlador(controladorClone.Identidade,
                    controladorClone.StatusControlador, new Cadastro.DominioControlador.Mensagens.ModuloBase.Controladores.ConfiguracaoControlador(
                        controladorClone.ConfiguracaoControlador.SessaoDeTrabalho,
                        controladorClone.ConfiguracaoControlador.Configurado,
                        controladorClone.ConfiguracaoControlador.Licenca,
                        controladorClone.ConfiguracaoControlador.ColecaoMetaSensor,
                        controladorClone.ConfiguracaoControlador.ColecaoMetaAlarme,
                        controladorClone.ConfiguracaoControlador.ColecaoMetaIndicador,
                        new ColecaoParametroTipoAplicacao(Parametros.ListarParametros()),
                        controladorClone.ConfiguracaoControlador.IdentidadeMicrocontrolador),
                        controladorClone.Secoes.ToArray());
            }
        }
        /// <summary>
        /// Loads the planning shape of the pointed work-per-application for the map. A failed
        /// query, or a planning code other than 6, ends the method silently and leaves the map data
        /// unchanged.
        /// </summary>
        protected async Task CarregarMapaDeShape()
        {
            if (Controlador == null)
                return;

            Result<TrabalhoPorAplicacao, AvisosTrabalhoPorAplicacao> consultaTrabalhoPorAplicacao;
            var query = new ObterTrabalhoPorAplicacao(Controlador.Identidade.IdentidadeDispositivo, Controlador.ConfiguracaoControlador.SessaoDeTrabalho.IdentidadeTrabalhoPorAplicacaoApontado);
            consultaTrabalhoPorAplicacao = await this.Bus.Send(query);
            if (consultaTrabalhoPorAplicacao.TryGetValue(out var trabalhoPorAplicacao, out _))
            {
                if (trabalhoPorAplicacao.InformacaoPlanejamento.Code != 6)
                    return;

                var consultaTrabalho = new ObterInformacaoTrabalho<InformacaoShapePoligono>(Controlador.Identidade.IdentidadeDispositivo, trabalhoPorAplicacao.InformacaoPlanejamento);
                var resultadoTrabalho = await this.Bus.Send(consultaTrabalho);
                if (resultadoTrabalho.TryGetValue(out var informacaoTrabalhoObtida, out _))
                {
                    // A new collection is assigned first so PropertyChanged fires. The Adds below
                    // raise nothing, since Collection<T> is not observable, and the appended
                    // InformacaoShapePoligono entry is what signals the filled list.
                    PolygonosListKdTree = new Collection<ShapePoligono>();

                    // The fetched information and each polygon are both cloned, so the map holds
                    // copies separate from the query result.
                    foreach (var item in informacaoTrabalhoObtida.Clone().Poligonos)
                    {
                        PolygonosListKdTree.Add(item.Clone());
                        
                    }

                    #region Preenchendo o Shape Poligono
                    
                    // Appends an entry wrapping the new list, and earlier entries stay in the
                    // collection.
                    InformacaoShapePoligono.Add(new InformacaoShapePoligono(PolygonosListKdTree));
                    #endregion
                }
            }
        }

        /// <summary>
        /// Aligns the doses with the theoretical dose goals of the selected work. The method
        /// returns without effect when no work is selected or the query fails.
        /// </summary>
        protected async Task SetInitialDoses()
        {
            
            if (TrabalhoSelecionado == null)
            {
                return;
            }

            // The identity pairs the selected work with the fertilizer application type.
            var queVaiNaAplicacao = new Maquina.Mensagens.ModuloCapacidade.TrabalhosPorAplicacao.ObterTrabalhoPorAplicacao(SessaoDoDispositivo.Identidade.IdentidadeDispositivo, new IdentidadeTrabalhoPorAplicacao(TrabalhoSelecionado.Identidade, this.IdentidadeTipoAplicacao));
            Result<TrabalhoPorAplicacao, AvisosTrabalhoPorAplicacao> consultaTrabalhoPorAplicacao = await this.Bus.Send(queVaiNaAplicacao);
            if (consultaTrabalhoPorAplicacao.TryGetValue(out var trabalhoPorAplicacao, out _))
            {
                var metasSensorFertil = new Cadastro.DominioControlador.Mensagens.ModuloFertil.Sensores.MetasSensorFertil();
                metasSensorFertil.SubstituirValores(trabalhoPorAplicacao.ColecaoMetaSensor.ListaMetas);
                // Posted to SynchronizationContext so the bound properties change on that context.
                // The goals were copied into a local object beforehand.
                SynchronizationContext.Post((e) => {
                    var mudou = false;
                    // Each of the three doses follows one rule. When the goal average exists and
                    // differs from Parametros, it goes into ParametrosEditavel and marks a change;
                    // otherwise the displayed Dose takes the current parameter, or 0 when null.
                    // With Parametros.Dose1 at 120, a goal of 150 sets ParametrosEditavel.Dose1 to
                    // 150, while a goal of 120 or none sets Dose1 to 120.
                    if (metasSensorFertil.DoseTeoricaUm?.Media != null 
                        && !Equals(Parametros.Dose1, metasSensorFertil.DoseTeoricaUm?.Media))
                    {
                        ParametrosEditavel.Dose1 = metasSensorFertil.DoseTeoricaUm?.Media;
                        mudou = true;
                    }
                    else
                        Dose1 = Parametros.Dose1 ?? 0;
                    
                    if (metasSensorFertil.DoseTeoricaDois?.Media != null &&
                        !Equals(Parametros.Dose2, metasSensorFertil.DoseTeoricaDois?.Media))
                    {
                        ParametrosEditavel.Dose2 = metasSensorFertil.DoseTeoricaDois?.Media;
                        mudou = true;
                    }
                    else
                        Dose2 = Parametros.Dose2 ?? 0;
                    
                    if (metasSensorFertil.DoseTeoricaTres?.Media != null &&
                        !Equals(Parametros.Dose3, metasSensorFertil.DoseTeoricaTres?.Media))
                    {
                        ParametrosEditavel.Dose3 = metasSensorFertil.DoseTeoricaTres?.Media;
                        mudou = true;
                    }
                    else
                        Dose3 = Parametros.Dose3 ?? 0;

                    // Any changed dose sends ParametrosEditavel to the controlling device through
                    // AlterarParametroFertil, once for all three.
                    if (mudou)
                        ComandoAlteraParametroFertil.Execute(null);
                }, null);
            }
        }

        /// <summary>
        /// Totals the indicators of every other session of the same work-per-application, then
        /// recomputes the screen indicators. A failed query shows a dialog with the warning and
        /// leaves the previous totals in place.
        /// </summary>
        private async Task CriarIndicadoresOutrasSecoesDeTrabalho()
        {
            if (Controlador == null)
                return;

            // Arguments 0, 100 and false are passed as given, and only the sessions in the
            // returned page are counted.
            var queryTodasSessoesDeTrabalhoPorTrabalhoPorAplicacao =
                new ObterTodasSessoesDeTrabalhoPorTrabalhoPorAplicacao(
                    Controlador.Identidade.IdentidadeDispositivo,
                    Controlador.ConfiguracaoControlador.SessaoDeTrabalho
                        .IdentidadeTrabalhoPorAplicacaoApontado, 0, 100, false);
            var consultaSessoesDeTrabalho = await this.Bus.Send(queryTodasSessoesDeTrabalhoPorTrabalhoPorAplicacao);
            if (!consultaSessoesDeTrabalho.TryGetValue(out PaginaResultado<SessaoDeTrabalho> sessoesDeTrabalho, out var aviso))
            {
                await this.MessageDialog.ShowAsync($"Sessões de trabalho não encontradas {aviso}");
                return;
            }


            #region Criando os indicadores

            // Every total starts at 0 except VelocidadeMinima. It starts null, so the first
            // recorded minimum is taken as is rather than compared against 0.
            indicadoresOutrasSecoesDeTrabalho = new IndicadoresFertil()
            {

                AmperMaximo = 0,
                AreaPecorrida = 0,
                AreaTrabalhada = 0,
                DistanciaTrabalhada = 0,
                MotorOcioso = 0,
                Rendimento = 0,
                TempoEmTranslado = 0,
                TempoImprodutivo = 0,
                TempoProdutivo = 0,
                VelocidadeMaxima = 0,
                VelocidadeMedia = 0,
                VelocidadeMinima = null,
                QuantidadeProduto1 = 0,
                QuantidadeProduto2 = 0,
                QuantidadeProduto3 = 0

            };

            #endregion

            #region Obtendo os indicadores
            // The live session is skipped because its values already arrive in Indicadores.
            // Counting it here would double them on screen.
            foreach (var sessaoDeTrabalho in sessoesDeTrabalho.Itens.ToArray())
            {
                if (sessaoDeTrabalho.Identidade == Controlador.ConfiguracaoControlador.SessaoDeTrabalho.Identidade)
                {
                    continue;
                }

                var indicadoresTemp = new IndicadoresFertil();
                indicadoresTemp.SubstituirValores(sessaoDeTrabalho.ColecaoValorIndicador.ListaIndicadores);

                // Additive values, where a null in a session counts as 0. Rendimento and
                // VelocidadeMedia are not accumulated and stay 0.
                indicadoresOutrasSecoesDeTrabalho.AreaPecorrida += indicadoresTemp.AreaPecorrida ?? 0;
                indicadoresOutrasSecoesDeTrabalho.AreaTrabalhada += indicadoresTemp.AreaTrabalhada ?? 0;
                indicadoresOutrasSecoesDeTrabalho.DistanciaTrabalhada += indicadoresTemp.DistanciaTrabalhada ?? 0;
                indicadoresOutrasSecoesDeTrabalho.MotorOcioso += indicadoresTemp.MotorOcioso ?? 0;
                indicadoresOutrasSecoesDeTrabalho.TempoEmTranslado += indicadoresTemp.TempoEmTranslado ?? 0;
                indicadoresOutrasSecoesDeTrabalho.TempoImprodutivo += indicadoresTemp.TempoImprodutivo ?? 0;
                indicadoresOutrasSecoesDeTrabalho.TempoProdutivo += indicadoresTemp.TempoProdutivo ?? 0;

                // Maxima start at 0, so the running total is never null here. Sessions with 12 and
                // 15 give 15.
                if (indicadoresTemp.AmperMaximo != null)
                {
                    indicadoresOutrasSecoesDeTrabalho.AmperMaximo = Math.Max(indicadoresOutrasSecoesDeTrabalho.AmperMaximo.GetValueOrDefault(), indicadoresTemp.AmperMaximo.GetValueOrDefault());
                }

                if (indicadoresTemp.VelocidadeMaxima != null)
                {
                    indicadoresOutrasSecoesDeTrabalho.VelocidadeMaxima = Math.Max(indicadoresOutrasSecoesDeTrabalho.VelocidadeMaxima.GetValueOrDefault(), indicadoresTemp.VelocidadeMaxima.GetValueOrDefault());
                }

                // Sessions with 3.2, none and 2.5 give 3.2 after the first and 2.5 at the end.
                if (indicadoresTemp.VelocidadeMinima != null)
                {
                    indicadoresOutrasSecoesDeTrabalho.VelocidadeMinima = indicadoresOutrasSecoesDeTrabalho.VelocidadeMinima == null 
                        ? indicadoresTemp.VelocidadeMinima 
                        : Math.Min(indicadoresOutrasSecoesDeTrabalho.VelocidadeMinima.GetValueOrDefault(), indicadoresTemp.VelocidadeMinima.GetValueOrDefault());
                }
                
                // Quantities are not summed. A non-null session value replaces the total when it
                // is above 0, and the total starts at 0, not null. Sessions with 40, 0 and 25
                // leave 25, the last positive value, since a 0 never replaces an earlier one.
                if (indicadoresTemp.QuantidadeProduto1 != null 
                    && (indicadoresOutrasSecoesDeTrabalho.QuantidadeProduto1 == null 
                    || indicadoresTemp.QuantidadeProduto1 > 0) 
                    )
                {
                    indicadoresOutrasSecoesDeTrabalho.QuantidadeProduto1 = indicadoresTemp.QuantidadeProduto1;
                }

                if (indicadoresTemp.QuantidadeProduto2 != null 
                    && (indicadoresOutrasSecoesDeTrabalho.QuantidadeProduto2 == null 
                    || indicadoresTemp.QuantidadeProduto2 > 0) 
                    )
                {
                    indicadoresOutrasSecoesDeTrabalho.QuantidadeProduto2 = indicadoresTemp.QuantidadeProduto2;
                }

                if (indicadoresTemp.QuantidadeProduto3 != null 
                    && (indicadoresOutrasSecoesDeTrabalho.QuantidadeProduto3 == null 
                    || indicadoresTemp.QuantidadeProduto3 > 0) 
                    )
                {
                    indicadoresOutrasSecoesDeTrabalho.QuantidadeProduto3 = indicadoresTemp.QuantidadeProduto3;

                }


            }
            // A fresh instance is assigned so bindings receive PropertyChanged, and
            // CalcularIndicadoresTela then fills it.
            IndicadoresParaTela = new IndicadoresFertil();
            CalcularIndicadoresTela();
            #endregion



        }



        /// <summary>
        /// Builds the screen indicators by combining the live session (Indicadores) with the totals
        /// of the other sessions. Areas, distance and times are added. Maxima and product
        /// quantities take the larger of the two, and the minimum speed the smaller of those
        /// recorded. Rendimento and VelocidadeMedia come only from the live session. Otherwise a
        /// null on either side counts as 0.
        /// </summary>
        private void CalcularIndicadoresTela()
        {
             // Enumerable.Min over nullables skips nulls and yields null only when both values are
             // null. Live 2.5 with other sessions null gives 2.5, and both null gives 0.
             ICollection<ValorIndicador> valoresIndicador = [
                new(FabricaIdentidadeIndicadorFertil.AmperMaximo, Math.Max(Indicadores.AmperMaximo ?? 0, indicadoresOutrasSecoesDeTrabalho.AmperMaximo ?? 0)),
                new(FabricaIdentidadeIndicadorFertil.AreaPecorrida, (Indicadores.AreaPecorrida ?? 0) + (indicadoresOutrasSecoesDeTrabalho.AreaPecorrida ?? 0)),
                new(FabricaIdentidadeIndicadorFertil.AreaTrabalhada, (Indicadores.AreaTrabalhada ?? 0) + (indicadoresOutrasSecoesDeTrabalho.AreaTrabalhada ?? 0)),
                new(FabricaIdentidadeIndicadorFertil.DistanciaTrabalhada, (Indicadores.DistanciaTrabalhada ?? 0) + (indicadoresOutrasSecoesDeTrabalho.DistanciaTrabalhada ?? 0)),
                new(FabricaIdentidadeIndicadorFertil.MotorOcioso, (Indicadores.MotorOcioso ?? 0) + (indicadoresOutrasSecoesDeTrabalho.MotorOcioso ?? 0)),
                new(FabricaIdentidadeIndicadorFertil.Rendimento, Indicadores.Rendimento ?? 0),
                new(FabricaIdentidadeIndicadorFertil.TempoEmTranslado, (Indicadores.TempoEmTranslado ?? 0) + (indicadoresOutrasSecoesDeTrabalho.TempoEmTranslado ?? 0)),
                new(FabricaIdentidadeIndicadorFertil.TempoImprodutivo, (Indicadores.TempoImprodutivo ?? 0) + (indicadoresOutrasSecoesDeTrabalho.TempoImprodutivo ?? 0)),
                new(FabricaIdentidadeIndicadorFertil.TempoProdutivo, (Indicadores.TempoProdutivo ?? 0) + (indicadoresOutrasSecoesDeTrabalho.TempoProdutivo ?? 0)),
                new(FabricaIdentidadeIndicadorFertil.VelocidadeMaxima, Math.Max(Indicadores.VelocidadeMaxima ?? 0, indicadoresOutrasSecoesDeTrabalho.VelocidadeMaxima ?? 0)),
                new(FabricaIdentidadeIndicadorFertil.VelocidadeMedia, Indicadores.VelocidadeMedia ?? 0),
                new(FabricaIdentidadeIndicadorFertil.VelocidadeMinima, new[] { Indicadores.VelocidadeMinima, indicadoresOutrasSecoesDeTrabalho.VelocidadeMinima }.Min() ?? 0),
                new(FabricaIdentidadeIndicadorFertil.QuantidadeProduto1, Math.Max(Indicadores.QuantidadeProduto1 ?? 0,indicadoresOutrasSecoesDeTrabalho.QuantidadeProduto1 ?? 0)),
                new(FabricaIdentidadeIndicadorFertil.QuantidadeProduto2, Math.Max(Indicadores.QuantidadeProduto2 ?? 0, indicadoresOutrasSecoesDeTrabalho.QuantidadeProduto2 ?? 0)),
                new(FabricaIdentidadeIndicadorFertil.QuantidadeProduto3, Math.Max(Indicadores.QuantidadeProduto3 ?? 0, indicadoresOutrasSecoesDeTrabalho.QuantidadeProduto3 ?? 0)),

             ];
            // Filled in place. Calls from ControladorAlterado reuse the instance last assigned, by
            // CriarIndicadoresOutrasSecoesDeTrabalho or by the field initializer.
            IndicadoresParaTela.SubstituirValores(valoresIndicador, true);
        }




        #endregion Eventos

        #region > Funções Privadas

        /// <summary>
        /// Disposes the three commands, then the base. The casts hold because the constructor
        /// creates each command as a SynchronizedCommand.
        /// </summary>
        private void Dispose()
        {
            ((SynchronizedCommand) ComandoAlteraParametroFertil)?.Dispose();
            ((SynchronizedCommand) ComandoCarregarShape)?.Dispose();
            ((SynchronizedCommand) ComandoAlteraMetas)?.Dispose();

            base.Dispose();
        }

        /// <summary>
        /// Sends ParametrosEditavel to the controlling device and shows the result text from the
        /// repository. A null device ends the method without a message.
        /// </summary>
        private async Task AlterarParametroFertil()
        {
            var dispositivoControlando = await ObterDispositivoControlando<ParametroTipoAplicacaoFertil>();

            if (dispositivoControlando == null)
                return;

            // The editable instance itself is attached, not a copy, so it is the object passed to
            // the repository.
            dispositivoControlando.Parametros = parametrosEditavel;

            var alterarDispositivoControlando = await RepositorioDispositivoControlandoFertil.Alterar(this.Bus, SessaoDoDispositivo.Identidade.IdentidadeDispositivo, dispositivoControlando);

            await this.MessageDialog.ShowAsync(alterarDispositivoControlando.ToString());
        }

        /// <summary>
        /// Reads the applying device, with this device identity passed as both arguments, then
        /// attaches ParametrosEditavel as its Parametros and saves it. The goals on the device are
        /// sent back as read. A failed read shows the warning under an error title and stops.
        /// </summary>
        private async Task AlterarMetasFertil()
        {
            var resultadoObterDispositivoAplicando = await RepositorioDispositivoAplicandoFertil.Obter(this.Bus, SessaoDoDispositivo.Identidade.IdentidadeDispositivo, SessaoDoDispositivo.Identidade.IdentidadeDispositivo);

            if (!resultadoObterDispositivoAplicando.TryGetValue(out DispositivoAplicando<MetasSensorFertil, MetasAlarmeFertil, MetasIndicadorFertil, ParametroTipoAplicacaoFertil> dispositivoAplicando, out var aviso))
            {
                await this.MessageDialog.ShowAsync(aviso.ToString(), "Erro: Obter Dispositivo Aplicando");
                return;
            }

            dispositivoAplicando.Parametros = parametrosEditavel;

            var alterarDispositivoAplicando = await RepositorioDispositivoAplicandoFertil.Alterar(this.Bus, SessaoDoDispositivo.Identidade.IdentidadeDispositivo, dispositivoAplicando);

            await this.MessageDialog.ShowAsync(alterarDispositivoAplicando.ToString());
        }

        /// <summary>
        /// Each tank percentage is quantity divided by capacity times 100, capped at 100. A
        /// capacity not above 0 or a null quantity gives 0. For example, 250 of 1000 gives 25, and
        /// 1200 of 1000 gives 120, which is shown as 100.
        /// </summary>
        private void AtualizarPorcentagemTanque()
        {
            float porcentagem;

            porcentagem = Parametros.CapacidadeDoTanqueP1 > 0 && Indicadores.QuantidadeProduto1 != null ?
                ((float)Indicadores.QuantidadeProduto1 / (float)Parametros.CapacidadeDoTanqueP1) * 100 : 0;
            PorcentagemTanque1 = porcentagem > 100 ? 100 : porcentagem;

            porcentagem = Parametros.CapacidadeDoTanqueP2 > 0 && Indicadores.QuantidadeProduto2 != null ?
                ((float)Indicadores.QuantidadeProduto2 / (float)Parametros.CapacidadeDoTanqueP2) * 100 : 0;
            PorcentagemTanque2 = porcentagem > 100 ? 100 : porcentagem;

            porcentagem = Parametros.CapacidadeDoTanqueP3>0 && Indicadores.QuantidadeProduto3 != null ?
                ((float)Indicadores.QuantidadeProduto3 / (float)Parametros.CapacidadeDoTanqueP3) * 100 : 0;
            PorcentagemTanque3 = porcentagem > 100 ? 100 : porcentagem;
        }

        #endregion > Funções Privadas
    }
}
