/*
 * Stores one set of simulated dose figures, or a name, and notifies listeners when any of them
 * changes. Each setter skips values equal to the current one. Equality and hashing cover all six
 * properties, including Name.
 */
using System.ComponentModel;

namespace Solribex.Maquina.Controladores.ModeloAplicacao.Fertil.Utils;

public class DadosSimularTrabalho : INotifyPropertyChanged, IEquatable<DadosSimularTrabalho>
{
	//Classe utilizada para armazenar os dados de simulação
	public DadosSimularTrabalho(float erroDose, float doseReal, float doseTeorica, float pesoCalibracao, float rpmAtual)
	{
		// This constructor leaves Name empty, and the name constructor leaves every figure at
		// zero. Both go through the setters before any handler can be attached.
		ErroDaDose    = erroDose;
		DoseReal      = doseReal;
		DoseTeorica   = doseTeorica;
		PesoCalibracao = pesoCalibracao;
		RpmAtual       = rpmAtual;
	}

	public DadosSimularTrabalho(string name)
	{
		Name = name;
	}

	/// <summary>
	/// The attribute marks the delegate field behind the custom event accessors, so serializers
	/// that honour it leave subscribed handlers out.
	/// </summary>
	[NonSerialized]
	private PropertyChangedEventHandler? _propertyChanged;

	public event PropertyChangedEventHandler? PropertyChanged
	{
		add => _propertyChanged += value;
		remove => _propertyChanged -= value;
	}
	
	private float _erroDaDose;
	public float ErroDaDose
	{
		get => _erroDaDose;
		set
		{
			// The float setters compare with ==, so assigning NaN always counts as a change and
			// notifies, while Equals uses float.Equals, under which NaN equals NaN.
			if (_erroDaDose == value)
			{
				return;
			}

			_erroDaDose = value;
			OnPropertyChanged(new PropertyChangedEventArgs(nameof(ErroDaDose)));
		}
	}

	private float _doseReal;
	public float DoseReal
	{
		get => _doseReal;
		set
		{
			if (_doseReal == value)
			{
				return;
			}

			_doseReal = value;
			OnPropertyChanged(new PropertyChangedEventArgs(nameof(DoseReal)));
		}
	}

	private float _doseTeorica;
	public float DoseTeorica
	{
		get => _doseTeorica;
		set
		{
			if (_doseTeorica == value)
			{
				return;
			}

			_doseTeorica = value;
			OnPropertyChanged(new PropertyChangedEventArgs(nameof(DoseTeorica)));
		}
	}

	private float _pesoCalibracao;
	public float PesoCalibracao
	{
		get => _pesoCalibracao;
		set
		{
			if (_pesoCalibracao == value)
			{
				return;
			}

			_pesoCalibracao = value;
			OnPropertyChanged(new PropertyChangedEventArgs(nameof(PesoCalibracao)));
		}
	}

	private float _rpmAtual;
	public float RpmAtual
	{
		get => _rpmAtual;
		set
		{
			if (_rpmAtual == value)
			{
				return;
			}

			_rpmAtual = value;
			OnPropertyChanged(new PropertyChangedEventArgs(nameof(RpmAtual)));
		}
	}
	
	private string _name = string.Empty;
	public string Name
	{
		get => _name;
		set
		{
			if (string.Equals(_name, value, StringComparison.Ordinal))
			{
				return;
			}

			_name = value;
			OnPropertyChanged(new PropertyChangedEventArgs(nameof(Name)));
		}
	}

	public bool Equals(DadosSimularTrabalho? other)
	{
		if (other == null)
		{
			return false;
		}

		if (ReferenceEquals(this, other))
		{
			return true;
		}

		// GetHashCode combines the same mutable properties, so an instance's hash changes whenever
		// a setter changes one of them.
		return ErroDaDose.Equals(other.ErroDaDose) && DoseReal.Equals(other.DoseReal) && DoseTeorica.Equals(other.DoseTeorica) &&
		       PesoCalibracao.Equals(other.PesoCalibracao) && RpmAtual.Equals(other.RpmAtual) && Name == other.Name;
	}

	public override int GetHashCode()
	{
		return HashCode.Combine(ErroDaDose, DoseReal, DoseTeorica, PesoCalibracao, RpmAtual, Name);
	}

	public override bool Equals(object? obj)
	{
		return Equals(obj as DadosSimularTrabalho);
	}

	protected void OnPropertyChanged(PropertyChangedEventArgs eventArgs)
	{
		_propertyChanged?.Invoke(this, eventArgs);
	}
}
