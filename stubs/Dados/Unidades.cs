// Stand-in for the maker's mathematics model (Solribex.Mathematics.Model): the units, angle,
// position, colour and legend values the module stores and compares.
namespace Solribex.Mathematics.Model.Dimensions.Length
{
    public record Metre(double Value);
}

namespace Solribex.Mathematics.Model.Dimensions.Mass
{
    public readonly record struct Kilogram(float Value);
}

namespace Solribex.Mathematics.Model.Dimensions
{
    public readonly record struct Percent(float Value);
}

namespace Solribex.Mathematics.Model.Dimensions.PlaneAngle
{
    public readonly record struct ArcDegree(double Value);
}

namespace Solribex.Mathematics.Model.Geographic
{
    public readonly record struct Position2D(double X, double Y);
}

namespace Solribex.Mathematics.Model.Drawing
{
    public record Color(byte A, byte R, byte G, byte B);

    public record Paint(float Espessura, Color Cor, bool Preenchido);

    public abstract record LegendWithPaint(Paint Paint);
}

namespace Solribex.Mathematics.Model.Legends
{
    using Solribex.Mathematics.Model.Drawing;

    public record LegendaFixa(Color Cor, Paint Pintura) : LegendWithPaint(Pintura);
}

namespace Solribex.Mathematics.Model.TimeDate
{
    public readonly record struct Ano(int Value);

    /// <summary>A date and time to the second.</summary>
    public readonly record struct CoarseSolribexEpochDateTime(DateTime DataHora)
    {
        public static CoarseSolribexEpochDateTime Now => new(DateTime.Now);

        public int Day => DataHora.Day;

        public int Month => DataHora.Month;

        public Ano Year => new(DataHora.Year);

        public int Hour => DataHora.Hour;

        public int Minute => DataHora.Minute;
    }
}

namespace Solribex.Dominio.Mensagens.ModuloValores
{
    public record TraducoesNome(string NomePortugues, string NomeEspanhol, string NomeIngles);
}
