/*
 * Checks how alarm identities become display text. AlarmData looks up the name and priority by
 * identity and formats the timestamp as day/month/year and 24-hour time, while BibliotecaAlarme
 * takes its type text from the translations for the current culture.
 */
using System.Globalization;
using Solribex.Dominio.Mensagens.ModuloValores;
using Solribex.Maquina.Cadastro.DominioControlador.Mensagens.ModuloFertil.Alarmes;
using Solribex.Maquina.Controladores.ModeloAplicacao.Fertil.Utils;
using Solribex.Maquina.Mensagens.ModuloControlador.Alarmes.Dados;
using Solribex.Mathematics.Model.TimeDate;

namespace Fertil.Tests;

public class AlarmeTests
{
    /// <summary>
    /// Both tests share this fixed timestamp, so the expected date and time strings never change.
    /// </summary>
    private static readonly DateTime Quando = new(2026, 3, 5, 9, 5, 0);

    [Fact]
    public void AlarmDataTakesNameAndPriorityFromTheStringsAndFormatsDateAndTime()
    {
        var gps = new AlarmData(FabricaIdentidadeAlarmeFertil.PerdaSinalGps, Quando, false, null!);
        Assert.Equal(("Perda de Sinal GPS.", "Alta Prioridade", "05/03/2026", "09:05:00"), (gps.Name, gps.Prioridade, gps.Date, gps.Time));
        Assert.Equal("Média Prioridade", new AlarmData(FabricaIdentidadeAlarmeFertil.CapacidadeDoTanqueP1, Quando, false, null!).Prioridade);

        // An identity with no known entry gives empty name and priority strings rather than
        // throwing.
        var desconhecido = new AlarmData(new IdentidadeAlarme(999), Quando, false, null!);
        Assert.Equal((string.Empty, string.Empty), (desconhecido.Name, desconhecido.Prioridade));
    }

    [Fact]
    public void BibliotecaAlarmeDescribesTheAlarmInTheCurrentCulture()
    {
        var cultura = CultureInfo.CurrentCulture;
        try
        {
            // The culture is a per-thread global, so it is swapped only inside try and restored in
            // finally, which keeps es-AR from leaking into other tests.
            CultureInfo.CurrentCulture = new CultureInfo("es-AR");
            var alarme = new BibliotecaAlarme(FabricaIdentidadeAlarmeFertil.PerdaSinalGps, new TraducoesNome("Perda de GPS", "Pérdida de GPS", "GPS loss"), new CoarseSolribexEpochDateTime(Quando));
            Assert.Equal(("Perda de Sinal GPS.", "Pérdida de GPS", "5 / 3 / 2026", "9 : 5"), (alarme.Descricao, alarme.TipoAlarme, alarme.Data, alarme.Hora));
        }
        finally
        {
            CultureInfo.CurrentCulture = cultura;
        }
    }
}
