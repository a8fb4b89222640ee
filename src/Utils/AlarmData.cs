/*
 * Turns a raw alarm identity and a timestamp into an immutable display record with a name, a
 * priority label and preformatted date and time text. The constructor passes the identity to
 * IdentificarAlarme, which maps its integer Valor onto resource or literal text, and then formats
 * the DateTime into fixed-width strings. Equality and hashing use only Name, Date, Time,
 * Prioridade and AlarmeResumido, so the work session is carried along but never decides whether
 * two records match.
 */
using Solribex.Maquina.Mensagens.ModuloControlador.Alarmes.Dados;
using Solribex.Maquina.Mensagens.ModuloOperacao.SessoesDeTrabalho.Dados;
using Solribex.Maquina.Controladores.ModeloAplicacao.Fertil.Resources;

namespace Solribex.Maquina.Controladores.ModeloAplicacao.Fertil.Utils;

/// <summary>
/// Equals and GetHashCode both combine the same five properties and leave out
/// IdentidadeSessaoDeTrabalho. Two records with the same alarm, second and summary flag from
/// different sessions therefore compare equal and hash alike.
/// </summary>
public readonly struct AlarmData : IEquatable<AlarmData>
{
	/// <summary>
	/// Dados do alarme
	/// </summary>
	/// <param name="identidadeAlarme">identidade unica do alarme</param>
	/// <param name="date">data que o alarme aconteceu</param>
	/// <param name="alarmeResumido">da se o alarme esta resumido</param>
	/// <param name="identidadeSessaoDeTrabalho">identidade da sessão de trabalho</param>
	public AlarmData(IdentidadeAlarme identidadeAlarme, DateTime date, bool alarmeResumido,IdentidadeSessaoDeTrabalho identidadeSessaoDeTrabalho)
	{
		// Name and priority are resolved once here and then stored. An identity whose Valor
		// matches no case gives empty strings for both, not an exception.
		IdentificarAlarme(identidadeAlarme, out var name, out var prioridade);
		Name                     = name;
		Prioridade               = prioridade;
		// A null session identity is replaced by a fresh default instance, so records built by
		// this constructor never hold a null IdentidadeSessaoDeTrabalho.
		IdentidadeSessaoDeTrabalho = identidadeSessaoDeTrabalho ?? new IdentidadeSessaoDeTrabalho();
		// The date is kept as day/month/year text padded to 2, 2 and 4 digits; for example, day 5
		// and month 3 become 05 and 03. Only these strings are stored, so the original DateTime
		// cannot be recovered and equality works on the text.
		Date             = $"{date.Day:00}/{date.Month:00}/{date.Year:0000}";
		// Time keeps whole seconds only: hour 9, minute 7 and second 3 give 09:07:03. Two
		// timestamps that differ only in milliseconds produce the same Time string and, all else
		// equal, equal records.
		Time             = $"{date.Hour:00}:{date.Minute:00}:{date.Second:00}";
		// AlarmeResumido takes part in equality, so the same alarm stored once summarised and once
		// not gives two distinct records.
		AlarmeResumido   = alarmeResumido;
	}
	
	/// <summary>
	/// Identidade da sessão de trabalho
	/// </summary>
	public IdentidadeSessaoDeTrabalho IdentidadeSessaoDeTrabalho { get; } = new();

	/// <summary>
	/// Nome do alarme
	/// </summary>
	public string Name { get; } = string.Empty;

	/// <summary>
	/// Data que o alarme aconteceu
	/// </summary>
	public string Date { get; } = string.Empty;
	
	/// <summary>
	/// Hora que o alarme aconteceu
	/// </summary>
	public string Time { get; } = string.Empty;
	
	/// <summary>
	/// Prioridade do alarme
	/// </summary>
	public string Prioridade { get; } = string.Empty;
	
	/// <summary>
	/// Informa se o alarme esta resumido
	/// </summary>
	public bool AlarmeResumido { get; } = false;

	/// <summary>
	/// Compara se ao igual
	/// </summary>
	/// <param name="left">dado da esquerda</param>
	/// <param name="right">dado da direita</param>
	/// <returns>igual</returns>
	public static bool operator ==(AlarmData left, AlarmData right) => left.Equals(right);

	/// <summary>
	/// Compara se ao diferente
	/// </summary>
	/// <param name="left">dado da esquerda</param>
	/// <param name="right">dado da direita</param>
	/// <returns>diferente</returns>
	public static bool operator !=(AlarmData left, AlarmData right) => !(left == right);

	/// <summary>
	/// Compara se igual
	/// </summary>
	/// <param name="obj">dado</param>
	/// <returns>igual</returns>
	public override bool Equals(object? obj) => obj is AlarmData other && Equals(other);

	/// <summary>
	/// Retorna o HashCode
	/// </summary>
	/// <returns>Retorna o HashCode</returns>
	public override int GetHashCode() => HashCode.Combine(Name, Date, Time, Prioridade, AlarmeResumido);
	
	/// <summary>
	/// Compara o dado com o outro
	/// </summary>
	/// <param name="other">outro dado</param>
	/// <returns>igual</returns>
	public bool Equals(AlarmData other) => Name == other.Name        && Date == other.Date         && Time == other.Time         &&
	                                       Prioridade == other.Prioridade   && AlarmeResumido == other.AlarmeResumido;

	/// <summary>
	/// Identifica o nome do alarme através do identificador unico
	/// </summary>
	/// <param name="identidadeAlarme">identidade unica do alarme</param>
	/// <param name="name">nome do alarme</param>
	/// <param name="prioridade">prioridade do alarme</param>
	private void IdentificarAlarme(IdentidadeAlarme identidadeAlarme, out string name, out string prioridade)
	{
		// Both outputs are set to empty first because out parameters must be assigned on every
		// path. A Valor with no matching case returns them still empty.
		name       = string.Empty;
		prioridade = string.Empty;
		
		// The raw integer is matched against each AlarmeFertilEnum member cast to int. C# rejects
		// duplicate case labels, so each Valor selects at most one name and one of the three
		// labels AltaPrioridade, MediaPrioridade or BaixaPrioridade.
		switch (identidadeAlarme.Valor)
		{
			case (int)AlarmeFertilEnum.Nenhum:
				name       = StringsFertil.AlarmDataNenhum;
				prioridade = StringsFertil.AltaPrioridade;
				break;
			case (int)AlarmeFertilEnum.CapacidadeDoTanqueP1:
				name       = StringsFertil.AlarmDataCapacidadeTanque1;
				prioridade = StringsFertil.MediaPrioridade;
				break;
			case (int)AlarmeFertilEnum.CapacidadeDoTanqueP2:
				name       = StringsFertil.AlarmDataCapacidadeTanque2;
				prioridade = StringsFertil.MediaPrioridade;
				break;
			case (int)AlarmeFertilEnum.CapacidadeDoTanqueP3:
				name       = StringsFertil.AlarmDataCapacidadeTanque3;
				prioridade = StringsFertil.MediaPrioridade;
				break;
			case (int)AlarmeFertilEnum.RpmMaximoAlcancado:
				name       = StringsFertil.AlarmDataRPMMaxAlc;
				prioridade = StringsFertil.BaixaPrioridade;
				break;
			case (int)AlarmeFertilEnum.DoseRealErro:
				name       = StringsFertil.AlarmDataDoseRealErro;
				prioridade = StringsFertil.BaixaPrioridade;
				break;
			case (int)AlarmeFertilEnum.ProfundidadeMinimaAlcancada:
				name       = StringsFertil.AlarmDataProfundidadeMinimaAlc;
				prioridade = StringsFertil.AltaPrioridade;
				break;
			case (int)AlarmeFertilEnum.ProfundidadeMaximaAlcancada:
				name       = StringsFertil.AlarmDataProfundidadeMaximaAlc;
				prioridade = StringsFertil.BaixaPrioridade;
				break;
			case (int)AlarmeFertilEnum.AduboNaoAtivo:
				name       = StringsFertil.AlarmDataAduboNaoAtivo;
				prioridade = StringsFertil.AltaPrioridade;
				break;
			case (int)AlarmeFertilEnum.RpmMinimoAlcancado:
				name       = StringsFertil.AlarmDataRPMMinimoAlc;
				prioridade = StringsFertil.AltaPrioridade;
				break;
			case (int)AlarmeFertilEnum.PerdaSinalGps:
				name       = StringsFertil.AlarmDataPerdaSinalGPS;
				prioridade = StringsFertil.AltaPrioridade;
				break;
			case (int)AlarmeFertilEnum.InstabilidadeNaCorrete:
				name       = StringsFertil.AlarmDataInstabilidadeCorrente;
				prioridade = StringsFertil.AltaPrioridade;
				break;
			case (int)AlarmeFertilEnum.MotorParado:
				name       = StringsFertil.AlarmDataMotorParado;
				prioridade = StringsFertil.AltaPrioridade;
				break;
			case (int)AlarmeFertilEnum.TanqueAbastecido:
				name       = StringsFertil.AlarmDataTanqueAbastecido;
				prioridade = StringsFertil.BaixaPrioridade;
				break;
			// From here to the end of the switch, names are literal strings rather than
			// StringsFertil entries. Their text comes from this switch as written, not from the
			// resource class.
			case (int)AlarmeFertilEnum.P1Av1RpmMinima:
				name       = "Producto 1 Actuador 1 Rpm Minima";
				prioridade = StringsFertil.AltaPrioridade;
				break;
			case (int)AlarmeFertilEnum.TempoProcessamentoGuiaAlarme:
				name       = "Guia Tempo Procesamento Exedido";
				prioridade = StringsFertil.MediaPrioridade;
				break;
			case (int)AlarmeFertilEnum.MudaSolucaoGPS:
				name       = "Muda Solucao GPS";
				prioridade = StringsFertil.MediaPrioridade;
				break;
			case (int)AlarmeFertilEnum.P1Av1Parado:
				name       = "Product 1 Atuador 1 Parado";
				prioridade = StringsFertil.AltaPrioridade;
				break;
			case (int)AlarmeFertilEnum.P1Av1ValvulaAoMinimo:
				name       = "Product 1 Atuador 1 Valvula Ao Minimo";
				prioridade = StringsFertil.MediaPrioridade;
				break;
			case (int)AlarmeFertilEnum.P1Av1ValvulaAoMaximo:
				name       = "Product 1 Atuador 1 Valvula Ao Maximo";
				prioridade = StringsFertil.MediaPrioridade;
				break;
			case (int)AlarmeFertilEnum.AduboAv1Parado:
				name       = "Adubo Atuador 1 Parado";
				prioridade = StringsFertil.AltaPrioridade;
				break;
			case (int)AlarmeFertilEnum.P1Av1RpmMinimas:
				name       = "Product 1 Atuador 1 Rpm Minimas";
				prioridade = StringsFertil.AltaPrioridade;
				break;
			case (int)AlarmeFertilEnum.P2Av1RpmMinimas:
				name       = "Product 2 Atuador 1 Rpm Minimas";
				prioridade = StringsFertil.AltaPrioridade;
				break;
			case (int)AlarmeFertilEnum.MonitorAlarmeP1Linha:
				name       = "Monitor P1 Alarme linha X";
				prioridade = StringsFertil.MediaPrioridade;
				break;
			case (int)AlarmeFertilEnum.P1Av1ValvulaNaoFecha:
				name       = "Product 1 Atuador 1 Valvula Nao Fecha";
				prioridade = StringsFertil.AltaPrioridade;
				break;
			case (int)AlarmeFertilEnum.P1Av1RpmMaximas:
				name       = "Product 1 Atuador 1 Rpm Maximas";
				prioridade = StringsFertil.MediaPrioridade;
				break;
			case (int)AlarmeFertilEnum.P1Av1PerdaComunicacao:
				name       = "Product 1 Atuador 1 Perda De Comunicacao";
				prioridade = StringsFertil.AltaPrioridade;
				break;
			case (int)AlarmeFertilEnum.P1Av1MotorBobinaDesconectada:
				name       = "Product 1 Atuador 1 Motor Bobina Desconectada";
				prioridade = StringsFertil.AltaPrioridade;
				break;
			case (int)AlarmeFertilEnum.ControlePilotoAutomaticoEmTransport:
				name       = "Desconecte O Controle De Piloto Automatico Em Transporte";
				prioridade = StringsFertil.AltaPrioridade;
				break;
		}
	}
}
