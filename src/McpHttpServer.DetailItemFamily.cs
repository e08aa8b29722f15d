/*
 * Builds a detail-item family file in Revit from an HTTP request and loads it into the open
 * project. The HTTP handler reads a JSON body and queues a delegate on the shared request handler.
 * It then raises the external event and waits until the delegate, running on Revit's API thread,
 * supplies a JSON string. The synchronous method opens a family document from the first
 * detail-item template it finds. In one transaction it adds length and text parameters, three
 * preset types and fixed 2D lines, then saves and closes the file. Finally it loads the file into
 * the active project, places one instance when the active view allows it, and reports the ids as
 * JSON.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Newtonsoft.Json;

namespace RevitMcpAddin
{
    public partial class McpHttpServer
    {
        /// <summary>
        /// The payload is parsed before the work is queued, so a body that is not JSON throws here,
        /// on the listener side, before Revit is involved.
        /// </summary>
        private async Task HandleCreateDetailItemFamily(HttpListenerRequest request, HttpListenerResponse response)
        {
            using var reader = new StreamReader(request.InputStream);
            var body = await reader.ReadToEndAsync();
            dynamic payload = JsonConvert.DeserializeObject(body);

            // The completion source links the listener thread to Revit's thread: the queued
            // delegate completes it, and the await below resumes only after that.
            var tcs = new TaskCompletionSource<string>();
            _requestHandler.TaskQueue.Enqueue(uiapp =>
            {
                // Both branches call SetResult, so once the delegate runs, the await always ends
                // with a JSON string, either the result or an error object.
                try
                {
                    // Ejecutar lógica sincrónicamente en el hilo principal de Revit
                    string result = ExecuteCreateDetailItemFamilySync(uiapp, payload);
                    tcs.SetResult(result);
                }
                catch (Exception ex)
                {
                    tcs.SetResult(JsonConvert.SerializeObject(new { status = "error", message = ex.Message }));
                }
            });

            // Raising the event lets Revit run the queued delegate in an API context, because
            // Revit API calls are not valid from the listener thread.
            _externalEvent.Raise();
            string resultJson = await tcs.Task;
            await WriteResponseRaw(response, resultJson);
        }

        /// <summary>
        /// Returns a JSON string with a status field. Exceptions thrown before the try block, such
        /// as from Directory.CreateDirectory or NewFamilyDocument, are not caught here; the queued
        /// wrapper turns them into an error response.
        /// </summary>
        public static string ExecuteCreateDetailItemFamilySync(UIApplication uiapp, dynamic payload)
        {
            // ActiveUIDocument is null when no project is open, so the null-conditional operator
            // makes that case return an error instead of throwing.
            Document doc = uiapp.ActiveUIDocument?.Document;
            if (doc == null)
            {
                return JsonConvert.SerializeObject(new { status = "error", message = "No hay un documento activo abierto en Revit." });
            }

            // Extraer parámetros del payload
            string familyName = (string)(payload?.familyName) ?? "CON_DET_REGISTRO_REJILLA_IRVING";
            // Missing payload keys, or a null payload from an empty body, fall back to fixed
            // defaults through the null-conditional access.
            string outputDir = (string)(payload?.outputDir) ?? @"w:\Recursos Proyectos\10. Antigravity\MCP - Proyecto\Familias 2D";

            if (!Directory.Exists(outputDir))
            {
                // CreateDirectory also creates any missing parent folders on the path.
                Directory.CreateDirectory(outputDir);
            }

            // The family name becomes the file name, so a later request with the same name targets
            // the same file.
            string outputFilePath = Path.Combine(outputDir, $"{familyName}.rfa");

            // Buscar plantilla .rft nativa de Componente de Detalle (Métrico)
            string[] rftCandidates = new string[]
            {
                @"C:\ProgramData\Autodesk\RVT 2026\Family Templates\Spanish\Elemento de detalle métrico.rft",
                @"C:\ProgramData\Autodesk\RVT 2026\Family Templates\English\Metric Detail Item.rft",
                @"C:\ProgramData\Autodesk\RVT 2025\Family Templates\Spanish\Elemento de detalle métrico.rft",
                @"C:\ProgramData\Autodesk\RVT 2025\Family Templates\English\Metric Detail Item.rft"
            };

            // Candidates are tried in listed order, so a newer release beats an older one and,
            // within a release, the Spanish template beats the English one.
            string templateFile = rftCandidates.FirstOrDefault(File.Exists);
            if (string.IsNullOrEmpty(templateFile))
            {
                return JsonConvert.SerializeObject(new { status = "error", message = "No se encontró la plantilla de Componente de Detalle Métrico (.rft)." });
            }

            // 1. Crear documento de familia en blanco usando la plantilla
            Document famDoc = uiapp.Application.NewFamilyDocument(templateFile);
            if (famDoc == null)
            {
                return JsonConvert.SerializeObject(new { status = "error", message = "No se pudo inicializar el documento de familia desde la plantilla." });
            }

            try
            {
                // Revit stores lengths internally in feet, and this is 1 / 0.3048. Example: 0.60 m
                // × 3.2808 ≈ 1.9685 ft.
                double mToFeet = 3.28083989501312335958005249344;

                // 2. Configurar Tipos y Parámetros dentro de la familia
                using (Transaction t = new Transaction(famDoc, "Crear Componente de Detalle"))
                {
                    // The family document needs its own transaction; nothing in the project
                    // document changes until the later load step.
                    t.Start();
                    FamilyManager fm = famDoc.FamilyManager;

                    // Parámetros de Instancia/Tipo
                    FamilyParameter pW = null, pH = null, pTw = null, pTs = null, pKeynote = null, pDesc = null;
                    try
                    {
                        // The final false makes each parameter a type parameter, so every preset
                        // type below keeps its own values. If AddParameter throws, the variable
                        // stays null and the loop skips that value.
                        pW = fm.AddParameter("Ancho_Interior", GroupTypeId.Geometry, SpecTypeId.Length, false);
                    }
                    catch { }
                    try
                    {
                        pH = fm.AddParameter("Alto_Interior", GroupTypeId.Geometry, SpecTypeId.Length, false);
                    }
                    catch { }
                    try
                    {
                        pTw = fm.AddParameter("Espesor_Muro", GroupTypeId.Geometry, SpecTypeId.Length, false);
                    }
                    catch { }
                    try
                    {
                        pTs = fm.AddParameter("Espesor_Losa", GroupTypeId.Geometry, SpecTypeId.Length, false);
                    }
                    catch { }
                    try
                    {
                        pKeynote = fm.AddParameter("Clave_Keynote", GroupTypeId.IdentityData, SpecTypeId.String.Text, false);
                    }
                    catch { }
                    try
                    {
                        pDesc = fm.AddParameter("Descripcion_Partida", GroupTypeId.IdentityData, SpecTypeId.String.Text, false);
                    }
                    catch { }

                    // Tipos preconfigurados normativos
                    var typeDefs = new[]
                    {
                        new { Name = "REG-60x60 Rejilla Irving", W = 0.60, H = 0.65, Tw = 0.10, Ts = 0.10, Keynote = "33 40 00.01", Desc = "Registro pluvial/sanitario 60x60 cm con tapa de rejilla tipo Irving electroforjada" },
                        new { Name = "REG-80x80 Rejilla Irving", W = 0.80, H = 0.80, Tw = 0.12, Ts = 0.12, Keynote = "33 40 00.02", Desc = "Registro pluvial/sanitario 80x80 cm con tapa de rejilla tipo Irving electroforjada" },
                        new { Name = "REG-100x100 Rejilla Irving", W = 1.00, H = 1.00, Tw = 0.15, Ts = 0.15, Keynote = "33 40 00.03", Desc = "Registro pluvial/sanitario 100x100 cm con tapa de rejilla tipo Irving electroforjada" }
                    };

                    foreach (var def in typeDefs)
                    {
                        // NewType makes the new type current, and FamilyManager.Set writes to the
                        // current type. The Set calls therefore have to follow their NewType
                        // inside each pass.
                        fm.NewType(def.Name);
                        // Lengths are converted to feet. For the 80x80 type, W = 0.80 × 3.2808 ≈
                        // 2.6247 ft.
                        if (pW != null) fm.Set(pW, def.W * mToFeet);
                        if (pH != null) fm.Set(pH, def.H * mToFeet);
                        if (pTw != null) fm.Set(pTw, def.Tw * mToFeet);
                        if (pTs != null) fm.Set(pTs, def.Ts * mToFeet);
                        if (pKeynote != null) fm.Set(pKeynote, def.Keynote);
                        if (pDesc != null) fm.Set(pDesc, def.Desc);
                    }

                    // Asignar Keynote específica a nivel de Familia (Keynote propietario)
                    try
                    {
                        // This sets a keynote on the family itself, separate from the per-type
                        // text parameter. It is only set when the parameter exists and is
                        // writable, and any failure is ignored.
                        Autodesk.Revit.DB.Parameter keynoteParam = famDoc.OwnerFamily.get_Parameter(BuiltInParameter.KEYNOTE_PARAM);
                        if (keynoteParam != null && !keynoteParam.IsReadOnly)
                        {
                            keynoteParam.Set("33 40 00");
                        }
                    }
                    catch { }

                    // 3. Crear geometría de detalle (Símbolos gráficos en metros)
                    View activeView = new FilteredElementCollector(famDoc)
                        .OfClass(typeof(View))
                        .Cast<View>()
                        .FirstOrDefault(v => !v.IsTemplate && v.ViewType != ViewType.ThreeD);

                    // This uses the first non-template, non-3D view of the family document. If
                    // there is none, no lines are drawn, but the parameters and types are still
                    // committed and saved.
                    if (activeView != null)
                    {
                        // All coordinates below are in metres and are multiplied by this factor.
                        // The lines are fixed and not tied to the parameters, so every type shows
                        // the same drawing.
                        double sc = mToFeet;

                        // Dibujar perímetro exterior (Cajón perimetral 80x80 cm aprox por defecto)
                        famDoc.FamilyCreate.NewDetailCurve(activeView, Line.CreateBound(new XYZ(-0.40*sc, -0.10*sc, 0), new XYZ(0.40*sc, -0.10*sc, 0)));
                        // With the bottom edge above at y = -0.10, these sides close the outer
                        // outline at x = ±0.40 up to y = 0.55. The lines that follow add flanges
                        // out to x = ±0.65, rising to y = 0.65.
                        famDoc.FamilyCreate.NewDetailCurve(activeView, Line.CreateBound(new XYZ(-0.40*sc, -0.10*sc, 0), new XYZ(-0.40*sc, 0.55*sc, 0)));
                        famDoc.FamilyCreate.NewDetailCurve(activeView, Line.CreateBound(new XYZ(0.40*sc, -0.10*sc, 0), new XYZ(0.40*sc, 0.55*sc, 0)));
                        famDoc.FamilyCreate.NewDetailCurve(activeView, Line.CreateBound(new XYZ(-0.40*sc, 0.55*sc, 0), new XYZ(-0.65*sc, 0.55*sc, 0)));
                        famDoc.FamilyCreate.NewDetailCurve(activeView, Line.CreateBound(new XYZ(-0.65*sc, 0.55*sc, 0), new XYZ(-0.65*sc, 0.65*sc, 0)));
                        famDoc.FamilyCreate.NewDetailCurve(activeView, Line.CreateBound(new XYZ(-0.65*sc, 0.65*sc, 0), new XYZ(-0.35*sc, 0.65*sc, 0)));
                        famDoc.FamilyCreate.NewDetailCurve(activeView, Line.CreateBound(new XYZ(0.40*sc, 0.55*sc, 0), new XYZ(0.65*sc, 0.55*sc, 0)));
                        famDoc.FamilyCreate.NewDetailCurve(activeView, Line.CreateBound(new XYZ(0.65*sc, 0.55*sc, 0), new XYZ(0.65*sc, 0.65*sc, 0)));
                        famDoc.FamilyCreate.NewDetailCurve(activeView, Line.CreateBound(new XYZ(0.65*sc, 0.65*sc, 0), new XYZ(0.35*sc, 0.65*sc, 0)));

                        // Pestañas / Cuernos superiores (y=0.65 a y=0.615, x=±0.35 a x=±0.30)
                        famDoc.FamilyCreate.NewDetailCurve(activeView, Line.CreateBound(new XYZ(-0.35*sc, 0.65*sc, 0), new XYZ(-0.35*sc, 0.615*sc, 0)));
                        famDoc.FamilyCreate.NewDetailCurve(activeView, Line.CreateBound(new XYZ(-0.35*sc, 0.615*sc, 0), new XYZ(-0.30*sc, 0.615*sc, 0)));
                        // The inner face runs at x = -0.30 from y = 0.615 down to 0. With the
                        // outer side at -0.40, it draws a 0.10 m wall band.
                        famDoc.FamilyCreate.NewDetailCurve(activeView, Line.CreateBound(new XYZ(-0.30*sc, 0.615*sc, 0), new XYZ(-0.30*sc, 0.00*sc, 0)));

                        famDoc.FamilyCreate.NewDetailCurve(activeView, Line.CreateBound(new XYZ(0.35*sc, 0.65*sc, 0), new XYZ(0.35*sc, 0.615*sc, 0)));
                        famDoc.FamilyCreate.NewDetailCurve(activeView, Line.CreateBound(new XYZ(0.35*sc, 0.615*sc, 0), new XYZ(0.30*sc, 0.615*sc, 0)));
                        // This mirrors the left inner step, so the inner opening spans x = ±0.30.
                        famDoc.FamilyCreate.NewDetailCurve(activeView, Line.CreateBound(new XYZ(0.30*sc, 0.615*sc, 0), new XYZ(0.30*sc, 0.00*sc, 0)));

                        // Base de la caja (y=0.00)
                        famDoc.FamilyCreate.NewDetailCurve(activeView, Line.CreateBound(new XYZ(-0.30*sc, 0.00*sc, 0), new XYZ(0.30*sc, 0.00*sc, 0)));

                        // Cerco metálico superior de la rejilla (y=0.648 a y=0.622, x=±0.30)
                        famDoc.FamilyCreate.NewDetailCurve(activeView, Line.CreateBound(new XYZ(-0.30*sc, 0.648*sc, 0), new XYZ(0.30*sc, 0.648*sc, 0)));
                        // This second line closes a 0.026 m band between y = 0.648 and 0.622
                        // across the opening.
                        famDoc.FamilyCreate.NewDetailCurve(activeView, Line.CreateBound(new XYZ(-0.30*sc, 0.622*sc, 0), new XYZ(0.30*sc, 0.622*sc, 0)));
                        // These two lines form a V from x = ±0.28 at y = 0.622 down to (0, 0.58).
                        famDoc.FamilyCreate.NewDetailCurve(activeView, Line.CreateBound(new XYZ(-0.28*sc, 0.622*sc, 0), new XYZ(0.00*sc, 0.58*sc, 0)));
                        famDoc.FamilyCreate.NewDetailCurve(activeView, Line.CreateBound(new XYZ(0.00*sc, 0.58*sc, 0), new XYZ(0.28*sc, 0.622*sc, 0)));
                        // These lines span x = ±0.55, wider than the ±0.40 outer outline.
                        famDoc.FamilyCreate.NewDetailCurve(activeView, Line.CreateBound(new XYZ(-0.55*sc, 0.21*sc, 0), new XYZ(0.55*sc, 0.21*sc, 0)));
                        famDoc.FamilyCreate.NewDetailCurve(activeView, Line.CreateBound(new XYZ(-0.55*sc, 0.19*sc, 0), new XYZ(0.55*sc, 0.19*sc, 0)));

                        // Cerco metálico inferior de la rejilla (y=0.04 a y=0.02, x=±0.55)
                        famDoc.FamilyCreate.NewDetailCurve(activeView, Line.CreateBound(new XYZ(-0.55*sc, 0.04*sc, 0), new XYZ(0.55*sc, 0.04*sc, 0)));
                        famDoc.FamilyCreate.NewDetailCurve(activeView, Line.CreateBound(new XYZ(-0.55*sc, 0.02*sc, 0), new XYZ(0.55*sc, 0.02*sc, 0)));
                    }

                    // Committing before SaveAs means the saved file holds the parameters, types
                    // and curves.
                    t.Commit();
                }

                // 4. Guardar archivo .rfa en el disco
                SaveAsOptions saveOptions = new SaveAsOptions { OverwriteExistingFile = true };
                // With overwrite enabled, rerunning with the same family name replaces the file
                // instead of failing.
                famDoc.SaveAs(outputFilePath, saveOptions);
                // Closing without saving is enough here, since SaveAs already wrote the file. From
                // here on famDoc is closed.
                famDoc.Close(false);

                // 5. Cargar la familia de regreso al proyecto principal y activar/insertar la instancia!
                Family loadedFamily = null;
                // LoadFamily changes the project, so it needs its own transaction on the project
                // document.
                using (Transaction transLoad = new Transaction(doc, "Cargar Familia Componente de Detalle"))
                {
                    transLoad.Start();
                    // loadedFamily can stay null. In that case placement is skipped and familyId
                    // is returned empty.
                    doc.LoadFamily(outputFilePath, new FamilyLoadOptionHandler(), out loadedFamily);
                    transLoad.Commit();
                }

                // 6. Insertar automáticamente una instancia de prueba en la vista activa!
                string instanceIdStr = "";
                if (loadedFamily != null)
                {
                    using (Transaction transPlace = new Transaction(doc, "Insertar Componente de Detalle"))
                    {
                        transPlace.Start();
                        // This takes whichever id the symbol set yields first, so no particular
                        // preset type is chosen. FirstOrDefault gives null for an empty set, which
                        // the next check handles.
                        var firstSymbolId = loadedFamily.GetFamilySymbolIds().FirstOrDefault();
                        if (firstSymbolId != null && firstSymbolId != ElementId.InvalidElementId)
                        {
                            if (doc.GetElement(firstSymbolId) is FamilySymbol firstSymbol)
                            {
                                if (!firstSymbol.IsActive)
                                {
                                    // An inactive symbol must be activated before an instance of
                                    // it can be created.
                                    firstSymbol.Activate();
                                }

                                // Posición de inserción (Origen de la vista o punto cero)
                                if (doc.ActiveView is View av)
                                {
                                    // An instance is placed only in these view kinds; in any other
                                    // view, such as a plan, instancePlacedId stays empty.
                                    if (av.ViewType == ViewType.DraftingView ||
                                        av.ViewType == ViewType.Legend ||
                                        av.ViewType == ViewType.Section ||
                                        av.ViewType == ViewType.Detail)
                                    {
                                        // The instance is placed at the model origin in the active
                                        // view.
                                        FamilyInstance instance = doc.Create.NewFamilyInstance(XYZ.Zero, firstSymbol, av);
                                        instanceIdStr = instance.Id.ToString();
                                    }
                                }
                            }
                        }
                        // The commit runs even when nothing was placed, which leaves an empty
                        // transaction.
                        transPlace.Commit();
                    }
                }

                // typesCreated is a fixed 3, matching the three entries in typeDefs.
                return JsonConvert.SerializeObject(new
                {
                    status = "success",
                    message = $"Familia de Componente de Detalle '{familyName}.rfa' generada y cargada exitosamente en el proyecto.",
                    rfaPath = outputFilePath,
                    familyId = loadedFamily?.Id.ToString() ?? "",
                    instancePlacedId = instanceIdStr,
                    typesCreated = 3
                });
            }
            catch (Exception ex)
            {
                // The close is wrapped in try because famDoc may already be closed by an earlier
                // step when a later step throws.
                try { famDoc?.Close(false); } catch { }
                return JsonConvert.SerializeObject(new { status = "error", message = ex.Message });
            }
        }
    }
}
