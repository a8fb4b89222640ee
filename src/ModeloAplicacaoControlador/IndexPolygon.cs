/*
 * Declares a one-member enumeration whose only value, zero, is also its default.
 */
namespace Solribex.Maquina.Controladores.ModeloAplicacao.Fertil.ModeloAplicacaoControlador
{
    public enum IndexPolygon
    {
        Pintura = 0
    }
}
