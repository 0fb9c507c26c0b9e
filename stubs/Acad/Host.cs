// Stand-in for the CAD host program. `mono acad.exe path/to/ZalleVel.dll` opens one drawing, loads
// the plug-in, calls Initialize of each IExtensionApplication, then reads one LISP call a line from
// stdin - (NAME arg ...) with "strings", integers, reals, nil and T - runs the [LispFunction] of
// that name on the main thread and prints its return value LISP-style. The main thread runs the
// WinForms message loop and raises Application.Idle on a short timer. End of input -> Terminate.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Text;
using System.Threading;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Runtime;
using Forms = System.Windows.Forms;

namespace AcadStub
{
    public static class Host
    {
        private const int LispReal = 5001, LispText = 5005, LispInt = 5010, LispNil = 5019, LispT = 5021;

        private static readonly object _outLock = new object();
        private static bool _atLineStart = true;
        private static readonly Dictionary<string, MethodInfo> _functions =
            new Dictionary<string, MethodInfo>(StringComparer.OrdinalIgnoreCase);
        private static readonly List<IExtensionApplication> _apps = new List<IExtensionApplication>();

        [STAThread]
        public static int Main(string[] args)
        {
            if (args.Length != 1)
            {
                Console.Error.WriteLine("usage: mono acad.exe path/to/ZalleVel.dll");
                return 2;
            }
            Console.OutputEncoding = new UTF8Encoding(false);
            Console.InputEncoding = new UTF8Encoding(false);
            Load(Path.GetFullPath(args[0]));

            var lines = new ConcurrentQueue<string>();
            var reader = new Thread(() =>
            {
                string l;
                while ((l = Console.In.ReadLine()) != null) lines.Enqueue(l);
                lines.Enqueue(null);
            });
            reader.IsBackground = true;
            reader.Start();

            // One tick: the host is idle, then it runs at most one waiting LISP call.
            var timer = new Forms.Timer { Interval = 50 };
            timer.Tick += delegate
            {
                // Idle is raised on every 50 ms tick here, whether or not there is other work;
                // AutoCAD raises Application.Idle only when it has nothing else to process.
                Application.RaiseIdle();
                string line;
                if (!lines.TryDequeue(out line)) return;
                if (line == null)
                {
                    timer.Stop();
                    Unload();
                    Forms.Application.ExitThread();
                    return;
                }
                if (line.Trim().Length > 0) Line(Eval(line));
            };
            timer.Start();
            Forms.Application.Run();
            Write(_atLineStart ? "" : "\n");
            return 0;
        }

        /// <summary>Opens a drawing, loads the plug-in and initializes its extension applications.</summary>
        public static void Load(string dllPath)
        {
            Application.DocumentManager.MdiActiveDocument = new Document();
            _apps.Clear();
            foreach (Type t in Assembly.LoadFrom(dllPath).GetTypes())
            {
                foreach (MethodInfo m in t.GetMethods(BindingFlags.Public | BindingFlags.Static))
                {
                    var fn = (LispFunctionAttribute)Attribute.GetCustomAttribute(m, typeof(LispFunctionAttribute));
                    if (fn != null) _functions[fn.GlobalName] = m;
                }
                if (typeof(IExtensionApplication).IsAssignableFrom(t) && t.IsClass && !t.IsAbstract)
                    _apps.Add((IExtensionApplication)Activator.CreateInstance(t));
            }
            foreach (IExtensionApplication app in _apps) app.Initialize();
        }

        public static void Unload()
        {
            foreach (IExtensionApplication app in _apps) app.Terminate();
        }

        /// <summary>Runs one LISP call and returns what the host prints for its value.</summary>
        public static string Eval(string line)
        {
            List<TypedValue> args = new List<TypedValue>();
            string name;
            try { name = Parse(line.Trim(), args); }
            catch (FormatException ex) { return "; error: " + ex.Message; }
            MethodInfo m;
            if (!_functions.TryGetValue(name, out m)) return "; error: no function definition: " + name.ToUpperInvariant();
            object r;
            try { r = m.Invoke(null, new object[] { args.Count == 0 ? null : new ResultBuffer(args.ToArray()) }); }
            catch (TargetInvocationException ex) { return "; error: " + ex.InnerException.Message; }
            return Format(r);
        }

        private static string Format(object r)
        {
            if (r == null || false.Equals(r)) return "nil";
            if (true.Equals(r)) return "T";
            if (r is double) return ((double)r).ToString("0.0#####", CultureInfo.InvariantCulture);
            string s = r as string;
            if (s == null) return Convert.ToString(r, CultureInfo.InvariantCulture);
            return "\"" + s.Replace("\\", "\\\\").Replace("\"", "\\\"").Replace("\n", "\\n")
                .Replace("\t", "\\t").Replace("\r", "\\r") + "\"";
        }

        /// <summary>Reads "(NAME arg ...)": fills args and returns NAME.</summary>
        private static string Parse(string s, List<TypedValue> args)
        {
            if (s.Length < 2 || s[0] != '(' || s[s.Length - 1] != ')')
                throw new FormatException("expected (NAME arg ...): " + s);
            string name = null;
            int i = 1, end = s.Length - 1;
            while (true)
            {
                while (i < end && char.IsWhiteSpace(s[i])) i++;
                if (i >= end) break;
                if (s[i] == '"')
                {
                    if (name == null) throw new FormatException("bad function: " + s);
                    args.Add(new TypedValue(LispText, ReadString(s, ref i, end)));
                    continue;
                }
                int start = i;
                while (i < end && !char.IsWhiteSpace(s[i]) && s[i] != '"') i++;
                string atom = s.Substring(start, i - start);
                if (name == null) name = atom;
                else args.Add(Atom(atom));
            }
            if (name == null) throw new FormatException("bad function: " + s);
            return name;
        }

        private static string ReadString(string s, ref int i, int end)
        {
            var sb = new StringBuilder();
            for (i++; i < end; i++)
            {
                char c = s[i];
                if (c == '"') { i++; return sb.ToString(); }
                if (c == '\\' && i + 1 < end)
                {
                    c = s[++i];
                    if (c == 'n') c = '\n';
                    else if (c == 't') c = '\t';
                    else if (c == 'r') c = '\r';
                }
                sb.Append(c);
            }
            throw new FormatException("malformed string: " + s);
        }

        private static TypedValue Atom(string atom)
        {
            if (string.Equals(atom, "nil", StringComparison.OrdinalIgnoreCase)) return new TypedValue(LispNil, null);
            if (string.Equals(atom, "T", StringComparison.OrdinalIgnoreCase)) return new TypedValue(LispT, true);
            int n;
            if (int.TryParse(atom, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out n)) return new TypedValue(LispInt, n);
            double d;
            if (double.TryParse(atom, NumberStyles.Float, CultureInfo.InvariantCulture, out d)) return new TypedValue(LispReal, d);
            throw new FormatException("bad argument: " + atom);
        }

        internal static void Write(string text)
        {
            lock (_outLock)
            {
                if (text.Length == 0) return;
                Console.Out.Write(text);
                Console.Out.Flush();
                _atLineStart = text[text.Length - 1] == '\n';
            }
        }

        internal static void Line(string text)
        {
            lock (_outLock) Write((_atLineStart ? "" : "\n") + text + "\n");
        }
    }
}
