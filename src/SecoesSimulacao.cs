/*
 * Pairs a section number and its component identities, both fixed at construction, with a settable
 * boolean status, and declares a property-change event.
 */
namespace Solribex.Maquina.Controladores.ModeloAplicacao.Fertil;

using System.ComponentModel;
using Solribex.Maquina.Mensagens.ModuloEmbarcado.Componentes.Dados;

public class SecoesSimulacao : INotifyPropertyChanged
{
    public SecoesSimulacao(IdentidadeComponente[] identidadesComponente, int numeroSecao)
    {
        // Keeps the caller's array itself rather than a copy, so later edits to its elements show
        // here.
        IdentidadesComponente = identidadesComponente;
        NumeroSecao = numeroSecao;
    }

    public IdentidadeComponente[] IdentidadesComponente { get; }
    
    public int NumeroSecao { get; }

    public bool Status { get; set; }

    public event PropertyChangedEventHandler? PropertyChanged;
}
