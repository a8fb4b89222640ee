/*
 * A plain row of six floats: Velocidade, MinimaRpm, MaximoRpm, Dose, Calibracao and Largura. The
 * full constructor sets them in that order; after the empty constructor they start at 0 and are
 * set one property at a time, and no value is ever checked.
 */
namespace Solribex.Maquina.Controladores.ModeloAplicacao.Fertil.Utils;

public class LinhaTabela
{
    public LinhaTabela()
    {
    }

    public LinhaTabela(float velocidade, float minimaRpm, float maximoRpm, float dose, float calibracao, float largura)
    {
        Velocidade = velocidade;
        MinimaRpm = minimaRpm;
        MaximoRpm = maximoRpm;
        Dose = dose;
        Calibracao = calibracao;
        Largura = largura;
    }

    public float Velocidade { get; set; }

    public float MinimaRpm { get; set; }

    public float MaximoRpm { get; set; }

    public float Dose { get; set; }

    public float Calibracao { get; set; }

    public float Largura { get; set; }
}
