/*
 * Drives the view models found in the assembly of RoleMgt from text commands. CreateServices
 * builds the container, and Open resolves a view model by name and hands it to the ConsoleHost.
 * Each line is parsed and run inside PumpContext.Run, which keeps pumping until the queue is empty
 * and no counted operation is pending. A line is open NAME, print PATH, select LIST PATH, PATH =
 * VALUE, or a command path with an optional argument. Paths are dotted property names with [n]
 * indices, resolved by reflection from the open screen. Errors are printed and do not end the
 * loop.
 */
using System.Collections;
using System.ComponentModel;
using System.Globalization;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Windows.Input;
using Microsoft.Extensions.DependencyInjection;
using Talletro.Client;
using Talletro.Identity.Client;
using Talletro.Identity.Client.Interfaces;
using Talletro.Identity.Client.ViewModels;
using VagabondK.App;

namespace Talletro.Identity.Example;

public class Shell(IServiceProvider services, TextReader input, TextWriter output)
{
    /// <summary>
    /// Every type in that assembly marked with ViewModelAttribute is a screen that open can name.
    /// The search runs once per process.
    /// </summary>
    static readonly Type[] _ViewModels = typeof(RoleMgt).Assembly.GetTypes()
        .Where(t => t.GetCustomAttribute<ViewModelAttribute>() != null).ToArray();

    public object? Screen { get; private set; }

    /// <summary>
    /// One ConsoleHost is registered under all four UI interfaces, so Open can reach it through
    /// IViewValidator and give it the screen. View models are transient, so each open builds a new
    /// instance.
    /// </summary>
    public static IServiceProvider CreateServices(IGraphQLClientFactory graphQLClientFactory, TextReader input, TextWriter output)
    {
        var host = new ConsoleHost(input, output);
        var services = new ServiceCollection()
            .AddSingleton(graphQLClientFactory)
            .AddSingleton<IAuthenticationManager, AuthenticationManager>()
            .AddSingleton<IMessageBox>(host)
            .AddSingleton<IFocusHandler>(host)
            .AddSingleton<IViewValidator>(host)
            .AddSingleton<IDialog>(host);
        foreach (var type in _ViewModels)
            services.AddTransient(type);
        return services.BuildServiceProvider();
    }

    public void Run()
    {
        // Stops at end of input. Each line runs in its own PumpContext.Run before the next line is
        // read.
        while (input.ReadLine() is { } line)
            Execute(line);
    }

    public void Execute(string line) => PumpContext.Run(() => Dispatch(line.Trim()), e =>
    {
        // Reflection calls such as PropertyInfo.SetValue wrap a thrown exception in
        // TargetInvocationException. Unwrapping to the innermost one prints the real message.
        while (e is TargetInvocationException { InnerException: { } inner })
            e = inner;
        output.WriteLine("error: " + e.Message);
    });

    void Dispatch(string line)
    {
        // Blank lines and lines starting with # are ignored, so command scripts can carry
        // comments.
        if (line.Length == 0 || line[0] == '#')
            return;
        // open, print and select are checked before assignment, so a property with one of those
        // names can't be assigned. Any other line containing = is an assignment. Anything else
        // must resolve to an ICommand, and the rest of the line becomes its argument.
        var (verb, rest) = Split(line);
        if (verb == "open")
            Open(rest);
        else if (verb == "print")
            Print(Resolve(rest));
        else if (verb == "select")
        {
            // Both paths are resolved from the screen, and the second value is added to the first
            // list. For example, select A.SelectedItems A.ItemsSource[0] selects row 0.
            var (list, path) = Split(rest);
            ((IList)Resolve(list)!).Add(Resolve(path));
        }
        else if (Regex.Match(line, @"^(\S+)\s*=\s*(.*)$") is { Success: true } set)
            Set(set.Groups[1].Value, set.Groups[2].Value);
        else
            Invoke(Resolve(verb) as ICommand ?? throw new InvalidOperationException(verb + " is not a command"), rest);
    }

    void Open(string name)
    {
        // The type's short name must match exactly, with case. SingleOrDefault throws if two
        // view-model types share that name.
        var type = _ViewModels.SingleOrDefault(t => t.Name == name) ?? throw new InvalidOperationException("no screen " + name);
        Screen = services.GetRequiredService(type);
        // The validator is the ConsoleHost registered in CreateServices. Handing it the screen
        // lets DoValidate find the rows to check.
        if (services.GetService<IViewValidator>() is ConsoleHost host)
            host.Screen = Screen;
        (Screen as INotifyLoaded)?.OnLoaded();
    }

    void Set(string path, string value)
    {
        var steps = Steps(path);
        // Every step but the last is walked from the screen to reach the owner. For example,
        // A.Items[2].Name walks A, Items and [2], then sets Name on that row; a null on the way
        // throws from Step.
        var owner = steps[..^1].Aggregate(Screen, Step);
        var property = owner?.GetType().GetProperty(steps[^1]) ?? throw new InvalidOperationException("no property " + path);
        // Convert parses the text into the property type, and the literal null clears the
        // property.
        property.SetValue(owner, Convert(value, property.PropertyType));
    }

    void Invoke(ICommand command, string arg)
    {
        // An InstantCommand takes no parameter. For other commands, the first generic argument of
        // the command's type is the parameter type, and a non-generic command gets null.
        var type = command is InstantCommand ? null : command.GetType().GetGenericArguments().FirstOrDefault();
        // An empty argument passes null even to a typed command.
        var parameter = arg.Length == 0 || type == null ? null : Convert(arg, type);
        if (command.CanExecute(parameter))
            command.Execute(parameter);
        else
            output.WriteLine("disabled");
    }

    object? Convert(string value, Type type)
    {
        if (value == "null")
            return null;
        // Types whose TypeConverter reads strings, such as numbers, bool, enums, DateTime and
        // string, are parsed with the invariant culture. Any other type treats the text as a path
        // resolved from the screen, e.g. a model argument given as A.ItemsSource[0].
        var converter = TypeDescriptor.GetConverter(type);
        return converter.CanConvertFrom(typeof(string)) ? converter.ConvertFromInvariantString(value) : Resolve(value);
    }

    /// <summary>
    /// Every path starts at the current screen and fails when no screen is open. An empty path
    /// gives the screen itself, because Aggregate then returns its seed.
    /// </summary>
    object? Resolve(string path) => Steps(path).Aggregate<string, object?>(Screen ?? throw new InvalidOperationException("no screen open"), Step);

    /// <summary>
    /// Splits a path into property names and bracketed indices and drops the dots. For example,
    /// Items[3].Name gives Items, [3] and Name.
    /// </summary>
    static string[] Steps(string path) => Regex.Matches(path, @"\[\d+\]|[^.\[]+").Select(m => m.Value).ToArray();

    static object? Step(object? owner, string step)
    {
        if (owner == null)
            throw new InvalidOperationException($"null before {step}");
        // An index step needs an IList owner, and the digits between the brackets are the index.
        if (step[0] == '[')
            return ((IList)owner)[int.Parse(step[1..^1])];
        var property = owner.GetType().GetProperty(step) ?? throw new InvalidOperationException($"no property {step} on {owner.GetType().Name}");
        return property.GetValue(owner);
    }

    static (string, string) Split(string text)
    {
        var space = text.IndexOf(' ');
        // Splits at the first space only. The rest is trimmed, and it is empty when there is no
        // space.
        return space < 0 ? (text, "") : (text[..space], text[(space + 1)..].Trim());
    }

    void Print(object? value)
    {
        // Any sequence except a string prints one numbered line per item. The number is the index
        // that a [n] path step would use.
        if (value is IEnumerable rows and not string)
        {
            var index = 0;
            foreach (var row in rows)
                output.WriteLine($"{index++} {Line(row)}");
        }
        else
            output.WriteLine(Line(value));
    }

    /// <summary>
    /// Scalars print as they are. Other objects print as Name=value pairs of their scalar,
    /// non-indexed properties, so nested models and collections are left out.
    /// </summary>
    static string Line(object? value) => value == null || IsScalar(value.GetType()) ? Format(value) : string.Join(" ", value.GetType().GetProperties()
        .Where(p => p.GetIndexParameters().Length == 0 && IsScalar(p.PropertyType))
        .Select(p => $"{p.Name}={Format(p.GetValue(value))}"));

    static bool IsScalar(Type type)
    {
        type = Nullable.GetUnderlyingType(type) ?? type;
        // DateTime counts as scalar though it is not primitive. Decimal, Guid and other structs do
        // not, so they are left out of row lines.
        return type.IsPrimitive || type.IsEnum || type == typeof(string) || type == typeof(DateTime);
    }

    static string Format(object? value) => value switch
    {
        null => "null",
        DateTime time => time.ToString("s"),
        _ => System.Convert.ToString(value, CultureInfo.InvariantCulture)!,
    };
}
