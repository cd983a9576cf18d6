/*
 * Holds the program-wide constants: unit conversion factors to and from feet, the shape, family,
 * parameter and insulation names, the item lists for the MEPCurveType and dimension-type
 * dropdowns, and numeric tolerances and multiples of pi. The const members are fixed when
 * compiled. The static fields are set when the class is first used, in the order they are written,
 * so later fields can build on earlier ones. The export classes read the insulation mapping
 * strings from here.
 */
#region Header

using System;
using System.Collections.Generic;
using Autodesk.Revit;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Mechanical;
using Autodesk.Revit.DB.Plumbing;

#endregion // Header

namespace RVTFabExchange
{
  public class Constants
  {
    #region conversion factors

    /// <summary>
    /// Revit lengths are in feet, so these convert them; for example 2.5 ft * 304.8 = 762 mm, and
    /// 2.5 ft * 12 = 30 in.
    /// </summary>
    public const double FeetToInches = 12.0;
    public const double FeetToMillimeters = 304.8;
    /// <summary>
    /// These are the reciprocals of the two factors above, so 762 mm * (1 / 304.8) gives back 2.5
    /// ft.
    /// </summary>
    public const double MillimetersToFeet = 1.0 / 304.8;
    public const double InchesToFeet = 1.0 / 12.0;

    #endregion

    #region Constants

    public const string ShapeRectangular = "Rectangular";
    public const string ShapeRound = "Round";
    public const string ShapeCircular = "Circular";
    public const string ShapeOval = "Oval";
    public const string ShapeInvalid = "Invalid";
    public const string ShapeUnknown = "Unknown";

    public const string SystemFamilyRectangularDuct = "Rectangular Duct";
    public const string SystemFamilyRoundDuct = "Round Duct";
    public const string SystemFamilyOvalDuct = "Oval Duct";

    public const string SystemFamilyPipes = "Pipe Types";

    public const string ParameterDiameter = "Diameter";
    public const string ParameterWidth = "Width";
    public const string ParameterHeight = "Height";

    /// <summary>
    /// ElementConnectorData.WriteXml writes "Outside" as the insulation type when insulation
    /// thickness is positive. It writes "Inside" when only the lining thickness is positive.
    /// </summary>
    public const string mapOutsideInsulationType = "Outside";
    public const string mapInsideInsulationType = "Inside";

    public const string ParameterInsulationThickness = "Insulation Thickness";
    public const string ParameterLiningThickness = "Lining Thickness";

    #endregion // Constants

    #region for MEPCurveType dropdown

    public const string MEPCurveType = "MEPCurveType";

    /// <summary>
    /// These are static rather than const because typeof is not a compile-time constant. ToString
    /// gives the full type name, such as Autodesk.Revit.DB.Mechanical.DuctType.
    /// </summary>
    public static string DuctType = typeof(DuctType).ToString();
    public static string FlexDuctType = typeof(FlexDuctType).ToString();
    public static string PipeType = typeof(PipeType).ToString();
    public static string FlexPipeType = typeof(FlexPipeType).ToString();

    /// <summary>
    /// Static initializers run in the order they are written, so this list must stay below the four
    /// type-name fields; placed above them, it would capture null strings.
    /// </summary>
    public static List<MEPCurveTypeItem> MEPCurveTypeItems = new List<MEPCurveTypeItem>()
    {
      new MEPCurveTypeItem("Duct (rectangular, round, oval)", DuctType, typeof(DuctType)),
      new MEPCurveTypeItem("Flexible Duct (rectangular, round)", FlexDuctType, typeof(FlexDuctType)),
      new MEPCurveTypeItem("Pipe", PipeType, typeof(PipeType)),
      new MEPCurveTypeItem("Flexible Pipe", FlexPipeType, typeof(FlexPipeType))
    };

    #endregion

    #region for dimension dropdown

    /// <summary>
    /// This starts as the zero vector. It is static and not readonly, so any code can reassign it,
    /// and every reader then sees the new value.
    /// </summary>
    public static XYZ MoveAwayVector = new XYZ(0, 0, 0);

    public static DimTypeItemList DimTypes = new DimTypeItemList()
    {
      new DimTypeItem("Dimension", DimType.Dimension),
      new DimTypeItem("Constant", DimType.Constant),
      new DimTypeItem("Calculation", DimType.Calculation)
    };

    #endregion



    /// <summary>
    /// Eps is the tight tolerance; EpsSqrt is a looser one for comparisons that need more slack.
    /// </summary>
    public const double Eps = 1.0e-9;
    public const double EpsSqrt = 1.0e-5;
    public const double TwoPi = 2.0 * Math.PI;
    public const double Pi = Math.PI;
    public const double HalfPi = 0.5 * Math.PI;
  }
}
