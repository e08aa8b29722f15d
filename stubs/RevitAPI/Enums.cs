// Stand-in for Revit's API (Autodesk.Revit.DB enums), written from the add-in's callers; numeric values as Revit's public API gives them.
namespace Autodesk.Revit.DB
{
    /// <summary>
    /// Holds only a subset of Revit's built-in categories, which run to hundreds of members. In
    /// this stub, a category name outside this list does not exist and cannot be parsed.
    /// </summary>
    public enum BuiltInCategory
    {
        INVALID = -1,
        OST_Walls = -2000011, OST_Windows = -2000014, OST_Doors = -2000023, OST_Floors = -2000032, OST_Roofs = -2000035, OST_Ceilings = -2000038,
        OST_CurvesThinLines = -2000042, OST_CurvesMediumLines = -2000043, OST_CurvesWideLines = -2000044, OST_Lines = -2000051,
        OST_Furniture = -2000080, OST_FillPatterns = -2000081, OST_Columns = -2000100, OST_Stairs = -2000120, OST_GenericAnnotation = -2000150,
        OST_GenericModel = -2000151, OST_Rooms = -2000160, OST_CurtainWallPanels = -2000170, OST_CurtainWallMullions = -2000171,
        OST_Ramps = -2000180, OST_FilledRegion = -2000190, OST_ImportObjectStyles = -2000196, OST_Sections = -2000200, OST_Grids = -2000220,
        OST_Levels = -2000240, OST_Views = -2000279, OST_TitleBlocks = -2000280, OST_HiddenLines = -2000286, OST_TextNotes = -2000300,
        OST_Viewports = -2000510, OST_RasterImages = -2000560, OST_Schedules = -2000573, OST_Materials = -2000700,
        OST_Coordination_Model = -2000982, OST_Coordination = -2000981,
        OST_Casework = -2001000, OST_ElectricalEquipment = -2001040, OST_ElectricalFixtures = -2001060, OST_FurnitureSystems = -2001100,
        OST_LightingFixtures = -2001120, OST_MechanicalEquipment = -2001140, OST_PlumbingFixtures = -2001160, OST_Site = -2001260,
        OST_StructuralFoundation = -2001300, OST_StructuralFraming = -2001320, OST_StructuralColumns = -2001330, OST_Topography = -2001340,
        OST_SpecialityEquipment = -2001350, OST_DetailComponents = -2002000, OST_Sheets = -2003100, OST_ProjectInformation = -2003101,
        OST_DuctCurves = -2008000, OST_DuctFitting = -2008010, OST_FlexDuctCurves = -2008020, OST_ElectricalCircuit = -2008037,
        OST_PipeCurves = -2008044, OST_PipeFitting = -2008049, OST_FlexPipeCurves = -2008050, OST_PipeAccessory = -2008055,
        OST_SecurityDevices = -2008079, OST_CommunicationDevices = -2008081, OST_DataDevices = -2008083, OST_FireAlarmDevices = -2008085,
        OST_LightingDevices = -2008087, OST_CableTrayFitting = -2008126, OST_ConduitFitting = -2008128, OST_CableTray = -2008130,
        OST_Conduit = -2008132, OST_FabricationHangers = -2008203, OST_StructConnections = -2009030, OST_StructConnectionPlates = -2009038,
        OST_StructConnectionBolts = -2009041, OST_StructConnectionWelds = -2009046,
    }

    /// <summary>
    /// Likewise holds only a subset of Revit's built-in parameters. Any other parameter has no
    /// member here.
    /// </summary>
    public enum BuiltInParameter
    {
        INVALID = -1,
        ALL_MODEL_MARK = -1001203, WALL_BASE_OFFSET = -1001108, ALL_MODEL_COST = -1001205, DOOR_NUMBER = -1001200, WALL_BASE_CONSTRAINT = -1001107, WALL_USER_HEIGHT_PARAM = -1001300, WALL_TOP_OFFSET = -1001109,
        FAMILY_LEVEL_PARAM = -1001352, FAMILY_BASE_LEVEL_PARAM = -1001358, LEVEL_PARAM = -1007221, FAMILY_TOP_LEVEL_PARAM = -1001353, INSTANCE_REFERENCE_LEVEL_PARAM = -1001383,
        ALL_MODEL_MANUFACTURER = -1002002, ELEM_TYPE_PARAM = -1002050, ELEM_FAMILY_PARAM = -1002051, ELEM_FAMILY_AND_TYPE_PARAM = -1002052,
        ELEM_PARTITION_PARAM = -1002053, MATERIAL_ID_PARAM = -1002107, UNIFORMAT_CODE = -1002500, WINDOW_TYPE_ID = -1001405,
        SCHEDULE_LEVEL_PARAM = -1002505,
        CURVE_ELEM_LENGTH = -1004005, STRUCTURAL_MATERIAL_PARAM = -1005500, LEVEL_ELEV = -1007102,
        SHEET_NUMBER = -1007401, SHEET_NAME = -1007400, SHEET_DESCRIPTION = -1007412, SHEET_SUBGROUP = -1007413, ALL_MODEL_SHEET_NUMBER = -1007414,
        ALL_MODEL_DESCRIPTION = -1010103, ALL_MODEL_TYPE_COMMENTS = -1010105, ALL_MODEL_INSTANCE_COMMENTS = -1010106,
        MATERIAL_COST = -1010201, MATERIAL_NAME = -1010250, MATERIAL_AREA = -1010251, MATERIAL_VOLUME = -1010252, LAYER_WIDTH = -1010254,
        HOST_AREA_COMPUTED = -1012805, HOST_VOLUME_COMPUTED = -1012806, ROOM_AREA = -1006902, ROOM_NUMBER = -1006901, ROOM_NAME = -1006900,
        RBS_CURVE_DIAMETER_PARAM = -1140115, RBS_PIPE_DIAMETER_PARAM = -1140200, RBS_CABLETRAY_WIDTH_PARAM = -1140211, RBS_CABLETRAY_HEIGHT_PARAM = -1140212,
        RBS_CONDUIT_DIAMETER_PARAM = -1140220, RBS_CALCULATED_SIZE = -1140240, RBS_ELEC_PANEL_NAME = -1140350, KEYNOTE_PARAM = -1140422, PROPERTY_SET_COST = -1152310,
    }

    public enum StorageType { None = 0, Integer = 1, Double = 2, String = 3, ElementId = 4 }
    public enum ViewType { Undefined = 0, FloorPlan = 1, CeilingPlan = 2, Elevation = 3, ThreeD = 4, Schedule = 5, DrawingSheet = 6, ProjectBrowser = 7, Report = 8, DraftingView = 10, Legend = 11, SystemBrowser = 12, EngineeringPlan = 115, AreaPlan = 116, Section = 117, Detail = 118, CostReport = 119, LoadsReport = 120, PresureLossReport = 121, ColumnSchedule = 122, PanelSchedule = 123, Walkthrough = 124, Rendering = 125, Internal = 214 }
    public enum ViewFamily { Invalid = 0, ThreeDimensional = 101, Walkthrough = 102, ImageView = 103, Schedule = 104, CostReport = 105, LoadsReport = 106, PressureLossReport = 107, Legend = 108, PanelSchedule = 109, GraphicalColumnSchedule = 110, StructuralPlan = 111, Elevation = 112, Section = 113, Detail = 114, FloorPlan = 115, CeilingPlan = 116, AreaPlan = 117, Drafting = 118, Sheet = 119 }
    public enum ViewDetailLevel { Undefined = 0, Coarse = 1, Medium = 2, Fine = 3 }
    public enum ViewDuplicateOption { Duplicate = 0, AsDependent = 1, WithDetailing = 2 }
    /// <summary>
    /// Revit's ElementTypeGroup has many more groups than the eleven listed here.
    /// </summary>
    public enum ElementTypeGroup { WallType = 1, FloorType = 2, RoofType = 3, CeilingType = 4, TextNoteType = 5, ViewTypeFloorPlan = 6, ViewType3D = 7, ViewTypeDrafting = 8, ViewTypeSection = 9, FilledRegionType = 10, TitleBlock = 11 }
    public enum GraphicsStyleType { Projection = 1, Cut = 2 }
    public enum BoxPlacement { Center = 0, TopLeft = 1, TopRight = 2, BottomRight = 3, BottomLeft = 4 }
    public enum ImageTypeSource { Import = 0, Link = 1 }
    public enum ImportColorMode { Preserved = 0, InvertColors = 1, BlackAndWhite = 2 }
    public enum ImportPlacement { Centered = 0, Origin = 1, Shared = 2, Site = 3 }
    public enum ImportUnit { Default = 0, Foot = 1, Inch = 2, Meter = 3, Decimeter = 4, Centimeter = 5, Millimeter = 6, Custom = 7 }
    public enum FamilyPlacementType { OneLevelBased = 0, OneLevelBasedHosted = 1, TwoLevelsBased = 2, ViewBased = 3, WorkPlaneBased = 4, CurveBased = 5, CurveBasedDetail = 6, CurveDrivenStructural = 7, Adaptive = 8, Invalid = 9 }
    public enum ScheduleFieldDisplayType { Standard = 0, Totals = 1, MinMax = 2, Max = 3, Min = 4 }
    public enum ScheduleFilterType { Equal = 0, NotEqual = 1, GreaterThan = 2, GreaterThanOrEqual = 3, LessThan = 4, LessThanOrEqual = 5, Contains = 6, NotContains = 7, BeginsWith = 8, NotBeginsWith = 9, EndsWith = 10, NotEndsWith = 11, HasParameter = 12, HasValue = 13, HasNoValue = 14 }
    public enum ScheduleSortOrder { Ascending = 0, Descending = 1 }
    public enum SpatialElementBoundaryLocation { Finish = 0, Center = 1, CoreBoundary = 2, CoreCenter = 3 }
    public enum TextNoteLeaderTypes { TNLT_ARC_R = 0, TNLT_ARC_L = 1, TNLT_STRAIGHT_R = 2, TNLT_STRAIGHT_L = 3 }
    public enum TransactionStatus { Uninitialized = 0, Started = 1, RolledBack = 2, Committed = 3, Pending = 4, Error = 5, Proceed = 6 }
    public enum WallKind { Unknown = -1, Basic = 0, Curtain = 1, Stacked = 2 }
    public enum WorksetKind { OtherWorkset = 0, FamilyWorkset = 1, StandardWorkset = 2, ViewWorkset = 3, UserWorkset = 4 }
    public enum Domain { DomainUndefined = 0, DomainHvac = 1, DomainElectrical = 2, DomainPiping = 3, DomainCableTrayConduit = 4 }
}
namespace Autodesk.Revit.DB.Structure
{
    public enum StructuralType { NonStructural = 0, Beam = 1, Brace = 2, Column = 3, Footing = 4, UnknownFraming = 5 }
}
namespace Autodesk.Revit.Attributes
{
    public enum TransactionMode { Automatic = 0, Manual = 1, ReadOnly = 2 }
    [System.AttributeUsage(System.AttributeTargets.Class)]
    public class TransactionAttribute : System.Attribute { public TransactionAttribute(TransactionMode mode) { Mode = mode; } public TransactionMode Mode { get; } }
    public enum RegenerationOption { Manual = 0 }
    [System.AttributeUsage(System.AttributeTargets.Class)]
    public class RegenerationAttribute : System.Attribute { public RegenerationAttribute(RegenerationOption o) { Option = o; } public RegenerationOption Option { get; } }
}
namespace Autodesk.Revit.DB.Analysis { internal class NamespaceMarker { } }
namespace Autodesk.Revit.DB.Analytical { internal class NamespaceMarker { } }
namespace Autodesk.Revit.DB.Electrical { internal class NamespaceMarker { } }
namespace Autodesk.Revit.DB.ExtensibleStorage { internal class NamespaceMarker { } }
namespace Autodesk.Revit.DB.Lighting { internal class NamespaceMarker { } }
namespace Autodesk.Revit.DB.Mechanical { internal class NamespaceMarker { } }
namespace Autodesk.Revit.DB.Plumbing { internal class NamespaceMarker { } }
