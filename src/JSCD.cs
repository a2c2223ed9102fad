/*
 * Converts .NET values to and from a JavaScript-like text form. The ToJS overloads write values as
 * JS literals (null, true or false, quoted strings with escapes, new Date(millis), and arrays and
 * object literals indented two spaces per level); the object overload picks an overload by runtime
 * type, and the container overloads call it for each element, so nested values recurse. FromJS
 * reads back one scalar literal, and the assign-expression pair turns a flat dictionary into "key
 * = value" lines and back. Helpers convert between DateTime and Unix milliseconds or seconds,
 * combine hash codes, and pass strings through UTF-8 Base64.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;

namespace RenlaRel
{
    class JSCD
    {
        public static DateTime MillisToDateTime (long millis)
        {
            // The epoch is built as UTC so the offset counts from 1970-01-01 00:00 UTC; the result
            // is then shown in local time, so 0 gives that instant in the local zone.
            DateTime dtDateTime = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
            dtDateTime = dtDateTime.AddMilliseconds(millis);
            return dtDateTime.ToLocalTime();
        }

        public static long DateTimeToMillis (DateTime date)
        {
            // Subtraction ignores DateTime.Kind, so the unspecified epoch acts as UTC; the cast
            // drops fractions, so 1500.7 ms becomes 1500.
            return (long)(date.ToUniversalTime() - new DateTime(1970, 1, 1)).TotalMilliseconds;
        }

        public static DateTime SecondsToDateTime(long seconds)
        {
            // Same as MillisToDateTime but in whole seconds; 60 gives 00:01 UTC on 1 Jan 1970,
            // shown in local time.
            DateTime dtDateTime = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
            dtDateTime = dtDateTime.AddSeconds(seconds);
            return dtDateTime.ToLocalTime();
        }

        public static long DateTimeToSeconds(DateTime date)
        {
            // The cast truncates toward zero, so 1.9 seconds after the epoch gives 1.
            return (long)(date.ToUniversalTime() - new DateTime(1970, 1, 1)).TotalSeconds;
        }
        public static string ToAssignExpressionScript (Dictionary<string, object> obj  )
        {
            // Each entry becomes one line "key = literal", so {"a": 1, "b": "x"} gives the lines a
            // = 1 and b = "x", in dictionary enumeration order.
            string script = "";
            foreach (KeyValuePair<string, object> item in obj)
            {
                script += item.Key + " = " + ToJS(item.Value) + "\n";
            }
            return script;
        }

        public static Dictionary<string, object> FromAssignExpressionScript(string script)
        {
            Dictionary<string, object> obj = new Dictionary<string, object>();
            // Values are read one line at a time, so only entries whose ToJS output fits on one
            // line (scalars) are read back whole.
            string[] lines = script.Split(new[] { '\n' });
            string line;
            for (int i = 0; i < lines.Length; ++i)
            {
                line = lines[i].Trim();
                if (line.Length == 0) continue;
                // Blank lines and lines starting with ;, # or // are skipped as comments.
                if (line.StartsWith(";") || line.StartsWith("#") || line.StartsWith("//"))
                    continue;
                string[] parts = line.Split(new[] { '=' });
                // A line with no '=' or with more than one, such as a quoted value containing '=',
                // is skipped without error.
                if (parts.Length == 2)
                {
                    string key = parts[0].Trim();
                    string valueString = parts[1].Trim();
                    // A later line with the same key overwrites the earlier value.
                    obj[key] = FromJS(valueString);
                }
            }
            return obj;
        }

        public static object FromJS(string text)
        {
            text = text.Trim();
            if (text == "null")
                return (long?)null;
            else if (text == "true")
                return true;
            else if (text == "false")
                return false;
            else if (text.StartsWith("\"") && text.EndsWith("\""))
            {
                // One pass over the escapes that ToJS(string) writes, so an escaped backslash
                // followed by n, r or t stays a backslash and that letter.
                return Regex.Replace(text.Substring(1, text.Length - 2), @"\\(.)", m =>
                    m.Groups[1].Value == "n" ? "\n" : m.Groups[1].Value == "r" ? "\r" : m.Groups[1].Value == "t" ? "\t" : m.Groups[1].Value);
            }
            else if (text.StartsWith("new Date(") && text.EndsWith(")"))
            {
                // "new Date(" is 9 characters, so this keeps what lies between it and the final
                // ")": "new Date(1000)" has length 14, giving Substring(9, 4) = "1000".
                long millis = long.Parse(text.Substring(9, text.Length - 10));
                return MillisToDateTime(millis);
            }
            else if (text.Contains(".") || text.Contains("e") || text.Contains("E"))
            {
                // Any text containing '.' or an 'e' goes to double.Parse, which throws if that text
                // is not a number.
                return double.Parse(text, CultureInfo.InvariantCulture);
            }
            else if (long.TryParse (text, out long value))
            {
                // Whole numbers within int range come back as int and larger ones as long, so "5"
                // gives int 5 and "3000000000" gives a long.
                if (value >= int.MinValue && value <= int.MaxValue)
                {
                    return (int)value;
                }
                else
                    return value;
            }
            else
                return null;
        }

        public static int HashCode (object o)
        {
            // Null hashes to 0; every other value uses its own GetHashCode, so arrays and
            // dictionaries hash by reference, not by content.
            if (o == null)
                return 0;
            else if (o is int || o is long)
            {
                return o.GetHashCode();
            }
            else if (o is double) {
                return o.GetHashCode();
            }
            else if (o is string)
            {
                return o.GetHashCode();
            }
            else if (o is bool)
            {
                return o.GetHashCode();
            }
            else if (o is DateTime)
            {
                return o.GetHashCode();
            }
            else if (o is object[])
            {
                return o.GetHashCode();
            }
            else if (o is Dictionary<string, object>)
            {
                return o.GetHashCode();
            }
            else
            {
                return o.GetHashCode();
            }
        }

        public static int CombineHashCode(params object[] objs)
        {
            int prime = 31;
            int result = 0;
            foreach (object o in objs)
            {
                // Order matters: for (1, 2) the result goes 0*31+1 = 1, then 1*31+2 = 33, while
                // (2, 1) gives 63.
                result = result * prime + HashCode(o);
            }
            return result;
        }

        public static string ToJS(AttLog[] arr, int indent = 0)
        {
            // Elements are joined on one line with ", ", each through its own ToJS.
            if (arr == null) return "null";
            string text = "[";
            for (int i = 0; i < arr.Length; ++i)
            {
                if (i > 0) text += ", ";
                text += arr[i].ToJS();
            }
            text += "]";
            return text;
        }

        public static string ToJS (Exception e, int indent = 0)
        {
            if (e == null) return "null";
            // Two spaces per indent level, so indent 2 gives four spaces before each field line.
            string indentString = string.Join("", System.Linq.Enumerable.Repeat("  ", indent));
            string text = "{\n";
            text += indentString + "  message: " + ToJS(e.Message) + ",\n";
            // StackTrace is null for an exception that was never thrown, which is written as null.
            text += indentString + "  stackTrace: " + ToJS(e.StackTrace) + "\n";
            text += indentString + "\n}";
            return text;
        }
        public static string ToJS (DeviceInfo deviceInfo, int indent = 0)
        {
            if (deviceInfo == null) return "null";
            return deviceInfo.ToJS(indent);
        }
        public static string ToJS (WTMachine machine, int indent = 0)
        {
            if (machine == null) return "null";
            string indentString = string.Join("", Enumerable.Repeat("  ", indent));
            string text = "{\n";
            // Keys are written exactly as spelled here, in this fixed order, so anything reading
            // this text must use the same spellings.
            text += indentString + "  ip: " + ToJS(machine.IP) + ",\n";
            text += indentString + "  serialNumber: " + ToJS(machine.SerialNumber) + ",\n";
            text += indentString + "  firmwareVersion: " + ToJS(machine.FirmwareVersion) + ",\n";
            text += indentString + "  mac: " + ToJS(machine.Mac) + ",\n";
            text += indentString + "  platform: " + ToJS(machine.Platform) + ",\n";
            text += indentString + "  deviceName: " + ToJS(machine.DeviceName) + ",\n";
            text += indentString + "  manufacturer: " + ToJS(machine.Manufacturer) + ",\n";
            text += indentString + "  manufacturingTime: " + ToJS(machine.ManufacturingTime) + ",\n";
            text += indentString + "  linkedCompay: " + ToJS(machine.LinkedCompany) + ",\n";
            text += indentString + "  linkedMachineID: " + ToJS(machine.LinkedMachineID) + "\n";
            text += indentString + "}";
            return text;
        }
        public static string ToJS (TaskInfo taskInfo, int indent = 0)
        {
            if (taskInfo == null) return "null";
            string indentString = string.Join("", Enumerable.Repeat("  ", indent));
            string text = "{\n";
            text += indentString + "  tag: " + ToJS(taskInfo.Tag) + ",\n";
            text += indentString + "  name: " + ToJS(taskInfo.Name) + ",\n";
            text += indentString + "  description: " + ToJS(taskInfo.Description) + ",\n";
            text += indentString + "  progress: " + ToJS(taskInfo.Progress) + ",\n";
            // Status is written as its name in a quoted string, not as a number.
            text += indentString + "  status: " + ToJS(taskInfo.Status.ToString()) + "\n";
            text += indentString + "}";
            return text;
        }
        public static string ToJS(List<TaskInfo> list, int indent = 0)
        {
            if (list == null) return "null";
            // Casting to List<object> sends each element through ToJS(object), which picks the
            // TaskInfo overload for it.
            List<object> objList = Enumerable.Cast<object>(list).ToList();
            return ToJS(objList, indent);
        }
        public static string ToJS(List<string> stList, int indent = 0)
        {
            // A null list isn't handled here; ToJS(object) returns "null" before it would reach
            // this overload.
            string indentString = string.Join("", Enumerable.Repeat("  ", indent));
            string text = "[";
            for (int i = 0; i < stList.Count; ++i)
            {
                // Each element goes on its own line one level deeper, so ["a", "b"] at indent 0
                // gives [, then   "a",, then   "b", then ] on four lines; an empty list gives [].
                if (i > 0) text += ",\n";
                else text += "\n";
                text += indentString + "  " + ToJS(stList[i], indent + 1);
            }
            if (stList.Count > 0)
                text += "\n" + indentString;
            text += "]";
            return text;
        }

        public static string ToJS(List<object> stList, int indent = 0)
        {
            string indentString = string.Join("", Enumerable.Repeat("  ", indent));
            string text = "[";
            for (int i = 0; i < stList.Count; ++i)
            {
                if (i > 0) text += ",\n";
                else text += "\n";
                // Elements go through ToJS(object) at indent + 1, so nested lists and dictionaries
                // indent one level further than their parent.
                text += indentString + "  " + ToJS(stList[i], indent + 1);
            }
            if (stList.Count > 0)
                text += "\n" + indentString;
            text += "]";
            return text;
        }
        public static string ToJS(object[] arr, int indent = 0)
        {
            string indentString = string.Join("", Enumerable.Repeat("  ", indent));
            string text = "[";
            for (int i = 0; i < arr.Length; ++i)
            {
                if (i > 0) text += ",\n";
                else text += "\n";
                // Same layout as the list overloads; an empty array gives [].
                text += indentString + "  " + ToJS(arr[i], indent + 1);
            }
            if (arr.Length > 0)
                text += "\n" + indentString;
            text += "]";
            return text;
        }
        public static string ToJS(Dictionary<string, string> obj, int indent = 0)
        {
            string text = "{";
            bool isFirst = true;
            string indentString = string.Join("", Enumerable.Repeat("  ", indent));
            foreach (KeyValuePair<string, string> item in obj)
            {
                if (!isFirst)
                {
                    text += ",\n";
                }
                else
                {
                    isFirst = false;
                    text += "\n";
                }
                // Keys are written as quoted strings, so {"k": "v"} gives {, then   "k": "v", then
                // } on three lines, and an empty dictionary gives {}.
                text += indentString + "  " + ToJS(item.Key) + ": " + ToJS(item.Value, indent + 1);
            }
            if (!isFirst)
                text += "\n" + indentString;
            text += "}";
            return text;
        }

        public static string ToJS(Dictionary<string, object> obj, int indent = 0)
        {
            string text = "{";
            bool isFirst = true;
            string indentString = string.Join("", Enumerable.Repeat("  ", indent));
            foreach (KeyValuePair<string, object> item in obj)
            {
                if (!isFirst)
                {
                    text += ",\n";
                }
                else
                {
                    isFirst = false;
                    text += "\n";
                }
                // Values recurse through ToJS(object), which is how dictionaries of lists or
                // dictionaries nest.
                text += indentString + "  " + ToJS(item.Key) + ": " + ToJS(item.Value, indent + 1);
            }
            if (!isFirst)
                text += "\n" + indentString;
            text += "}";
            return text;
        }

        public static string ToJS(AttLog a, int indent = 0)
        {
            if (a == null) return "null";
            string indentString = string.Join("", Enumerable.Repeat("  ", indent));
            string text = "{\n";
            text += indentString + "  userId: " + ToJS(a.UserId) + ",\n";
            text += indentString + "  verifyMode: " + ToJS(a.VerifyMode) + ",\n";
            text += indentString + "  verifyState: " + ToJS(a.VerifyState) + ",\n";
            // The recordTime key takes the VerifyTime property, so the key doesn't match the
            // property name.
            text += indentString + "  recordTime: " + ToJS(a.VerifyTime) + ",\n";
            text += indentString + "  WorkCode: " + ToJS(a.WorkCode) + ",\n";
            text += indentString + "}";
            return text;
        }

        public static string ToJS(DateTime date, int indent = 0)
        {
            // Same conversion as DateTimeToMillis: 1970-01-01 00:00:01 UTC gives new Date(1000),
            // which FromJS reads back as a local DateTime.
            long millis = (long)(date.ToUniversalTime() - new DateTime(1970, 1, 1)).TotalMilliseconds;
            return string.Format("new Date({0})", millis);
        }

        public static string ToJS(string st, int indent = 0)
        {
            if (st == null)
            {
                return "null";
            }
            string text = "\"";
            // Backslashes are escaped first so the backslashes added by later replacements are not
            // doubled again: a"b becomes "a\"b".
            text += st.Replace("\\", "\\\\")
                .Replace("\"", "\\\"")
                .Replace("\n", "\\n")
                .Replace("\r", "\\r")
                .Replace("\t", "\\t");
            text += "\"";
            return text;
        }

        public static string ToJS(bool b, int indent = 0)
        {
            return b ? "true" : "false";
        }

        public static string ToJS(long b, int indent = 0)
        {
            // Int values from ToJS(object) land here as well, because int converts implicitly to
            // long.
            return b.ToString();
        }

        /// <summary>
        /// Types not listed here, such as double, fall through to ToString() in the invariant
        /// culture, so a number always has a '.' for its decimal point.
        /// </summary>
        public static string ToJS(object b, int indent = 0)
        {
            // Tests run in order and the first match wins, so an Exception subclass takes the
            // Exception overload and double, float or decimal fall through to the final
            // Convert.ToString.
            if (b == null)
                return "null";
            else if (b is Exception)
                return ToJS((Exception)b, indent);
            else if (b is WTMachine)
                return ToJS((WTMachine)b, indent);
            else if (b is List<string>)
                return ToJS((List<string>)b, indent);
            else if (b is List<object>)
                return ToJS((List<object>)b, indent);
            else if (b is Dictionary<string, string>)
                return ToJS((Dictionary<string, string>)b, indent);
            else if (b is Dictionary<string, object>)
                return ToJS((Dictionary<string, object>)b, indent);
            else if (b is TaskInfo)
                return ToJS((TaskInfo)b, indent);
            else if (b is DeviceInfo)
                return ToJS((DeviceInfo)b, indent);
            else if (b is List<DeviceInfo>)
                return ToJS(Enumerable.Cast<object>((List<DeviceInfo>)b).ToList(), indent);
            else if (b is DateTime)
                return ToJS((DateTime)b, indent);
            else if (b is object[])
                return ToJS((object[])b, indent);
            else if (b is string)
                return ToJS((string)b, indent);
            else if (b is bool)
                return ToJS((bool)b, indent);
            else if (b is long)
                return ToJS((long)b, indent);
            else if (b is int)
                return ToJS((int)b, indent);
            else
                return Convert.ToString(b, CultureInfo.InvariantCulture);
        }

        public static string UnicodeStringToBase64(string text)
        {
            // The text is encoded as UTF-8 before Base64, so any Unicode round-trips through
            // Base64ToUnicodeString; "A" gives "QQ==".
            byte[] bytes = System.Text.Encoding.UTF8.GetBytes(text);
            return System.Convert.ToBase64String(bytes);
        }

        public static string Base64ToUnicodeString(string base64)
        {
            // FromBase64String throws FormatException for input that isn't valid Base64; nothing
            // here catches it.
            var base64EncodedBytes = System.Convert.FromBase64String(base64);
            return System.Text.Encoding.UTF8.GetString(base64EncodedBytes);
        }
    }
}
