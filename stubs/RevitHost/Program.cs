// Stand-in host: does Revit's part for the add-in, no more. It opens the JSON model named on the
// command line with the stand-in API (stubs/RevitAPI), starts the add-in through App.OnStartup, and
// runs raised external events on this main thread (the "Revit thread") until Ctrl+C, then calls
// App.OnShutdown.
using System;
using System.IO;
using System.Threading;
using Autodesk.Revit.UI;
using RevitMcpAddin;

string model = args.Length > 0 ? Path.GetFullPath(args[0]) : null;
if (model == null || !File.Exists(model))
{
    Console.Error.WriteLine("Uso: dotnet run --project stubs/RevitHost -- <modelo.json>");
    return 1;
}

// El add-in compila contra System.Drawing.Common 8.0.0.0 (paquete de escritorio); aquí corre la 6.0.0 con libgdiplus.
System.Runtime.Loader.AssemblyLoadContext.Default.Resolving += (ctx, n) =>
    n.Name == "System.Drawing.Common" && n.Version?.Major > 6 ? ctx.LoadFromAssemblyName(new System.Reflection.AssemblyName(n.Name)) : null;

var uiApp = new UIApplication(new Autodesk.Revit.ApplicationServices.Application());
var uiCtrl = new UIControlledApplication(uiApp);
McpHttpServer.OnLog += Console.WriteLine;
var app = new App();
app.OnStartup(uiCtrl);
uiApp.OpenAndActivateDocument(model);
Console.WriteLine($"Modelo abierto: {uiApp.ActiveUIDocument.Document.Title}. Servidor en {McpHttpServer.ServerUrl} (Ctrl+C para salir).");

var stop = new ManualResetEventSlim();
Console.CancelKeyPress += (s, e) => { e.Cancel = true; stop.Set(); };
while (!stop.IsSet) ExternalEvent.RunPending(uiApp, 100);

app.OnShutdown(uiCtrl);
return 0;
