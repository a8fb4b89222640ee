/*
 * Loads a fertilizer controlling device for the controller identity given on run. It shows the
 * device's simulated speed, motor-test turns and calibration RPM for editing, and saves them back
 * through the bus. OnRunStarting chains three bus lookups in order: the session, then the
 * controlling device, then the applying device. It stops with a message at the first lookup that
 * fails, and only when all three succeed does MontarInformacoesDispositivoControlando fill in the
 * section count and working width. Loading and FuncaoSalvar share one device field, and
 * FuncaoSalvar writes the edited values into that same object before calling Alterar.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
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
using Solribex.Maquina.Mensagens.ModuloControlador.DispositivosAplicando;
using Solribex.Maquina.Mensagens.ModuloControlador.DispositivosControlando;
using Solribex.Maquina.Mensagens.ModuloControlador.TiposControlador.Dados;
using Solribex.Maquina.Mensagens.ModuloOperacao.SessoesDoDispositivo;
using Solribex.Maquina.Mensagens.ModuloOperacao.SessoesDoDispositivo.Dados;
using Solribex.Presentation.View;
using Solribex.Presentation.View.UseCase;

namespace Solribex.Maquina.Controladores.ModeloAplicacao.Fertil
{
    /// <summary>
    /// The first type argument is the input that OnRunStarting receives.
    /// </summary>
    public class ModeloApresentacaoConfiguracaoControlador : PresentationModelBase<IdentidadeTipoControlador, Void>
    {
        private readonly Bus bus;
        private readonly MessageDialog messageDialog;
        private readonly NavigationController navigationController;
        private string tipoControlador = string.Empty;
        /// <summary>
        /// Null until OnRunStarting finds the device; FuncaoSalvar changes and saves this same
        /// instance, and MontarInformacoesDispositivoControlando reads its sections.
        /// </summary>
        private DispositivoControlando<ParametroTipoAplicacaoFertil> dispositivoControlando;
        private int quantidadeDeGirosNoTesteMotor;
        private float rpmCalibracao;
        private float larguraDoTrabalho;
        private float velocidadeSimulada;
        private int quantidadeSessao;
        private ICommand? comandoSalvar;
        private ICommand? comandoVoltar;
        private ICommand? showPopupSalvar;
        /// <summary>
        /// Starts false and is set to true only by the first read of IsSalvarEnabled; nothing in
        /// this class sets it back to false.
        /// </summary>
        private bool mudou;

        public ModeloApresentacaoConfiguracaoControlador(Bus bus, MessageDialog messageDialog, NavigationController navigationController)
        {
            this.bus = bus;
            this.messageDialog = messageDialog;
            this.navigationController = navigationController;
            // Both commands are created once here; their setters would still raise change
            // notifications if they were replaced later.
            ComandoSalvar = new SynchronizedCommand(FuncaoSalvar);
            ComandoVoltar = new SynchronizedCommand(FuncaoVoltar);
        }

        public int QuantidadeDeGirosNoTesteMotor
        {
            get => quantidadeDeGirosNoTesteMotor;
            set
            {
                // The equality guard avoids redundant notifications; the three editable parameters
                // also notify IsSalvarEnabled because its result depends on each of them being
                // above zero.
                if (quantidadeDeGirosNoTesteMotor == value) return;
                quantidadeDeGirosNoTesteMotor = value;
                OnPropertyChanged(nameof(IsSalvarEnabled));
                OnPropertyChanged(nameof(QuantidadeDeGirosNoTesteMotor));
            }
        }

        public float RpmCalibracao
        {
            get => rpmCalibracao;
            set
            {
                if (rpmCalibracao == value) return;
                rpmCalibracao = value;
                OnPropertyChanged(nameof(IsSalvarEnabled));
                OnPropertyChanged(nameof(RpmCalibracao));
            }
        }

        public float LarguraDoTrabalho
        {
            get => larguraDoTrabalho;
            // Width and section count are derived from the device's sections in
            // MontarInformacoesDispositivoControlando, so their setters are private.
            private set
            {
                if (larguraDoTrabalho == value) return;
                larguraDoTrabalho = value;
                OnPropertyChanged(nameof(LarguraDoTrabalho));
            }
        }

        public float VelocidadeSimulada
        {
            get => velocidadeSimulada;
            set
            {
                if (velocidadeSimulada == value) return;
                velocidadeSimulada = value;
                OnPropertyChanged(nameof(IsSalvarEnabled));
                OnPropertyChanged(nameof(VelocidadeSimulada));
            }
        }

        public int QuantidadeSessao
        {
            get => quantidadeSessao;
            private set
            {
                if (quantidadeSessao == value) return;
                quantidadeSessao = value;
                OnPropertyChanged(nameof(QuantidadeSessao));
            }
        }

        public string TipoControlador
        {
            get => tipoControlador;
            set
            {
                // The comparison is ordinal, so values that differ only in case count as a change.
                if (string.Equals(tipoControlador, value, StringComparison.Ordinal)) return;
                tipoControlador = value;
                OnPropertyChanged(nameof(TipoControlador));
            }
        }

        public ICommand ComandoSalvar
        {
            get => comandoSalvar;
            set
            {
                if (Equals(comandoSalvar, value)) return;
                comandoSalvar = value;
                OnPropertyChanged(nameof(ComandoSalvar));
            }
        }

        public ICommand ComandoVoltar
        {
            get => comandoVoltar;
            set
            {
                if (Equals(comandoVoltar, value)) return;
                comandoVoltar = value;
                OnPropertyChanged(nameof(ComandoVoltar));
            }
        }

        /// <summary>
        /// This class never assigns it; after a successful save FuncaoSalvar runs it only if
        /// something has set it, and a null value skips the popup.
        /// </summary>
        public ICommand? ShowPopupSalvar
        {
            get => showPopupSalvar;
            set
            {
                if (Equals(showPopupSalvar, value)) return;
                showPopupSalvar = value;
                OnPropertyChanged(nameof(ShowPopupSalvar));
            }
        }

        public bool IsSalvarEnabled
        {
            get
            {
                // The first read returns false and flips Mudou, whose setter notifies
                // IsSalvarEnabled again, so a listener re-reads and gets the computed result. For
                // example, with 5 turns, 28 RPM and speed 10 the second read returns true, while
                // any of them at 0 returns false.
                if (!Mudou)
                {
                    Mudou = true;
                    return false;
                }
                
                return QuantidadeDeGirosNoTesteMotor > 0
                       && RpmCalibracao > 0
                       && VelocidadeSimulada > 0
                       && Mudou;
            }
        }

        private bool Mudou
        {
            get => mudou;
            set
            {
                if (mudou == value) return;
                mudou = value;
                OnPropertyChanged(nameof(IsSalvarEnabled));
                OnPropertyChanged(nameof(Mudou));
            }
        }

        protected override async Task OnRunStarting(IdentidadeTipoControlador input)
        {
            var result = await bus.PublixSync<ObterSessaoDoDispositivoPorLocalizacaoEImplementoSolicitacao,
                SessaoDoDispositivo, AvisosSessaoDoDispositivo>(
                new ObterSessaoDoDispositivoPorLocalizacaoEImplementoSolicitacao(input.IdentidadeDispositivo, input.Localizacao,
                    input.Secao)).WithSync();

            // Stops on any warning from the session lookup, or when the session has no controlled
            // device, because that device's code is needed for the next lookup.
            if (result != AvisosSessaoDoDispositivo.None
                || result.Instance.DispositivoControlado == null)
            {
                await messageDialog.ShowAsync("Não foi encontrado sessão para este dispositivo").WithSync();
                return;
            }

            // The controlling device is looked up by the code stored in the session's
            // controlled-device entry.
            var resultControlando = await RepositorioDispositivoControlandoFertil.ObterPorIdentidade(bus,
                result.Instance.DispositivoControlado.CodigoDoDispositivoControlado).WithSync();

            if (resultControlando != AvisosDispositivoControlando.None)
            {
                await messageDialog.ShowAsync("Não foi encontrado o dispositivo controlando para este dispositivo")
                    .WithSync();
                return;
            }

            dispositivoControlando = resultControlando.Instance;
            // Missing values default to speed 10, 5 turns and 28 RPM; speed and RPM are truncated
            // to whole numbers here, so a stored RPM of 28.7 becomes 28.
            VelocidadeSimulada = (int) (dispositivoControlando.Parametros.VelocidadeSimulada ?? 10);
            QuantidadeDeGirosNoTesteMotor =
                dispositivoControlando.Parametros.QuantidadeDeGirosNoTesteMotor ?? 5;
            RpmCalibracao = (int) (dispositivoControlando.Parametros.RpmCalibracao ?? 28);

            // The applying device is looked up by the session's location code, and its instance is
            // not kept. If this lookup fails, the device and the three values above stay loaded,
            // but the section count and width remain unset.
            var resultDispositivoAplicando =
                await RepositorioDispositivoAplicandoFertil.ObterPorIdentidade(bus,
                    result.Instance.Localizacao.CodigoDoDispositivo).WithSync();

            if (resultDispositivoAplicando != AvisosDispositivoAplicando.None)
            {
                await messageDialog.ShowAsync("Não foi encontrado o dispositivo aplicando para este dispositivo")
                    .WithSync();
                return;
            }

            MontarInformacoesDispositivoControlando();
        }

        /// <summary>
        /// Writes the edited values back into the loaded device and saves it through the bus. The
        /// simulated speed is stored as entered, so 7.9 is saved as 7.9.
        /// </summary>
        private async Task FuncaoSalvar()
        {
            // A failed load leaves no device, so there is nothing to save into.
            if (dispositivoControlando == null) return;
            dispositivoControlando.Parametros.VelocidadeSimulada = VelocidadeSimulada;
            dispositivoControlando.Parametros.QuantidadeDeGirosNoTesteMotor = QuantidadeDeGirosNoTesteMotor;
            dispositivoControlando.Parametros.RpmCalibracao = RpmCalibracao;
            // The device's own identity is passed as the key, and the edited parameters are
            // already written into the instance being saved.
            var aviso = await RepositorioDispositivoControlandoFertil.Alterar(bus, dispositivoControlando.Identidade.IdentidadeDispositivo, dispositivoControlando)
                .WithSync();

            if (aviso == AvisosDispositivoControlando.None)
            {
                ShowPopupSalvar?.Execute(null);
            }
            else
            {
                // On failure the warning value is shown as the message detail at Information
                // level.
                await messageDialog.ShowAsync("Dispositivo controlando nao alterado", $"{aviso}", EventLevel.Information)
                    .WithSync();
            }
        }

        private async Task FuncaoVoltar()
        {
            // Pops this model from the navigation stack without saving.
            await navigationController.PopAsync(this).WithSync();
        }

        private void MontarInformacoesDispositivoControlando()
        {
            // Section count and width come from the device's section list; three sections of 0.5,
            // 0.5 and 1.0 give 3 and 2.0, and an empty list gives 0 and 0. Each section's Largura
            // must have a value.
            QuantidadeSessao = dispositivoControlando.Secoes.Count;
            LarguraDoTrabalho = (float)dispositivoControlando.Secoes.Sum(x => x.Largura!.Value);

            // Re-applies the stored values, so a stored speed of 7.9, truncated to 7 in
            // OnRunStarting, ends up as 7.9 here. RPM is still truncated, and absent values keep
            // the defaults set earlier.
            if (dispositivoControlando.Parametros.VelocidadeSimulada.HasValue)
            {
                VelocidadeSimulada = dispositivoControlando.Parametros.VelocidadeSimulada.Value;
            }

            if (dispositivoControlando.Parametros.QuantidadeDeGirosNoTesteMotor.HasValue)
            {
                QuantidadeDeGirosNoTesteMotor = dispositivoControlando.Parametros.QuantidadeDeGirosNoTesteMotor.Value;
            }
            
            if (dispositivoControlando.Parametros.RpmCalibracao.HasValue)
            {
                RpmCalibracao = (int) dispositivoControlando.Parametros.RpmCalibracao.Value;
            }
        }
    }
}
