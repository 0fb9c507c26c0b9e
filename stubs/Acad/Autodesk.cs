// Stand-in for the CAD host's .NET API (acmgd / accoremgd): only the types and members that
// ZalleVel calls. Command-line output, queued command strings and alerts go to the host
// console (Host.cs); a palette set is a plain top-level window.
using System;
using System.Collections;
using System.Collections.Generic;

namespace Autodesk.AutoCAD.Runtime
{
    [AttributeUsage(AttributeTargets.Method)]
    public sealed class LispFunctionAttribute : Attribute
    {
        public LispFunctionAttribute(string globalName) { GlobalName = globalName; }
        public string GlobalName { get; private set; }
    }

    public interface IExtensionApplication
    {
        void Initialize();
        void Terminate();
    }
}

namespace Autodesk.AutoCAD.DatabaseServices
{
    public struct TypedValue
    {
        public TypedValue(int typeCode, object value) { TypeCode = (short)typeCode; Value = value; }
        public short TypeCode { get; private set; }
        public object Value { get; private set; }
    }

    public sealed class ResultBuffer : IEnumerable
    {
        private readonly List<TypedValue> _values;
        public ResultBuffer(params TypedValue[] values) { _values = new List<TypedValue>(values); }
        public IEnumerator GetEnumerator() { return _values.GetEnumerator(); }
    }
}

namespace Autodesk.AutoCAD.EditorInput
{
    public sealed class Editor
    {
        public void WriteMessage(string message) { AcadStub.Host.Write(message); }
    }
}

namespace Autodesk.AutoCAD.ApplicationServices
{
    using Autodesk.AutoCAD.EditorInput;

    public sealed class Document
    {
        private readonly Editor _editor = new Editor();
        public Editor Editor { get { return _editor; } }

        /// <summary>There is no LISP interpreter here: the queued string is printed.</summary>
        public void SendStringToExecute(string command, bool activate, bool wrapUpInactiveDoc, bool echoCommand)
        {
            AcadStub.Host.Line("queued: " + command.Replace("\x03", "^C"));
        }
    }

    public sealed class DocumentCollection
    {
        public Document MdiActiveDocument { get; internal set; }
    }

    public static class Application
    {
        private static readonly DocumentCollection _documents = new DocumentCollection();
        public static DocumentCollection DocumentManager { get { return _documents; } }

        /// <summary>Raised on the main thread while the host waits for input.</summary>
        public static event EventHandler Idle;

        internal static void RaiseIdle()
        {
            EventHandler h = Idle;
            if (h != null) h(null, EventArgs.Empty);
        }

        public static void ShowAlertDialog(string message) { AcadStub.Host.Line("alert: " + message); }
    }
}

namespace Autodesk.AutoCAD.Windows
{
    using System.Windows.Forms;

    [Flags]
    public enum PaletteSetStyles
    {
        ShowPropertiesMenu = 1,
        ShowAutoHideButton = 2,
        ShowCloseButton = 4,
        Snappable = 8,
    }

    [Flags]
    public enum DockSides
    {
        None = 0,
        Right = 2,
    }

    /// <summary>A plain top-level window that holds the added control; it does not dock.</summary>
    public class PaletteSet
    {
        private readonly Form _form = new Form();

        public PaletteSet(string name, string cmd, Guid toolId)
        {
            _form.Text = name;
            _form.FormClosing += (s, e) => { e.Cancel = true; _form.Hide(); };
        }

        public PaletteSetStyles Style { get; set; }
        public DockSides Dock { get; set; }

        public System.Drawing.Size Size
        {
            get { return _form.Size; }
            set { _form.Size = value; }
        }

        public bool Visible
        {
            get { return _form.Visible; }
            set { _form.Visible = value; }
        }

        public void Add(string name, Control control)
        {
            control.Dock = DockStyle.Fill;
            _form.Controls.Add(control);
        }
    }
}
