/*
 * Calibrates the motors of a controlling device by running one motor for a set number of turns and
 * averaging the weights the user enters for it. OnRunStarting does the setup: it checks the input,
 * registers one bus status handler for the controller type, loads the device session and the
 * controlling device, and fills the product and motor lists. The status handlers count turns from
 * a baseline and end a running test. The user starts and stops runs and records weights with the
 * new-test command. Saving turns each average into a mass per turn on the sections and stores the
 * device. Per-selection state is keyed by a "product-motor" string.
 */
using System.Collections.ObjectModel;
using System.Windows.Input;
using Solribex.Framework.Aplicacao.Messaging;
using Solribex.Maquina.Cadastro.DominioControlador.Mensagens;
using Solribex.Maquina.Cadastro.DominioControlador.Mensagens.ModuloBase.DispositivosControlando;
using Solribex.Maquina.Cadastro.DominioControlador.Mensagens.ModuloFertil.DispositivosAplicando;
using Solribex.Maquina.Cadastro.DominioControlador.Mensagens.ModuloFertil.DispositivosControlando;
using Solribex.Maquina.Cadastro.DominioControlador.Mensagens.ModuloFertil.TiposAplicacao;
using Solribex.Maquina.Cadastro.DominioControlador.Mensagens.ModuloFertil.TiposControlador;
using Solribex.Maquina.Embarcado.Componentes.Mensagens.ModuloFrequencia.ControladoresMotor;
using Solribex.Maquina.Embarcado.Componentes.Mensagens.ModuloFrequencia.ControladoresMotor.Dados;
using Solribex.Maquina.Embarcado.Componentes.Mensagens.ModuloFrequencia.ControladoresMotor.Eventos;
using Solribex.Maquina.Embarcado.Componentes.Mensagens.ModuloFrequencia.ControladoresMotorPosicional;
using Solribex.Maquina.Embarcado.Componentes.Mensagens.ModuloFrequencia.ControladoresMotorPosicional.Dados;
using Solribex.Maquina.Embarcado.Componentes.Mensagens.ModuloFrequencia.ControladoresMotorPosicional.Eventos;
using Solribex.Maquina.Mensagens.ModuloControlador.DispositivosAplicando;
using Solribex.Maquina.Mensagens.ModuloControlador.DispositivosControlando;
using Solribex.Maquina.Mensagens.ModuloControlador.TiposControlador.Dados;
using Solribex.Maquina.Mensagens.ModuloEmbarcado.Componentes.Dados;
using Solribex.Maquina.Mensagens.ModuloOperacao.SessoesDoDispositivo;
using Solribex.Maquina.Mensagens.ModuloOperacao.SessoesDoDispositivo.Dados;
using Solribex.Mathematics.Model.Dimensions.Length;
using Solribex.Presentation.View;
using Solribex.Presentation.View.UseCase;
using Solribex.Threading;

namespace Solribex.Maquina.Controladores.ModeloAplicacao.Fertil;

/// <summary>
/// The input's application type must be Fertil, or the screen leaves at once. Only the
/// electrohydraulic and positional controller types get motor commands and turn counting.
/// </summary>
public class ModeloApresentacaoTesteCalibracao : PresentationModelBase<IdentidadeTipoControlador, Void>
{
	/// <summary>
	/// Holds the bus handler registration of the current run. OnRunStarting replaces it on each
	/// run, and Dispose releases it.
	/// </summary>
	private DisposableContainer? disposable;
	private readonly Bus bus;
	private readonly MessageDialog messageDialog;
	private readonly SynchronizationContext synchronizationContext;
	private SessaoDoDispositivo? sessaoDispositivo;
	private IdentidadeComponente? identidadeMotorSelecionada;
	/// <summary>
	/// The TotalDeVoltas reading taken as the zero point of the running test. It is null until the
	/// first counted status notification after a start.
	/// </summary>
	private uint? giroInicialMotor;
	/// <summary>
	/// Loaded or created in OnRunStarting. Section i is shown as "Motor i+1", and its parameters
	/// receive the saved calibrations.
	/// </summary>
	private DispositivoControlando<ParametroTipoAplicacaoFertil>? dispositivoControlando;
	private IdentidadeTipoControlador identidadeTipoControlador = new();
	/// <summary>
	/// Maps each "product-motor" key to the component that receives motor commands, or to null when
	/// the section has no component for that product.
	/// </summary>
	private Dictionary<String, IdentidadeComponente?> identidadeComponenteDictionary = [];
	/// <summary>
	/// The weights recorded for each "product-motor" key, in the order entered. Saving averages
	/// each array.
	/// </summary>
	private Dictionary<String, Single[]> pesosColetadosDictionary = [];
	/// <summary>
	/// The last test number for each key, so that switching back to a selection restores its
	/// counter.
	/// </summary>
	private Dictionary<String, Int32> testeNumeroDictionary = [];

	public ModeloApresentacaoTesteCalibracao(Bus bus, NavigationController navigationController, MessageDialog messageDialog, SynchronizationContext synchronizationContext)
	{
		this.bus = bus;
		this.messageDialog = messageDialog;
		this.synchronizationContext = synchronizationContext;

		ComandoIniciarTesteFertilPeso = new SynchronizedCommand(FuncaoComandoIniciarTesteFertilPeso, SynchronizationBehavior.Ignore, true);
		ComandoPararTesteFertilPeso = new SynchronizedCommand(FuncaoComandoPararTesteFertilPeso, SynchronizationBehavior.Ignore, true);
		ComandoSalvarNovaCalibracao = new SynchronizedCommand(FuncaoComandoSalvarNovaCalibracao, SynchronizationBehavior.Ignore, true);
		ComandoNovoTeste = new SynchronizedCommand(FuncaoComandoNovoTeste, SynchronizationBehavior.Ignore, true);
		ComandoZerarTeste = new SynchronizedCommand(FuncaoZerarTeste, SynchronizationBehavior.Ignore, true);
		// Pops this screen. Every failure path in OnRunStarting shows a message and then calls
		// this.
		ComandoVoltar = new SynchronizedCommand(() => navigationController.PopAsync<IdentidadeTipoControlador>(this), SynchronizationBehavior.Ignore, true);
	}

	#region Comando

	public ICommand ComandoVoltar { get; }
	public ICommand ComandoNovoTeste
	{
		get;
		private set
		{
			if (Equals(field, value)) return;
			field = value;
			OnPropertyChanged();
		}
	}
	public ICommand ComandoZerarTeste
	{
		get;
		private set
		{
			if (Equals(field, value)) return;
			field = value;
			OnPropertyChanged();
		}
	}
	public ICommand ComandoIniciarTesteFertilPeso
	{
		get;
		private set
		{
			if (Equals(field, value)) return;
			field = value;
			OnPropertyChanged();
		}
	}
	public ICommand ComandoPararTesteFertilPeso
	{
		get;
		private set
		{
			if (Equals(field, value)) return;
			field = value;
			OnPropertyChanged();
		}
	}
	public ICommand ComandoSalvarNovaCalibracao
	{
		get;
		private set
		{
			if (Equals(field, value)) return;
			field = value;
			OnPropertyChanged();
		}
	}

	#endregion Comando;

	#region Propriedades

	/// <summary>
	/// Expected mass for a full test: the stored mass per turn of the selected product and section
	/// times the test's turn count. An unset value counts as 0.2, so 0.2 × 100 turns gives 20.
	/// </summary>
	public float CalibracaoAtualEmKg
	{
		get;
		private set
		{
			if (field == value) return;
			field = value;
			OnPropertyChanged();
		}
	}

	/// <summary>
	/// Any new value, including zero, enables saving through OnPesoColetadoChanged.
	/// </summary>
	public float PesoColetado
	{
		get;
		set
		{
			if (field == value) return;
			field = value;
			OnPesoColetadoChanged();
			OnPropertyChanged();
		}
	}
	public float MediaColetada
	{
		get;
		set
		{
			if (field == value) return;
			field = value;
			OnPropertyChanged();
		}
	}
	public bool TesteInicializado
	{
		get;
		set
		{
			if (field == value) return;
			field = value;
			OnPropertyChanged();
		}
	}

	/// <summary>
	/// Changing the product or the motor reloads the calibration, average, counter and component
	/// for the new key through FuncaoAlterarMotor.
	/// </summary>
	public string ProdutoSelecionado
	{
		get;
		set
		{
			if (String.Equals(field, value, StringComparison.Ordinal)) return;
			field = value;
			OnProdutoSelecionadoChanged();
			OnPropertyChanged();
		}
	} = String.Empty;
	public string MotorSelecionado
	{
		get;
		set
		{
			if (String.Equals(field, value, StringComparison.Ordinal)) return;
			field = value;
			OnMotorSelecionadoChanged();
			OnPropertyChanged();
		}
	} = String.Empty;

	public int RpmCalibracao
	{
		get;
		private set
		{
			if (field == value) return;
			field = value;
			OnPropertyChanged();
		}
	}
	public float QuantidadeDeGirosNoTesteMotor
	{
		get;
		private set
		{
			if (field == value) return;
			field = value;
			OnPropertyChanged();
		}
	}
	public float RpmReal
	{
		get;
		private set
		{
			if (field == value) return;
			field = value;
			OnPropertyChanged();
		}
	}
	/// <summary>
	/// One counter for the whole screen. FuncaoAlterarMotor reloads it for each key from
	/// testeNumeroDictionary.
	/// </summary>
	public int TesteNumero
	{
		get;
		set
		{
			if (field == value) return;
			field = value;
			OnPropertyChanged();
		}
	}
	/// <summary>
	/// Turns counted since the baseline, computed by the status handlers. When the test ends it is
	/// set to the target.
	/// </summary>
	public uint GiroAtualDoMotor
	{
		get;
		set
		{
			if (field == value) return;
			field = value;
			OnPropertyChanged();
		}
	}
	public bool IsSaveEnabled
	{
		get;
		set
		{
			if (field == value) return;
			field = value;
			OnPropertyChanged();
		}
	}

	public ObservableCollection<String> Produtos { get; } = [];
	public ObservableCollection<String> Motores { get; } = [];

	#endregion Propriedades

	#region Métodos
	/// <summary>
	/// Disposing the container unregisters the bus status handler added in OnRunStarting.
	/// </summary>
	protected override void Dispose(bool disposing)
	{
		base.Dispose(disposing);

		disposable?.Dispose();
	}

	/// <summary>
	/// Runs on each entry to the screen. The steps go in order: type check, handler registration,
	/// session, controlling device, then updates to bound state on the synchronization context.
	/// Motores is filled last, because UpdateCalibracaoAtual and the motor commands find the
	/// section through it.
	/// </summary>
	protected override async Task OnRunStarting(IdentidadeTipoControlador input)
	{
		if (input.IdentidadeTipoAplicacao != Cadastro.DominioControlador.Mensagens.ModuloBase.TiposAplicacao.FabricaIdentidadeTipoAplicacao.Fertil)
		{
			await messageDialog.ShowAsync(Resources.StringsFertil.TipoDeControladorInvalidoParaTesteDeCalibracao).WithSync();

			ComandoVoltar.Execute(null);
			return;
		}

		identidadeTipoControlador = input;

		// Collected data is kept only when this instance still has a nonzero average and numbered
		// tests. A save empties testeNumeroDictionary, so the next run after a save starts clean.
		if (MediaColetada != 0 && testeNumeroDictionary.Count > 0)
		{
			IsSaveEnabled = true;
		}
		else
		{
			pesosColetadosDictionary.Clear();
			testeNumeroDictionary.Clear();
			TesteInicializado = false;
			IsSaveEnabled = false;
		}

		DisposableContainer disposableContainer = new();

		// Only the electrohydraulic and positional types register a status handler. Any other
		// controller value registers none, so its turns are never counted.
		switch (this.identidadeTipoControlador.Valor)
		{
			case FabricaIdentidadeTipoControladorFertil.IdentidadeTipoControladorEletrohidraulico:
				_ = disposableContainer.Add(bus.RegisterEventHandler<StatusControladorMotorAlterado>(new TransientEventMessageHandler<StatusControladorMotorAlterado>(FuncaoEventoStatusControladorMotorAlterado)));
				break;
			case FabricaIdentidadeTipoControladorFertil.IdentidadeTipoControladorPosicional:
				_ = disposableContainer.Add(bus.RegisterEventHandler<StatusControladorMotorPosicionalAlterado>(new TransientEventMessageHandler<StatusControladorMotorPosicionalAlterado>(FuncaoEventoStatusControladorMotorPosicionalAlterado)));
				break;
		}

		// The previous run's registration is released before the new one is kept, so one status
		// handler is active at a time.
		disposable?.Dispose();
		disposable = disposableContainer;

		Result<SessaoDoDispositivo, AvisosSessaoDoDispositivo> result = await bus.Send(new ObterSessaoDoDispositivo()).WithSync();

		// A session that comes back with any warning other than Nenhum also counts as a failure.
		if (!result.TryGetValue(out sessaoDispositivo!, out AvisosSessaoDoDispositivo avisoSessao) || avisoSessao != AvisosSessaoDoDispositivo.Nenhum)
		{
			await messageDialog.ShowAsync(Resources.StringsFertil.ErroObtendoSessaoDoDispositivo).WithSync();

			ComandoVoltar.Execute(null);
			return;
		}

		Result<DispositivoControlando<ParametroTipoAplicacaoFertil>, AvisosDispositivoControlando> resultDispositivoControlando = await RepositorioDispositivoControlandoFertil.Obter(bus, sessaoDispositivo.Identidade.IdentidadeDispositivo, sessaoDispositivo.Identidade.IdentidadeDispositivo, (IdentidadeTipoControladorFertil)identidadeTipoControlador.Valor).NoSync();

		// If no controlling device exists yet, the applying device is fetched or created first,
		// then the controlling device is created with a width of 3 metres. A failure at either
		// step shows a message and leaves the screen.
		if (!resultDispositivoControlando.TryGetValue(out dispositivoControlando!, out _))
		{
			Result<Cadastro.DominioControlador.Mensagens.ModuloBase.DispositivosAplicando.DispositivoAplicando<Cadastro.DominioControlador.Mensagens.ModuloFertil.Sensores.MetasSensorFertil, Cadastro.DominioControlador.Mensagens.ModuloFertil.Alarmes.MetasAlarmeFertil, Cadastro.DominioControlador.Mensagens.ModuloFertil.Indicadores.MetasIndicadorFertil, ParametroTipoAplicacaoFertil>, AvisosDispositivoAplicando> resultDispositivoAplicando = await Cadastro.DominioControlador.Mensagens.ModuloFertil.DispositivosAplicando.RepositorioDispositivoAplicandoFertil.ObterOuInicializar(bus, sessaoDispositivo.Identidade.IdentidadeDispositivo, sessaoDispositivo.Identidade.IdentidadeDispositivo).NoSync();

			if (!resultDispositivoAplicando.TryGetValue(out Cadastro.DominioControlador.Mensagens.ModuloBase.DispositivosAplicando.DispositivoAplicando<Cadastro.DominioControlador.Mensagens.ModuloFertil.Sensores.MetasSensorFertil, Cadastro.DominioControlador.Mensagens.ModuloFertil.Alarmes.MetasAlarmeFertil, Cadastro.DominioControlador.Mensagens.ModuloFertil.Indicadores.MetasIndicadorFertil, ParametroTipoAplicacaoFertil>? dispositivoAplicando, out _))
			{
				await messageDialog.ShowAsync(Resources.StringsFertil.DispositivoControlandoENulo).WithSync();
				ComandoVoltar.Execute(null);
				return;
			}

			resultDispositivoControlando = await RepositorioDispositivoControlandoFertil.ObterOuInicializar(bus, sessaoDispositivo.Identidade.IdentidadeDispositivo, sessaoDispositivo.Identidade.IdentidadeDispositivo, (IdentidadeTipoControladorFertil)identidadeTipoControlador.Valor, new Metre(3)).NoSync();

			if (!resultDispositivoControlando.TryGetValue(out dispositivoControlando!, out _))
			{
				await messageDialog.ShowAsync(Resources.StringsFertil.DispositivoControlandoENulo).WithSync();
				ComandoVoltar.Execute(null);
				return;
			}
		}

		// Everything from here on changes bound properties and collections, so it runs on the UI
		// context.
		await Threading.ContextSwitcher.SwitchTo(synchronizationContext);

		// A null or zero stored value falls back to 100, both for the RPM and for the turn count.
		RpmCalibracao = dispositivoControlando.Parametros.RpmCalibracao == null || dispositivoControlando.Parametros.RpmCalibracao == 0 ? 100 : (int)dispositivoControlando.Parametros.RpmCalibracao;
		QuantidadeDeGirosNoTesteMotor = dispositivoControlando.Parametros.QuantidadeDeGirosNoTesteMotor == null || dispositivoControlando.Parametros.QuantidadeDeGirosNoTesteMotor == 0 ? 100 : (int)dispositivoControlando.Parametros.QuantidadeDeGirosNoTesteMotor;

		Produtos.Clear();
		// A product with no stored name shows its default resource text. The list always holds
		// exactly three entries, which the index 0–2 lookups elsewhere rely on.
		Produtos.Add(dispositivoControlando.Parametros.NomeProdutoP1 ?? Resources.StringsFertil.ApresentacaoVelocidadeSimuladaProduto1);
		Produtos.Add(dispositivoControlando.Parametros.NomeProdutoP2 ?? Resources.StringsFertil.ApresentacaoVelocidadeSimuladaProduto2);
		Produtos.Add(dispositivoControlando.Parametros.NomeProdutoP3 ?? Resources.StringsFertil.ApresentacaoVelocidadeSimuladaProduto3);

		// Setting this runs FuncaoAlterarMotor. It does nothing here because Motores is still
		// empty; the real selection happens in PreencherIdentidadesMotores.
		ProdutoSelecionado = Produtos[0];

		// A device without sections has no motor to test.
		if (dispositivoControlando.Secoes.Count == 0)
		{
			await messageDialog.ShowAsync(Resources.StringsFertil.DispositivoControlandoNaoTemMotores).WithSync();
			ComandoVoltar.Execute(null);
			return;
		}

		// This ends by selecting Motores[0], and through FuncaoAlterarMotor that sets
		// identidadeMotorSelecionada.
		PreencherIdentidadesMotores();
	}

	/// <summary>
	/// Rebuilds Motores with one "Motor N" name per section and maps every product and motor pair
	/// to its component. All of it runs inside a synchronous Send on the UI context, because
	/// Motores is bound.
	/// </summary>
	private void PreencherIdentidadesMotores()
	{
		if (sessaoDispositivo == null || dispositivoControlando == null)
		{
			return;
		}

		synchronizationContext.Send(_ =>
		{
			Motores.Clear();

			for (Int32 i = 0; i < dispositivoControlando.Secoes.Count; i++)
			{
				String nomeMotor = $"Motor {i + 1}";
				Motores.Add(nomeMotor);
			}

			identidadeComponenteDictionary.Clear();

			for (Int32 i = 0; i < dispositivoControlando.Secoes.Count; i++)
			{
				// There is one entry per product and motor pair; two products with the same name
				// share it, and the first one's component is kept, as saving writes to the first. A
				// section whose component is the default identity maps to null, so commands to that
				// motor are refused.
				identidadeComponenteDictionary.TryAdd(GetStringMotorSelecionado(Produtos[0], Motores[i]), dispositivoControlando.Secoes[i].ComponenteTeorico0.IdentidadeComponente != new IdentidadeComponente() ? dispositivoControlando.Secoes[i].ComponenteTeorico0.IdentidadeComponente : null);
			}

			for (Int32 i = 0; i < dispositivoControlando.Secoes.Count; i++)
			{
				// Products 2 and 3 map in the same way, through ComponenteTeorico1 and
				// ComponenteTeorico2 of each section.
				identidadeComponenteDictionary.TryAdd(GetStringMotorSelecionado(Produtos[1], Motores[i]), dispositivoControlando.Secoes[i].ComponenteTeorico1.IdentidadeComponente != new IdentidadeComponente() ? dispositivoControlando.Secoes[i].ComponenteTeorico1.IdentidadeComponente : null);
			}

			for (Int32 i = 0; i < dispositivoControlando.Secoes.Count; i++)
			{
				identidadeComponenteDictionary.TryAdd(GetStringMotorSelecionado(Produtos[2], Motores[i]), dispositivoControlando.Secoes[i].ComponenteTeorico2.IdentidadeComponente != new IdentidadeComponente() ? dispositivoControlando.Secoes[i].ComponenteTeorico2.IdentidadeComponente : null);
			}

			// Selecting the first motor runs FuncaoAlterarMotor, which now finds Motores filled
			// and loads the calibration and component for Produtos[0] with Motor 1.
			MotorSelecionado = Motores[0];
		}, CancellationToken.None);
	}

	/// <summary>
	/// Sends the calibration RPM and turn count to the selected motor. TesteInicializado is set
	/// only after the controller answers Nenhum. Pressing again while a test runs does nothing.
	/// </summary>
	private async Task FuncaoComandoIniciarTesteFertilPeso()
	{
		if (TesteInicializado)
		{
			return;
		}

		// After this await the code may run off the UI context. That is why the error paths switch
		// back before showing a dialog, and why the flag is set with Post.
		await Task.Delay(1).NoSync();

		PesoColetado = 0;
		// Clearing the baseline makes the first counted status notification of this run its zero
		// point.
		giroInicialMotor = null;

		switch (identidadeTipoControlador.Valor)
		{
			case FabricaIdentidadeTipoControladorFertil.IdentidadeTipoControladorEletrohidraulico:
				AvisosControladorMotor avisoHidraulico = await AlterarComandoControladorMotorHidraulico(RpmCalibracao).WithSync();

				if (avisoHidraulico != AvisosControladorMotor.Nenhum)
				{
					await Threading.ContextSwitcher.SwitchTo(synchronizationContext);

					_ = await messageDialog.ShowAsync(Resources.StringsFertil.ErroAlterandoComandoMotor, Resources.StringsFertil.Erro, EventLevel.Critical).WithSync();

					return;
				}
				break;
			case FabricaIdentidadeTipoControladorFertil.IdentidadeTipoControladorPosicional:
				AvisosControladorMotorPosicional avisoPosicional = await AlterarComandoControladorPosicional(RpmCalibracao).WithSync();

				if (avisoPosicional != AvisosControladorMotorPosicional.Nenhum)
				{
					await Threading.ContextSwitcher.SwitchTo(synchronizationContext);

					_ = await messageDialog.ShowAsync(Resources.StringsFertil.ErroAlterandoComandoMotor, Resources.StringsFertil.Erro, EventLevel.Critical).WithSync();

					return;
				}
				break;
		}
		synchronizationContext.Post(_ =>
		{
			TesteInicializado = true;
		}, null);
	}

	/// <summary>
	/// Sends a zero-RPM command, which builds the default command. The running flag and the turn
	/// display are then cleared whatever warning comes back.
	/// </summary>
	private async Task FuncaoComandoPararTesteFertilPeso()
	{
		if (!TesteInicializado)
		{
			return;
		}

		switch (identidadeTipoControlador.Valor)
		{
			case FabricaIdentidadeTipoControladorFertil.IdentidadeTipoControladorEletrohidraulico:
				await AlterarComandoControladorMotorHidraulico(0).NoSync();
				break;
			case FabricaIdentidadeTipoControladorFertil.IdentidadeTipoControladorPosicional:
				await AlterarComandoControladorPosicional(0).NoSync();
				break;
		}

		synchronizationContext.Post(_ =>
		{
			TesteInicializado = false;
			GiroAtualDoMotor = 0;
		}, null);
	}

	/// <summary>
	/// Adds the pending weight, then for every key with weights writes average ÷ turns into that
	/// section's parameter for the product. For example, weights 10 and 12 over 100 turns give
	/// 0.11. Each product's device-level calibration becomes the average over the sections, and
	/// Enumerable.Average on nullable floats skips sections without a value. The device is then
	/// stored, and the collected data is cleared only if that succeeds.
	/// </summary>
	private async Task FuncaoComandoSalvarNovaCalibracao()
	{
		if (dispositivoControlando == null)
		{
			return;
		}

		String nome = GetStringMotorSelecionado(ProdutoSelecionado, MotorSelecionado);

		// A weight entered but not yet recorded with the new-test command counts as one more test
		// here. The new-test command resets PesoColetado to 0, so a weight it already recorded is
		// not added twice.
		if (PesoColetado > 0)
		{
			_ = pesosColetadosDictionary.TryGetValue(nome, out Single[]? pesosColetados);

			if (pesosColetados != null)
			{
				pesosColetadosDictionary[nome] = [.. pesosColetados, PesoColetado];
			}
			else
			{
				pesosColetadosDictionary[nome] = [PesoColetado];
			}
		}

		foreach (KeyValuePair<String, Single[]> pair in pesosColetadosDictionary)
		{
			Single media = pair.Value.Average();

			Single massaPorGiro = media / QuantidadeDeGirosNoTesteMotor;

			// The key is "product-motor" (see GetStringMotorSelecionado), so the part before the
			// last '-' is the product name, which may hold a '-' itself, and the part after it is
			// the motor name.
			String nomeProduto = pair.Key[..pair.Key.LastIndexOf('-')];
			String nomeMotor = pair.Key[(pair.Key.LastIndexOf('-') + 1)..];

			// The first matching product wins, in line with the component mapping. The motor name
			// gives the section index.
			if (nomeProduto == Produtos[0])
			{
				Int32 index = Motores.IndexOf(nomeMotor);

				dispositivoControlando.Secoes[index].Parametros.CalibracaoProdutoUm = massaPorGiro;
			}
			else if (nomeProduto == Produtos[1])
			{
				Int32 index = Motores.IndexOf(nomeMotor);

				dispositivoControlando.Secoes[index].Parametros.CalibracaoProdutoDois = massaPorGiro;
			}
			else if (nomeProduto == Produtos[2])
			{
				Int32 index = Motores.IndexOf(nomeMotor);

				dispositivoControlando.Secoes[index].Parametros.CalibracaoProdutoTres = massaPorGiro;
			}
		}

		dispositivoControlando.Parametros.CalibracaoProdutoUm = dispositivoControlando.Secoes.Average(x => x.Parametros.CalibracaoProdutoUm);
		dispositivoControlando.Parametros.CalibracaoProdutoDois = dispositivoControlando.Secoes.Average(x => x.Parametros.CalibracaoProdutoDois);
		dispositivoControlando.Parametros.CalibracaoProdutoTres = dispositivoControlando.Secoes.Average(x => x.Parametros.CalibracaoProdutoTres);

		AvisosDispositivoControlando aviso = await RepositorioDispositivoControlandoFertil.Alterar(bus, dispositivoControlando.Identidade.IdentidadeDispositivo, dispositivoControlando).WithSync();

		if (aviso != AvisosDispositivoControlando.Nenhum)
		{
			_ = await messageDialog.ShowAsync(Resources.StringsFertil.ErroSalvandoNovaCalibracao).WithSync();
			return;
		}

		// Read before the clear below, so the screen keeps showing the average just saved for the
		// current selection.
		MediaColetada = pesosColetadosDictionary.TryGetValue(nome, out Single[]? pesosSalvos) ? pesosSalvos.Average() : 0;

		testeNumeroDictionary.Clear();
		pesosColetadosDictionary.Clear();

		TesteNumero = 0;
		PesoColetado = 0;

		// Refreshes CalibracaoAtualEmKg from the section value just written.
		UpdateCalibracaoAtual();

		// This comes last because setting PesoColetado to 0 above re-enables saving through
		// OnPesoColetadoChanged when the value changes.
		IsSaveEnabled = false;
	}

	/// <summary>
	/// Records the entered weight as one test of the current key, raises that key's counter and
	/// shows the new average. For example, weights 10 then 12 give TesteNumero 2 and MediaColetada
	/// 11. A weight of zero or less only shows a message.
	/// </summary>
	private void FuncaoComandoNovoTeste()
	{
		if (PesoColetado > 0)
		{
			String nome = GetStringMotorSelecionado(ProdutoSelecionado, MotorSelecionado);

			if (pesosColetadosDictionary.TryGetValue(nome, out Single[]? pesosColetados))
			{
				pesosColetadosDictionary[nome] = [.. pesosColetados, PesoColetado];
			}
			else
			{
				pesosColetadosDictionary[nome] = [PesoColetado];
			}

			PesoColetado = 0;

			TesteNumero++;
			testeNumeroDictionary[nome] = TesteNumero;

			MediaColetada = pesosColetadosDictionary[nome].Average();
		}
		else
		{
			_ = messageDialog.ShowAsync(Resources.StringsFertil.OPesoColetadoEZero);
		}
	}

	/// <summary>
	/// Discards all collected weights and sets the device-level calibrations to 0 in memory only.
	/// Nothing is sent over the bus here, and the section calibrations keep their values.
	/// </summary>
	private void FuncaoZerarTeste()
	{
		if (dispositivoControlando == null)
		{
			return;
		}

		pesosColetadosDictionary.Clear();
		testeNumeroDictionary.Clear();

		PesoColetado = 0;
		TesteNumero = 0;
		MediaColetada = 0;

		dispositivoControlando.Parametros.CalibracaoProdutoUm = 0;
		dispositivoControlando.Parametros.CalibracaoProdutoDois = 0;
		dispositivoControlando.Parametros.CalibracaoProdutoTres = 0;
	}

	/// <summary>
	/// Counts turns for the selected motor while a test runs. Notifications are ignored when no
	/// test is running, when their filtered RPM is below 1, or when they come from another
	/// component, so the baseline is taken from the first status that shows motion.
	/// </summary>
	private Task FuncaoEventoStatusControladorMotorAlterado(StatusControladorMotorAlterado notification, CancellationToken cancellationToken)
	{
		if (!TesteInicializado || notification.StatusControladorMotor.RotacoesPorMinutoFiltrado < 1 || identidadeMotorSelecionada != notification.IdentidadeComponente)
		{
			return Task.CompletedTask;
		}

		// Null marks "no baseline yet". The first counted notification after start sets the
		// motor's running total as the baseline for this test.
		if (giroInicialMotor is null)
		{
			giroInicialMotor = notification.StatusControladorMotor.TotalDeVoltas;
		}

		synchronizationContext.Send(_ =>
		{
			// Readings under 10 RPM are shown as 0.
			RpmReal = notification.StatusControladorMotor.RotacoesPorMinutoFiltrado < 10 ? 0 : notification.StatusControladorMotor.RotacoesPorMinutoFiltrado;

			GiroAtualDoMotor = notification.StatusControladorMotor.TotalDeVoltas - giroInicialMotor.Value;

			// The test ends two turns early: with a target of 100 it stops at 98 or more and shows
			// 100. Only the flag changes here; this handler sends no stop command.
			if (GiroAtualDoMotor >= QuantidadeDeGirosNoTesteMotor - 2)
			{
				TesteInicializado = false;
				GiroAtualDoMotor = (uint)QuantidadeDeGirosNoTesteMotor;
			}
		}, null);

		return Task.CompletedTask;
	}

	/// <summary>
	/// Counts turns for positional status the same way as the electrohydraulic handler. The
	/// filtered RPM decides whether a notification counts, while the unfiltered RotacoesPorMinuto
	/// is what gets displayed.
	/// </summary>
	private Task FuncaoEventoStatusControladorMotorPosicionalAlterado(StatusControladorMotorPosicionalAlterado notification, CancellationToken cancellationToken)
	{
		if (!TesteInicializado || notification.StatusControladorMotorPosicional.RotacoesPorMinutoFiltrado < 1 || identidadeMotorSelecionada != notification.IdentidadeComponente)
		{
			return Task.CompletedTask;
		}

		if (giroInicialMotor is null)
		{
			giroInicialMotor = notification.StatusControladorMotorPosicional.TotalDeVoltas;
		}

		synchronizationContext.Send(_ =>
		{
			RpmReal = notification.StatusControladorMotorPosicional.RotacoesPorMinuto < 10 ? 0 : notification.StatusControladorMotorPosicional.RotacoesPorMinuto;

			GiroAtualDoMotor = notification.StatusControladorMotorPosicional.TotalDeVoltas - giroInicialMotor.Value;

			if (GiroAtualDoMotor >= QuantidadeDeGirosNoTesteMotor - 2)
			{
				TesteInicializado = false;
				GiroAtualDoMotor = (uint)QuantidadeDeGirosNoTesteMotor;
			}
		}, null);

		return Task.CompletedTask;
	}

	/// <summary>
	/// Builds the key used by every dictionary, for example "A-Motor 2" for product "A". Motor
	/// names contain no '-', so the save method can split the key at the last '-'.
	/// </summary>
	private String GetStringMotorSelecionado(String produtoSelecionado, String motorSelecionado)
	{
		return $"{produtoSelecionado}-{motorSelecionado}";
	}

	/// <summary>
	/// Loads everything tied to the new key: the expected calibration, the average and counter of
	/// the weights already recorded, and the component that status notifications must match. It
	/// also clears the entered weight. It stops early when UpdateCalibracaoAtual reports a product
	/// that is not in the list.
	/// </summary>
	private void FuncaoAlterarMotor()
	{
		if (dispositivoControlando == null || Motores.Count == 0)
		{
			return;
		}

		if (UpdateCalibracaoAtual())
		{
			return;
		}

		String nome = GetStringMotorSelecionado(ProdutoSelecionado, MotorSelecionado);

		PesoColetado = 0;

		if (pesosColetadosDictionary.TryGetValue(nome, out Single[]? pesosColetados))
		{
			MediaColetada = pesosColetados.Average();
		}
		else
		{
			MediaColetada = 0;
		}

		TesteNumero = testeNumeroDictionary.GetValueOrDefault(nome);

		// A key missing from the map leaves the previous component selected. A key mapped to null
		// selects no component.
		if (identidadeComponenteDictionary.TryGetValue(nome, out IdentidadeComponente? identidade))
		{
			identidadeMotorSelecionada = identidade;
		}
	}

	/// <summary>
	/// Returns true only when ProdutoSelecionado matches none of the three products, which tells
	/// FuncaoAlterarMotor to stop. Otherwise it returns false, after updating CalibracaoAtualEmKg
	/// or, when the device or products are missing, doing nothing. Duplicate product names read the
	/// first product's calibration, since the first match wins.
	/// </summary>
	private Boolean UpdateCalibracaoAtual()
	{
		if (dispositivoControlando == null || Produtos.Count == 0)
		{
			return false;
		}

		Single calibracao;

		if (ProdutoSelecionado == Produtos[0])
		{
			calibracao = dispositivoControlando.Secoes[Motores.IndexOf(MotorSelecionado)].Parametros.CalibracaoProdutoUm ?? 0.2f;
		}
		else if (ProdutoSelecionado == Produtos[1])
		{
			calibracao = dispositivoControlando.Secoes[Motores.IndexOf(MotorSelecionado)].Parametros.CalibracaoProdutoDois ?? 0.2f;
		}
		else if (ProdutoSelecionado == Produtos[2])
		{
			calibracao = dispositivoControlando.Secoes[Motores.IndexOf(MotorSelecionado)].Parametros.CalibracaoProdutoTres ?? 0.2f;
		}
		else
		{
			return true;
		}

		CalibracaoAtualEmKg = calibracao * QuantidadeDeGirosNoTesteMotor;
		return false;
	}

	// Controlador Hidrálico
	private async Task<AvisosControladorMotor> AlterarComandoControladorMotorHidraulico(Single rpm)
	{
		// Starts as IdentidadeDispositivoInvalida and is returned unchanged when there is no
		// session, no motor list, or no component for the selected key.
		AvisosControladorMotor aviso = AvisosControladorMotor.IdentidadeDispositivoInvalida;

		if (sessaoDispositivo == null || Motores.Count == 0)
		{
			return aviso;
		}

		String nomeMotor = GetStringMotorSelecionado(ProdutoSelecionado, MotorSelecionado);

		if (!identidadeComponenteDictionary.TryGetValue(nomeMotor, out IdentidadeComponente? componente) || componente == null)
		{
			return aviso;
		}

		// A positive rpm gives a command with that rpm and the test's turn count. Zero gives the
		// default command, which the stop path uses.
		ComandoControladorMotor comandoControladorMotor = rpm > 0 ? new ComandoControladorMotor(rpm, (UInt32)QuantidadeDeGirosNoTesteMotor) : new ComandoControladorMotor();

		aviso = await bus.Send(new AlterarComandoControladorMotor(sessaoDispositivo.Identidade.IdentidadeDispositivo, componente, comandoControladorMotor)).NoSync();

		return aviso;
	}

	// Controlador Posicional
	private async Task<AvisosControladorMotorPosicional> AlterarComandoControladorPosicional(Single rpm)
	{
		// Same checks and command choice as the electrohydraulic version, using the positional
		// controller messages.
		AvisosControladorMotorPosicional aviso = AvisosControladorMotorPosicional.IdentidadeDispositivoInvalida;

		if (sessaoDispositivo == null || Motores.Count == 0)
		{
			return aviso;
		}

		String nomeMotor = GetStringMotorSelecionado(ProdutoSelecionado, MotorSelecionado);

		if (!identidadeComponenteDictionary.TryGetValue(nomeMotor, out IdentidadeComponente? componente) || componente == null)
		{
			return aviso;
		}

		ComandoControladorMotorPosicional comandoControladorMotorPosicional = rpm > 0 ? new ComandoControladorMotorPosicional(rpm, (UInt32)QuantidadeDeGirosNoTesteMotor) : new ComandoControladorMotorPosicional();

		aviso = await bus.Send(new AlterarComandoControladorMotorPosicional(sessaoDispositivo.Identidade.IdentidadeDispositivo, componente, comandoControladorMotorPosicional)).NoSync();

		return aviso;
	}

	private void OnMotorSelecionadoChanged()
	{
		FuncaoAlterarMotor();
	}

	private void OnProdutoSelecionadoChanged()
	{
		FuncaoAlterarMotor();
	}

	private void OnPesoColetadoChanged()
	{
		// Any change to the entered weight enables saving. The save method turns it off again as
		// its last step.
		IsSaveEnabled = true;
	}
	#endregion Métodos;
}
