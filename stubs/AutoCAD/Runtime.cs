// Stand-in for the AutoCAD host: the runtime types a plug-in declares itself with.
using System;

namespace Autodesk.AutoCAD.Runtime
{
    /// <summary>The host calls Initialize when it loads a plug-in and Terminate when it unloads it.</summary>
    public interface IExtensionApplication
    {
        void Initialize();
        void Terminate();
    }

    /// <summary>Marks a static method as the command of the given name.</summary>
    [AttributeUsage(AttributeTargets.Method, AllowMultiple = true)]
    public sealed class CommandMethodAttribute : Attribute
    {
        public CommandMethodAttribute(string globalName)
        {
            GlobalName = globalName;
        }

        public string GlobalName { get; }
    }

    /// <summary>An error the host reports.</summary>
    public class Exception : System.Exception
    {
        public Exception(string message) : base(message)
        {
        }
    }
}

namespace Autodesk.AutoCAD.Windows
{
    /// <summary>A dockable palette window of the host; the plug-in imports its namespace only.</summary>
    public class PaletteSet
    {
    }
}
