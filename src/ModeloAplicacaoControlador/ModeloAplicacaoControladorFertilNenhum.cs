/*
 * Provides a controller variant that holds a ComandoFertilNenhum and does almost nothing.
 * Initialization, shutdown, section cut, command, status and parameter changes all return already
 * completed tasks. Only the contour, line, straight, pause and cancel operations do work, by
 * calling the generic base versions with AvisosFertilNenhum as the type argument. The controller
 * and command change callbacks are empty.
 */
using PropertyChanged;
using Solribex.Presentation.View;
using Solribex.Framework.Aplicacao.Messaging;
using Solribex.Maquina.Controladores.Mensagens.Fertil;
using Solribex.Maquina.Controladores.Mensagens.Fertil.ControlandoFertilNenhum;
using Solribex.Maquina.Mensagens.ModuloControlador.TiposControlador.Dados;

namespace Solribex.Maquina.Controladores.ModeloAplicacao.Fertil.ModeloAplicacaoControlador
{
    /// <summary>
    /// Fody weaving adds INotifyPropertyChanged and raises change events from the property setters,
    /// including the private setter of ComandoAtual.
    /// </summary>
    [AddINotifyPropertyChangedInterface]
    public class ModeloAplicacaoControladorFertilNenhum
        : ModeloAplicacaoControladorFertil
    {
        public ModeloAplicacaoControladorFertilNenhum(Bus bus,
            MessageDialog messageDialog,
            SynchronizationContext synchronizationContext)
            : base(bus, messageDialog, synchronizationContext)
        {
            // Both commands are assigned here, so ComandoFertil and ComandoEditavel are non-null
            // as soon as the object exists. ComandoAtual is not reassigned anywhere else in this
            // class.
            ComandoAtual = new ComandoFertilNenhum();
            ComandoEditavel = ComandoAtual.Clone();
        }

        /// <summary>
        /// A new identity is built on every read, pairing the base IdentidadeTipoAplicacao with 0.
        /// </summary>
        public override IdentidadeTipoControlador IdentidadeTipoControlador =>
            new IdentidadeTipoControlador(IdentidadeTipoAplicacao, 0);

        public override ComandoFertil ComandoFertil => ComandoAtual;

        public ComandoFertilNenhum ComandoAtual { get; private set; }

        public ComandoFertilNenhum ComandoEditavel { get; set; }

        /// <summary>
        /// Completes at once, because this variant has no setup or teardown to await.
        /// </summary>
        protected override Task Inicializar()
        {
            return Task.CompletedTask;
        }

        protected override Task Finalizar()
        {
            return Task.CompletedTask;
        }

        protected override Task AlterarCorteSecao()
        {
            return Task.CompletedTask;
        }

        protected override Task AlterarCorteSecaoSecao(object arg)
        {
            return Task.CompletedTask;
        }

        protected override Task AlterarComando()
        {
            return Task.CompletedTask;
        }

        protected override Task AlterarStatus()
        {
            return Task.CompletedTask;
        }

        protected override Task AlterarStatusSecao(object arg)
        {
            return Task.CompletedTask;
        }

        protected override Task AlterarParametros()
        {
            return Task.CompletedTask;
        }

        protected override Task AlterarContorno()
        {
            // The type argument selects AvisosFertilNenhum for the shared base handling, and the
            // next four overrides follow the same pattern.
            return base.AlterarContorno<AvisosFertilNenhum>();
        }

        protected override Task AlterarLinha()
        {
            return base.AlterarLinha<AvisosFertilNenhum>();
        }

        protected override Task AlterarReta()
        {
            return base.AlterarReta<AvisosFertilNenhum>();
        }

        protected override Task PausarLinha()
        {
            return base.PausarLinha<AvisosFertilNenhum>();
        }

        protected override Task CancelarLinha()
        {
            return base.CancelarLinha<AvisosFertilNenhum>();
        }


        protected override void ControladorAlterado()
        {
        }

        protected override void ComandoControladorAlterado<TComando>(TComando comando)
        {
        }
    }
}
