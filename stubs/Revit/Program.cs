// Stand-in of the host program (Revit 2020): reads an add-in manifest, starts the application class
// and runs the API thread until "quit" or the end of standard input. See README.md.
using System;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Xml.Linq;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.UI;

internal static class Program
{
    private static int Main(string[] args)
    {
        if (args.Length != 1) { Console.Error.WriteLine("usage: Revit.exe <add-in manifest .addin>"); return 2; }
        string manifest = Path.GetFullPath(args[0]);
        // Only the first AddIn entry of the manifest is loaded here, while Revit loads every AddIn
        // entry a manifest lists.
        var addin = XDocument.Load(manifest).Root.Element("AddIn");
        string dll = Path.Combine(Path.GetDirectoryName(manifest), addin.Element("Assembly").Value);
        var application = (IExternalApplication)Assembly.LoadFrom(dll).CreateInstance(addin.Element("FullClassName").Value);
        var app = new Application();
        var controlled = new UIControlledApplication(app);
        if (application.OnStartup(controlled) != Result.Succeeded) { Console.Error.WriteLine("OnStartup failed."); return 1; }
        Console.WriteLine("Revit 2020 stand-in: add-in started; type quit to stop.");
        var stop = new ManualResetEventSlim();
        new Thread(() => { string line; while ((line = Console.ReadLine()) != null && line.Trim() != "quit") { } stop.Set(); }) { IsBackground = true }.Start();
        var ui = new UIApplication(app);
        while (!stop.IsSet)
        {
            ExternalEvent raised;
            if (ExternalEvent.Queue.TryTake(out raised, 100)) raised.Run(ui);
        }
        application.OnShutdown(controlled);
        return 0;
    }
}
