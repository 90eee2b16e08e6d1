using System;
using System.Linq;
using System.Reflection;
using Autodesk.AutoCAD.Runtime;
using Autodesk.Windows;
using DalneNix.AutoCAD.StreetSmart;
using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;

// Opens a drawing, loads the add-in, lets the ribbon come up, then runs each command named on the
// command line the way AutoCAD does: the static method that carries its [CommandMethod] name.
Application.DocumentManager.Add("acad.dwt");
var addIn = new AddIn();
addIn.Initialize();
Run("ribbon", () => ComponentManager.Ribbon = new RibbonControl());
Run("idle", Application.RaiseIdle);

foreach (string name in args)
{
    var command = typeof(AddInCommands).GetMethods(BindingFlags.Public | BindingFlags.Static)
        .FirstOrDefault(m => m.GetCustomAttributes<CommandMethodAttribute>().Any(a => a.GlobalName.Equals(name, StringComparison.OrdinalIgnoreCase)));
    if (command == null)
        Console.WriteLine($"{name}: unknown command");
    else if (command.GetParameters().Length > 0)
        Console.WriteLine($"{name}: takes arguments that only the ribbon passes");
    else
        Run(name, () => command.Invoke(null, null));
}

addIn.Terminate();

static void Run(string what, Action action)
{
    try
    {
        action();
        Console.WriteLine($"{what}: done");
    }
    catch (System.Exception ex)
    {
        var error = (ex as TargetInvocationException)?.InnerException ?? ex;
        Console.WriteLine($"{what}: {error.GetType().Name}: {error.Message}");
    }
}
