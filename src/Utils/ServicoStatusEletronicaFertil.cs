/*
 * An empty class with no members, state or behavior.
 */
namespace Solribex.Maquina.Controladores.ModeloAplicacao.Fertil.Utils;

public class ServicoStatusEletronicaFertil
{
}
