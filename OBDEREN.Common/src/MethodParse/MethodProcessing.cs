/*
 * Parses and runs console statements against named objects by reflection. ExecuteLines splits each
 * line at semicolons outside strings. Execute matches each statement, finds the object by name,
 * and then either picks a method overload through ParseArgs and Bind or reads or sets a property,
 * converting every literal with TryConvert. Each member access goes through Call, which marshals
 * it with the container's delegates when they report that this is needed. GetAutoCompleteStrings
 * walks the same objects to list the names the console can complete.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using OBDEREN.Common.Utils;

namespace OBDEREN.Common.MethodParse
{
    /// <summary>
    /// The expert console's command language, run against named execution objects:
    /// <c>name.Method(arg, ..., param: value);</c>, <c>name.Property = value;</c> and
    /// <c>name.Property;</c>. Names match without regard to case; overloads are chosen by argument
    /// count and names. Values: integers (decimal, 0x hex), doubles (invariant culture), true/false,
    /// "strings" (\" and \\ escapes) and member names of the parameter's enum type. <c>//</c> starts
    /// a comment; a line may hold several statements separated by <c>;</c>. The first error stops
    /// the run.
    /// </summary>
    public static class MethodProcessing
    {
        /// <summary>
        /// FlattenHierarchy adds public static members declared on base types, which a plain lookup
        /// would leave out; instance members of base types are found either way.
        /// </summary>
        private const BindingFlags Members = BindingFlags.Public | BindingFlags.Instance | BindingFlags.Static | BindingFlags.FlattenHierarchy;

        /// <summary>
        /// obj and mem are identifiers; args takes everything between the first '(' and the last
        /// ')', and val takes everything after '='. A statement with neither group is a property
        /// read. For 'ecu.Send("a)", 2)' args is '"a)", 2'.
        /// </summary>
        private static readonly Regex Statement = new Regex(
            @"^(?<obj>[A-Za-z_]\w*)\s*\.\s*(?<mem>[A-Za-z_]\w*)\s*(?:\((?<args>.*)\)|=(?<val>.*))?$", RegexOptions.Singleline);

        /// <summary>
        /// Matches 'name: value'; ParseArgs skips this for texts starting with a quote, so a string
        /// holding a colon stays positional.
        /// </summary>
        private static readonly Regex NamedArg = new Regex(@"^(?<name>[A-Za-z_]\w*)\s*:\s*(?<val>.*)$", RegexOptions.Singleline);

        /// <summary>
        /// Optional sign, then either 0x hex digits or decimal digits; literals with a fraction or
        /// exponent fail here and fall through to the double parse in TryConvert.
        /// </summary>
        private static readonly Regex IntLiteral = new Regex(@"^[+-]?(0[xX][0-9a-fA-F]+|\d+)$");

        /// <summary>
        /// Runs the lines one after another. A return or property value goes to info as
        /// "statement = value"; the first unknown object, member or argument, unparsable statement
        /// or exception of the called member goes to error (naming the line) and ends the run with
        /// false. The run also ends with false when isCancellationPending answers true before a line.
        /// </summary>
        public static bool ExecuteLines(IEnumerable<string> lines,
            IEnumerable<KeyValuePair<string, ObjectContainer<object, InvokeRequiredDelegate, InvokeDelegate>>> objects,
            Action<string> info, Action<string> error, Func<bool> isCancellationPending)
        {
            // Materialised once so each statement's lookup does not enumerate the caller's
            // sequence again; a null objects argument makes every statement fail as an unknown
            // object.
            var objs = objects?.ToList() ?? new List<KeyValuePair<string, ObjectContainer<object, InvokeRequiredDelegate, InvokeDelegate>>>();
            var lineNo = 0;
            foreach (var line in lines)
            {
                lineNo++;
                // Checked once per line, so the statements of a single line always run to the end
                // or to the first error.
                if (isCancellationPending != null && isCancellationPending()) return false;
                try
                {
                    // A // comment ends the line, and empty pieces, such as the one after a
                    // trailing ';', are skipped below.
                    foreach (var stmt in SplitOutsideQuotes(line, ';', true).Select(s => s.Trim()))
                    {
                        if (stmt.Length == 0) continue;
                        var ret = Execute(stmt, objs, out var hasValue);
                        // Setters and void methods print nothing; a method that returns null still
                        // prints 'null'.
                        if (hasValue) info?.Invoke(stmt + " = " + FormatValue(ret));
                    }
                }
                catch (Exception ex)
                {
                    while (ex is TargetInvocationException && ex.InnerException != null) ex = ex.InnerException;
                    // Reflection wraps the called member's exception in TargetInvocationException;
                    // the unwrapping above makes the message carry the member's own error.
                    error?.Invoke($"Line {lineNo} '{line.Trim()}': {ex.Message}");
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// "name.Member" for every public method (no accessors or other special names) and property
        /// of each object, leaving out members declared by excludeTypes and their base types.
        /// </summary>
        public static IEnumerable<string> GetAutoCompleteStrings(
            IEnumerable<KeyValuePair<string, ObjectContainer<object, InvokeRequiredDelegate, InvokeDelegate>>> objects,
            Type[] excludeTypes)
        {
            // Each excluded type adds its whole base chain, so excluding a Form subclass also
            // hides members declared by Control, Component and object.
            var excluded = new HashSet<Type>();
            foreach (var t in excludeTypes ?? new Type[0])
                for (var b = t; b != null; b = b.BaseType) excluded.Add(b);
            foreach (var kv in objects)
            {
                // Entries without an object are skipped rather than failing the enumeration.
                if (kv.Value?.Obj1 == null) continue;
                var type = kv.Value.Obj1.GetType();
                // IsSpecialName drops property and event accessors such as get_X; Distinct
                // collapses overloads into one entry.
                var names = type.GetMethods(Members).Where(m => !m.IsSpecialName).Cast<MemberInfo>()
                    .Concat(type.GetProperties(Members))
                    .Where(m => !excluded.Contains(m.DeclaringType))
                    .Select(m => kv.Key + "." + m.Name).Distinct();
                foreach (var n in names) yield return n;
            }
        }

        private static object Execute(string stmt, List<KeyValuePair<string, ObjectContainer<object, InvokeRequiredDelegate, InvokeDelegate>>> objs, out bool hasValue)
        {
            hasValue = false;
            var m = Statement.Match(stmt);
            if (!m.Success) throw new FormatException("cannot parse the statement");
            var objName = m.Groups["obj"].Value;
            var memName = m.Groups["mem"].Value;
            // When no name matches, FirstOrDefault yields a default pair whose Value is null,
            // which the next check turns into an error.
            var container = objs.FirstOrDefault(o => string.Equals(o.Key, objName, StringComparison.OrdinalIgnoreCase)).Value;
            if (container?.Obj1 == null) throw new MissingMemberException($"unknown object '{objName}'");
            var target = container.Obj1;
            var type = target.GetType();

            // Parentheses always mean a method call, even when they are empty.
            if (m.Groups["args"].Success)
            {
                // Open generic methods are left out because they cannot be invoked without type
                // arguments.
                var methods = type.GetMethods(Members)
                    .Where(mi => !mi.IsSpecialName && !mi.ContainsGenericParameters && string.Equals(mi.Name, memName, StringComparison.OrdinalIgnoreCase))
                    .ToList();
                if (methods.Count == 0) throw new MissingMemberException($"unknown method '{memName}' of '{objName}'");
                var args = ParseArgs(m.Groups["args"].Value);
                // An argument name that no overload declares is reported here, before binding, so
                // the message names the argument instead of a general overload failure.
                foreach (var a in args.Where(a => a.Key != null))
                    if (!methods.Any(mi => mi.GetParameters().Any(p => string.Equals(p.Name, a.Key, StringComparison.OrdinalIgnoreCase))))
                        throw new MissingMemberException($"unknown argument '{a.Key}' of '{memName}'");
                // Overloads whose parameter count is closest to the argument count are tried
                // first, and the first one Bind accepts wins. With 2 arguments, Send(a, b) comes
                // before Send(a) and Send(a, b, c).
                foreach (var mi in methods.OrderBy(mi => Math.Abs(mi.GetParameters().Length - args.Count)))
                {
                    var values = Bind(mi.GetParameters(), args);
                    if (values == null) continue;
                    hasValue = mi.ReturnType != typeof(void);
                    // Static methods get a null target; values may hold Type.Missing for optional
                    // parameters that have no default.
                    return Call(container, () => mi.Invoke(mi.IsStatic ? null : target, values));
                }
                throw new MissingMethodException($"no overload of '{memName}' takes these arguments");
            }

            // Indexers are skipped, since the statement syntax cannot supply index arguments.
            var prop = type.GetProperties(Members).FirstOrDefault(p => p.GetIndexParameters().Length == 0
                && string.Equals(p.Name, memName, StringComparison.OrdinalIgnoreCase));
            if (prop == null) throw new MissingMemberException($"unknown property '{memName}' of '{objName}'");
            if (m.Groups["val"].Success)
            {
                // GetSetMethod returns only a public setter, so a property with a non-public set
                // counts as read-only.
                if (prop.GetSetMethod() == null) throw new MissingMemberException($"property '{memName}' cannot be set");
                if (!TryConvert(m.Groups["val"].Value.Trim(), prop.PropertyType, out var v))
                    throw new FormatException($"'{m.Groups["val"].Value.Trim()}' is no {prop.PropertyType.Name}");
                // The setter goes through Call so it runs on the same thread that method calls on
                // this object would use.
                Call(container, () => { prop.SetValue(target, v, null); return null; });
                return null;
            }
            // As with setting, only a public getter counts.
            if (prop.GetGetMethod() == null) throw new MissingMemberException($"property '{memName}' cannot be read");
            hasValue = true;
            return Call(container, () => prop.GetValue(target, null));
        }

        private static object Call(ObjectContainer<object, InvokeRequiredDelegate, InvokeDelegate> c, Func<object> f)
        {
            // Marshals only when both delegates are present and the check answers true; otherwise
            // the member runs on the calling thread.
            if (c.Obj2 != null && c.Obj3 != null && c.Obj2()) return c.Obj3(f);
            return f();
        }

        /// <summary>Argument texts, each with its name (null when positional).</summary>
        private static List<KeyValuePair<string, string>> ParseArgs(string text)
        {
            var ret = new List<KeyValuePair<string, string>>();
            // A blank list means no arguments; otherwise any empty piece, as in 'a,,b' or after a
            // trailing comma, is an error.
            if (text.Trim().Length == 0) return ret;
            foreach (var raw in SplitOutsideQuotes(text, ',', false))
            {
                var a = raw.Trim();
                if (a.Length == 0) throw new FormatException("empty argument");
                // Texts opening with a quote are always positional; 'n: 5' becomes (n, "5") and
                // '5' becomes (null, "5").
                var nm = a.StartsWith("\"") ? Match.Empty : NamedArg.Match(a);
                ret.Add(nm.Success
                    ? new KeyValuePair<string, string>(nm.Groups["name"].Value, nm.Groups["val"].Value.Trim())
                    : new KeyValuePair<string, string>(null, a));
            }
            return ret;
        }

        /// <summary>The argument array for the parameters, or null when the arguments do not fit.</summary>
        private static object[] Bind(ParameterInfo[] ps, List<KeyValuePair<string, string>> args)
        {
            // More arguments than parameters can never fit this overload.
            if (args.Count > ps.Length) return null;
            var values = new object[ps.Length];
            var set = new bool[ps.Length];
            for (var i = 0; i < args.Count; i++)
            {
                // Positional argument i binds to parameter i, and a named one binds to its
                // parameter by name. A positional argument after a named one still uses its own
                // position: for f(a, b), the call f(b: 1, 2) maps 2 to b again and is rejected.
                var idx = args[i].Key == null ? i : Array.FindIndex(ps, p => string.Equals(p.Name, args[i].Key, StringComparison.OrdinalIgnoreCase));
                // A parameter given twice, an unknown name or an unconvertible text rejects only
                // this overload, and the caller goes on to the next one.
                if (idx < 0 || set[idx] || !TryConvert(args[i].Value, ps[idx].ParameterType, out values[idx])) return null;
                set[idx] = true;
            }
            for (var i = 0; i < ps.Length; i++)
            {
                if (set[i]) continue;
                if (!ps[i].IsOptional) return null;
                // Optional parameters that were left out take their declared default, or
                // Type.Missing when they declare none.
                values[i] = ps[i].HasDefaultValue ? ps[i].DefaultValue : Type.Missing;
            }
            return values;
        }

        /// <summary>Converts a literal to the type; false when it is no value of that type.</summary>
        private static bool TryConvert(string text, Type type, out object value)
        {
            value = null;
            // A Nullable<int> parameter accepts the same literals as int.
            var t = Nullable.GetUnderlyingType(type) ?? type;
            // A quoted literal fits only string or object, or char when exactly one character is
            // left after unescaping; for any other type it fails.
            if (text.Length >= 2 && text[0] == '"' && text[text.Length - 1] == '"')
            {
                var s = Unescape(text.Substring(1, text.Length - 2));
                if (t == typeof(string) || t == typeof(object)) value = s;
                else if (t == typeof(char) && s.Length == 1) value = s[0];
                return value != null;
            }
            if (t.IsEnum)
            {
                // Text up to the last dot is dropped, so 'eMode.Fast' and 'Fast' name the same
                // member. Failing that, an integer literal is cast to the enum even when no member
                // has that value.
                var name = text.Substring(text.LastIndexOf('.') + 1);
                if (name.TryParseEnum(new[] { t }, out value)) return true;
                if (!TryConvert(text, typeof(long), out var n)) return false;
                value = Enum.ToObject(t, (long)n);
                return true;
            }
            // For object, true and false become a bool, and other texts fall through to the
            // numeric cases.
            if (t == typeof(bool) || t == typeof(object))
            {
                if (string.Equals(text, "true", StringComparison.OrdinalIgnoreCase)) { value = true; return true; }
                if (string.Equals(text, "false", StringComparison.OrdinalIgnoreCase)) { value = false; return true; }
                if (t == typeof(bool)) return false;
            }
            try
            {
                // Integers are parsed as decimal, so up to ulong.MaxValue fits before narrowing.
                // Convert.ChangeType throws OverflowException when the target is too small, which
                // ends in false: '0xFF' gives 255 for a byte parameter, while '-1' fails.
                if (IntLiteral.IsMatch(text))
                {
                    var neg = text.StartsWith("-");
                    var digits = text.TrimStart('+', '-');
                    var n = digits.StartsWith("0x", StringComparison.OrdinalIgnoreCase)
                        ? (decimal)ulong.Parse(digits.Substring(2), NumberStyles.HexNumber, CultureInfo.InvariantCulture)
                        : decimal.Parse(digits, CultureInfo.InvariantCulture);
                    if (neg) n = -n;
                    // For object, values within int range become int and larger ones become long,
                    // so '3000000000' becomes a long.
                    if (t == typeof(object)) value = n >= int.MinValue && n <= int.MaxValue ? (object)(int)n : (long)n;
                    else if (t.IsPrimitive && t != typeof(bool) && t != typeof(char) || t == typeof(decimal))
                        value = Convert.ChangeType(n, t, CultureInfo.InvariantCulture);
                    // An integer literal for a non-numeric type such as string or char fails here
                    // and never reaches the double parse.
                    return value != null;
                }
                // Reached by literals with a fraction or exponent, or other text that the
                // invariant double parse accepts, such as 'NaN' or 'Infinity'.
                if ((t == typeof(double) || t == typeof(float) || t == typeof(decimal) || t == typeof(object))
                    && double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out var d))
                {
                    // Float and decimal targets are converted from the parsed double; NaN or
                    // infinity for a decimal parameter throws OverflowException and ends in false.
                    value = t == typeof(object) ? d : Convert.ChangeType(d, t, CultureInfo.InvariantCulture);
                    return true;
                }
            }
            catch (OverflowException) { }
            return false;
        }

        private static string Unescape(string s)
        {
            var sb = new StringBuilder();
            for (var i = 0; i < s.Length; i++)
            {
                // A backslash escapes the next character: n and t become newline and tab, and any
                // other character, including a quote or a backslash, stands for itself. A lone
                // trailing backslash is kept.
                if (s[i] == '\\' && i + 1 < s.Length)
                {
                    var c = s[++i];
                    sb.Append(c == 'n' ? '\n' : c == 't' ? '\t' : c);
                }
                else sb.Append(s[i]);
            }
            return sb.ToString();
        }

        /// <summary>Splits at sep outside "strings"; with stopAtComment a // outside strings ends the text.</summary>
        private static IEnumerable<string> SplitOutsideQuotes(string text, char sep, bool stopAtComment)
        {
            var sb = new StringBuilder();
            var inQuote = false;
            for (var i = 0; i < text.Length; i++)
            {
                var c = text[i];
                // An escaped character is copied together with its backslash, so an escaped quote
                // does not end the string and Unescape later sees both characters.
                if (inQuote && c == '\\' && i + 1 < text.Length) { sb.Append(c).Append(text[++i]); continue; }
                // Quotes stay in the piece so ParseArgs and TryConvert can still recognise string
                // literals.
                if (c == '"') inQuote = !inQuote;
                else if (!inQuote && stopAtComment && c == '/' && i + 1 < text.Length && text[i + 1] == '/') break;
                else if (!inQuote && c == sep) { yield return sb.ToString(); sb.Clear(); continue; }
                sb.Append(c);
            }
            // Raised while the pieces are being enumerated, so in ExecuteLines it reaches the
            // catch and stops the run like any other statement error.
            if (inQuote) throw new FormatException("unterminated string");
            // The last piece is always returned, even when it is empty after a trailing separator.
            yield return sb.ToString();
        }

        private static string FormatValue(object v)
        {
            if (v == null) return "null";
            // Byte arrays print as hex pairs. Other sequences except strings recurse element by
            // element in braces, so a list of 1 and 2 prints {1, 2}.
            if (v is byte[] bytes) return bytes.ByteArrayToHex();
            if (v is IEnumerable e && !(v is string)) return "{" + e.Cast<object>().Select(FormatValue).ListToString() + "}";
            return Convert.ToString(v, CultureInfo.InvariantCulture);
        }
    }
}
