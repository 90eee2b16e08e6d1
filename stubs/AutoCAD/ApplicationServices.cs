// Stand-in for the AutoCAD host: the application, its documents, system variables, events and
// the editor. A host program opens drawings with DocumentManager.Add and raises Idle when it has
// nothing else to do.
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;

namespace Autodesk.AutoCAD.ApplicationServices.Core
{
    public static class Application
    {
        private static readonly Dictionary<string, object> SystemVariables = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase)
        {
            ["PRODUCT"] = "AutoCAD",
            ["COLORTHEME"] = (short)0,
            ["SCREENSIZE"] = new Point2d(1600, 900),
            ["WSCURRENT"] = "Drafting & Annotation",
        };

        public static event EventHandler<SystemVariableChangedEventArgs> SystemVariableChanged;

        public static event EventHandler Idle;

        public static event EventHandler<PreTranslateMessageEventArgs> PreTranslateMessage;

        public static DocumentCollection DocumentManager { get; } = new DocumentCollection();

        public static object GetSystemVariable(string name) =>
            SystemVariables.TryGetValue(name, out var value) ? value : throw new ArgumentException("eInvalidInput: " + name);

        public static void SetSystemVariable(string name, object value)
        {
            SystemVariables[name] = value;
            SystemVariableChanged?.Invoke(null, new SystemVariableChangedEventArgs(name, true));
        }

        /// <summary>Shows a window modal to the host's main window.</summary>
        public static bool? ShowModalWindow(System.Windows.Window window) => window.ShowDialog();

        /// <summary>The host raises this when its message queue is empty.</summary>
        public static void RaiseIdle() => Idle?.Invoke(null, EventArgs.Empty);
    }
}

namespace Autodesk.AutoCAD.ApplicationServices
{
    /// <summary>The application as the full host names it; the same state as Core.Application.</summary>
    public static class Application
    {
        public static DocumentCollection DocumentManager => Core.Application.DocumentManager;

        public static event EventHandler<SystemVariableChangedEventArgs> SystemVariableChanged
        {
            add => Core.Application.SystemVariableChanged += value;
            remove => Core.Application.SystemVariableChanged -= value;
        }

        public static event EventHandler Idle
        {
            add => Core.Application.Idle += value;
            remove => Core.Application.Idle -= value;
        }

        public static object GetSystemVariable(string name) => Core.Application.GetSystemVariable(name);
    }

    public class SystemVariableChangedEventArgs : EventArgs
    {
        public SystemVariableChangedEventArgs(string name, bool changed)
        {
            Name = name;
            Changed = changed;
        }

        public string Name { get; }
        public bool Changed { get; }
    }

    /// <summary>Only the host raises these; no message is modelled here.</summary>
    public class PreTranslateMessageEventArgs : EventArgs
    {
        public System.Windows.Interop.MSG Message => default;
    }

    public class CommandEventArgs : EventArgs
    {
    }

    public sealed class DocumentCollection
    {
        public Document MdiActiveDocument { get; set; }

        /// <summary>Opens a new drawing and makes it the active one.</summary>
        public Document Add(string templateFileName)
        {
            MdiActiveDocument = new Document(templateFileName);
            return MdiActiveDocument;
        }

        /// <summary>Runs the callback as a command of the active document.</summary>
        public Task ExecuteInCommandContextAsync(Func<object, Task> callback, object data) => callback(data);
    }

    public sealed class Document
    {
        internal Document(string name)
        {
            Database = new Database(true, false);
            Editor = new Editor(this);
        }

        public Database Database { get; }

        public Editor Editor { get; }

        public event EventHandler ViewChanged;

        public event EventHandler<CommandEventArgs> CommandEnded;

        public DocumentLock LockDocument() => new DocumentLock();

        /// <summary>Queues a command line for the host; this host echoes it to its console.</summary>
        public void SendStringToExecute(string command, bool activate, bool wrapUpInactiveDoc, bool echoCommand)
        {
            if (echoCommand)
                Console.WriteLine("Command: " + command.Trim('\u0003', '\n'));
        }

        internal void OnViewChanged() => ViewChanged?.Invoke(this, EventArgs.Empty);
    }

    public sealed class DocumentLock : IDisposable
    {
        public void Dispose()
        {
        }
    }
}

namespace Autodesk.AutoCAD.EditorInput
{
    using Autodesk.AutoCAD.ApplicationServices;

    public sealed class Editor
    {
        private readonly Document document;
        private ViewTableRecord view = new ViewTableRecord { CenterPoint = new Point2d(0, 0), Width = 1600, Height = 900 };

        internal Editor(Document document)
        {
            this.document = document;
        }

        public Matrix3d CurrentUserCoordinateSystem { get; set; } = Matrix3d.Identity;

        public ViewTableRecord GetCurrentView() =>
            new ViewTableRecord { CenterPoint = view.CenterPoint, Width = view.Width, Height = view.Height, ViewDirection = view.ViewDirection };

        public void SetCurrentView(ViewTableRecord value)
        {
            view = value;
            document.OnViewChanged();
        }

        /// <summary>Maps a point of the drawing window, in pixels from its top-left corner, to the drawing.</summary>
        public Point3d PointToWorld(System.Windows.Point pt, int viewportNumber)
        {
            var screen = (Point2d)Autodesk.AutoCAD.ApplicationServices.Core.Application.GetSystemVariable("SCREENSIZE");
            return new Point3d(
                view.CenterPoint.X - view.Width / 2 + pt.X * view.Width / screen.X,
                view.CenterPoint.Y + view.Height / 2 - pt.Y * view.Height / screen.Y,
                0);
        }
    }
}
