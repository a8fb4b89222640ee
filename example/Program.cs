// The terminal's part, and no more: starts the fertilizer module on the stand-in terminal with the
// example machine, then reads typed commands the way a view binds (see README.md).
using System.Collections;
using System.ComponentModel;
using System.Reflection;
using System.Windows.Input;
using Solribex.Maquina.Controladores.ModeloAplicacao.Fertil.DependencyInversion;
using Solribex.Maquina.Controladores.ModeloAplicacao.Fertil.ModeloAplicacaoControlador;
using Solribex.Maquina.Simulacao;
using Solribex.Presentation.View;
using Solribex.Terminal;

// Maps the first argument to a controller choice, seeds the simulated machine with its type byte
// and starts the controller before any input is read. The loop keeps one current screen object in
// atual. abrir, exec and voltar replace it, and set, exec and mostrar act on it by reflection.
// mensagensVistas remembers how many dialog messages were already printed. Executar, Argumento,
// Converter and Texto turn typed text into calls and values, and values back into text, while
// Popups makes a screen's pop-ups print a line.
var tipos = new Dictionary<string, (byte Tipo, Type Controlador)>
{
    ["nenhum"] = (0, typeof(ModeloAplicacaoControladorFertilNenhum)),
    ["hidraulico"] = (1, typeof(ModeloAplicacaoControladorFertilMotorHidraulico)),
    ["posicional"] = (2, typeof(ModeloAplicacaoControladorFertilMotorPosicional)),
};
// No argument picks posicional. An unknown one throws KeyNotFoundException outside the loop's
// catch and ends the program. hidraulico seeds type 1 and uses
// ModeloAplicacaoControladorFertilMotorHidraulico.
var escolhido = tipos[args.FirstOrDefault() ?? "posicional"];
var maquina = new MaquinaSimulada().SemearExemplo(escolhido.Tipo);
using var terminal = new TerminalSimulado(new ControladorModeloAplicacaoFertilRegistration(), maquina, typeof(ModeloAplicacaoControladorFertil), escolhido.Controlador);
await terminal.IniciarControlador();
var modulo = typeof(ControladorModeloAplicacaoFertilRegistration).Assembly;
object? atual = null;
var mensagensVistas = 0;
Console.WriteLine($"Módulo fertilizante no terminal simulado, controlador {escolhido.Controlador.Name}. 'ajuda' lista os comandos.");

while (Console.ReadLine() is { } linha)
{
    // Gives at most three parts, the last keeping its spaces: 'set Nome Talhão norte' gives set,
    // Nome and 'Talhão norte'.
    var partes = linha.Trim().Split(' ', 3, StringSplitOptions.RemoveEmptyEntries);
    if (partes.Length == 0 || partes[0].StartsWith('#')) continue;
    Console.WriteLine($"> {linha.Trim()}");
    try
    {
        switch (partes[0])
        {
            case "ajuda":
                Console.WriteLine("abrir <Classe> | set <Propriedade[.Propriedade]> <valor> | exec <Comando ou método> [argumento | @Propriedade[i]] | mostrar [Propriedade] | mensagens | esperar <ms> | voltar | maquina velocidade <v> | maquina gps | maquina alarme <dispositivo> | sair");
                break;
            case "abrir":
                // Single throws unless exactly one type matches. The `1 form lets a generic type
                // with one parameter be opened by its bare name.
                var tipo = modulo.GetTypes().Single(t => t.Name == partes[1] || t.Name == partes[1] + "`1");
                if (tipo.IsGenericTypeDefinition) tipo = tipo.MakeGenericType(typeof(ModeloAplicacaoControladorFertil));
                // Controller types come from the terminal's services and run their
                // ComandoInicializar. Any other type goes to the terminal's Abrir.
                if (typeof(ModeloAplicacaoControladorFertil).IsAssignableFrom(tipo))
                {
                    atual = terminal.Servicos.GetService(tipo);
                    await Executar(atual!, "ComandoInicializar", null);
                }
                else
                {
                    atual = await terminal.Abrir(tipo);
                }

                Popups(atual!);
                Console.WriteLine($"aberto {tipo.Name}");
                break;
            case "set":
                // A dotted path reaches a value inside an object the screen shows, as a view binds it.
                var caminho = partes[1].Split('.');
                // Walks every segment but the last: 'Configuracao.Dose' reads atual.Configuracao,
                // then Dose is set on it. A null step fails, and the catch reports it.
                var dono = caminho[..^1].Aggregate(atual!, (objeto, nome) => objeto.GetType().GetProperty(nome)!.GetValue(objeto)!);
                var propriedade = dono.GetType().GetProperty(caminho[^1])!;
                propriedade.SetValue(dono, Converter(partes[2], propriedade.PropertyType));
                break;
            case "exec":
                var topo = terminal.NavigationController.Atual;
                await Executar(atual!, partes[1], partes.Length > 2 ? Argumento(partes[2]) : null);
                // A command that changes the top screen makes that screen current. A stack left
                // empty keeps atual as it was.
                if (terminal.NavigationController.Atual != topo) atual = terminal.NavigationController.Atual ?? atual;
                break;
            case "mostrar":
                // Indexers are skipped, since they cannot be read without arguments.
                foreach (var p in atual!.GetType().GetProperties().Where(p => (partes.Length < 2 || p.Name == partes[1]) && !typeof(ICommand).IsAssignableFrom(p.PropertyType) && p.GetIndexParameters().Length == 0))
                {
                    Console.WriteLine($"  {p.Name} = {Texto(p.GetValue(atual))}");
                }

                break;
            case "mensagens":
                foreach (var mensagem in terminal.MessageDialog.Mensagens.Skip(mensagensVistas)) Console.WriteLine($"  {mensagem}");
                mensagensVistas = terminal.MessageDialog.Mensagens.Count;
                break;
            case "esperar":
                await Task.Delay(int.Parse(partes[1]));
                break;
            case "voltar":
                // atual follows the new top, which is null once the last screen is popped.
                if (terminal.NavigationController.Atual is { } tela) await terminal.NavigationController.PopAsync(tela);
                atual = terminal.NavigationController.Atual;
                break;
            // An unknown machine subcommand falls to default. A missing one throws inside the try
            // and is reported.
            case "maquina" when partes[1] == "velocidade":
                await maquina.AlterarVelocidade(double.Parse(partes[2], System.Globalization.CultureInfo.InvariantCulture));
                break;
            case "maquina" when partes[1] == "gps":
                await maquina.PerderSinalGps();
                break;
            case "maquina" when partes[1] == "alarme":
                // Always publishes the same alarm. The typed number only builds the device
                // identity.
                await maquina.PublicarAlarme(Solribex.Maquina.Mensagens.ModuloControlador.Alarmes.Dados.AlarmeFertilEnum.PerdaSinalGps, new(int.Parse(partes[2])));
                break;
            case "sair":
                return;
            default:
                Console.WriteLine("comando desconhecido; 'ajuda' lista os comandos");
                break;
        }
    }
    catch (Exception e)
    {
        Console.WriteLine($"erro: {e.GetBaseException().Message}");
    }
}

// Runs an ICommand property (waiting for it, at most 30 s) or a public method, with its argument.
async Task Executar(object alvo, string nome, object? argumento)
{
    // A property holding an ICommand wins over a method of the same name.
    if (alvo.GetType().GetProperty(nome)?.GetValue(alvo) is ICommand comando)
    {
        // Commands other than SynchronizedCommand run Execute on the thread pool, so the 30 s
        // limit applies to them too.
        var tarefa = comando is SynchronizedCommand sincronizado ? sincronizado.ExecuteAsync(argumento) : Task.Run(() => comando.Execute(argumento));
        // After 30 s the loop moves on while the command keeps running, and a fault raised later
        // is never printed.
        await Task.WhenAny(tarefa, Task.Delay(30000));
        if (tarefa.IsFaulted) Console.WriteLine($"erro: {tarefa.Exception!.GetBaseException().Message}");
        return;
    }

    var metodo = alvo.GetType().GetMethod(nome)!;
    // Only the first parameter is filled. Text is converted to its type and an @ value passes as
    // it is. A method with more parameters makes Invoke throw.
    var resultado = metodo.Invoke(alvo, metodo.GetParameters().Length == 0 ? null : [argumento is string texto ? Converter(texto, metodo.GetParameters()[0].ParameterType) : argumento]);
    if (resultado is Task t)
    {
        await t;
        Console.WriteLine($"  = {Texto(t.GetType().GetProperty("Result")?.GetValue(t))}");
    }
}

// Binds the pop-ups a view shows (ShowPopup* commands and events) to a printed line.
static void Popups(object alvo)
{
    // Each writable property typed as ICommand gets a command that prints its own name, because
    // foreach gives every pass its own p.
    foreach (var p in alvo.GetType().GetProperties().Where(p => p.Name.StartsWith("ShowPop") && p.CanWrite && p.PropertyType == typeof(ICommand)))
    {
        p.SetValue(alvo, new SynchronizedCommand(() => Console.WriteLine($"  [popup {p.Name}]"), SynchronizationBehavior.AllowParallelExecution));
    }

    foreach (var e in alvo.GetType().GetEvents().Where(e => e.Name.StartsWith("ShowPopup")))
    {
        // The handler type must take exactly one parameter, since the lambda is built with only
        // this one.
        var argumento = System.Linq.Expressions.Expression.Parameter(e.EventHandlerType!.GetMethod("Invoke")!.GetParameters()[0].ParameterType);
        var escrever = System.Linq.Expressions.Expression.Call(typeof(Console).GetMethod("WriteLine", [typeof(string)])!, System.Linq.Expressions.Expression.Constant($"  [popup {e.Name}]"));
        e.AddEventHandler(alvo, System.Linq.Expressions.Expression.Lambda(e.EventHandlerType, escrever, argumento).Compile());
    }
}

// "@Propriedade[i]" takes an item from a property of the current object; anything else is text.
object? Argumento(string texto)
{
    if (!texto.StartsWith('@')) return texto;
    var nome = texto[1..].Split('[')[0];
    var valor = atual!.GetType().GetProperty(nome)!.GetValue(atual);
    // '@Itens[2]' splits into @Itens, 2 and an empty tail, so item 2 of Itens is returned. Itens
    // must be an IList, and without brackets the whole value comes back.
    return texto.Contains('[') ? ((IList)valor!)[int.Parse(texto.Split('[', ']')[1])] : valor;
}

static object? Converter(string texto, Type tipo)
{
    var alvo = Nullable.GetUnderlyingType(tipo) ?? tipo;
    if (alvo == typeof(object) || alvo == typeof(string)) return texto;
    var conversor = TypeDescriptor.GetConverter(alvo);
    // Uses the invariant culture: 1.5 parses with a point, and enums take their member names.
    if (conversor.CanConvertFrom(typeof(string))) return conversor.ConvertFromInvariantString(texto);
    // Otherwise the first public constructor with one parameter is used, and the text is converted
    // to that parameter's type recursively. A record R(float X) becomes new R(1.5f) from 1.5. If
    // no such constructor exists, First throws.
    var construtor = alvo.GetConstructors().First(c => c.GetParameters().Length == 1);
    return construtor.Invoke([Converter(texto, construtor.GetParameters()[0].ParameterType)]);
}

// Strings are matched before IEnumerable, since a string is itself a sequence. A type under the
// program's root namespace that keeps object's ToString prints its plain properties one level
// deep. Records declare their own ToString, so they fall to the last case.
static string Texto(object? valor) => valor switch
{
    null => "null",
    string s => s,
    IEnumerable itens => "[" + string.Join(", ", itens.Cast<object?>().Select(Texto)) + "]",
    _ when valor.GetType().Namespace?.StartsWith("Solribex") == true && valor.GetType().GetMethod("ToString", Type.EmptyTypes)?.DeclaringType == typeof(object) =>
        "{" + string.Join(", ", valor.GetType().GetProperties().Where(p => p.GetIndexParameters().Length == 0 && !typeof(ICommand).IsAssignableFrom(p.PropertyType)).Select(p => $"{p.Name}: {p.GetValue(valor)}")) + "}",
    _ => Convert.ToString(valor, System.Globalization.CultureInfo.InvariantCulture) ?? "",
};
