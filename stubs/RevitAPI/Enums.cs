// Stand-in of Revit 2020's API (enumerations the project uses): see README.md.
namespace Autodesk.Revit.DB
{
    public enum BuiltInCategory
    {
        INVALID = -1,
        OST_Walls = -2000011, OST_Floors = -2000032, OST_Roofs = -2000035, OST_Doors = -2000023, OST_Windows = -2000014,
        OST_GenericModel = -2000151, OST_CurtainWallPanels = -2000170, OST_CurtainWallMullions = -2000171,
        OST_Site = -2001260, OST_Topography = -2001340, OST_Planting = -2001360, OST_Entourage = -2001370,
        OST_LightingFixtures = -2001120, OST_Mass = -2003400, OST_Grids = -2000220, OST_Levels = -2000240,
        OST_SectionBox = -2000301, OST_ProjectBasePoint = -2001271, OST_SharedBasePoint = -2001272,
        OST_ReferencePlanes = -2000200, OST_Cameras = -2000500, OST_TopographyContours = -2001342,
        OST_TopographySurfacePoints = -2001343, OST_Dimensions = -2000260, OST_Lines = -2000051,
        OST_Materials = -2000700, OST_Views = -2000279, OST_ProjectInformation = -2003101, OST_Cornices = -2000081,
        OST_FloorOpening = -2000898, OST_SketchLines = -2000045, OST_Viewers = -2000280
    }

    public enum BuiltInParameter
    {
        INVALID = -1,
        ALL_MODEL_INSTANCE_COMMENTS = -1010106, ALL_MODEL_MARK = -1001203,
        AUTO_MULLION_BORDER1_GRID1 = -1001525, AUTO_MULLION_BORDER1_GRID2 = -1001526, AUTO_MULLION_BORDER2_GRID1 = -1001527,
        AUTO_MULLION_BORDER2_GRID2 = -1001528, AUTO_MULLION_INTERIOR_GRID1 = -1001529, AUTO_MULLION_INTERIOR_GRID2 = -1001530,
        AUTO_PANEL_WALL = -1001531, BLEND_END_PARAM = -1002000, BLEND_TOP_OFFSET_PARAM = -1002001,
        EXTRUSION_END_PARAM = -1002003, EXTRUSION_START_PARAM = -1002004, FLOOR_HEIGHTABOVELEVEL_PARAM = -1001005,
        IS_VISIBLE_PARAM = -1002005, MATERIAL_ID_PARAM = -1002006, SPACING_LAYOUT_HORIZ = -1001532,
        SPACING_LAYOUT_VERT = -1001533, SYMBOL_NAME_PARAM = -1002007, WINDOW_HEIGHT = -1001302, WINDOW_WIDTH = -1001301,
        BLEND_BOTTOM_OFFSET_PARAM = -1002008
    }

    public enum BuiltInParameterGroup { INVALID = -1, PG_GENERAL, PG_GEOMETRY, PG_MATERIALS, PG_CONSTRAINTS, PG_IDENTITY_DATA }
    public enum ParameterType { Invalid, Text, Integer, Number, Length, Angle, Material, YesNo }
    public enum StorageType { None, Integer, Double, String, ElementId }
    public enum WallKind { Unknown = -1, Basic, Curtain, Stacked }
    public enum ViewType { Undefined, FloorPlan, ThreeD, Elevation, Section, Internal }
    public enum ViewFamily { Invalid, FloorPlan, ThreeDimensional, Elevation, Section }
    public enum TransactionStatus { Uninitialized, Started, RolledBack, Committed, Pending, Error }
    public enum FailureSeverity { None, Warning, Error, DocumentCorruption }
    public enum FailureProcessingResult { Continue, ProceedWithRollBack, ProceedWithCommit, WaitForUserInput }
    public enum DisplayStyle { Undefined, Wireframe, HLR, Shading, ShadingWithEdges, Realistic }
    public enum FamilyPlacementType { Invalid, OneLevelBased, OneLevelBasedHosted, WorkPlaneBased, CurveBased, Adaptive, ViewBased }
    public enum MaterialFunctionAssignment { None, Structure, Substrate, Insulation, Finish1, Finish2, Membrane, StructuralDeck }
    public enum UnitSystem { Imperial, Metric }
    public enum ExportRange { CurrentView, VisibleRegionOfCurrentView, SetOfViews }
    public enum ImageFileType { BMP, JPEGLossless, PNG, TIFF }
    public enum ZoomFitType { FitToPage, Zoom }
    public enum FitDirectionType { Horizontal, Vertical }
    public enum SunAndShadowType { StillImage, OneDayStudy, MultiDayStudy, Lighting }
    public enum ViewDuplicateOption { Duplicate, AsDependent, WithDetailing }
    public enum CheckoutStatus { OwnedByCurrentUser, OwnedByOtherUser, NotOwned }
    public enum FamilySource { Family, Project }
}

namespace Autodesk.Revit.DB.Structure
{
    public enum StructuralType { NonStructural, Beam, Brace, Column, Footing, UnknownFraming }
}
