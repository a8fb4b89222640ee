/*
 * Builds a seven-row speed table for one product and one motor of a controlling device, with up to
 * three products and one motor per section. OnRunStarting gets the device session over the bus and
 * loads the controlling device; if that fails it first obtains or creates the applying device,
 * then creates the controlling device. It then fills the product and motor name lists and
 * generates all three product tables. Changing speed, minimum rpm or calibration weight rebuilds
 * the current product's table from the weight entered and copies its rows into TabelaView.
 * Changing the selected product or motor goes through TaskMudarProdutoMotor, which reloads that
 * motor's limits and rebuilds only when the stored inputs have changed.
 */
using System.Collections.ObjectModel;
using System.Windows.Input;
using Solribex.Framework.Aplicacao.Messaging;
using Solribex.Maquina.Cadastro.DominioControlador.Mensagens.ModuloBase.DispositivosAplicando;
using Solribex.Maquina.Cadastro.DominioControlador.Mensagens.ModuloBase.DispositivosControlando;
using Solribex.Maquina.Cadastro.DominioControlador.Mensagens.ModuloFertil.Alarmes;
using Solribex.Maquina.Cadastro.DominioControlador.Mensagens.ModuloFertil.DispositivosAplicando;
using Solribex.Maquina.Cadastro.DominioControlador.Mensagens.ModuloFertil.DispositivosControlando;
using Solribex.Maquina.Cadastro.DominioControlador.Mensagens.ModuloFertil.Indicadores;
using Solribex.Maquina.Cadastro.DominioControlador.Mensagens.ModuloFertil.Sensores;
using Solribex.Maquina.Cadastro.DominioControlador.Mensagens.ModuloFertil.TiposAplicacao;
using Solribex.Maquina.Cadastro.DominioControlador.Mensagens.ModuloFertil.TiposControlador;
using Solribex.Maquina.Controladores.ModeloAplicacao.Fertil.Resources;
using Solribex.Maquina.Controladores.ModeloAplicacao.Fertil.Utils;
using Solribex.Maquina.Mensagens.ModuloControlador.DispositivosAplicando;
using Solribex.Maquina.Mensagens.ModuloControlador.DispositivosControlando;
using Solribex.Maquina.Mensagens.ModuloControlador.TiposControlador.Dados;
using Solribex.Maquina.Mensagens.ModuloOperacao.SessoesDoDispositivo;
using Solribex.Maquina.Mensagens.ModuloOperacao.SessoesDoDispositivo.Dados;
using Solribex.Presentation.View;
using Solribex.Presentation.View.UseCase;
using Solribex.Threading;

namespace Solribex.Maquina.Controladores.ModeloAplicacao.Fertil
{
    /// <inheritdoc />
    public class ModeloApresentacaoTabelaCalibracao : PresentationModelBase<IdentidadeTipoControlador, Void>
    {
        private readonly Bus bus;
        private readonly MessageDialog messageDialog;
        private readonly SynchronizationContext synchronizationContext;

        /// <summary>
        /// Filled by the TryGetValue in OnRunStarting; its device identity is passed to every
        /// repository call there.
        /// </summary>
        private SessaoDoDispositivo? sessaoDispositivo;
        private IdentidadeTipoControlador identidadeTipoControlador = new();

        /// <summary>
        /// Per-product calibration weight: the per-turn calibration times the test turn count,
        /// rounded to two decimals. TaskMudarProdutoMotor restores PesoCalibracao from these when
        /// the product changes.
        /// </summary>
        private float pesoCalibracao1;
        private float pesoCalibracao2;
        private float pesoCalibracao3;
        /// <summary>
        /// Per-product calibration per motor turn. Either PesoCalibracao divided by the turn count,
        /// or the average of the sections' stored calibration for that product. It is also compared
        /// against the row snapshot to decide whether to rebuild.
        /// </summary>
        private float mediaCalibracaoP1;
        private float mediaCalibracaoP2;
        private float mediaCalibracaoP3;

        /// <summary>
        /// Each product keeps its own seven rows, so switching products can reuse a table without
        /// rebuilding it.
        /// </summary>
        private LinhaTabela[] tabelaProduto1 = new LinhaTabela[7];
        private LinhaTabela[] tabelaProduto2 = new LinhaTabela[7];
        private LinhaTabela[] tabelaProduto3 = new LinhaTabela[7];
        /// <summary>
        /// Snapshot of the inputs used at the last build of each product's table.
        /// TaskMudarProdutoMotor compares the current inputs to it and rebuilds only on a
        /// difference greater than 0.01.
        /// </summary>
        private LinhaTabela linhaProduto1 = new();
        private LinhaTabela linhaProduto2 = new();
        private LinhaTabela linhaProduto3 = new();

        /// <summary>
        /// Inicializa uma nova instância da classe <see cref="ModeloApresentacaoTabelaCalibracao"/>.
        /// </summary>
        public ModeloApresentacaoTabelaCalibracao
        (
            Bus bus,
            NavigationController navigationController,
            MessageDialog messageDialog,
            SynchronizationContext synchronizationContext
        )
        {
            this.bus = bus;
            this.messageDialog = messageDialog;
            this.synchronizationContext = synchronizationContext;

            // Every failure path in OnRunStarting executes this command to leave the screen.
            ComandoVoltar = new SynchronizedCommand(
                () => navigationController.PopAsync(this),
                SynchronizationBehavior.Lock
            );
            // The collection copies the seven array slots when it is built, so it always holds
            // seven items. Later code replaces items by index and never adds any. Rebuilding an
            // array does not change the view until its rows are copied in.
            TabelaView = new(tabelaProduto1);
        }

        /// <summary>
        /// Numeros de rpm maximo na tabela
        /// </summary>
        public float RpmMaximo
        {
            get => field;
            set
            {
                // The equality guard means assigning the same value raises no change notification.
                if (field == value)
                    return;
                field = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// Numeros de rpm minimo na tabela
        /// </summary>
        public float RpmMinimo
        {
            get => field;
            set
            {
                if (field == value)
                    return;
                field = value;
                // Regenerates before notifying, so bindings that react to the notification read
                // the rebuilt table.
                OnRpmMinimoChanged();
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// Dose na tabela
        /// </summary>
        public float Dose
        {
            get => field;
            set
            {
                if (field == value)
                    return;
                field = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// Velocidade na tabela
        /// </summary>
        public float Velocidade
        {
            get => field;
            set
            {
                if (field == value)
                    return;
                field = value;
                // The generators clamp a negative speed to 0 through this setter. That re-enters
                // here once and rebuilds with 0 before the outer generation goes on.
                OnVelocidadeChanged();
                OnPropertyChanged();
            }
        } = 10;

        /// <summary>
        /// Peso de calibração
        /// </summary>
        public float PesoCalibracao
        {
            get => field;
            set
            {
                if (field == value)
                    return;
                field = value;
                // NumeroProduto is set before this in TaskMudarProdutoMotor, so the rebuild
                // triggered here targets the newly selected product.
                OnPesoCalibracaoChanged();
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// Dispositivo controlando
        /// </summary>
        public DispositivoControlando<ParametroTipoAplicacaoFertil>? DispositivoControlando
        {
            get => field;
            set
            {
                if (field == value)
                    return;
                field = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// Largura na tabela
        /// </summary>
        public float Largura
        {
            get => field;
            set
            {
                if (field == value)
                    return;
                field = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// Nomes de motores
        /// </summary>
        public ObservableCollection<string> NomesMotores { get; } = [];

        /// <summary>
        ///  Nomes dos produtos
        /// </summary>
        public ObservableCollection<string> NomesProdutos { get; } = [];

        /// <summary>
        /// Produto selecionado
        /// </summary>
        public string ProdutoSelecionado
        {
            get => field;
            set
            {
                // An ordinal comparison means names that differ only by case count as a change and
                // trigger a reselection.
                if (string.Equals(field, value, StringComparison.Ordinal))
                    return;
                field = value;
                // Runs before the motor is chosen in OnRunStarting. MotorSelecionado is still
                // empty there, so IndexOf yields motor 0 and the reselection stops early.
                OnProdutoSelecionadoChanged();
                OnPropertyChanged();
            }
        } = string.Empty;

        /// <summary>
        /// Motor selecionado
        /// </summary>
        public string MotorSelecionado
        {
            get => field;
            set
            {
                if (string.Equals(field, value, StringComparison.Ordinal))
                    return;
                field = value;
                OnMotorSelecionadoChanged();
                OnPropertyChanged();
            }
        } = string.Empty;

        /// <summary>
        /// Produto para alterar na tabela
        /// </summary>
        public int NumeroProduto
        {
            get => field;
            set
            {
                if (field == value)
                    return;
                field = value;
                OnPropertyChanged();
            }
        } = 1;

        /// <summary>
        /// Motor para alterar na tabela
        /// </summary>
        public int NumeroMotor
        {
            get => field;
            set
            {
                if (field == value)
                    return;
                field = value;
                OnPropertyChanged();
            }
        } = 1;

        /// <summary>
        /// Comando para voltar para a tela anterior
        /// </summary>
        public ICommand ComandoVoltar { get; }

        /// <summary>
        /// Lista de linhas para poder ser implementado na view. 
        /// </summary>
        public ObservableCollection<LinhaTabela> TabelaView { get; }

        /// <summary>
        /// Função para mudar a velocidade simulada na tabela.
        /// </summary>
        public void OnVelocidadeChanged()
        {
            // Any NumeroProduto other than 1 or 2 falls into the product 3 branch. The rebuild
            // uses the current PesoCalibracao (atual = true) rather than the stored section
            // calibrations.
            if (NumeroProduto == 1)
            {
                GerarListaProduto1(true);
                for (var i = 0; i < tabelaProduto1.Length; i++)
                {
                    TabelaView[i] = tabelaProduto1[i];
                }
            }
            else if (NumeroProduto == 2)
            {
                GerarListaProduto2(true);
                for (var i = 0; i < tabelaProduto2.Length; i++)
                {
                    TabelaView[i] = tabelaProduto2[i];
                }
            }
            else
            {
                GerarListaProduto3(true);
                for (var i = 0; i < tabelaProduto3.Length; i++)
                {
                    TabelaView[i] = tabelaProduto3[i];
                }
            }
        }

        /// <summary>
        /// Função para mudar o Rpm Minimo simulado na tabela. 
        /// </summary>
        public void OnRpmMinimoChanged()
        {
            // Out-of-range values are still stored by the setter but leave the table unchanged.
            // For example, with RpmMaximo 100, setting RpmMinimo to 120 or -5 does not rebuild. A
            // value equal to RpmMaximo is rejected too.
            if (RpmMinimo < 0 || RpmMinimo >= RpmMaximo)
            {
                return;
            }

            if (NumeroProduto == 1)
            {
                GerarListaProduto1(true);
                for (var i = 0; i < tabelaProduto1.Length; i++)
                {
                    TabelaView[i] = tabelaProduto1[i];
                }
            }
            else if (NumeroProduto == 2)
            {
                GerarListaProduto2(true);
                for (var i = 0; i < tabelaProduto2.Length; i++)
                {
                    TabelaView[i] = tabelaProduto2[i];
                }
            }
            else
            {
                GerarListaProduto3(true);
                for (var i = 0; i < tabelaProduto3.Length; i++)
                {
                    TabelaView[i] = tabelaProduto3[i];
                }
            }
        }

        /// <summary>
        /// Função para mudar o peso de calibração simula na tabela.
        /// </summary>
        public void OnPesoCalibracaoChanged()
        {
            // A zero or negative weight would give a zero or negative per-turn calibration, so it
            // is stored but not applied to the table.
            if (PesoCalibracao <= 0)
            {
                return;
            }

            if (NumeroProduto == 1)
            {
                GerarListaProduto1(true);
                for (var i = 0; i < tabelaProduto1.Length; i++)
                {
                    TabelaView[i] = tabelaProduto1[i];
                }
            }
            else if (NumeroProduto == 2)
            {
                GerarListaProduto2(true);
                for (var i = 0; i < tabelaProduto2.Length; i++)
                {
                    TabelaView[i] = tabelaProduto2[i];
                }
            }
            else
            {
                GerarListaProduto3(true);
                for (var i = 0; i < tabelaProduto3.Length; i++)
                {
                    TabelaView[i] = tabelaProduto3[i];
                }
            }
        }

        /// <inheritdoc />
        protected override async Task OnRunStarting(IdentidadeTipoControlador input)
        {
            // Its Valor is later cast to the fertilizer controller type for both device lookups.
            identidadeTipoControlador = input;

            // The session is fetched first because its device identity keys every later device
            // lookup.
            var obterSessao = await bus.Send(
                new ObterSessaoDoDispositivo()
            ).WithSync();

            // A session counts as unusable if it is missing or if it comes with any non-default
            // warning.
            if (
                !obterSessao.TryGetValue(out sessaoDispositivo, out var avisoSessao) ||
                avisoSessao != default!
            )
            {
                await messageDialog.ShowAsync
                (
                    StringsFertil.ErroObtendoSessaoDoDispositivo
                ).WithSync();

                ComandoVoltar.Execute(null);
                return;
            }

            // The first attempt only reads the controlling device. Creation happens below, after
            // the applying device exists.
            var obterDispositivoControlando = await RepositorioDispositivoControlandoFertil.Obter
            (
                bus,
                sessaoDispositivo.Identidade.IdentidadeDispositivo,
                sessaoDispositivo.Identidade.IdentidadeDispositivo,
                (IdentidadeTipoControladorFertil)identidadeTipoControlador.Valor
            ).NoSync();

            // When no device exists the applying device is obtained or created first, and only
            // then the controlling device; a failure at either step shows a message and leaves the
            // screen.
            if (
                !obterDispositivoControlando.TryGetValue(out var dispositivo, out _)
            )
            {
                // The failure messages for this step and the next use the same text, so the user
                // cannot tell which one failed.
                var obterDispositivoAplicando = await RepositorioDispositivoAplicandoFertil.ObterOuInicializar
                (
                    bus,
                    sessaoDispositivo.Identidade.IdentidadeDispositivo,
                    sessaoDispositivo.Identidade.IdentidadeDispositivo
                ).NoSync();

                if (
                    !obterDispositivoAplicando.TryGetValue(out _, out _)
                )
                {
                    await messageDialog.ShowAsync(StringsFertil.DispositivoControlandoENulo).WithSync();
                    ComandoVoltar.Execute(null);
                    return;
                }

                // Creation passes a single-element list of lengths together with the session
                // identity and controller type.
                obterDispositivoControlando = await RepositorioDispositivoControlandoFertil.ObterOuInicializar
                (
                    bus,
                    sessaoDispositivo.Identidade.IdentidadeDispositivo,
                    sessaoDispositivo.Identidade.IdentidadeDispositivo,
                    (IdentidadeTipoControladorFertil)identidadeTipoControlador.Valor,
                    [new Solribex.Mathematics.Model.Dimensions.Length.Metre(3)]
                ).NoSync();

                if (
                    !obterDispositivoControlando.TryGetValue(out dispositivo, out _)
                )
                {
                    await messageDialog.ShowAsync(StringsFertil.DispositivoControlandoENulo).WithSync();
                    ComandoVoltar.Execute(null);
                    return;
                }
            }

            // The repository calls continue without the synchronization context. Everything below
            // changes bound properties and collections, so execution first moves onto the supplied
            // context.
            await synchronizationContext.SwitchTo();

            DispositivoControlando = dispositivo;

            // A device without sections has no motor to show a table for.
            if (DispositivoControlando.Secoes.Count == 0)
            {
                await messageDialog.ShowAsync(StringsFertil.DispositivoControlandoNaoTemMotores).WithSync();
                ComandoVoltar.Execute(null);
                return;
            }

            // Product 1 is shown first. NumeroMotor keeps its default of 1, so the first section
            // supplies the width.
            NumeroProduto = 1;
            // Every section must have a width.
            Largura = (float)DispositivoControlando.Secoes[0].Largura!.Value;
            // Any product without a configured name falls back to a generic label. If two products
            // end up with the same name, IndexOf in ObterNumerosProdutoMotorSelecionados always
            // resolves to the first of them.
            NomesProdutos.AddRange(
            [
                DispositivoControlando.Parametros.NomeProdutoP1 ??
                StringsFertil.ApresentacaoVelocidadeSimuladaProduto1,
                DispositivoControlando.Parametros.NomeProdutoP2 ??
                StringsFertil.ApresentacaoVelocidadeSimuladaProduto2,
                DispositivoControlando.Parametros.NomeProdutoP3 ??
                StringsFertil.ApresentacaoVelocidadeSimuladaProduto3
            ]);
            // There is one motor per section, named from 1. For example, three sections give
            // "Motor 1", "Motor 2" and "Motor 3".
            NomesMotores.AddRange(Enumerable.Range(1, DispositivoControlando.Secoes.Count).Select(numeroMotor => $"Motor {numeroMotor}"));

            ProdutoSelecionado = NomesProdutos[0];
            // This is the first point where both selections resolve, to product 1 and motor 1, so
            // TaskMudarProdutoMotor runs. The three generations that follow overwrite whatever it
            // built.
            MotorSelecionado = NomesMotores[0];
            // Without atual, each table starts from the average of the sections' stored
            // calibration for its product, and pesoCalibracaoN is recomputed from it. Each
            // generator completes synchronously.
            await GerarListaProduto1().WithSync();
            await GerarListaProduto2().WithSync();
            await GerarListaProduto3().WithSync();

            // Only product 1's rows are shown at start; products 2 and 3 stay in their arrays
            // until selected.
            for (var i = 0; i < tabelaProduto1.Length; i++)
            {
                TabelaView[i] = tabelaProduto1[i];
            }

            // Setting a positive weight here triggers OnPesoCalibracaoChanged, which rebuilds
            // product 1 from the weight. For example, an average of 0.2 with 50 turns gives 10,
            // and 10 / 50 gives back 0.2.
            PesoCalibracao = MathF.Round(pesoCalibracao1, 2);
        }

        /// <summary>
        /// Altera o numero do motor e do produto, com isso alterando a linha inteira da tabela.
        /// </summary>
        /// <param name="numeroProduto">Numero do produto a ser selecionado.</param>
        /// <param name="numeroMotor">Numero do motor a ser selecionado.</param>
        protected Task TaskMudarProdutoMotor(int numeroProduto, int numeroMotor)
        {
            // Before OnRunStarting has loaded a device there is nothing to show, so selection
            // changes are ignored.
            if (DispositivoControlando == null)
                return Task.CompletedTask;

            NumeroMotor = numeroMotor;
            // Motor numbers are 1-based and clamped to the section count. For example, with 2
            // sections a request for motor 5 becomes 2, and a request for 0 becomes 1.
            NumeroMotor = System.Math.Clamp(NumeroMotor, 1, DispositivoControlando.Secoes.Count);
            Largura = (float)DispositivoControlando.Secoes[System.Math.Max(NumeroMotor - 1, 0)].Largura!.Value;
            // After the clamp above NumeroMotor is at least 1, so this gives a 0-based section
            // index. For example, motor 2 gives index 1.
            var indexMotor = System.Math.Clamp(NumeroMotor, 0, DispositivoControlando.Secoes.Count) - 1;
            // Assigned before PesoCalibracao below, so the weight setter's rebuild applies to the
            // product being selected.
            NumeroProduto = numeroProduto;
            NumeroProduto = System.Math.Clamp(NumeroProduto, 1, 3);
            if (NumeroProduto == 1)
            {
                // Restores this product's own last weight. If it differs from the current weight
                // and is positive, the setter rebuilds the table from it.
                PesoCalibracao = pesoCalibracao1;
                // When the device has no dose for this product, the dose falls back to 0.2 here.
                Dose = DispositivoControlando.Parametros.Dose1 ?? 0.2f;
                RpmMaximo = DispositivoControlando.Secoes[indexMotor].Parametros.RpmLimiteMaximoP1 ?? 100;
                // Dose is not among the compared values. A rebuild here happens only when speed,
                // width, rpm limits or per-turn calibration moved by more than 0.01 since the last
                // build.
                if (System.Math.Abs(Velocidade - linhaProduto1.Velocidade) > 0.01f ||
                    System.Math.Abs(Largura - linhaProduto1.Largura) > 0.01f ||
                    System.Math.Abs(RpmMaximo - linhaProduto1.MaximoRpm) > 0.01f ||
                    System.Math.Abs(RpmMinimo - linhaProduto1.MinimaRpm) > 0.01f ||
                    System.Math.Abs(mediaCalibracaoP1 - linhaProduto1.Calibracao) > 0.01f)
                {
                    GerarListaProduto1(true);
                }

                // Copies run whether or not a rebuild happened, so the view always shows this
                // product's current array.
                for (var i = 0; i < tabelaProduto1.Length; i++)
                {
                    TabelaView[i] = tabelaProduto1[i];
                }
            }
            else if (NumeroProduto == 2)
            {
                PesoCalibracao = pesoCalibracao2;
                Dose = DispositivoControlando.Parametros.Dose2 ?? 0.2f;
                RpmMaximo = DispositivoControlando.Secoes[indexMotor].Parametros.RpmLimiteMaximoP2 ?? 100;
                if (System.Math.Abs(Velocidade - linhaProduto2.Velocidade) > 0.01f ||
                    System.Math.Abs(Largura - linhaProduto2.Largura) > 0.01f ||
                    System.Math.Abs(RpmMaximo - linhaProduto2.MaximoRpm) > 0.01f ||
                    System.Math.Abs(RpmMinimo - linhaProduto2.MinimaRpm) > 0.01f ||
                    System.Math.Abs(mediaCalibracaoP2 - linhaProduto2.Calibracao) > 0.01f)
                {
                    GerarListaProduto2(true);
                }

                for (var i = 0; i < tabelaProduto2.Length; i++)
                {
                    TabelaView[i] = tabelaProduto2[i];
                }
            }
            else if (NumeroProduto == 3)
            {
                PesoCalibracao = pesoCalibracao3;
                Dose = DispositivoControlando.Parametros.Dose3 ?? 0.2f;
                RpmMaximo = DispositivoControlando.Secoes[indexMotor].Parametros.RpmLimiteMaximoP3 ?? 100;
                if (System.Math.Abs(Velocidade - linhaProduto3.Velocidade) > 0.01f ||
                    System.Math.Abs(Largura - linhaProduto3.Largura) > 0.01f ||
                    System.Math.Abs(RpmMaximo - linhaProduto3.MaximoRpm) > 0.01f ||
                    System.Math.Abs(RpmMinimo - linhaProduto3.MinimaRpm) > 0.01f ||
                    System.Math.Abs(mediaCalibracaoP3 - linhaProduto3.Calibracao) > 0.01f)
                {
                    GerarListaProduto3(true);
                }

                for (var i = 0; i < tabelaProduto3.Length; i++)
                {
                    TabelaView[i] = tabelaProduto3[i];
                }
            }

            // All work above is synchronous; the Task return only fits callers that await it.
            return Task.CompletedTask;
        }

        private Task GerarListaProduto1(bool atual = false)
        {
            // Negative speeds are clamped to 0 through the setter, which re-enters
            // OnVelocidadeChanged.
            if (Velocidade < 0)
                Velocidade = 0;

            // The table covers seven speeds starting three below the current one, in steps of 1.
            // For example, speed 10 gives 7 to 13. Speed 2 gives -1, which is raised to 0 below,
            // so the rows are 0 to 6.
            var velAux = Velocidade - 3;

            var velocidadeMinima = velAux < 0 ? 0 : velAux;
            // A missing or zero turn count falls back to 50, which also keeps the division below
            // from being by zero.
            var quantidadeDeGiros = DispositivoControlando!.Parametros.QuantidadeDeGirosNoTesteMotor == null ||
                                    DispositivoControlando.Parametros.QuantidadeDeGirosNoTesteMotor == 0
                ? 50
                : DispositivoControlando.Parametros.QuantidadeDeGirosNoTesteMotor!.Value;
            // With atual the weight entered is spread over the test turns; for example, 12 with 50
            // turns gives 0.24. Otherwise it is the average of the sections' values, where a
            // section with none counts as 0.2.
            mediaCalibracaoP1 = atual
                ? PesoCalibracao / quantidadeDeGiros
                : DispositivoControlando.Secoes.Average(x =>
                    x.Parametros.CalibracaoProdutoUm ?? 0.2f);
            // Keeps the weight in step with the per-turn value. After an atual build it equals
            // PesoCalibracao rounded to two decimals.
            pesoCalibracao1 = MathF.Round(mediaCalibracaoP1 * quantidadeDeGiros, 2);

            // Only the product 1 generator reassigns Dose; when unset, it falls back to 100 here.
            Dose = DispositivoControlando.Parametros.Dose1 ?? 100;

            // NumeroMotor is treated as 1-based; motor 1 maps to section index 0.
            var indexMotor = System.Math.Clamp(NumeroMotor, 0, DispositivoControlando!.Secoes.Count) - 1;
            RpmMaximo = DispositivoControlando.Secoes[indexMotor].Parametros.RpmLimiteMaximoP1 ?? 100;
            Largura = (float)DispositivoControlando.Secoes[System.Math.Max(NumeroMotor - 1, 0)].Largura!.Value;

            // Records the inputs of this build so TaskMudarProdutoMotor can tell later whether the
            // table is stale.
            linhaProduto1 = new LinhaTabela(
                Velocidade,
                RpmMinimo,
                RpmMaximo,
                Dose,
                mediaCalibracaoP1,
                Largura
            );

            // Every row shares the same rpm limits, dose, calibration and width; only the speed
            // changes, by 1 per row.
            for (var i = 0; i < 7; i++)
            {
                tabelaProduto1[i] = new LinhaTabela(
                    velocidadeMinima,
                    RpmMinimo,
                    RpmMaximo,
                    DispositivoControlando.Parametros.Dose1 ?? 100,
                    mediaCalibracaoP1,
                    Largura
                );
                velocidadeMinima += 1;
            }

            return Task.CompletedTask;
        }

        private Task GerarListaProduto2(bool atual = false)
        {
            if (Velocidade < 0)
                Velocidade = 0;

            var velAux = Velocidade - 3;

            var velocidadeMinima = velAux < 0 ? 0 : velAux;

            var quantidadeDeGiros = DispositivoControlando!.Parametros.QuantidadeDeGirosNoTesteMotor == null ||
                                    DispositivoControlando.Parametros.QuantidadeDeGirosNoTesteMotor == 0
                ? 50
                : DispositivoControlando.Parametros.QuantidadeDeGirosNoTesteMotor!.Value;
            // Same derivation as product 1, but from each section's calibration for product 2.
            mediaCalibracaoP2 = atual
                ? PesoCalibracao / quantidadeDeGiros
                : DispositivoControlando.Secoes.Average(x =>
                    x.Parametros.CalibracaoProdutoDois ?? 0.2f);
            pesoCalibracao2 = MathF.Round(mediaCalibracaoP2 * quantidadeDeGiros, 2);

            // The maximum rpm and width come from the selected motor's section, using product 2's
            // limit.
            var indexMotor = System.Math.Clamp(NumeroMotor, 0, DispositivoControlando!.Secoes.Count) - 1;
            RpmMaximo = DispositivoControlando.Secoes[indexMotor].Parametros.RpmLimiteMaximoP2 ?? 100;
            Largura = (float)DispositivoControlando.Secoes[System.Math.Max(NumeroMotor - 1, 0)].Largura!.Value;

            // Dose is not reassigned in this generator, so the snapshot records whatever Dose
            // currently holds.
            linhaProduto2 = new LinhaTabela(
                Velocidade,
                RpmMinimo,
                RpmMaximo,
                Dose,
                mediaCalibracaoP2,
                Largura
            );

            for (var i = 0; i < 7; i++)
            {
                // The rows use product 2's device dose, or 100 when unset, not the Dose property.
                tabelaProduto2[i] = new LinhaTabela(
                    velocidadeMinima,
                    RpmMinimo,
                    RpmMaximo,
                    DispositivoControlando.Parametros.Dose2 ?? 100,
                    mediaCalibracaoP2,
                    Largura
                );
                velocidadeMinima += 1;
            }

            return Task.CompletedTask;
        }

        private Task GerarListaProduto3(bool atual = false)
        {
            if (Velocidade < 0)
                Velocidade = 0;

            var velAux = Velocidade - 3;

            var velocidadeMinima = velAux < 0 ? 0 : velAux;

            var quantidadeDeGiros = DispositivoControlando!.Parametros.QuantidadeDeGirosNoTesteMotor == null ||
                                    DispositivoControlando.Parametros.QuantidadeDeGirosNoTesteMotor == 0
                ? 50
                : DispositivoControlando.Parametros.QuantidadeDeGirosNoTesteMotor!.Value;
            // Same derivation as product 1, but from each section's calibration for product 3.
            mediaCalibracaoP3 = atual
                ? PesoCalibracao / quantidadeDeGiros
                : DispositivoControlando.Secoes.Average(x =>
                    x.Parametros.CalibracaoProdutoTres ?? 0.2f);
            pesoCalibracao3 = MathF.Round(mediaCalibracaoP3 * quantidadeDeGiros, 2);

            var indexMotor = System.Math.Clamp(NumeroMotor, 0, DispositivoControlando!.Secoes.Count) - 1;
            RpmMaximo = DispositivoControlando.Secoes[indexMotor].Parametros.RpmLimiteMaximoP3 ?? 100;
            Largura = (float)DispositivoControlando.Secoes[System.Math.Max(NumeroMotor - 1, 0)].Largura!.Value;

            // Dose is not reassigned in this generator, so the snapshot records whatever Dose
            // currently holds.
            linhaProduto3 = new LinhaTabela(
                Velocidade,
                RpmMinimo,
                RpmMaximo,
                Dose,
                mediaCalibracaoP3,
                Largura
            );

            for (var i = 0; i < 7; i++)
            {
                // The rows use product 3's device dose, or 100 when unset, not the Dose property.
                tabelaProduto3[i] = new LinhaTabela(
                    velocidadeMinima,
                    RpmMinimo,
                    RpmMaximo,
                    DispositivoControlando.Parametros.Dose3 ?? 100,
                    mediaCalibracaoP3,
                    Largura
                );
                velocidadeMinima += 1;
            }

            return Task.CompletedTask;
        }

        private void AlterarProdutoMotorSelecionados()
        {
            // Both numbers are positions in the name lists plus one. A name not found in its list
            // yields 0.
            var (numeroProduto, numeroMotor) = ObterNumerosProdutoMotorSelecionados();

            // Skips the change while either selection is empty or unknown, as happens during
            // startup before MotorSelecionado is set.
            if (numeroProduto < 1 || numeroMotor < 1)
            {
                return;
            }

            // TaskMudarProdutoMotor does all its work synchronously and returns a completed task,
            // so the change is applied before this method returns.
            TaskMudarProdutoMotor(numeroProduto, numeroMotor);
        }

        private (int numeroProduto, int numeroMotor) ObterNumerosProdutoMotorSelecionados()
        {
            // IndexOf returns -1 for a missing name, which becomes 0 here and is rejected by the
            // caller.
            var numeroMotor = NomesMotores.IndexOf(MotorSelecionado) + 1;
            var numeroProduto = NomesProdutos.IndexOf(ProdutoSelecionado) + 1;
            return (numeroProduto, numeroMotor);
        }

        /// <summary>
        /// Both selection handlers go through the same path, so changing either name reapplies the
        /// full product and motor pair.
        /// </summary>
        private void OnProdutoSelecionadoChanged() => AlterarProdutoMotorSelecionados();

        private void OnMotorSelecionadoChanged() => AlterarProdutoMotorSelecionados();
    }
}
