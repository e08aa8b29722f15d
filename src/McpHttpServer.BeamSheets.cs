/*
 * Turns structural framing family types in the active Revit model into one 3D view and one sheet
 * each, and answers the HTTP request with a JSON summary. The handler reads optional settings from
 * the request body on the listener thread. It then queues a delegate on _requestHandler.TaskQueue
 * and raises _externalEvent so the model work runs inside Revit, and the two sides meet through a
 * TaskCompletionSource. Inside one transaction each type is filtered and gets a test beam
 * instance, a named view with stored settings and tags, and a sheet. The sheet's number and title
 * block fields come from the view's zone and the family name. GetLevelCode maps a level name to a
 * short code.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using Autodesk.Revit.DB.Mechanical;
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.DB.Plumbing;
using Autodesk.Revit.DB.Architecture;
using Autodesk.Revit.UI;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Newtonsoft.Json.Linq;
using System;
using System.IO;
using System.Net;
using System.Threading.Tasks;
using System.Linq;
using System.Diagnostics;
using System.Collections.Generic;
using System.IO.Compression;
using RevitMcpAddin.Compat;

namespace RevitMcpAddin
{
    using Autodesk.Revit.DB.ExtensibleStorage;
    using System.Windows.Media;
    using Color = System.Windows.Media.Color;
    using DBColor = Autodesk.Revit.DB.Color;
    using WinDrawing = System.Windows.Media; // Alias para WPF Drawing

    public partial class McpHttpServer
    {
        // Helper para generar códigos cortos de nivel (ej. S01, N01, B1)
        private string GetLevelCode(string lvlName)
        {
            // Null or empty names give GEN. The remaining tests run in order on a lowercased copy
            // and the first match wins, so any name containing "pb" anywhere, such as "Nivel PB2",
            // becomes PB before the nivel test is reached.
            if (string.IsNullOrEmpty(lvlName)) return "GEN";
            string n = lvlName.ToLower();
            if (n.Contains("sotano") || n.Contains("sótano"))
            {
                // All digits in the original name are joined and left-padded to two places but
                // never cut: "Sótano 1" gives S01, "Sotano 1-B2" gives S12, and a name with no
                // digits gives S01.
                string digits = new string(lvlName.Where(char.IsDigit).ToArray());
                return "S" + (digits.Length > 0 ? digits.PadLeft(2, '0') : "01");
            }
            if (n.Contains("planta baja") || n.Contains("pb")) return "PB";
            // Roof or azotea names give RG. Names matching no rule reach the last line, which
            // keeps up to four letters or digits of the original name in their original case, so
            // "Mezzanine" gives LMezz and "-" gives just L.
            if (n.Contains("roof") || n.Contains("azotea")) return "RG";
            if (n.Contains("nivel") || n.Contains("piso"))
            {
                // Same digit rule as basements: "Nivel 3" gives N03 and "Piso 105" gives N105.
                string digits = new string(lvlName.Where(char.IsDigit).ToArray());
                return "N" + (digits.Length > 0 ? digits.PadLeft(2, '0') : "01");
            }
            // fallback: first 4 letters/digits
            return "L" + new string(lvlName.Where(char.IsLetterOrDigit).Take(4).ToArray());
        }

        /// <summary>
        /// Create sheets for each structural beam/family with isometric views oriented per its local axes.
        /// Stores full metadata in extensible storage for downstream dimensioning.
        /// </summary>
        private async Task HandleCreateBeamSheets(HttpListenerRequest request, HttpListenerResponse response)
        {
            // Defaults apply when the body is absent, blank or leaves a field out. offsetMeters is
            // only copied into each view's stored settings, sheetNumberPrefix is used when a zone
            // has no letters, and null filters mean no filtering.
            string sheetNumberPrefix = "EST"; // default prefix
            double offsetMeters = 0.15; // default offsets between 150mm
            string levelFilter = null;
            string gridFilter = null;

            // The body is read to the end before any Revit work is queued, so a bad body gets a
            // 400 answer without touching the model.
            if (request.HasEntityBody)
            {
                using (var reader = new StreamReader(request.InputStream, request.ContentEncoding))
                {
                    var bodyString = await reader.ReadToEndAsync();
                    if (!string.IsNullOrWhiteSpace(bodyString))
                    {
                        try
                        {
                            // Malformed JSON or a value of the wrong type answers an error and
                            // nothing runs.
                            dynamic json = JsonConvert.DeserializeObject(bodyString);
                            if (json.sheetNumberPrefix != null)
                                sheetNumberPrefix = (string)json.sheetNumberPrefix;
                            if (json.offsetMeters != null)
                                offsetMeters = (double)json.offsetMeters;
                            if (json.levelFilter != null) levelFilter = (string)json.levelFilter;
                            if (json.gridFilter != null) gridFilter = (string)json.gridFilter;
                        }
                        catch (Exception ex) { response.StatusCode = 400; await WriteResponse(response, new { status = "error", message = ex.Message }); return; }
                    }
                }
            }

            // Carries the JSON text back from the Revit-side delegate. Every path through the
            // delegate sets either a result or an exception, so the await below resumes once the
            // delegate has run.
            var tcs = new TaskCompletionSource<string>();
            // Model calls are made only inside this delegate, which runs when Revit handles
            // _externalEvent. It is enqueued before Raise so the queue already holds it when the
            // event fires.
            _requestHandler.TaskQueue.Enqueue((UIApplication uiApp) =>
            {
                try
                {
                    Document doc = uiApp.ActiveUIDocument.Document;
                    // Collects family types in the structural framing category and keeps those
                    // whose family is curve-driven structural or whose category id equals the
                    // structural columns id. This list bounds how many sheets can be made.
                    var structuralFamilies = new FilteredElementCollector(doc)
                        .OfClass(typeof(FamilySymbol))
                        .OfCategory(BuiltInCategory.OST_StructuralFraming)
                        .Cast<FamilySymbol>()
                        // Filter structural families to beams/columns ONLY
                        .Where(fs => fs.Family?.FamilyPlacementType == FamilyPlacementType.CurveDrivenStructural || fs.Category?.Id?.Value == (long)BuiltInCategory.OST_StructuralColumns)
                        .ToList();
                    // With no matching types the request ends early with status NoFamilies, and no
                    // transaction is opened.
                    if (!structuralFamilies.Any())
                    {
                        tcs.SetResult(JsonConvert.SerializeObject(new { status = "NoFamilies", message = "No structural beam families found." }, Formatting.None));
                        return;
                    }

                    // Load tags
                    if (!new FilteredElementCollector(doc).OfClass(typeof(FamilySymbol)).Cast<FamilySymbol>().Any(s => s.Family?.Name?.Equals("RevitMCP_AreaTag", StringComparison.OrdinalIgnoreCase) == true))
                        family_manager.LoadFamily(doc, "RevitMCP_AreaTag");

                    // Looked up in the coordination category after the load attempt. When the
                    // family is absent or failed to load this stays null, and the origin tag
                    // further down is not placed.
                    FamilySymbol tagSymbol = new FilteredElementCollector(doc)
                        .OfClass(typeof(FamilySymbol))
                        .OfCategory(BuiltInCategory.OST_Coordination)
                        .ToElements()
                        .OfType<FamilySymbol>()
                        .FirstOrDefault(ts => ts.Family.Name.Equals("RevitMCP_AreaTag", StringComparison.OrdinalIgnoreCase));

                    // Title block
                    // Intentar cargar RES_ARQ_D_A1 primero
                    if (!new FilteredElementCollector(doc).OfClass(typeof(FamilySymbol)).Cast<FamilySymbol>().Any(s => 
                        (s.Family?.Name?.Equals("RES_ARQ_D_A1", StringComparison.OrdinalIgnoreCase) == true ||
                         s.Family?.Name?.Equals("RES_ARQ_D_A1.rfa", StringComparison.OrdinalIgnoreCase) == true) &&
                        s.Family.FamilyCategory?.Id?.Value == (long)BuiltInCategory.OST_TitleBlocks))
                    {
                        // The alternative title block family is loaded only when loading the first
                        // one returns false. Nothing is loaded when a RES_ARQ_D_A1 title block
                        // type already exists.
                        bool loaded = family_manager.LoadFamily(doc, "RES_ARQ_D_A1");
                        if (!loaded)
                        {
                            // Intentar con el nombre alternativo taller_mecánico_A1 como fallback
                            family_manager.LoadFamily(doc, "taller_mecánico_A1");
                        }
                    }

                    // Buscar primero RES_ARQ_D_A1, luego taller_mecánico_A1 como fallback
                    FamilySymbol titleSymbol = new FilteredElementCollector(doc)
                        .OfClass(typeof(FamilySymbol))
                        .OfCategory(BuiltInCategory.OST_TitleBlocks)
                        .ToElements()
                        .OfType<FamilySymbol>()
                        .FirstOrDefault(ts =>
                            ts.Family.Name.Equals("RES_ARQ_D_A1", StringComparison.OrdinalIgnoreCase) ||
                            ts.Family.Name.Equals("RES_ARQ_D_A1.rfa", StringComparison.OrdinalIgnoreCase)
                        ) ?? new FilteredElementCollector(doc)
                        .OfClass(typeof(FamilySymbol))
                        .OfCategory(BuiltInCategory.OST_TitleBlocks)
                        .ToElements()
                        .OfType<FamilySymbol>()
                        .FirstOrDefault(ts => ts.Family.Name.Equals("taller_mecánico_A1", StringComparison.OrdinalIgnoreCase));

                    // created counts views that pass the validity checks, even if their sheet
                    // fails later. skipped counts types dropped by a filter, a debug name, an
                    // existing view or an exception outside the view block. Types with no placed
                    // beam or a failed view are only logged, and only filter, debug and
                    // existing-view cases get a skippedList entry.
                    int created = 0; int skipped = 0; var skippedList = new List<string>();

                    // Cargar Tag generico UNA SOLA VEZ fuera del loop de vistas
                    if (!new FilteredElementCollector(doc).OfClass(typeof(FamilySymbol)).Cast<FamilySymbol>().Any(s => s.Family?.Name?.Equals("RevitMCP_AreaTag", StringComparison.OrdinalIgnoreCase) == true))
                        family_manager.LoadFamily(doc, "RevitMCP_AreaTag");
                    // Resolves the same family name in the same category as tagSymbol and is
                    // reused for every view. When it is null the midpoint tags are not placed.
                    FamilySymbol cachedAreaTag = new FilteredElementCollector(doc)
                        .OfClass(typeof(FamilySymbol))
                        .OfCategory(BuiltInCategory.OST_Coordination)
                        .ToElements()
                        .OfType<FamilySymbol>()
                        .FirstOrDefault(ts => ts.Family.Name.Equals("RevitMCP_AreaTag", StringComparison.OrdinalIgnoreCase));

                    // All beams, views, tags and sheets for every type are made in this single
                    // transaction and committed together at the end. Per-type errors are caught
                    // inside the loop, so one failing type does not stop the rest.
                    using (var tr = new Transaction(doc, "Create Beam Sheets"))
                    {
                        tr.Start();
                        foreach (var symbol in structuralFamilies)
                        {
                            // The level and grid filters are case-insensitive substring tests on
                            // the family name, not on a real level or grid. For example,
                            // levelFilter "N01" keeps ESTR_A16_N01_R01 and drops every family
                            // without N01 in its name.
                            try
                            {
                                // Filter by level from request
                                if (!string.IsNullOrEmpty(levelFilter) && !symbol.Family.Name.Contains(levelFilter, StringComparison.OrdinalIgnoreCase))
                                {
                                    skippedList.Add($"{symbol.Family.Name}_FilteredByLevel");
                                    skipped++; continue;
                                }
                                // Filter by grid from request
                                if (!string.IsNullOrEmpty(gridFilter) && !symbol.Family.Name.Contains(gridFilter, StringComparison.OrdinalIgnoreCase))
                                {
                                    skippedList.Add($"{symbol.Family.Name}_FilteredByGrid");
                                    skipped++; continue;
                                }

                                // baseName is used only for the debug test and the skip labels;
                                // the view itself is named by GetUniqueName below.
                                string famName = symbol.Family.Name;
                                string baseName = SanitizeName(famName) + "_1";
                                if (IsDebugSymbol(baseName, famName)) { skippedList.Add($"{baseName}_Debug"); skipped++; continue; }

                                // Skip views that already exist
                                var existingView = new FilteredElementCollector(doc)
                                    .OfClass(typeof(View3D))
                                    .Cast<View3D>()
                                    .FirstOrDefault(v => v.Name.Equals(famName, StringComparison.OrdinalIgnoreCase));
                                // A type counts as already done when any 3D view is named exactly
                                // like its family, ignoring case.
                                if (existingView != null) { skippedList.Add($"{baseName}_ExistingView"); skipped++; continue; }

                                // Place a dummy instance with curve/sloped/intersection methods
                                Element inst = null;
                                // Only framing types get a placed beam. Other types keep inst null
                                // and go straight to the view with no target id.
                                if (symbol.Category?.Id.Value == (long)BuiltInCategory.OST_StructuralFraming)
                                {
                                    // Coordinates are in Revit internal units (feet). The first
                                    // beam runs from the origin to (6, 0, 3), about 6.71 long and
                                    // rising 3.
                                    var p1 = new XYZ(0, 0, 0);
                                    var p2 = new XYZ(6, 0, 3);
                                    // atan2(1, 4) is about 0.245 rad, so slopeDeg is about 14.0;
                                    // it appears only in the log line.
                                    double slopeRad = Math.Atan2(1, 4);
                                    double slopeDeg = slopeRad * 180.0 / Math.PI;

                                    var line = Line.CreateBound(p1, p2);
                                    // Diagnostic context per symbol
                                    Element placedInst = null;
                                    Element inst2 = null;
                                    Element inst3 = null;
                                    // The level is resolved for elevation 0, the start point's Z,
                                    // and is shared by all three placement attempts.
                                    Level lvl = ResolveLevelForPlacement(doc, p1.Z);
                                    print_logs.LogInformation($"[DIAG] Sym='{symbol.Family.Name}' Type='{symbol.Name}' Cat='{symbol.Category?.Name}' Level='{lvl?.Name}'");
                                    try
                                    {
                                        placedInst = doc.Create.NewFamilyInstance(line, symbol, lvl, StructuralType.Beam);
                                        if (placedInst != null) { inst = placedInst; print_logs.LogInformation($"[INFO] Created beam instance for {symbol.Family.Name}"); }
                                    }
                                    catch (Exception exLine)
                                    {
                                        print_logs.LogInformation($"[DIAG] CreateLine failed Sym='{symbol.Family.Name}' Ex='{exLine.GetType().Name}: {exLine.Message}'");
                                        placedInst = null;
                                    }
                                    // Los intentos alternativos (slope, intersection) solo se ejecutan si FALLÓ el primer método
                                    // Esto evita crear múltiples instancias por familia
                                    if (placedInst == null)
                                    {
                                        // The fallbacks run only when the first attempt threw or
                                        // returned null. The second line ends at Z = 3·cos(0.245)
                                        // ≈ 2.91. The third, a longer line to (12, 0, 3), is tried
                                        // only when the second throws, not when it returns null.
                                        try
                                        {
                                            var tiltedLine = Line.CreateBound(p1, new XYZ(6, 0, 3 * Math.Cos(slopeRad)));
                                            inst2 = doc.Create.NewFamilyInstance(tiltedLine, symbol, lvl, StructuralType.Beam);
                                            if (inst2 != null) { inst = inst2; print_logs.LogInformation($"[INFO] Created inclined beam instance {symbol.Family.Name} slope {slopeDeg:F1}"); }
                                        }
                                        catch (Exception ex2)
                                        {
                                            print_logs.LogInformation($"[DIAG] InclinedBeam failed Sym='{symbol.Family.Name}' Ex='{ex2.GetType().Name}: {ex2.Message}'");
                                            inst2 = null;
                                            try
                                            {
                                                var distantLine = Line.CreateBound(new XYZ(0, 0, 0), new XYZ(12, 0, 3));
                                                inst3 = doc.Create.NewFamilyInstance(distantLine, symbol, lvl, StructuralType.Beam);
                                                if (inst3 != null) { inst = inst3; print_logs.LogInformation($"[INFO] Created intersected beam instance {symbol.Family.Name}"); }
                                            }
                                            catch (Exception ex3) { print_logs.LogInformation($"[DIAG] Intersected failed Sym='{symbol.Family.Name}' Ex='{ex3.GetType().Name}: {ex3.Message}'"); inst3 = null; }
                                        }
                                    }
                                    // Si NINGÚN método produjo instancia válida, la vista queda huérfana
                                    if (inst == null)
                                    {
                                        // A type with no placed instance gets no view or sheet and
                                        // is neither added to skippedList nor counted as skipped.
                                        print_logs.LogInformation($"[WARN] Skipping view for '{symbol.Family.Name}' — no instance could be placed.");
                                        // Omitir este símbolo por completo (no crear vista)
                                        continue;
                                    }
                                }

                                // Crear vista, hoja y viewport por cada instancia VÁLIDA y ÚNICA
                                // Una instancia = un símbolo + una vista (el símbolo puede usarse una sola vez)
                                try
                                {
                                    // Construir el nombre único usando el ElementId real de la instancia previa
                                    string uniqueName = GetUniqueName(doc, SanitizeName(famName), targetItemId: inst?.Id);

                                    // Vista iso estática con cameraPosition explícita
                                    View3D view3D = view_manager.CreateStaticAssemblyView(doc, uniqueName);
                                    // A null or invalid view ends this type with a log line only;
                                    // the beam already placed for it stays in the transaction.
                                    if (view3D == null)
                                    {
                                        print_logs.LogInformation($"[WARN] Skipping invalid view for '{famName}' — CreateStaticAssemblyView returned null.");
                                        continue;
                                    }
                                    // Asegurar que la vista sea válida antes de continuar
                                    if (!view3D.IsValidObject)
                                    {
                                        print_logs.LogInformation($"[WARN] Skipping invalid view for '{famName}' — IsValidObject false.");
                                        continue;
                                    }
                                    // Counted here, after both view checks and before the sheet is
                                    // made.
                                    created++;
                                    string zoneTag = string.Empty;

                                    // Store metadata wrt family/symbol orientation for placement (vista ya válida, no NotifyChange)
                                    var setting = new JObject
                                    {
                                        ["familyName"] = famName,
                                        ["symbolType"] = symbolmanager.SymbolTypeHelper.GetSymbolType(symbol.Family.Name),
                                        ["heightMeters"] = null,
                                        ["widthMeters"] = null,
                                        ["offsetMeters"] = offsetMeters,
                                        ["sheetNumberPrefix"] = sheetNumberPrefix,
                                        ["unitsMeters"] = true
                                    };
                                    // symbolType is derived from the family name. Height and width
                                    // are stored as null, and offsetMeters and sheetNumberPrefix
                                    // are the request's values.
                                    view_manager.UpdateBeamViewSetting(view3D, setting);

                                    // Sincronizar UniqueId tras aplicar campos registrados
                                    view_manager.SyncUniqueIdForView(doc, view3D);

                                    // The tag is placed at the model origin once per created view,
                                    // on whatever ResolveLevelForPoint returns. When that delegate
                                    // is null or returns something that is not a Level, the level
                                    // argument is null, and any failure is ignored.
                                    if (tagSymbol != null)
                                    {
                                        // Place tag near a decent point
                                        var p = new XYZ(0, 0, 0);
                                        try { doc.Create.NewFamilyInstance(p, tagSymbol, levelManager.ResolveLevelForPoint?.Invoke(doc, p) as Level, StructuralType.NonStructural); }
                                        catch { }
                                    }

                                    // Reusar cachedAreaTag en lugar de llamar a area.EnsureAreaTag
                                    var centerFamInst = view3D.GetAllElements()
                                        .OfType<FamilyInstance>()
                                        .FirstOrDefault(fi => (fi.Symbol?.Family?.Name ?? string.Empty).Contains("feo", StringComparison.OrdinalIgnoreCase)) // look for eFEO
                                        ?? view3D.GetAllElements().OfType<FamilyInstance>().FirstOrDefault();

                                    // The area tag can be placed twice per view. The first goes 2
                                    // feet above the location point or curve middle of the first
                                    // instance whose family name contains "feo", or of the first
                                    // instance if none does. The second goes 2 feet above the
                                    // curve middle of the first framing instance. Both instances
                                    // come from GetAllElements on the new view, and every failure
                                    // is swallowed.
                                    if (cachedAreaTag != null)
                                    {
                                        try
                                        {
                                            var allElems = view3D.GetAllElements();
                                            if (centerFamInst != null)
                                            {
                                                var center = (centerFamInst.Location as LocationPoint)?.Point
                                                             ?? (centerFamInst.Location as LocationCurve)?.Curve?.Evaluate(0.5, true);
                                                if (center != null)
                                                {
                                                    try
                                                    {
                                                        var tagPoint = center + new XYZ(0, 0, 2.0);
                                                        doc.Create.NewFamilyInstance(tagPoint, cachedAreaTag, levelManager.ResolveLevelForPoint?.Invoke(doc, tagPoint) as Level, StructuralType.NonStructural);
                                                    }
                                                    catch { }
                                                }
                                            }
                                            var firstBeam = allElems.OfType<FamilyInstance>()
                                                .FirstOrDefault(fi => fi.Category?.Id.Value == (long)BuiltInCategory.OST_StructuralFraming);
                                            if (firstBeam != null)
                                            {
                                                var center = (firstBeam.Location as LocationCurve)?.Curve?.Evaluate(0.5, true);
                                                if (center != null)
                                                {
                                                    try
                                                    {
                                                        var tagPoint = center + new XYZ(0, 0, 2.0);
                                                        doc.Create.NewFamilyInstance(tagPoint, cachedAreaTag, levelManager.ResolveLevelForPoint?.Invoke(doc, tagPoint) as Level, StructuralType.NonStructural);
                                                    }
                                                    catch { }
                                                }
                                            }
                                        }
                                        catch { }
                                    }

                                    // The zone is taken from the first of these three view
                                    // parameters that exists. Its string value, or empty when it
                                    // has none, drives the sheet number below.
                                    var zoneParam = view3D.LookupParameter("eFEO_Zone")
                                                     ?? view3D.LookupParameter("view_eFEO_Zone")
                                                     ?? view3D.LookupParameter("Zone");
                                    if (zoneParam != null) zoneTag = zoneParam.AsString() ?? string.Empty;

                                    // When the active view is 3D, the new view's forward direction
                                    // is used; otherwise (-1, 1, -1). The angle is shifted by 180
                                    // into [0, 360) and cut into 30-degree bins 0 to 11. For (-1,
                                    // 1, -1): atan2(1, -1) is 135, plus 180 gives 315, which is
                                    // bin 10.
                                    XYZ iso = (doc.ActiveView is View3D) ? view3D.GetOrientation().ForwardDirection : new XYZ(-1, 1, -1);
                                    double ang = (Math.Atan2(iso.Y, iso.X) * 180.0 / Math.PI + 180.0) % 360.0;
                                    long? isoBin = null;
                                    if (!double.IsNaN(ang)) isoBin = (long)Math.Floor(ang / 30.0);
                                    // The bin is written only when the view has an
                                    // eFEO_View_Angle_Bin parameter. NaN can come only from a NaN
                                    // direction.
                                    if (isoBin.HasValue) view3D.LookupParameter("eFEO_View_Angle_Bin")?.Set(isoBin.Value);

                                    ViewSheet sheet = null;
                                    // Without a title block type the sheet is created with
                                    // InvalidElementId, giving a sheet with no title block, and
                                    // viewport framing is skipped. ApplyTitleblockDefaults runs
                                    // either way.
                                    if (titleSymbol != null)
                                    {
                                        sheet = ViewSheet.Create(doc, titleSymbol.Id);
                                        view_manager.ApplyViewportFraming(view3D, sheet, titleSymbol);
                                    }
                                    else
                                    {
                                        sheet = ViewSheet.Create(doc, ElementId.InvalidElementId);
                                    }
                                    view_manager.ApplyTitleblockDefaults(doc, sheet);

                                    // The sheet number comes from the view's zone. Zone "ZA12"
                                    // gives acronym ZA, prefixNum ZA-12 and sheet number
                                    // ESTR-ZA-12. An empty zone gives ESTR-EST-XXX and a digits-only
                                    // zone "12" gives ESTR-EST-12, EST being sheetNumberPrefix.
                                    string acronym = new string((zoneTag ?? string.Empty).Where(char.IsLetter).ToArray());
                                    string prefixBase = string.IsNullOrWhiteSpace(acronym) ? sheetNumberPrefix : acronym;
                                    string prefixNum = string.IsNullOrWhiteSpace(zoneTag)
                                                        ? $"{prefixBase}-XXX"
                                                        : $"{prefixBase}-{new string(zoneTag.Where(char.IsDigit).ToArray())}";

                                    // The family name is split on underscore, hyphen and space, so
                                    // "ESTR_A16_N01_AR_R02" gives five tokens. nivel takes the
                                    // first token starting with Nivel or Level: "Nivel 3" yields
                                    // just "Nivel", while "Nivel3" yields "Nivel3".
                                    string[] tokens = (famName ?? string.Empty).Split(new[] { '_', '-', ' ' }, StringSplitOptions.RemoveEmptyEntries);
                                    string nivel = tokens.FirstOrDefault(t => t.StartsWith("Nivel", StringComparison.OrdinalIgnoreCase) || t.StartsWith("Level", StringComparison.OrdinalIgnoreCase));
                                    if (string.IsNullOrWhiteSpace(nivel)) nivel = "N/A";

                                    // tipoArmado is the first token equal to one of the four
                                    // continuity words, with or without the accent, ignoring case.
                                    string tipoArmado = tokens.FirstOrDefault(t =>
                                        t.Equals("Continuo", StringComparison.OrdinalIgnoreCase) ||
                                        t.Equals("Contínuo", StringComparison.OrdinalIgnoreCase) ||
                                        t.Equals("Discontinuo", StringComparison.OrdinalIgnoreCase) ||
                                        t.Equals("Discontínuo", StringComparison.OrdinalIgnoreCase));
                                    if (string.IsNullOrWhiteSpace(tipoArmado)) tipoArmado = "N/A";

                                    // Parse family name convention for revision/clave fields
                                    // Format: ESTR_A16_N01_Contínuo_R01_AR01 -> Disc_Rev=R01, Clave_Pl=AR01
                                    string parsedRev = "R01";
                                    string parsedClave = "N/A";
                                    // Only names with five or more tokens are scanned, and later
                                    // matches overwrite earlier ones. A clave is a two-character
                                    // token of uppercase letters, and a revision is a token of R
                                    // followed by two digits. "ESTR_A16_N01_AR_R02" gives clave AR
                                    // and revision R02, while a four-token name keeps R01 and N/A.
                                    if (tokens.Length >= 5)
                                    {
                                        // Tokens tipo AR/CM/AE + opcional número suelto o "Rev"+número
                                        foreach (var t in tokens)
                                        {
                                            if (t.Length == 2 && char.IsLetter(t[0]) && char.IsUpper(t[0]) && char.IsUpper(t[1]))
                                            { parsedClave = t; continue; }
                                            if (t.StartsWith("R") && t.Length >= 3 && char.IsDigit(t[1]) && char.IsDigit(t[2]))
                                                parsedRev = t;
                                        }
                                    }

                                    // Sheet nomenclature per IMCA: ESTR-PREFIX pipeline
                                    string sheetNumber = $"ESTR-{prefixNum}";

                                    // Null only when sheet is null.
                                    var sheetUniqueId = sheet?.UniqueId;
                                    // Looks up an IDocument property and its SaveChanges method by
                                    // reflection and calls it with no arguments. When either is
                                    // missing on this Document, the step does nothing.
                                    var iDoc = doc.GetType().GetProperty("IDocument")?.GetValue(doc);
                                    iDoc?.GetType().GetMethod("SaveChanges")?.Invoke(iDoc, Array.Empty<object>());
                                    if (sheet != null)
                                    {
                                        try
                                        {
                                            // The title block gets the author name and date from
                                            // Jobs.UserEnv, the fixed category ESTR and discipline
                                            // EJECUTIVO, the derived sheet number, "nivel
                                            // tipoArmado" as description, and the parsed revision
                                            // and clave. A failure here is logged, and the view
                                            // still counts as created.
                                            var descripcion = $"{nivel} {tipoArmado}";
                                            ApplyTitleblockFields(sheet, new TitleblockFieldSet
                                            {
                                                DibujarPorLetra = Jobs.UserEnv.FullName(),
                                                Categoria = "ESTR",
                                                Disc = "EJECUTIVO",
                                                SheetNumber = sheetNumber,
                                                FechaEmision = Jobs.UserEnv.Today(),
                                                Descripcion = descripcion,
                                                // explicit revision/clave injection
                                                DiscRev = parsedRev,
                                                ClavePl = parsedClave,
                                                Ubicacion = "N/A" // se rellenará en pipeline vista y tag
                                            });
                                        }
                                        catch (Exception exTb) { print_logs.LogInformation($"[WARN] Titleblock params error Sym='{symbol.Family.Name}' View='{view3D.Name}' Ex='{exTb.GetType().Name}: {exTb.Message}'"); }
                                    }

                                    // The csv summary is logged as a REPORT line, and IsometricBin
                                    // is empty when no bin was computed. sheet is set by this
                                    // point because both branches above create one.
                                    var report = new
                                    {
                                        csv = $"Symbol={symbol.Family.Name},ViewId={view3D.Id.Value},View={view3D.Name},Sheet={sheet.Name},Zone={zoneTag},IsometricBin={isoBin}",
                                        json = JsonConvert.SerializeObject(new
                                        {
                                            symbolId = symbol.Id.Value,
                                            symbolFamily = symbol.Family.Name,
                                            symbolType = symbol.Name,
                                            symbolCategory = symbol.Category?.Name,
                                            viewId = view3D.Id.Value,
                                            viewUniqueId = view3D.UniqueId,
                                            viewName = view3D.Name,
                                            sheetId = sheet.Id.Value,
                                            sheetUniqueId = sheetUniqueId,
                                            sheetName = sheet.Name,
                                            zone = zoneTag,
                                            isometricBin = isoBin
                                        })
                                    };

                                    print_logs.LogInformation($"[REPORT] {report.csv}");
                                }
                                catch (Exception ex)
                                {
                                    // Any exception while building the view, tags or sheet is
                                    // logged with its stack trace, and the loop moves to the next
                                    // type without counting this one as skipped. Changes made
                                    // before the throw remain in the transaction.
                                    print_logs.LogInformation($"[ERR] View/Sheet failed Sym='{symbol.Family.Name}' Type='{symbol.Name}' Ex='{ex.GetType().Name}: {ex.Message}' Stack='{ex.StackTrace}'");
                                    continue;
                                }
                            }
                            catch
                            {
                                // Exceptions outside the view block, such as in level resolution,
                                // the debug test or the existing-view search, are counted as
                                // skipped with no list entry or log line.
                                skipped++;
                            }
                        }
                        // Commit runs once after the loop. An exception thrown before it leaves
                        // the transaction uncommitted and reaches the caller through SetException.
                        tr.Commit();
                    }

                    // Records the number of created views in the Revit journal.
                    uiApp.Application.WriteJournalComment($"CreateBeamSheets: {created} sheets", true);

                    // processed repeats created, and the timestamp is UTC in round-trip ISO 8601
                    // form.
                    var resp = JsonConvert.SerializeObject(new
                    {
                        status = "SUCCESS",
                        message = $"{created} elements processed. Manager: SUCCESS, Families: {structuralFamilies.Count} collected",
                        processed = created,
                        skipped = skipped,
                        skippedElements = skippedList,
                        timestamp = DateTime.UtcNow.ToUniversalTime().ToString("o")
                    }, Formatting.Indented);
                    tcs.SetResult(resp);
                }
                catch (Exception ex)
                {
                    // Hands the exception to the HTTP side, where await tcs.Task rethrows it in
                    // this method, so no response is written here.
                    tcs.SetException(ex);
                }
            });
            // Asks Revit to run the queued delegate; the await below waits until the delegate
            // completes tcs.
            _externalEvent.Raise();
            var result = await tcs.Task;
            // The JSON text is written as it is: the success body is indented and the NoFamilies
            // body is compact.
            await WriteResponseRaw(response, result);
        }
    }
}
