namespace Solribex.Maquina.Controladores.ModeloAplicacao.Fertil.Utils;

/// <summary>
/// Alarm Defintions.
/// </summary>
public static class AlarmDefinitions
{
    /// <summary>
    /// Alta Prioridade.
    /// </summary>
    public const string AltaPrioridade = "Alta Prioridade";

    /// <summary>
    /// Media Prioridade.
    /// </summary>
    public const string MediaPrioridade = "Média Prioridade";

    /// <summary>
    /// Baixa Prioridade.
    /// </summary>
    public const string BaixaPrioridade = "Baixa Prioridade";
}
