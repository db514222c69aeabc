// Stand-in for FastReport's expression evaluation (not FastReport's code), written from the
// expressions of the sidecar's own templates and no more: [Table.column] and system variables,
// string and number literals, DateTime.MinValue, == and >, + joining text, IIf, FormatDateTime and
// ToString with a format and culture. Any other form throws NotSupportedException.
using System.Globalization;
using System.Text.RegularExpressions;

namespace FastReport;

internal sealed class Expression
{
    private const string InvariantCulture = "System.Globalization.CultureInfo.InvariantCulture";

    private static readonly Regex Token = new(
        @"\G\s*(""[^""]*""|\d+(\.\d+)?|[A-Za-z_][A-Za-z0-9_]*(\.[A-Za-z_][A-Za-z0-9_]*)*|\[[^\[\]]*\]|==|[>+(),.])");

    private readonly Report report;
    private readonly List<string> tokens = [];
    private int next;

    private Expression(Report report, string text)
    {
        this.report = report;
        var position = 0;
        for (Match match; (match = Token.Match(text, position)).Success; position += match.Length)
            tokens.Add(match.Groups[1].Value);
        if (text.Substring(position).Trim().Length > 0) throw new NotSupportedException("Unknown expression: " + text);
    }

    internal static object Evaluate(Report report, string text)
    {
        var expression = new Expression(report, text);
        var value = expression.Comparison();
        if (expression.next < expression.tokens.Count) throw new NotSupportedException("Unknown expression: " + text);
        return value;
    }

    private string Peek => next < tokens.Count ? tokens[next] : "";

    private bool Accept(string token)
    {
        if (Peek != token) return false;
        next++;
        return true;
    }

    private void Expect(string token)
    {
        if (!Accept(token)) throw new NotSupportedException("Expected " + token + " in the expression.");
    }

    private static bool IsNumber(object value) => value is decimal or int or long or double or float or short or byte;

    private static decimal Number(object value) =>
        IsNumber(value) ? Convert.ToDecimal(value) : throw new NotSupportedException("Not a number: " + value);

    private object Comparison()
    {
        var left = Sum();
        if (Accept("=="))
        {
            var right = Sum();
            return IsNumber(left) && IsNumber(right) ? Number(left) == Number(right) : Equals(left, right);
        }
        return Accept(">") ? Number(left) > Number(Sum()) : left;
    }

    private object Sum()
    {
        var value = Call();
        while (Accept("+"))
        {
            var right = Call();
            // Here two numbers joined by + throw, where FastReport, which compiles expressions as
            // C#, would add them.
            if (value is not string && right is not string) throw new NotSupportedException("+ joins text only.");
            value = Convert.ToString(value, CultureInfo.CurrentCulture) + Convert.ToString(right, CultureInfo.CurrentCulture);
        }
        return value;
    }

    /// <summary>A value and the ToString calls after it.</summary>
    private object Call()
    {
        var value = Value();
        while (Accept("."))
        {
            Expect("ToString");
            Expect("(");
            if (Accept(")"))
            {
                value = Convert.ToString(value, CultureInfo.CurrentCulture);
                continue;
            }
            var format = Literal();
            // InvariantCulture is the only culture this stub can name: in C# any CultureInfo
            // expression may follow the comma, but here another one leaves its tokens unread, so
            // Expect(")") throws.
            var culture = Accept(",") && Accept(InvariantCulture) ? CultureInfo.InvariantCulture : CultureInfo.CurrentCulture;
            Expect(")");
            value = value is IFormattable formattable
                ? formattable.ToString(format, culture)
                : throw new NotSupportedException("No format for " + value);
        }
        return value;
    }

    private string Literal()
    {
        var token = Peek;
        if (!token.StartsWith("\"")) throw new NotSupportedException("Expected text in the expression.");
        next++;
        return token.Substring(1, token.Length - 2);
    }

    private object Value()
    {
        var token = Peek;
        if (token.StartsWith("\"")) return Literal();
        next++;
        if (token.Length > 0 && char.IsDigit(token[0])) return decimal.Parse(token, CultureInfo.InvariantCulture);
        if (token.StartsWith("["))
        {
            var name = token.Substring(1, token.Length - 2);
            return report.TryGetVariable(name, true, out var value) ? value : throw new NotSupportedException("Unknown column: " + name);
        }
        switch (token)
        {
            case "DateTime.MinValue":
                return DateTime.MinValue;
            case "IIf":
                Expect("(");
                var condition = Comparison();
                Expect(",");
                var whenTrue = Comparison();
                Expect(",");
                var whenFalse = Comparison();
                Expect(")");
                return condition is bool test ? (test ? whenTrue : whenFalse) : throw new NotSupportedException("IIf needs a condition.");
            case "FormatDateTime":
                Expect("(");
                var date = Comparison();
                Expect(",");
                var format = Literal();
                Expect(")");
                return date is DateTime dateTime ? dateTime.ToString(format, CultureInfo.CurrentCulture) : throw new NotSupportedException("Not a date: " + date);
        }
        throw new NotSupportedException("Unknown expression: " + token);
    }
}
