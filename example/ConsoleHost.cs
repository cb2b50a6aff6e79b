/*
 * Provides the message box, focus, validator and dialog services over a pair of text streams.
 * Messages are written out, focus requests are printed, and a question reads one line in which
 * exactly "y" means Yes. DoValidate checks the ModelBase rows reachable from Screen, which
 * Shell.Open sets, with DataAnnotations and prints every failure.
 */
using System.ComponentModel.DataAnnotations;
using Talletro.Client;
using Talletro.Shared.Models;
using VagabondK.App;

namespace Talletro.Identity.Example;

sealed class ConsoleHost(TextReader input, TextWriter output) : IMessageBox, IFocusHandler, IViewValidator, IDialog
{
    public object? Screen { get; set; }

    public Task Show(string message)
    {
        output.WriteLine(message);
        return Task.CompletedTask;
    }

    public Task<MessageBoxResult> Question(string message)
    {
        output.WriteLine(message + " (y/n)");
        // Anything other than exactly "y" after trimming counts as No, including "Y", "yes" and
        // the null that end of input gives.
        return Task.FromResult(input.ReadLine()?.Trim() == "y" ? MessageBoxResult.Yes : MessageBoxResult.No);
    }

    public void Focus(string name) => output.WriteLine("focus: " + name);

    public bool DoValidate()
    {
        var valid = true;
        // Distinct stops a row that several properties expose from being checked and reported
        // twice. With no Screen there are no rows, so the result is true.
        foreach (var row in Rows().Distinct())
        {
            var results = new List<ValidationResult>();
            if (Validator.TryValidateObject(row, new ValidationContext(row), results, validateAllProperties: true))
                continue;
            valid = false;
            foreach (var result in results)
                output.WriteLine($"invalid: {row.GetType().Name}.{string.Join(",", result.MemberNames)}: {result.ErrorMessage}");
        }
        return valid;
    }

    /// <summary>
    /// Reads every non-indexed public property of Screen and replaces a ModelAdaptor&lt;&gt; value
    /// by its ItemsSource. It keeps only values that are IEnumerable&lt;ModelBase&gt; and flattens
    /// them, so single models and null sources are skipped.
    /// </summary>
    IEnumerable<ModelBase> Rows() => Screen == null ? [] : Screen.GetType().GetProperties()
        .Where(p => p.GetIndexParameters().Length == 0)
        .Select(p => p.GetValue(Screen))
        .Select(v => v != null && v.GetType().IsGenericType && v.GetType().GetGenericTypeDefinition() == typeof(ModelAdaptor<>)
            ? v.GetType().GetProperty("ItemsSource")!.GetValue(v) : v)
        .OfType<IEnumerable<ModelBase>>()
        .SelectMany(rows => rows);
}
