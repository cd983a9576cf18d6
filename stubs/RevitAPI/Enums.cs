// Stand-in for the host program's API (the enumerations the add-in uses), written so that the
// add-in can run without the host. Values that the add-in casts to or from int keep those numbers.

namespace Autodesk.Revit.DB
{
    public enum Domain
    {
        DomainUndefined = 0,
        DomainHvac = 1,
        DomainElectrical = 2,
        DomainPiping = 3,
        DomainCableTrayConduit = 4
    }

    public enum ConnectorProfileType
    {
        Invalid = -1,
        Round = 0,
        Rectangular = 1,
        Oval = 2
    }

    public enum ConnectorType
    {
        End = 1,
        Curve = 2,
        Physical = 3
    }

    public enum FlowDirectionType
    {
        Bidirectional = 0,
        In = 1,
        Out = 2
    }

    public enum DisplayUnit
    {
        METRIC = 0,
        IMPERIAL = 1
    }

    public enum StorageType
    {
        None = 0,
        Integer = 1,
        Double = 2,
        String = 3,
        ElementId = 4
    }

    // The add-in casts 116, 117, 143, 155 and 182; those numbers are left free.
    public enum ParameterType
    {
        Invalid = 0,
        Number = 1,
        Length = 2,
        Area = 3,
        Volume = 4,
        Angle = 5,
        Text = 6,
        Integer = 7,
        YesNo = 10,
        HVACCrossSection = 60,
        HVACDuctSize = 61,
        PipeSize = 62,
        PipingVolume = 63
    }

    // IsWantedParameter compares the raw values -5000101, -5000119, -1, -5000127, -5000126,
    // -5000125 and -5000113.
    public enum BuiltInParameterGroup
    {
        PG_IDENTITY_DATA = -5000100,
        PG_GEOMETRY = -5000101,
        PG_CONSTRAINTS = -5000102,
        PG_LINING = -5000126,
        PG_INSULATION = -5000127,
        PG_ELECTRICAL_CIRCUITING = -5000140
    }

    public enum BuiltInParameter
    {
        INVALID = -1,
        HOST_PLACEMENT_TYPE = -1001001,
        FAMILY_CONTENT_PART_TYPE = -1001002,
        RBS_DUCT_SYSTEM_TYPE_PARAM = -1001003,
        RBS_PIPING_SYSTEM_TYPE_PARAM = -1001004,
        RBS_CABLETRAY_SYSTEM_TYPE_PARAM = -1001005,
        RBS_FAMILY_INSTANCE_PANEL_CABLE_TRAY_CONNECTOR_SYSTEM_TYPE_PARAM_PARAM = -1001006,
        RBS_CURVE_INSULATION_THICKNESS_PARAM = -1001007,
        RBS_CURVE_LINING_THICKNESS_PARAM = -1001008,
        RBS_CURVE_WIDTH_PARAM = -1001009,
        RBS_CURVE_HEIGHT_PARAM = -1001010,
        RBS_CURVE_DIAMETER_PARAM = -1001011
    }

    public enum FamilyPlacementType
    {
        OneLevelBased = 0,
        OneWallBased = 1,
        WorkPlaneBased = 2
    }

    // The add-in casts 15, 25, 26, 35..39 and 43..47; those numbers are left free.
    public enum PartType
    {
        Undefined = 0,
        Normal = 1,
        Elbow = 5,
        Tee = 6,
        Cross = 7,
        Transition = 8,
        Union = 9,
        Offset = 10,
        Cap = 11,
        Tap = 12,
        TapAdjustable = 13,
        MultiportTransition = 14,
        CableTrayTeeUp = 50,
        CableTrayTeeDown = 51,
        CableTrayTransitionUp = 52,
        CableTrayTransitionDown = 53,
        CableTrayCrossUp = 54,
        CableTrayCrossDown = 55,
        CableTrayElbowHorizontalUp = 56,
        CableTrayElbowHorizontalDown = 57,
        CableTrayElbowVerticalUp = 58,
        CableTrayElbowVerticalDown = 59
    }

    public enum ElementReferenceType
    {
        REFERENCE_TYPE_SURFACE = 3
    }

    /// <summary>
    /// The host's enumeration also has Pending, Error and Proceed; transactions in this stub only
    /// ever report the four listed here.
    /// </summary>
    public enum TransactionStatus
    {
        Uninitialized = 0,
        Started = 1,
        RolledBack = 2,
        Committed = 3
    }
}

namespace Autodesk.Revit.DB.Structure
{
    /// <summary>
    /// The host's enumeration also has Beam, Brace, Column, Footing and UnknownFraming; this stub
    /// keeps only NonStructural.
    /// </summary>
    public enum StructuralType
    {
        NonStructural = 0
    }
}

namespace Autodesk.Revit.DB.Mechanical
{
    public enum DuctSystemType
    {
        Undefined = 0,
        SupplyAir = 1,
        ReturnAir = 2,
        ExhaustAir = 3
    }
}

namespace Autodesk.Revit.DB.Plumbing
{
    public enum PipeSystemType
    {
        Undefined = 0,
        SupplyHydronic = 1,
        ReturnHydronic = 2,
        DomesticHotWater = 3,
        DomesticColdWater = 4,
        Sanitary = 5
    }
}
