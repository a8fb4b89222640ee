/*
 * Holds six settable values: five floats covering dose error, real and theoretical dose,
 * calibration weight and RPM, plus one flag. The full constructor copies each argument unchanged,
 * with no checks.
 */
namespace Solribex.Maquina.Controladores.ModeloApresentacao.Aplicativos.Fertil.Utils;

public class DadosSimularTrabalho
{
    public DadosSimularTrabalho(float erroDose, float doseReal, float doseTeorica, float pesoCalibracao, float rpmAtual, bool isDefinirEnabled)
    {
        ErroDaDose = erroDose;
        DoseReal = doseReal;
        DoseTeorica = doseTeorica;
        PesoCalibracao = pesoCalibracao;
        RpmAtual = rpmAtual;
        IsDefinirEnabled = isDefinirEnabled;
    }

    /// <summary>
    /// Matches the default values of float and bool, so this equals leaving every property unset.
    /// </summary>
    public DadosSimularTrabalho()
    {
        ErroDaDose = 0f;
        DoseReal = 0f;
        DoseTeorica = 0f;
        PesoCalibracao = 0f;
        RpmAtual = 0f;
        IsDefinirEnabled = false;
    }

    public float ErroDaDose { get; set; }
    public float DoseReal { get; set; }
    public float DoseTeorica { get; set; }
    public float PesoCalibracao { get; set; }
    public float RpmAtual { get; set; }
    public bool IsDefinirEnabled { get; set; }
}
