/*
 * Builds the immutable dependency container for this application layer by handing the base
 * ImmutableContainerBuilder a sequence of registrations. The three controller variants and the
 * electronics status service are registered through CreateSingleton, and every presentation model
 * is registered through CreateTransient.
 */
using Solribex.Framework.Infraestrutura.DependencyInversion;
using Solribex.Infraestrutura.Dependency;

namespace Solribex.Maquina.Controladores.ModeloAplicacao.Fertil.DependencyInversion
{
    /// <summary>
    /// Registra TODAS as dependências da CAMADA DE APLICAÇÃO
    /// </summary>
    public sealed class ControladorModeloAplicacaoFertilRegistration : ImmutableContainerBuilder
    {
        /// <summary>
        /// The registrations come from a static iterator because the base constructor runs before
        /// any instance member can be used.
        /// </summary>
        public ControladorModeloAplicacaoFertilRegistration()
            : base(GetRegistrations())
        {
        }

        /// <summary>
        /// This is a lazy iterator: no registration is created until the sequence is enumerated,
        /// and entries are produced in the order they are written.
        /// </summary>
        private static IEnumerable<ContainerRegistration> GetRegistrations()
        {
            yield return CreateSingleton<ModeloAplicacaoControlador.ModeloAplicacaoControladorFertilMotorPosicional>();
            yield return CreateSingleton<ModeloAplicacaoControlador.ModeloAplicacaoControladorFertilMotorHidraulico>();
            yield return CreateSingleton<ModeloAplicacaoControlador.ModeloAplicacaoControladorFertilNenhum>();
            yield return CreateTransient<ModeloApresentacaoTelaTeste>();
            yield return CreateTransient<ModeloApresentacaoConfiguracaoMotorHidraulico>();
            yield return CreateTransient<ModeloApresentacaoConfiguracaoMotorPosicional>();
            yield return CreateTransient<ModeloApresentacaoConfiguracaoSensorDeProfundidade>();
            // This is closed over the base controller type, so the configuration model is
            // registered for ModeloAplicacaoControladorFertil rather than for one concrete
            // variant.
            yield return CreateTransient<ModeloApresentacaoConfiguracaoFertil<ModeloAplicacaoControlador.ModeloAplicacaoControladorFertil>>();
            yield return CreateTransient<ModeloApresentacaoConfiguracaoControlador>();
            yield return CreateTransient<ModeloApresentacaoTesteCalibracao>();
            yield return CreateTransient<ModeloApresentacaoTesteRpmMaximo>();
            yield return CreateTransient<ModeloApresentacaoTabelaCalibracao>();
            yield return CreateTransient<ModeloApresentacaoTesteVolume>();
            yield return CreateTransient<ModeloApresentacaoVelocidadeSimulada>();
            yield return CreateSingleton<Utils.ServicoStatusEletronicaFertil>();
        }
    }
}
