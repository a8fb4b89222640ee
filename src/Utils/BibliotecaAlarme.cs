/*
 * Holds one alarm entry for display and raises PropertyChanged when a settable property receives a
 * different value. It has three constructors: one takes a ready-made name, one stamps the entry
 * with the current time, and one derives the description from the alarm identity and picks the
 * name from a translation set by the current culture. Data and Hora are built from DataOcorrencia
 * at construction and are not rebuilt if DataOcorrencia is later changed.
 */
using System.ComponentModel;
using Solribex.Maquina.Mensagens.ModuloControlador.Alarmes.Dados;
using Solribex.Dominio.Mensagens.ModuloValores;
using Solribex.Maquina.Cadastro.DominioControlador.Mensagens.ModuloFertil.Alarmes;
using Solribex.Mathematics.Model.TimeDate;
using System.Globalization;
using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace Solribex.Maquina.Controladores.ModeloAplicacao.Fertil.Utils;

public class BibliotecaAlarme : INotifyPropertyChanged
{
	public BibliotecaAlarme(IdentidadeAlarme identidade, string nomePortugues, CoarseSolribexEpochDateTime dataHora, bool critico = false)
	{
		IdentidadeAlarme = identidade;
		TipoAlarme         = nomePortugues;
		DataOcorrencia     = dataHora;
		Critico            = critico;
		// Parts are joined with " / " and " : " separators and no seconds or padding, unlike
		// AlarmData. The text that Day, Month and Hour produce is used as it is.
		Data               = DataOcorrencia.Day + " / " + DataOcorrencia.Month + " / " + DataOcorrencia.Year.Value;
		Hora               = DataOcorrencia.Hour + " : " + DataOcorrencia.Minute;
		// Prioridade has no setter, and every constructor assigns it empty, so it stays empty on
		// every instance.
		Descricao           = string.Empty;
		Prioridade         = string.Empty;
	}

	/// <summary>
	/// Stamps the entry with the current time from CoarseSolribexEpochDateTime.Now.
	/// </summary>
	public BibliotecaAlarme()
	{
		IdentidadeAlarme = new IdentidadeAlarme();
		Descricao = string.Empty;
		TipoAlarme         = string.Empty;
		DataOcorrencia     = CoarseSolribexEpochDateTime.Now;
		Critico            = false;
		Data               = DataOcorrencia.Day + " / " + DataOcorrencia.Month + " / " + DataOcorrencia.Year.Value;
		Hora               = DataOcorrencia.Hour + " : " + DataOcorrencia.Minute;
		Prioridade         = string.Empty;
	}

	public BibliotecaAlarme(IdentidadeAlarme identidade, TraducoesNome traducoesNome, CoarseSolribexEpochDateTime dataHora, bool critico = false)
	{
		IdentidadeAlarme = identidade;
		// CarregarDescricaoTipoAlarme sets Descricao itself and returns it. This assignment then
		// writes the same value, which the ordinal check turns into a no-op. Since Descricao is
		// still empty here, identities outside the eight handled ones end up with an empty
		// description.
		Descricao = CarregarDescricaoTipoAlarme(identidade);		
		// The name follows CultureInfo.CurrentCulture at construction time; a later culture change
		// does not update it.
		TipoAlarme         = CarregarCulture(traducoesNome);
		DataOcorrencia     = dataHora;
		Critico            = critico;
		Data               = DataOcorrencia.Day + " / " + DataOcorrencia.Month + " / " + DataOcorrencia.Year.Value;
		Hora               = DataOcorrencia.Hour + " : " + DataOcorrencia.Minute;
		Prioridade         = string.Empty;
	}


	private IdentidadeAlarme _identidadeAlarme;
	/// <summary>
	/// Constructors assign through these setters, but no handler can be attached yet, so those
	/// first notifications reach nobody.
	/// </summary>
	public event PropertyChangedEventHandler? PropertyChanged;
	public IdentidadeAlarme IdentidadeAlarme
	{
		get => _identidadeAlarme;
		set
		{
			if (_identidadeAlarme == value)
			{
				return;
			}

			_identidadeAlarme = value;
			OnPropertyChanged();
		}
	}

	private string _descricao = string.Empty;
	public string       Descricao
	{
		get => _descricao;
		set
		{
			// The comparison is ordinal, so a change in letter case alone counts as a change and
			// raises the event.
			if (string.Equals(_descricao, value, StringComparison.Ordinal))
			{
				return;
			}

			_descricao = value;
			OnPropertyChanged();
		}
	}

	private string _tipoAlarme = string.Empty;
	public string       TipoAlarme
	{
		get => _tipoAlarme;
		set
		{
			if (string.Equals(_tipoAlarme, value, StringComparison.Ordinal))
			{
				return;
			}

			_tipoAlarme = value;
			OnPropertyChanged();
		}
	}

	private CoarseSolribexEpochDateTime _dataOcorrencia;
	public CoarseSolribexEpochDateTime  DataOcorrencia
	{
		get => _dataOcorrencia;
		set
		{
			if (_dataOcorrencia == value)
			{
				return;
			}

			_dataOcorrencia = value;
			OnPropertyChanged();
		}
	}

	public bool Critico { get; }

	private string _data = string.Empty;
	public string       Data
	{
		get => _data;
		set
		{
			if (string.Equals(_data, value, StringComparison.Ordinal))
			{
				return;
			}

			_data = value;
			OnPropertyChanged();
		}
	}

	private string _hora = string.Empty;
	public string       Hora
	{
		get => _hora;
		set
		{
			if (string.Equals(_hora, value, StringComparison.Ordinal))
			{
				return;
			}

			_hora = value;
			OnPropertyChanged();
		}
	}

	public string       Prioridade { get; }

	/// <summary>
	/// AlarmeResumido is get-only and never assigned, so it is always false.
	/// </summary>
	public bool AlarmeResumido { get; }


	/// <summary>
	/// Carrega a descrição do tipo de alarme
	/// </summary>
	/// <param name="identidade">Identidade do alarme</param>
	/// <returns>Retorno a descrição do alarme</returns>
	private string CarregarDescricaoTipoAlarme(IdentidadeAlarme identidade)
	{
		// The identity is compared with == against FabricaIdentidadeAlarmeFertil values in order,
		// and the first match sets Descricao. The three tank-capacity identities share one text.
		if (identidade == FabricaIdentidadeAlarmeFertil.RpmMaximoAlcancado)
		{
			Descricao = "Doses altas, diminua a velocidade"; 
		} else if (identidade == FabricaIdentidadeAlarmeFertil.PerdaSinalGps)
		{
			Descricao = "Perda de Sinal GPS.";
		} else if (identidade == FabricaIdentidadeAlarmeFertil.MotorParado)
		{
			Descricao = "Verifique Imediatamente.";
		} else if (identidade == FabricaIdentidadeAlarmeFertil.CapacidadeDoTanqueP1)
		{
			Descricao = "Abasteça o Tanque do Produto";
		} else if (identidade == FabricaIdentidadeAlarmeFertil.CapacidadeDoTanqueP2)
		{
			Descricao = "Abasteça o Tanque do Produto";
		} else if (identidade == FabricaIdentidadeAlarmeFertil.CapacidadeDoTanqueP3)
		{
			Descricao = "Abasteça o Tanque do Produto";
		} else if (identidade == FabricaIdentidadeAlarmeFertil.InstabilidadeNaCorrete)
		{
			Descricao = "Instabilidade na corrente Elétrica.";
		}
		else if (identidade == FabricaIdentidadeAlarmeFertil.TanqueAbastecido)
		{
			Descricao = "Abastecimento do Tanque do Produto Concluído.";
		}

		return Descricao;

	}

	/// <summary>
	/// Carrega a descrição do tipo de alarme de acordo com a cultura(Lingua) escolhida pelo usuário
	/// </summary>
	/// <param name="traducoesNome">Traduçoes do tipo de alarme(Portugues - Ingles - Espanhol)</param>
	/// <returns>retorna a descrição do tipo de alarme</returns>
	private string CarregarCulture(TraducoesNome traducoesNome)
	{
		// Culture names are compared with case-sensitive ==, and any culture other than es-AR and
		// en-US falls through to NomePortugues at the end. A culture named pt-BR therefore also
		// gets the Portuguese name, through that final return.
		if (CultureInfo.CurrentCulture.Name == "pt-br")
		{
			return traducoesNome.NomePortugues;
		}

		if (CultureInfo.CurrentCulture.Name == "es-AR")
		{
			return traducoesNome.NomeEspanhol;
		}

		if (CultureInfo.CurrentCulture.Name == "en-US")
		{
			return traducoesNome.NomeIngles;
		}

		return traducoesNome.NomePortugues;
	}
	

	protected virtual void OnPropertyChanged([CallerMemberName] string? propertyName = null)
	{
		PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
	}
	/// <summary>
	/// Uses EqualityComparer&lt;T&gt;.Default, so types compare through their Equals. It returns
	/// false and raises nothing when the value is already equal.
	/// </summary>
	protected bool SetField<T>(ref T field, T value, [CallerMemberName] string? propertyName = null)
	{
		if (EqualityComparer<T>.Default.Equals(field, value)) return false;
		field = value;
		OnPropertyChanged(propertyName);
		return true;
	}
}
