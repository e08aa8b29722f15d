// Stand-in for Revit's API (ViewSchedule and its definition: fields, filters, sorting), written from the add-in's callers.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public class TableView : View { }
    public class ViewSchedule : TableView
    {
        internal ScheduleDefinition Def;
        public ScheduleDefinition Definition { get { Def.Owner = this; return Def; } }
        /// <summary>
        /// Both flags here are always false, whatever the schedule is. In Revit,
        /// IsTitleblockRevisionSchedule is true for a revision schedule placed in a title block.
        /// </summary>
        public bool IsTitleblockRevisionSchedule => false;
        public bool IsInternalKeynoteSchedule => false;
        public static ViewSchedule CreateSchedule(Document doc, ElementId categoryId) => Make(doc, categoryId, false);
        public static ViewSchedule CreateMaterialTakeoff(Document doc, ElementId categoryId) => Make(doc, categoryId, true);
        static ViewSchedule Make(Document doc, ElementId categoryId, bool takeoff)
        {
            var cat = categoryId == ElementId.InvalidElementId ? null : doc.Settings.Categories.Find(categoryId);
            if (categoryId != ElementId.InvalidElementId && cat == null) throw new Autodesk.Revit.Exceptions.ArgumentException("categoryId is not a valid category.");
            var v = new ViewSchedule { TypeV = ViewType.Schedule, Def = new ScheduleDefinition { CategoryIdV = categoryId, Takeoff = takeoff } };
            var baseName = (takeoff ? (doc.Spanish ? "Tabla de cuantificación de materiales de " : "Material Takeoff ") : (doc.Spanish ? "Tabla de planificación de " : "Schedule ")) + (cat?.Name ?? (doc.Spanish ? "varias categorías" : "Multi-Category"));
            v.NameV = doc.UniqueName(baseName, n => doc.Elements.Any(e => e is ViewSchedule && e.NameV == n), 0);
            return doc.AddElement(v);
        }
        internal override bool Shows(Element e) => false;
    }

    public enum ScheduleFieldType { Instance = 0, ElementType = 1, Count = 2, ViewBased = 3, Formula = 4, Percentage = 5, Room = 6, FromRoom = 7, ToRoom = 8, ProjectInfo = 9, Material = 10, MaterialQuantity = 11, RevitLinkInstance = 12, RevitLinkType = 13, StructuralMaterial = 14, Space = 15, Analytical = 16 }
    public class ScheduleFieldId : IEquatable<ScheduleFieldId>
    {
        public ScheduleFieldId(int id) { IntegerValue = id; }
        public int IntegerValue { get; }
        public static ScheduleFieldId InvalidScheduleFieldId { get; } = new ScheduleFieldId(-1);
        public bool Equals(ScheduleFieldId o) => !(o is null) && o.IntegerValue == IntegerValue;
        public override bool Equals(object o) => Equals(o as ScheduleFieldId);
        public override int GetHashCode() => IntegerValue;
        public override string ToString() => IntegerValue.ToString();
        public static bool operator ==(ScheduleFieldId a, ScheduleFieldId b) => a is null ? b is null : a.Equals(b);
        public static bool operator !=(ScheduleFieldId a, ScheduleFieldId b) => !(a == b);
    }
    public class SchedulableField
    {
        public SchedulableField() { }
        public SchedulableField(ScheduleFieldType t, ElementId parameterId) { FieldType = t; ParameterId = parameterId; }
        public ScheduleFieldType FieldType { get; internal set; } = ScheduleFieldType.Instance;
        public ElementId ParameterId { get; internal set; } = ElementId.InvalidElementId;
        public string GetName(Document doc) => ScheduleDefinition.FieldName(doc, ParameterId, FieldType);
        public override bool Equals(object o) => o is SchedulableField f && f.FieldType == FieldType && f.ParameterId == ParameterId;
        public override int GetHashCode() => ParameterId.GetHashCode() ^ (int)FieldType;
    }
    public class ScheduleField
    {
        internal ScheduleDefinition Def; internal SchedulableField Src; internal string Heading; internal bool HiddenV; internal ScheduleFieldDisplayType DisplayV;
        public ScheduleFieldId FieldId { get; internal set; }
        public ElementId ParameterId => Src.ParameterId;
        public ScheduleFieldType FieldType => Src.FieldType;
        public int FieldIndex => Def.Fields.IndexOf(this);
        public string GetName() => Src.GetName(Def.Owner?.Doc);
        public string ColumnHeading { get => Heading ?? GetName(); set { Def.Touch(); Heading = value; } }
        public bool IsHidden { get => HiddenV; set { Def.Touch(); HiddenV = value; } }
        public ScheduleFieldDisplayType DisplayType { get => DisplayV; set { Def.Touch(); DisplayV = value; } }
        /// <summary>
        /// Only built-in parameters stored as doubles can be totalled in this stub. Project and
        /// shared parameters (ids of zero or more) always give false, while Revit also totals
        /// numeric ones.
        /// </summary>
        public bool CanTotal() => Src.ParameterId.Value < 0 && Bips.Info((BuiltInParameter)(int)Src.ParameterId.Value)?.St == StorageType.Double;
        public SchedulableField GetSchedulableField() => Src;
        internal ScheduleField Clone(ScheduleDefinition d) => new ScheduleField { Def = d, Src = Src, Heading = Heading, HiddenV = HiddenV, DisplayV = DisplayV, FieldId = FieldId };
    }
    public class ScheduleFilter
    {
        public ScheduleFilter() { }
        public ScheduleFilter(ScheduleFieldId fieldId, ScheduleFilterType type) { FieldId = fieldId; FilterType = type; }
        public ScheduleFilter(ScheduleFieldId fieldId, ScheduleFilterType type, string value) : this(fieldId, type) { Value = value; }
        public ScheduleFilter(ScheduleFieldId fieldId, ScheduleFilterType type, double value) : this(fieldId, type) { Value = value; }
        public ScheduleFilter(ScheduleFieldId fieldId, ScheduleFilterType type, int value) : this(fieldId, type) { Value = value; }
        public ScheduleFilter(ScheduleFieldId fieldId, ScheduleFilterType type, ElementId value) : this(fieldId, type) { Value = value; }
        internal object Value;
        public ScheduleFieldId FieldId { get; set; }
        public ScheduleFilterType FilterType { get; set; }
        public bool IsStringValue => Value is string;
        public string GetStringValue() => Value as string;
        /// <summary>
        /// These getters give a default when the stored kind does not match: 0 for a non-double
        /// value (including one built with the int constructor), and null from the string and
        /// ElementId getters. Revit throws instead.
        /// </summary>
        public double GetDoubleValue() => Value is double d ? d : 0;
        public ElementId GetElementIdValue() => Value as ElementId;
    }
    public class ScheduleSortGroupField
    {
        public ScheduleSortGroupField() { }
        public ScheduleSortGroupField(ScheduleFieldId fieldId) { FieldId = fieldId; }
        public ScheduleSortGroupField(ScheduleFieldId fieldId, ScheduleSortOrder order) { FieldId = fieldId; SortOrder = order; }
        public ScheduleFieldId FieldId { get; set; }
        public ScheduleSortOrder SortOrder { get; set; } = ScheduleSortOrder.Ascending;
        public bool ShowHeader { get; set; }
        public bool ShowFooter { get; set; }
        public bool ShowBlankLine { get; set; }
        internal ScheduleSortGroupField Clone() => (ScheduleSortGroupField)MemberwiseClone();
    }

    public class ScheduleDefinition : IStateCopy
    {
        internal ViewSchedule Owner; internal ElementId CategoryIdV; internal bool Takeoff;
        internal List<ScheduleField> Fields = new List<ScheduleField>(); internal List<ScheduleFilter> Filters = new List<ScheduleFilter>(); internal List<ScheduleSortGroupField> Sorts = new List<ScheduleSortGroupField>();
        internal int NextId; internal bool Itemized = true, GrandTotal, GrandTotalCount, GrandTotalTitle_ = true, Headers = true;
        internal void Touch() => Owner?.Touch();
        object IStateCopy.CopyState()
        {
            var d = (ScheduleDefinition)MemberwiseClone();
            d.Fields = Fields.Select(f => f.Clone(d)).ToList(); d.Filters = Filters.ToList(); d.Sorts = Sorts.Select(s => s.Clone()).ToList();
            return d;
        }
        public ElementId CategoryId { get => CategoryIdV; set { Touch(); CategoryIdV = value; } }
        public bool IsMaterialTakeoff => Takeoff;
        public bool IsItemized { get => Itemized; set { Touch(); Itemized = value; } }
        public bool ShowGrandTotal { get => GrandTotal; set { Touch(); GrandTotal = value; } }
        public bool ShowGrandTotalCount { get => GrandTotalCount; set { Touch(); GrandTotalCount = value; } }
        public bool ShowGrandTotalTitle { get => GrandTotalTitle_; set { Touch(); GrandTotalTitle_ = value; } }
        public bool ShowHeaders { get => Headers; set { Touch(); Headers = value; } }
        public bool ShowTitle { get; set; } = true;
        public int GetFieldCount() => Fields.Count;
        public ScheduleField GetField(int index) => index >= 0 && index < Fields.Count ? Fields[index] : throw new Autodesk.Revit.Exceptions.ArgumentException("The index is out of range.");
        public ScheduleField GetField(ScheduleFieldId id) => Fields.FirstOrDefault(f => f.FieldId == id) ?? throw new Autodesk.Revit.Exceptions.ArgumentException("The field id is not in the schedule.");
        public ScheduleFieldId GetFieldId(int index) => GetField(index).FieldId;
        public IList<ScheduleFieldId> GetFieldOrder() => Fields.Select(f => f.FieldId).ToList();
        public int GetFieldIndex(ScheduleFieldId id) => Fields.FindIndex(f => f.FieldId == id);
        public bool IsValidFieldId(ScheduleFieldId id) => Fields.Any(f => f.FieldId == id);
        public ScheduleField AddField(SchedulableField f) => InsertField(f, Fields.Count);
        public ScheduleField AddField(ScheduleFieldType t, ElementId parameterId) => AddField(new SchedulableField(t, parameterId));
        public ScheduleField AddField(ScheduleFieldType t) => AddField(new SchedulableField(t, ElementId.InvalidElementId));
        public ScheduleField InsertField(SchedulableField f, int index)
        {
            if (f == null || f.FieldType != ScheduleFieldType.Count && !GetSchedulableFields().Contains(f)) throw new Autodesk.Revit.Exceptions.ArgumentException("The field cannot be added to this schedule.");
            Touch();
            var sf = new ScheduleField { Def = this, Src = f, FieldId = new ScheduleFieldId(NextId++) };
            // An out-of-range index is clamped to the ends of the list here, while Revit throws
            // for it.
            Fields.Insert(Math.Max(0, Math.Min(index, Fields.Count)), sf);
            return sf;
        }
        public void RemoveField(ScheduleFieldId id) { Touch(); Fields.RemoveAll(f => f.FieldId == id); Filters.RemoveAll(f => f.FieldId == id); Sorts.RemoveAll(s => s.FieldId == id); }
        public void RemoveField(int index) => RemoveField(GetField(index).FieldId);
        public void AddFilter(ScheduleFilter f) { if (f == null || !IsValidFieldId(f.FieldId)) throw new Autodesk.Revit.Exceptions.ArgumentException("The filter's field is not in the schedule."); Touch(); Filters.Add(f); }
        public int GetFilterCount() => Filters.Count;
        public ScheduleFilter GetFilter(int i) => Filters[i];
        public IList<ScheduleFilter> GetFilters() => Filters.ToList();
        public void RemoveFilter(int i) { Touch(); Filters.RemoveAt(i); }
        public void ClearFilters() { Touch(); Filters.Clear(); }
        public void AddSortGroupField(ScheduleSortGroupField s) { if (s == null || !IsValidFieldId(s.FieldId)) throw new Autodesk.Revit.Exceptions.ArgumentException("The sort field is not in the schedule."); Touch(); Sorts.Add(s); }
        public int GetSortGroupFieldCount() => Sorts.Count;
        public ScheduleSortGroupField GetSortGroupField(int i) => Sorts[i];
        public IList<ScheduleSortGroupField> GetSortGroupFields() => Sorts.ToList();
        public void ClearSortGroupFields() { Touch(); Sorts.Clear(); }
        public void RemoveSortGroupField(int i) { Touch(); Sorts.RemoveAt(i); }

        static readonly BuiltInParameter[] Common = { BuiltInParameter.ELEM_FAMILY_AND_TYPE_PARAM, BuiltInParameter.ELEM_FAMILY_PARAM, BuiltInParameter.ELEM_TYPE_PARAM, BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS, BuiltInParameter.ALL_MODEL_MARK, BuiltInParameter.ELEM_PARTITION_PARAM, BuiltInParameter.ALL_MODEL_TYPE_COMMENTS, BuiltInParameter.ALL_MODEL_DESCRIPTION, BuiltInParameter.ALL_MODEL_COST, BuiltInParameter.ALL_MODEL_MANUFACTURER, BuiltInParameter.KEYNOTE_PARAM, BuiltInParameter.WINDOW_TYPE_ID, BuiltInParameter.UNIFORMAT_CODE };
        static readonly BuiltInParameter[] TypeLevel = { BuiltInParameter.ALL_MODEL_TYPE_COMMENTS, BuiltInParameter.ALL_MODEL_DESCRIPTION, BuiltInParameter.ALL_MODEL_COST, BuiltInParameter.ALL_MODEL_MANUFACTURER, BuiltInParameter.KEYNOTE_PARAM, BuiltInParameter.WINDOW_TYPE_ID, BuiltInParameter.UNIFORMAT_CODE };
        static IEnumerable<BuiltInParameter> ForCategory(long cat)
        {
            switch ((BuiltInCategory)(int)cat)
            {
                case BuiltInCategory.OST_Walls: return new[] { BuiltInParameter.WALL_BASE_CONSTRAINT, BuiltInParameter.WALL_BASE_OFFSET, BuiltInParameter.WALL_USER_HEIGHT_PARAM, BuiltInParameter.CURVE_ELEM_LENGTH, BuiltInParameter.HOST_AREA_COMPUTED, BuiltInParameter.HOST_VOLUME_COMPUTED };
                case BuiltInCategory.OST_Floors: case BuiltInCategory.OST_Roofs: case BuiltInCategory.OST_Ceilings: return new[] { BuiltInParameter.LEVEL_PARAM, BuiltInParameter.HOST_AREA_COMPUTED, BuiltInParameter.HOST_VOLUME_COMPUTED };
                case BuiltInCategory.OST_StructuralFraming: return new[] { BuiltInParameter.INSTANCE_REFERENCE_LEVEL_PARAM, BuiltInParameter.STRUCTURAL_MATERIAL_PARAM, BuiltInParameter.CURVE_ELEM_LENGTH, BuiltInParameter.HOST_VOLUME_COMPUTED };
                case BuiltInCategory.OST_StructuralColumns: return new[] { BuiltInParameter.FAMILY_BASE_LEVEL_PARAM, BuiltInParameter.FAMILY_TOP_LEVEL_PARAM, BuiltInParameter.STRUCTURAL_MATERIAL_PARAM, BuiltInParameter.HOST_VOLUME_COMPUTED };
                case BuiltInCategory.OST_PipeCurves: return new[] { BuiltInParameter.LEVEL_PARAM, BuiltInParameter.RBS_PIPE_DIAMETER_PARAM, BuiltInParameter.RBS_CALCULATED_SIZE, BuiltInParameter.CURVE_ELEM_LENGTH };
                case BuiltInCategory.OST_PipeFitting: case BuiltInCategory.OST_PipeAccessory: case BuiltInCategory.OST_DuctFitting: case BuiltInCategory.OST_ConduitFitting: case BuiltInCategory.OST_CableTrayFitting: return new[] { BuiltInParameter.FAMILY_LEVEL_PARAM, BuiltInParameter.RBS_CALCULATED_SIZE };
                case BuiltInCategory.OST_CableTray: return new[] { BuiltInParameter.LEVEL_PARAM, BuiltInParameter.RBS_CABLETRAY_WIDTH_PARAM, BuiltInParameter.RBS_CABLETRAY_HEIGHT_PARAM, BuiltInParameter.CURVE_ELEM_LENGTH };
                case BuiltInCategory.OST_Conduit: return new[] { BuiltInParameter.LEVEL_PARAM, BuiltInParameter.RBS_CONDUIT_DIAMETER_PARAM, BuiltInParameter.CURVE_ELEM_LENGTH };
                case BuiltInCategory.OST_Rooms: return new[] { BuiltInParameter.ROOM_NAME, BuiltInParameter.ROOM_NUMBER, BuiltInParameter.ROOM_AREA, BuiltInParameter.LEVEL_PARAM };
                case BuiltInCategory.OST_Sheets: return new[] { BuiltInParameter.SHEET_NUMBER, BuiltInParameter.SHEET_NAME, BuiltInParameter.SHEET_DESCRIPTION, BuiltInParameter.SHEET_SUBGROUP };
                case BuiltInCategory.OST_ElectricalEquipment: return new[] { BuiltInParameter.FAMILY_LEVEL_PARAM, BuiltInParameter.RBS_ELEC_PANEL_NAME };
                default: return new[] { BuiltInParameter.FAMILY_LEVEL_PARAM };
            }
        }
        /// <summary>
        /// This offers only a short fixed list of built-in parameters per category, plus Count and
        /// project parameters, not the full set Revit lists. InsertField rejects anything outside
        /// this list, so a field Revit would accept can fail here.
        /// </summary>
        public IList<SchedulableField> GetSchedulableFields()
        {
            var doc = Owner?.Doc; var res = new List<SchedulableField>();
            var cat = CategoryIdV?.Value ?? -1;
            var bips = (cat == (long)BuiltInCategory.OST_Sheets || cat == (long)BuiltInCategory.OST_Rooms ? new BuiltInParameter[0] : Common).Concat(ForCategory(cat)).Distinct();
            foreach (var b in bips)
            {
                if (b == BuiltInParameter.ELEM_PARTITION_PARAM && doc?.IsWorkshared != true) continue;
                res.Add(new SchedulableField(TypeLevel.Contains(b) ? ScheduleFieldType.ElementType : ScheduleFieldType.Instance, new ElementId(b)));
            }
            res.Add(new SchedulableField(ScheduleFieldType.Count, ElementId.InvalidElementId));
            if (doc != null)
            {
                foreach (var pe in doc.BoundParameterElements(cat)) res.Add(new SchedulableField(ScheduleFieldType.Instance, pe.Id));
                var names = new HashSet<string>(doc.Elements.Where(e => e.CatIdV == cat || (e is FamilyInstance fi && fi.Symbol?.CatIdV == cat)).SelectMany(e => e.Data.Keys.Concat((e.Doc.GetElement(e.TypeIdV)?.Data.Keys) ?? Enumerable.Empty<string>())).Where(k => !Bips.TryParse(k, out _)));
                foreach (var pe in doc.Elements.OfType<ParameterElement>().Where(p => !(p is SharedParameterElement) && names.Contains(p.NameV))) res.Add(new SchedulableField(ScheduleFieldType.Instance, pe.Id));
            }
            if (Takeoff)
            {
                foreach (var b in new[] { BuiltInParameter.MATERIAL_NAME, BuiltInParameter.MATERIAL_AREA, BuiltInParameter.MATERIAL_VOLUME, BuiltInParameter.LAYER_WIDTH, BuiltInParameter.ALL_MODEL_DESCRIPTION, BuiltInParameter.ALL_MODEL_COST, BuiltInParameter.KEYNOTE_PARAM })
                    res.Add(new SchedulableField(b == BuiltInParameter.MATERIAL_AREA || b == BuiltInParameter.MATERIAL_VOLUME || b == BuiltInParameter.LAYER_WIDTH ? ScheduleFieldType.MaterialQuantity : ScheduleFieldType.Material, new ElementId(b)));
                if (doc != null) foreach (var pe in doc.BoundParameterElements((long)BuiltInCategory.OST_Materials)) res.Add(new SchedulableField(ScheduleFieldType.Material, pe.Id));
            }
            return res.Distinct().ToList();
        }
        internal static string FieldName(Document doc, ElementId pid, ScheduleFieldType t)
        {
            bool es = doc?.Spanish != false;
            if (t == ScheduleFieldType.Count) return es ? "Recuento" : "Count";
            string prefix = t == ScheduleFieldType.Material || t == ScheduleFieldType.MaterialQuantity ? "Material: " : "";
            if (pid == null || pid == ElementId.InvalidElementId) return "";
            if (pid.Value >= 0) return prefix + (doc?.GetElement(pid)?.Name ?? "");
            var b = (BuiltInParameter)(int)pid.Value;
            switch (b)
            {
                case BuiltInParameter.MATERIAL_NAME: return es ? "Material: Nombre" : "Material: Name";
                case BuiltInParameter.MATERIAL_AREA: return es ? "Material: Área" : "Material: Area";
                case BuiltInParameter.MATERIAL_VOLUME: return es ? "Material: Volumen" : "Material: Volume";
                case BuiltInParameter.LAYER_WIDTH: return es ? "Material: Anchura de capa" : "Material: Layer Width";
                case BuiltInParameter.RBS_CALCULATED_SIZE: return es ? "Tamaño" : "Size";
            }
            var info = Bips.Info(b);
            return prefix + (info == null || info.Names.Length < 2 ? b.ToString() : info.Names[es ? 1 : 0]);
        }
    }
}
