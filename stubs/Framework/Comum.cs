// Stand-in for the maker's base library (namespace Solribex): the empty Void result and the small
// collection helpers that every module file finds through its enclosing namespace.
using System.Collections.ObjectModel;

namespace Solribex;

/// <summary>Result type of a screen that returns nothing.</summary>
public sealed class Void
{
    public static readonly Void Instance = new();
}

public static class ColecaoExtensions
{
    public static int IndexOf<T>(this IList<T> lista, Func<T, bool> predicado)
    {
        for (var i = 0; i < lista.Count; i++)
        {
            if (predicado(lista[i])) return i;
        }

        return -1;
    }

    public static void AddRange<T>(this ICollection<T> colecao, IEnumerable<T> itens)
    {
        foreach (var item in itens) colecao.Add(item);
    }

    public static bool IsNull(this object? valor) => valor is null;
}
