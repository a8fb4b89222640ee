/*
 * Backs a screen for editing a held device's test-motor turn count, test-motor RPM, theoretical
 * working speed and product name, with save and back commands. Each of the three numeric setters
 * recomputes IsSalvarEnabled, so save is enabled only while all three are above zero. Saving
 * copies the edited values into the device's parameters and sends the device through
 * RepositorioDispositivoControlandoFertil over the bus. A Sucesso reply runs the popup command and
 * disables save. Any other reply is shown in a message dialog. With no device held, save simply
 * leaves the page, as back does.
 */
using System;
using System.Threading.Tasks;
using System.Windows.Input;
using Solribex;
using Solribex.Framework.Aplicacao.Messaging;
using Solribex.Maquina.Cadastro.DominioControlador.Mensagens.ModuloBase.DispositivosAplicando;
using Solribex.Maquina.Cadastro.DominioControlador.Mensagens.ModuloBase.DispositivosControlando;
using Solribex.Maquina.Cadastro.DominioControlador.Mensagens.ModuloFertil.Alarmes;
using Solribex.Maquina.Cadastro.DominioControlador.Mensagens.ModuloFertil.DispositivosControlando;
using Solribex.Maquina.Cadastro.DominioControlador.Mensagens.ModuloFertil.Indicadores;
using Solribex.Maquina.Cadastro.DominioControlador.Mensagens.ModuloFertil.Sensores;
using Solribex.Maquina.Cadastro.DominioControlador.Mensagens.ModuloFertil.TiposAplicacao;
using Solribex.Maquina.Cadastro.DominioControlador.Mensagens.ModuloFertil.TiposControlador;
using Solribex.Maquina.Mensagens.ModuloControlador.DispositivosAplicando;
using Solribex.Maquina.Mensagens.ModuloControlador.DispositivosControlando;
using Solribex.Maquina.Mensagens.ModuloControlador.TiposAplicacao.Dados;
using Solribex.Maquina.Mensagens.ModuloControlador.TiposControlador.Dados;
using Solribex.Maquina.Mensagens.ModuloOperacao.SessoesDoDispositivo;
using Solribex.Maquina.Mensagens.ModuloOperacao.SessoesDoDispositivo.Dados;
using Solribex.Presentation.View;
using Solribex.Presentation.View.UseCase;

namespace Solribex.Maquina.Controladores.ModeloAplicacao.Fertil
{
    /// <summary>
    /// Every property setter returns early when the new value equals the current one, so change
    /// notifications and the save-enablement recomputation happen only on a real change.
    /// </summary>
    public class ModeloApresentacaoConfiguracaoDoAplicativo
        : PresentationModelBase<IdentidadeTipoControlador[], Void>
    {
        private readonly Bus bus;
        private readonly MessageDialog messageDialog;
        private readonly NavigationController navigationController;

        /// <summary>
        /// Nullable device whose Parametros receive the edited values on save; FuncaoSalvar checks
        /// it for null before touching it.
        /// </summary>
        private DispositivoControlando<ParametroTipoAplicacaoFertil?>? dispositivoControlando;

        private int quantidadeDeGirosNoTesteMotor;
        private float rpmNoTesteDoMotor;
        private float larguraDoTrabalho;
        private float velocidadeTeoricaDoTrabalho;
        private int quantidadeSessao;
        private ICommand comandoSalvar;
        private ICommand comandoVoltar;
        private ICommand showPopupSalvar;
        private bool isSalvarEnabled;
        private string tipoControlador = string.Empty;
        private string nomeProdutoP1 = string.Empty;

        public ModeloApresentacaoConfiguracaoDoAplicativo(Bus bus, MessageDialog messageDialog, NavigationController navigationController)
        {
            this.bus = bus;
            this.messageDialog = messageDialog;
            this.navigationController = navigationController;
            // ShowPopupSalvar is not set here; it stays null until something uses its public
            // setter, and FuncaoSalvar invokes it with a null-conditional call.
            ComandoSalvar = new SynchronizedCommand(FuncaoSalvar);
            ComandoVoltar = new SynchronizedCommand(FuncaoVoltar);
        }

        public int QuantidadeDeGirosNoTesteMotor
        {
            get { return quantidadeDeGirosNoTesteMotor; }
            set
            {
                // Without this guard, writing the same number again would still recompute
                // IsSalvarEnabled and raise a notification.
                if (quantidadeDeGirosNoTesteMotor == value) return;
                quantidadeDeGirosNoTesteMotor = value;
                OnQuantidadeDeGirosNoTesteMotorChanged();
                OnPropertyChanged(nameof(QuantidadeDeGirosNoTesteMotor));
            }
        }

        private void OnQuantidadeDeGirosNoTesteMotorChanged()
        {
            // Example: with 10 turns, 0 RPM and speed 5, this gives false; setting RPM to 120 then
            // makes it true. Width and session count play no part.
            IsSalvarEnabled = QuantidadeDeGirosNoTesteMotor > 0 && RpmNoTesteDoMotor > 0 && VelocidadeTeoricaDoTrabalho > 0;
        }

        public float RpmNoTesteDoMotor
        {
            get { return rpmNoTesteDoMotor; }
            set
            {
                // This is an exact float comparison, so only a bitwise-equal value counts as
                // unchanged.
                if (rpmNoTesteDoMotor == value) return;
                rpmNoTesteDoMotor = value;
                OnRpmNoTesteDoMotorChanged();
                OnPropertyChanged(nameof(RpmNoTesteDoMotor));
            }
        }

        private void OnRpmNoTesteDoMotorChanged()
        {
            // The same three-term rule is repeated in all three change handlers, so changing the
            // rule means changing all three together.
            IsSalvarEnabled = QuantidadeDeGirosNoTesteMotor > 0 && RpmNoTesteDoMotor > 0 && VelocidadeTeoricaDoTrabalho > 0;
        }

        public float LarguraDoTrabalho
        {
            get { return larguraDoTrabalho; }
            // Width has no change handler, so setting it never affects whether save is enabled.
            private set
            {
                if (larguraDoTrabalho == value) return;
                larguraDoTrabalho = value;
                OnPropertyChanged(nameof(LarguraDoTrabalho));
            }
        }

        public float VelocidadeTeoricaDoTrabalho
        {
            get { return velocidadeTeoricaDoTrabalho; }
            set
            {
                if (velocidadeTeoricaDoTrabalho == value) return;
                velocidadeTeoricaDoTrabalho = value;
                OnVelocidadeTeoricaDoTrabalhoChanged();
                OnPropertyChanged(nameof(VelocidadeTeoricaDoTrabalho));
            }
        }

        private void OnVelocidadeTeoricaDoTrabalhoChanged()
        {
            IsSalvarEnabled = QuantidadeDeGirosNoTesteMotor > 0 && RpmNoTesteDoMotor > 0 && VelocidadeTeoricaDoTrabalho > 0;
        }

        public int QuantidadeSessao
        {
            get { return quantidadeSessao; }
            private set
            {
                if (quantidadeSessao == value) return;
                quantidadeSessao = value;
                OnPropertyChanged(nameof(QuantidadeSessao));
            }
        }

        public String TipoControlador
        {
            get { return tipoControlador; }
            set
            {
                // An ordinal comparison, so a value differing only in letter case still counts as
                // a change and raises a notification.
                if (string.Equals(tipoControlador, value, StringComparison.Ordinal)) return;
                tipoControlador = value;
                OnPropertyChanged(nameof(TipoControlador));
            }
        }

        public string NomeProdutoP1
        {
            get { return nomeProdutoP1; }
            set
            {
                if (string.Equals(nomeProdutoP1, value, StringComparison.Ordinal)) return;
                nomeProdutoP1 = value;
                OnPropertyChanged(nameof(NomeProdutoP1));
            }
        }

        public ICommand ComandoSalvar
        {
            get { return comandoSalvar; }
            set
            {
                // object.Equals returns true when both are null, so assigning null over null
                // raises no notification.
                if (object.Equals(comandoSalvar, value)) return;
                comandoSalvar = value;
                OnPropertyChanged(nameof(ComandoSalvar));
            }
        }

        public ICommand ComandoVoltar
        {
            get { return comandoVoltar; }
            set
            {
                if (object.Equals(comandoVoltar, value)) return;
                comandoVoltar = value;
                OnPropertyChanged(nameof(ComandoVoltar));
            }
        }

        public ICommand ShowPopupSalvar
        {
            get { return showPopupSalvar; }
            set
            {
                if (object.Equals(showPopupSalvar, value)) return;
                showPopupSalvar = value;
                OnPropertyChanged(nameof(ShowPopupSalvar));
            }
        }

        public bool IsSalvarEnabled
        {
            get { return isSalvarEnabled; }
            set
            {
                // The three handlers assign this on every numeric change; the guard keeps them
                // from raising a notification when the result stays the same.
                if (isSalvarEnabled == value) return;
                isSalvarEnabled = value;
                OnPropertyChanged(nameof(IsSalvarEnabled));
            }
        }

        private async Task FuncaoSalvar()
        {           
            // With no device held, save behaves exactly like back: nothing is sent and the page is
            // popped.
            if(dispositivoControlando == null)
            {
                await navigationController.PopAsync(this).WithSync();
                return;
            }

            // The view-model names differ from the parameter names: the theoretical speed goes to
            // VelocidadeSimulada and the test RPM goes to RpmCalibracao. The product name is
            // copied too, although it has no part in enabling save.
            dispositivoControlando.Parametros.NomeProdutoP1 = NomeProdutoP1;
            dispositivoControlando.Parametros.VelocidadeSimulada = VelocidadeTeoricaDoTrabalho;
            dispositivoControlando.Parametros.QuantidadeDeGirosNoTesteMotor = QuantidadeDeGirosNoTesteMotor;
            dispositivoControlando.Parametros.RpmCalibracao = RpmNoTesteDoMotor;

            // The whole device object, with the edited parameters, is sent for the device's own
            // identity; any reply other than Sucesso is shown as a message.
            var aviso = await RepositorioDispositivoControlandoFertil.Alterar(bus, dispositivoControlando.Identidade.IdentidadeDispositivo, dispositivoControlando).WithSync();

            if(aviso == AvisosDispositivoControlando.Sucesso)
            {
                // If no popup command has been assigned, a successful save shows nothing, but save
                // is still disabled below.
                ShowPopupSalvar?.Execute(null);
                // Save is disabled after a successful save, and comes back on only when one of the
                // three numeric setters receives a different value that leaves all three above
                // zero. After a failure it stays as it was, so the user can retry.
                IsSalvarEnabled = false;
            }
            else
            {
                // The reply is interpolated into the dialog text, so the user sees the name of the
                // returned notice value. The page stays open.
                await messageDialog.ShowAsync("Dispositivo controlando nao alterado", $"{aviso}", EventLevel.Information)
                    .WithSync();
            }
        }

        private async Task FuncaoVoltar()
        {
            // Back pops the page without sending anything, so edits that were never saved are not
            // applied to the device.
            await navigationController.PopAsync(this).WithSync();
        }
    }
}
