/*
 * Creates argument and invalid-data exceptions whose message is a FormattableString rendered in
 * the current culture, and records the template against each exception. Template retrieves it
 * later, or null for exceptions made elsewhere; Detail wraps an exception so its text is just the
 * message.
 */
using System.Globalization;
using System.Runtime.CompilerServices;

namespace DiscImageStudio.Core;

/// <summary>
/// Creates exceptions from formattable messages and remembers the template each one was built from.
/// </summary>
public static class DiagnosticMessage
{
    /// <summary>
    /// Weak keys keep a template only while its exception is alive, so recorded exceptions are not
    /// leaked.
    /// </summary>
    private static readonly ConditionalWeakTable<Exception, FormattableString> Templates = [];

    public static ArgumentException Argument(FormattableString message, string? parameterName = null)
    {
        return Attach(new ArgumentException(Render(message), parameterName), message);
    }

    public static InvalidDataException InvalidData(FormattableString message, Exception? innerException = null)
    {
        return Attach(new InvalidDataException(Render(message), innerException), message);
    }

    public static FormattableString? Template(Exception exception)
    {
        return Templates.TryGetValue(exception, out var template) ? template : null;
    }

    public static ExceptionDetail Detail(Exception exception)
    {
        return new ExceptionDetail(exception);
    }

    private static T Attach<T>(T exception, FormattableString message)
        where T : Exception
    {
        // Add throws on a duplicate key; both callers pass a freshly created exception.
        Templates.Add(exception, message);
        return exception;
    }

    private static string Render(FormattableString message)
    {
        ArgumentNullException.ThrowIfNull(message);
        return message.ToString(CultureInfo.CurrentCulture);
    }

    public sealed record ExceptionDetail(Exception Exception)
    {
        public override string ToString() => Exception.Message;
    }
}
