/*
 * Static helpers that an MEP import uses against ImportCmd.ActiveDocument. They find elements by
 * class and name: curve types, family symbols, levels, systems and host faces. They probe MEP
 * curve types by creating a throwaway curve inside a transaction that is rolled back, or whose
 * changes are undone before commit. They assign fitting symbols to duct, pipe and cable tray types
 * by walking connectors, and they turn parameter values into strings. FamiliesIterator and
 * ElementCollector are shared across lookForFamilySymbol calls until Init clears them.
 * GetMEPCurveTypeShape nests in ImportCmd.importTransaction when that transaction has started,
 * while lookForMEPCurveParameters opens its own transaction.
 */
using System;
using System.Diagnostics;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.UI;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Mechanical;
using Autodesk.Revit.UI.Selection;
using Autodesk.Revit.Attributes;

namespace RVTFabExchange
{
  static class RevitUtils
  {
    /// <summary>
    /// Cached iterator over every Family in the document. lookForFamilySymbol builds it lazily and
    /// rewinds it on each call.
    /// </summary>
    public static FilteredElementIterator FamiliesIterator
    {
      get;
      set;
    }

    /// <summary>
    /// Collector that FamiliesIterator was drawn from. lookForFamilySymbol rebuilds both when
    /// either one is null.
    /// </summary>
    public static FilteredElementCollector ElementCollector
    {
      get;
      set;
    }

    /// <summary>
    /// Clearing both cached members makes the next lookForFamilySymbol query the current
    /// ActiveDocument instead of the document the cached collector was built on.
    /// </summary>
    public static void Init()
    {
      FamiliesIterator = null;
      ElementCollector = null;
    }

    /// <summary>
    /// Returns every element of the given document that passes the class filter, in iterator order.
    /// Returns an empty list when none match.
    /// </summary>
    public static List<Element> genericElementLookup(ElementClassFilter elementFilter, Document document)
    {
      List<Element> elements = new List<Element>();
      FilteredElementCollector elementCollector = new FilteredElementCollector(document);
      FilteredElementIterator iterator = elementCollector.WherePasses(elementFilter).GetElementIterator();

      if (null != iterator)
      {
        while (iterator.MoveNext())
        {
          elements.Add(iterator.Current);
        }
      }

      return elements;
    }

    /// <summary>
    /// Scans every MEPCurveType for one whose name matches impItem.Family, ignoring case under the
    /// current culture, and returns the first match. Duct and flex duct types must also have a
    /// probed shape equal to impItem.Shape. Each probe creates and rolls back a temporary curve.
    /// Other curve types are matched by name alone.
    /// </summary>
    public static bool lookForMepCurveType(Import.ImpItem impItem, out MEPCurveType curveType)
    {
      curveType = null;

      ElementClassFilter elementFilter = new ElementClassFilter(typeof(MEPCurveType));
      FilteredElementCollector elementCollector = new FilteredElementCollector(ImportCmd.ActiveDocument);
      elementCollector.WherePasses(elementFilter);

      IList<Element> elements = elementCollector.ToElements();

      foreach (Element element in elements)
      {
        MEPCurveType mepCurveType = element as MEPCurveType;

        if (null != mepCurveType)
        {
          // For example, a DuctType named like impItem.Family whose probe reports Round is skipped
          // when impItem.Shape is Rectangular. A type whose shape cannot be probed is skipped too.
          if ((mepCurveType is DuctType) || (mepCurveType is FlexDuctType))
          {
            if (!GetMEPCurveTypeShape(mepCurveType, out ConnectorProfileType shape) || shape != impItem.Shape)
            {
              continue;
            }
          }

          if (mepCurveType.Name.Equals(impItem.Family, StringComparison.CurrentCultureIgnoreCase))
          {
            curveType = mepCurveType;
            return true;
          }
        }
      }

      return false;
    }

    /// <summary>
    /// Matches the family name and the symbol name with case-sensitive ordinal comparison. On
    /// success it stores the symbol in impItem.FamilySymbol and otherwise leaves that field alone.
    /// If a family with the right name lacks the symbol, scanning continues with later families.
    /// </summary>
    public static bool lookForFamilySymbol(Import.ImpItem impItem)
    {
      bool symbolFound = false;

      if (null == FamiliesIterator || null == ElementCollector)
      {
        ElementCollector = new FilteredElementCollector(ImportCmd.ActiveDocument);
        ElementClassFilter elementClassFilter = new ElementClassFilter(typeof(Family));
        FamiliesIterator = ElementCollector.WherePasses(elementClassFilter).GetElementIterator();
      }

      if (null != FamiliesIterator)
      {
        // The shared iterator may have been left mid-way or at its end by an earlier call, so it
        // is rewound before each search.
        FamiliesIterator.Reset();

        while (!symbolFound && FamiliesIterator.MoveNext())
        {
          Family family = FamiliesIterator.Current as Family;

          if (family.Name.Equals(impItem.Family))
          {
            foreach (FamilySymbol familySymbol in family.Symbols)
            {
              symbolFound = familySymbol.Name.Equals(impItem.FamilySymbolName);

              if (symbolFound)
              {
                impItem.FamilySymbol = familySymbol;
                break;
              }
            }
          }
        }
      }

      return symbolFound;
    }

    /// <summary>
    /// Returns every MEPSystem in the active document. The list is empty when there are none.
    /// </summary>
    public static List<MEPSystem> lookForMEPSystems()
    {
      List<MEPSystem> mepSystems = new List<MEPSystem>();

      FilteredElementCollector elementCollector = new FilteredElementCollector(ImportCmd.ActiveDocument);
      ElementClassFilter filter = new ElementClassFilter(typeof(MEPSystem));
      FilteredElementIterator iterator = elementCollector.WherePasses(filter).GetElementIterator();

      if (null != iterator)
      {
        while (iterator.MoveNext())
        {
          MEPSystem mepSystem = iterator.Current as MEPSystem;
          mepSystems.Add(mepSystem);
        }
      }

      return mepSystems;
    }

    /// <summary>
    /// Returns the first Level whose name matches levelName ignoring case (ordinal). Returns null
    /// when nothing matches, including when levelName is null, since string.Equals gives false for
    /// a null argument.
    /// </summary>
    public static Level lookupForLevel(string levelName)
    {
      Level level = null;

      ElementClassFilter elementFilter = new ElementClassFilter(typeof(Level));
      FilteredElementCollector elementCollector = new FilteredElementCollector(ImportCmd.ActiveDocument);
      ICollection<Element> elements = elementCollector.WherePasses(elementFilter).ToElements();


      foreach (Element element in elements)
      {
        Level levelElement = element as Level;

        if (null != levelElement)
        {
          if (levelElement.Name.Equals(levelName, StringComparison.OrdinalIgnoreCase))
          {
            level = levelElement;
            break;
          }
        }
      }

      return level;
    }

    /// <summary>
    /// True only when the family's HOST_PLACEMENT_TYPE is OneWallBased. Any other placement type, a
    /// null symbol, a null family or a missing parameter gives false.
    /// </summary>
    public static bool elementNeedsHostObject(FamilySymbol familySymbol)
    {
      Parameter hostedParameter = null;
      if (null != familySymbol && null != familySymbol.Family)
      {
        hostedParameter = familySymbol.Family.get_Parameter(BuiltInParameter.HOST_PLACEMENT_TYPE);
      }

      return (null != hostedParameter && hostedParameter.AsInteger() == (int)FamilyPlacementType.OneWallBased);

    }

    /// <summary>
    /// Appends to references, in place, each new reference that is not already present and that is
    /// a surface reference on a HostObject. A duplicate means the same element id and a proximity
    /// that Geom.IsEqual treats as equal. Added items are compared against later ones, so
    /// duplicates inside newReferences are dropped too.
    /// </summary>
    public static void addHostReferences(IList<ReferenceWithContext> references, IList<ReferenceWithContext> newReferences)
    {
      bool found;

      foreach (ReferenceWithContext newReference in newReferences)
      {
        found = false;

        foreach (ReferenceWithContext reference in references)
        {
          // found is reassigned for each existing reference, and the break keeps it true once a
          // duplicate is seen.
          found = newReference.GetReference().ElementId == reference.GetReference().ElementId && Geom.IsEqual(newReference.Proximity, reference.Proximity);

          if (found)
            break;
        }

        if (!found)
        {
          Element element = ImportCmd.ActiveDocument.GetElement(newReference.GetReference().ElementId);

          if ((element is HostObject) && newReference.GetReference().ElementReferenceType == ElementReferenceType.REFERENCE_TYPE_SURFACE)
          {
            references.Add(newReference);
          }
        }
      }
    }


    /// <summary>
    /// Builds a bounding-box filter for the outline, trying the inside filter if the intersect
    /// filter cannot be built, and returns null if neither can. It then returns the first host
    /// object that passes that filter.
    /// </summary>
    public static Element lookForHostObject(Outline outline)
    {
      ElementClassFilter elementFilter = new ElementClassFilter(typeof(HostObject));

      BoundingBoxIntersectsFilter intersectFilter = null;
      BoundingBoxIsInsideFilter insideFilter = null;

      try
      {
        intersectFilter = new BoundingBoxIntersectsFilter(outline);
      }
      catch
      {
        try
        {
          insideFilter = new BoundingBoxIsInsideFilter(outline);
        }
        catch
        {
          return null;
        }
      }

      FilteredElementCollector elementCollector = new FilteredElementCollector(ImportCmd.ActiveDocument);
      // WherePasses narrows the same collector, so the spatial filter chosen above and the
      // HostObject class filter both apply.
      elementCollector.WherePasses(intersectFilter != null ? (ElementFilter)intersectFilter : insideFilter);
      IList<Element> elements = elementCollector.WherePasses(elementFilter).ToElements();

      // The first element the iterator yields is returned, or null when none pass. Which host that
      // is follows collector order, not nearness to the outline.
      FilteredElementIterator iterator = elementCollector.WherePasses(elementFilter).GetElementIterator();
      Element element = null;

      if (null != iterator)
      {
        while (iterator.MoveNext())
        {
          element = iterator.Current;

          if (null != element)
            break;
        }
      }

      return element;
    }

    /// <summary>
    /// Looks for a host object with a planar face that points along outVec and lies at most one
    /// foot behind the origin, under it. Ceiling faces are horizontal, wall faces vertical, and
    /// MEPCurve asks for a run. Returns null, with a null face, when no host has such a face.
    /// </summary>
    public static Element lookForHostObject(out Face face, HostFaceType hostFaceType, XYZ origin, XYZ outVec, XYZ widthVec, XYZ heightVec)
    {
      face = null;
      XYZ normal = outVec.Normalize();
      // The direction counts as horizontal when the normal's Z is within 1e-6 of ±1, that is,
      // pointing straight up or down.
      bool horizontal = Geom.IsEqual(Math.Abs(normal.Z), 1.0, 0.000001);

      // For types other than MEPCurve and WallOrCeiling, the direction must agree with the
      // requested type. Ceiling needs a horizontal normal and any other such type a non-horizontal
      // one. For example, Ceiling with outVec (1,0,0) gives horizontal false, so (true) != false
      // returns null at once.
      if (hostFaceType != HostFaceType.MEPCurve && hostFaceType != HostFaceType.WallOrCeiling
          && (hostFaceType == HostFaceType.Ceiling) != horizontal)
        return null;

      Options options = ImportCmd.UIApplication.Application.Create.NewGeometryOptions();

      // Every HostObject in the document is scanned and its geometry computed, so cost grows with
      // the number of hosts.
      foreach (Element element in genericElementLookup(new ElementClassFilter(typeof(HostObject)), ImportCmd.ActiveDocument))
      {
        // MEPCurve hosts are searched only when MEPCurve is requested, and then only MEPCurve
        // hosts.
        if ((element is MEPCurve) != (hostFaceType == HostFaceType.MEPCurve))
          continue;

        foreach (GeometryObject geometryObject in element.get_Geometry(options).Objects)
        {
          Solid solid = geometryObject as Solid;

          if (null == solid)
            continue;

          foreach (Face candidate in solid.Faces)
          {
            PlanarFace planarFace = candidate as PlanarFace;

            // The face normal must point the same way as outVec within tolerance. Faces pointing
            // the opposite way are skipped.
            if (null == planarFace || !planarFace.Normal.IsCodirectionalTo(normal, 0.000001))
              continue;

            // The signed distance from the face plane to origin, positive in front of the face.
            // For example, a face at z=3 with normal (0,0,-1) and an origin at z=2.5 gives
            // (−0.5)·(−1)=0.5. That passes, and the projected point lands at z=3.
            double distance = (origin - planarFace.Origin).DotProduct(normal);

            // The projected point must also lie within the face's outline, so a coplanar face
            // elsewhere is rejected. The first qualifying face wins, not the nearest.
            if (distance > -0.000001 && distance <= 1.0 && isOnFace(planarFace, origin - distance * normal))
            {
              face = planarFace;
              return element;
            }
          }
        }
      }

      return null;
    }

    /// <summary>
    /// Triangulates the face and tests whether the point lies in any triangle. For each edge, the
    /// cross product of the edge with the point offset must not point against the triangle normal
    /// n, with −1e-6 slack so edge points count. Only the side of each edge is checked, not
    /// distance from the plane. For example, a(0,0,0), b(1,0,0), c(0,1,0) and point (0.2,0.2,0)
    /// give 0.2, 0.6 and 0.2, so the point is inside.
    /// </summary>
    private static bool isOnFace(Face face, XYZ point)
    {
      Mesh mesh = face.Triangulate();

      for (int i = 0; i < mesh.NumTriangles; i++)
      {
        MeshTriangle triangle = mesh.get_Triangle(i);
        XYZ a = triangle.get_Vertex(0);
        XYZ b = triangle.get_Vertex(1);
        XYZ c = triangle.get_Vertex(2);
        XYZ n = (b - a).CrossProduct(c - a);

        if ((b - a).CrossProduct(point - a).DotProduct(n) > -0.000001
            && (c - b).CrossProduct(point - b).DotProduct(n) > -0.000001
            && (a - c).CrossProduct(point - c).DotProduct(n) > -0.000001)
          return true;
      }

      return false;
    }

    /// <summary>
    /// Creates a one-unit curve of the type's class from the origin along X. It must run inside an
    /// open transaction, since it modifies the document. It returns null for any class not handled
    /// here, and for a cable tray type that CableTray.IsValidCableTrayType rejects.
    /// </summary>
    public static MEPCurve createMEPCurve(MEPCurveType curveType)
    {
      if (curveType is DuctType)
      {
        return ImportCmd.ActiveDocument.Create.NewDuct(XYZ.Zero, new XYZ(1, 0, 0), curveType as DuctType);
      }

      if (curveType is FlexDuctType)
      {
        return ImportCmd.ActiveDocument.Create.NewFlexDuct(new List<XYZ>() { XYZ.Zero, new XYZ(1, 0, 0) }, curveType as FlexDuctType);
      }

      if (curveType is Autodesk.Revit.DB.Plumbing.PipeType)
      {
        return ImportCmd.ActiveDocument.Create.NewPipe(XYZ.Zero, new XYZ(1, 0, 0), curveType as Autodesk.Revit.DB.Plumbing.PipeType);
      }

      if (curveType is Autodesk.Revit.DB.Plumbing.FlexPipeType)
      {
        return ImportCmd.ActiveDocument.Create.NewFlexPipe(new List<XYZ>() { XYZ.Zero, new XYZ(1, 0, 0) }, curveType as Autodesk.Revit.DB.Plumbing.FlexPipeType);
      }

      if (curveType is Autodesk.Revit.DB.Electrical.CableTrayType)
      {
        ElementId curveTypeId = curveType.Id;

        if (Autodesk.Revit.DB.Electrical.CableTray.IsValidCableTrayType(ImportCmd.ActiveDocument, curveTypeId))
          return Autodesk.Revit.DB.Electrical.CableTray.Create(ImportCmd.ActiveDocument, curveTypeId, XYZ.Zero, new XYZ(1, 0, 0), ElementId.InvalidElementId);
      }

      return null;
    }

    /// <summary>
    /// Learns a type's shape by creating a throwaway curve and reading its first connector's shape.
    /// It returns true only when that shape is not Invalid.
    /// </summary>
    public static bool GetMEPCurveTypeShape(MEPCurveType curveType, out ConnectorProfileType shape)
    {
      // Invalid serves as the "no shape" marker that GetShape and GetMepShapeFromConnector also
      // return.
      shape = ConnectorProfileType.Invalid;
      bool useSubTransaction;
      SubTransaction mepCurveTransaction = null;

      Transaction transaction = null;

      // When the import transaction is already running, a SubTransaction nests inside it.
      // Otherwise a standalone Transaction is opened.
      if (ImportCmd.importTransaction.HasStarted())
      {
        useSubTransaction = true;
        mepCurveTransaction = new SubTransaction(ImportCmd.ActiveDocument);
      }
      else
      {
        useSubTransaction = false;
        transaction = new Transaction(ImportCmd.ActiveDocument, "Create Curves");
      }

      try
      {
        if (useSubTransaction)
          mepCurveTransaction.Start();
        else
          transaction.Start();

        MEPCurve curve = RevitUtils.createMEPCurve(curveType);

        if (null != curve)
        {
          shape = RevitUtils.GetMepShapeFromConnector(curve.ConnectorManager);
        }
      }
      catch(Exception)
      {
      }
      finally
      {
        // Rolling back on every path removes the probe curve, so the document is left as it was.
        if (useSubTransaction)
          mepCurveTransaction.RollBack();
        else
          transaction.RollBack();
      }

      return shape != ConnectorProfileType.Invalid;
    }

    /// <summary>
    /// Returns the first element of the given class whose probed shape equals shape. Each candidate
    /// costs one create-and-rollback probe. A null type returns null.
    /// </summary>
    public static MEPCurveType lookForMEPCurveFamily(Type type, ConnectorProfileType shape)
    {

      if (null != type)
      {

        FilteredElementCollector elementCollector = new FilteredElementCollector(ImportCmd.ActiveDocument);
        ElementClassFilter filter = new ElementClassFilter(type);
        FilteredElementIterator iterator = elementCollector.WherePasses(filter).GetElementIterator();

        if (null != iterator)
        {
          while (iterator.MoveNext())
          {
            MEPCurveType curveType = iterator.Current as MEPCurveType;

            // An Invalid shape means any shape, so the first element of the class is returned
            // without probing.
            if (shape == ConnectorProfileType.Invalid)
            {
              return curveType;
            }
            else if (GetMEPCurveTypeShape(curveType, out ConnectorProfileType curveShape))
            {
              if (shape == curveShape)
              {
                return curveType;
              }
            }
          }
        }
      }

      return null;
    }

    /// <summary>
    /// Searches only when curve is still null and stores the result back into it, so repeated calls
    /// reuse a found type. A null result is not kept, so the search repeats next time.
    /// </summary>
    public static MEPCurveType lookForMEPCurveFamily(ref MEPCurveType curve, Type type, ConnectorProfileType shape)
    {
      if (null == curve)
        curve = lookForMEPCurveFamily(type, shape);

      return curve;
    }

    /// <summary>
    /// Uses impItem.Shape as the wanted shape. An Invalid shape there returns the first element of
    /// the class.
    /// </summary>
    public static Element lookForMEPCurveFamily(Import.ImpItem impItem, Type type)
    {
      return lookForMEPCurveFamily(type, impItem.Shape);
    }

    /// <summary>
    /// Opens the family's document, adds one MappingDimension with a null second argument for each
    /// parameter that IsWantedParameter accepts, then closes it. A null family shows a dialog and
    /// returns false.
    /// </summary>
    public static bool lookForFamilyParameters(Family family, Import.MappingDimensions dimensionMappings)
    {
      if (null != family)
      {
        Document familyDocument = ImportCmd.ActiveDocument.EditFamily(family);
        FamilyManager manager = familyDocument.FamilyManager;
        foreach (FamilyParameter famParam in manager.Parameters)
        {
          if(IsWantedParameter(famParam.Definition))
            dimensionMappings.Add(new Import.MappingDimension(famParam.Definition.Name, null));
        }

        // Closing with false discards the family document without saving, so the project's family
        // is unchanged.
        familyDocument.Close(false);

        return true;      
      }

      TaskDialog.Show("Invalid Parameters", "No parameters was found.\nMaybe you selected an invalid family.");
      return false;
    }

    /// <summary>
    /// Maps a type name to a System.Type through Constants.MEPCurveTypeItems, ignoring case. A null
    /// name or no match returns null.
    /// </summary>
    public static Type lookForMEPCurveTypeClass(string typeName)
    {
      if (null != typeName)
      {
        foreach (MEPCurveTypeItem curveType in Constants.MEPCurveTypeItems)
        {
          if (curveType.TypeName.Equals(typeName, StringComparison.OrdinalIgnoreCase))
            return curveType.Type;
        }
      }

      return null;
    }

    /// <summary>
    /// Collects items whose family symbol is not in the document and returns true only when none
    /// are missing. Items with no Family are skipped, as are items whose symbol name equals
    /// Constants.MEPCurveType. As a side effect, lookForFamilySymbol sets FamilySymbol on the items
    /// it finds.
    /// </summary>
    public static bool CheckFamiliesInCurrentDocument(List<Import.ImpItem> impFamilyItems, out List<Import.ImpItem> notFoundFamilies)
    {
      notFoundFamilies = new List<Import.ImpItem>();

      foreach (Import.ImpItem impItem in impFamilyItems)
      {
        if (null == impItem.Family)
          continue;

        if (null != impItem.FamilySymbolName && impItem.FamilySymbolName.Equals(Constants.MEPCurveType, StringComparison.OrdinalIgnoreCase))
          continue;

        if (RevitUtils.lookForFamilySymbol(impItem))
          continue;

        notFoundFamilies.Add(impItem);
      }

      return notFoundFamilies.Count == 0;
    }

    /// <summary>
    /// Creates a probe curve to list its wanted parameters, deletes it, and commits, so the net
    /// change is nothing; if that throws, the transaction is rolled back. This starts its own
    /// transaction and so cannot run while another transaction is open.
    /// </summary>
    public static bool lookForMEPCurveParameters(MEPCurveType curveType, Import.MappingDimensions dimensionMappings)
    {
      Transaction transaction = new Transaction(ImportCmd.ActiveDocument, "CurveParams");
      transaction.Start();

      try
      {
        // createMEPCurve returns null for an unsupported class. The empty transaction is then
        // committed and false returned.
        MEPCurve curve = createMEPCurve(curveType);

        bool created = false;

        if (null != curve)
        {
          created = true;

          foreach (Parameter param in curve.Parameters)
          {
            // The if has no braces, so the Add below the blank line is its body and runs only for
            // wanted parameters.
            if( IsWantedParameter(param.Definition) )

            dimensionMappings.Add(new Import.MappingDimension(param.Definition.Name, null));
          }

          // The probe curve is deleted before the commit, so the commit keeps no new element.
          ImportCmd.ActiveDocument.Delete(curve);
        }

        transaction.Commit();

        return created;
      }
      catch
      {
        // A failed probe leaves no transaction open behind it.
        transaction.RollBack();
        throw;
      }
    }

    /// <summary>
    /// True when the definition's parameter group, compared as an integer, equals one of seven
    /// fixed values. Every other group is rejected.
    /// </summary>
    public static bool IsWantedParameter(Definition definition)
    {
      if ((int)definition.ParameterGroup == -5000101 ||
        (int)definition.ParameterGroup == -5000119 ||
        (int)definition.ParameterGroup == -1 ||
        (int)definition.ParameterGroup == -5000127 ||
        (int)definition.ParameterGroup == -5000126 ||
        (int)definition.ParameterGroup == -5000125 ||
        (int)definition.ParameterGroup == -5000113)
      {
        return true;
      }

      return false;
    }

    /// <summary>
    /// Splits a string-valued built-in parameter at commas, for example "A,,B" into "A", "" and
    /// "B". Returns null when the parameter is missing, not stored as a string, or has a null
    /// value. The pattern has no regex specials, so it splits on each literal comma.
    /// </summary>
    public static string[] GetParameter(BuiltInParameter parameter, Element element)
    {
      string[] theValue = null;
      Parameter param = element.get_Parameter(parameter);
      if (null != param && StorageType.String == param.StorageType)
      {
        string str = param.AsString();

        if (null != str)
        {
          theValue = System.Text.RegularExpressions.Regex.Split(str, ",");
        }
      }

      return theValue;
    }

    public static Parameter GetParameter(string parameter, Element element)
    {
      return element.get_Parameter(parameter);
    }

    public static Parameter GetBuiltInParameter(BuiltInParameter parameter, Element element)
    {
      return element.get_Parameter(parameter);
    }

    /// <summary>
    /// Returns 0 for a null parameter or non-double storage, so a caller cannot tell those cases
    /// from a stored zero.
    /// </summary>
    public static double GetParameterValue(Parameter param)
    {
      double theValue = 0;
      if (null != param && StorageType.Double == param.StorageType)
      {
        theValue = param.AsDouble();
      }

      return theValue ;
    }

    /// <summary>
    /// Calls to methods marked Conditional("DEBUG"), along with their argument evaluation, are
    /// compiled away unless DEBUG is defined.
    /// </summary>
    [Conditional("DEBUG")]
    private static void compareParameter(Element element, string stringParam, BuiltInParameter builtInParam)
    {
    }

    [Conditional("DEBUG")]
    private static void compareInsulationParameter(Element element)
    {
      compareParameter(element, Constants.ParameterInsulationThickness, BuiltInParameter.RBS_CURVE_INSULATION_THICKNESS_PARAM);
    }

    [Conditional("DEBUG")]
    private static void compareLiningParameter(Element element)
    {
      // The connector comes from the MEPCurve when the element is one, otherwise from the
      // FamilyInstance's MEP model.
      MEPCurve mepCurve = element as MEPCurve;
      FamilyInstance familyInstance = element as FamilyInstance;

      Connector connector = getFirstConnector(mepCurve != null ? mepCurve.ConnectorManager : familyInstance.MEPModel.ConnectorManager);

      Domain domain = connector.Domain;

      compareParameter(element, Constants.ParameterLiningThickness, BuiltInParameter.RBS_CURVE_LINING_THICKNESS_PARAM);
    }

    /// <summary>
    /// Reads insulation thickness by parameter name, giving 0 when the parameter is absent or not a
    /// double.
    /// </summary>
    public static double GetInsulationThickness(Element element)
    {
      return GetParameterValue(GetParameter(Constants.ParameterInsulationThickness, element));
    }

    /// <summary>
    /// The element must carry the named parameter, and the call needs an open transaction because
    /// Set modifies the document.
    /// </summary>
    public static void SetInsulationThickness(Element element, double value)
    {
      GetParameter(Constants.ParameterInsulationThickness, element).Set(value);
    }

    public static double GetLiningThickness(Element element)
    {
      return GetParameterValue(GetParameter(Constants.ParameterLiningThickness, element));
    }

    public static void SetLiningThickness(Element element, double value)
    {
      GetParameter(Constants.ParameterLiningThickness, element).Set(value);
    }

    /// <summary>
    /// Returns the cross product of the X axes of the first two connectors. For example, axes
    /// (1,0,0) and (0,1,0) give (0,0,1), while parallel axes give a zero vector. The fitting needs
    /// at least two connectors.
    /// </summary>
    public static XYZ fittingNormal(MechanicalFitting fitting)
		{
      ConnectorSet connectors = fitting.ConnectorManager.Connectors;
      ConnectorSetIterator it = connectors.ForwardIterator();

      it.MoveNext();
			Connector c1 = it.Current as Connector;

			it.MoveNext();
			Connector c2 = it.Current as Connector;

			return c1.CoordinateSystem.BasisX.CrossProduct(c2.CoordinateSystem.BasisX);
		}

		/// <summary>
		/// Returns null when the set is empty. Otherwise returns the first connector in forward
		/// iteration order.
		/// </summary>
		public static Connector getFirstConnector(ConnectorSet connectors)
		{
      ConnectorSetIterator it = connectors.ForwardIterator();
      if (!it.MoveNext())
				return null;

			return it.Current as Connector;
		}

		/// <summary>
		/// Checks for a null or empty connector set before iterating.
		/// </summary>
		public static Connector getFirstConnector(ConnectorManager connectorManager)
		{
      if ((connectorManager.Connectors == null) || (connectorManager.Connectors.Size <= 0))
      {
        return null;
      }

      return getFirstConnector(connectorManager.Connectors);
		}

		/// <summary>
		/// Domain of the first connector, or DomainUndefined when there is none.
		/// </summary>
		public static Domain GetMepDomainFromConnector(ConnectorManager connectorManager)
		{
			Connector connector = getFirstConnector(connectorManager);

			if (null == connector)
			{
				return Domain.DomainUndefined;
			}

			return connector.Domain;
		}

		/// <summary>
		/// Shape of the first connector, or Invalid when there is none. GetMEPCurveTypeShape relies
		/// on that Invalid.
		/// </summary>
		public static ConnectorProfileType GetMepShapeFromConnector(ConnectorManager connectorManager)
		{
			Connector connector = getFirstConnector(connectorManager);

			if (null == connector)
			{
				return ConnectorProfileType.Invalid;
			}

			return connector.Shape;
		}

		public static string GetMepShapeStringFromConnector(ConnectorManager connectorManager)
		{
			return GetShapeString(GetMepShapeFromConnector(connectorManager));
		}

		/// <summary>
		/// Maps the three known shapes to their Constants text. Every other value becomes
		/// ShapeUnknown, which GetShape turns back into Invalid.
		/// </summary>
		public static string GetShapeString(ConnectorProfileType shape)
		{
			switch (shape)
			{
				case ConnectorProfileType.Rectangular:
					return Constants.ShapeRectangular;
				case ConnectorProfileType.Round:
					return Constants.ShapeRound;
				case ConnectorProfileType.Oval:
					return Constants.ShapeOval;
			}

			return Constants.ShapeUnknown;
		}

		/// <summary>
		/// The inverse of GetShapeString, ignoring case, with ShapeCircular accepted as a second
		/// name for Round. shapeString must not be null.
		/// </summary>
		public static ConnectorProfileType GetShape(string shapeString)
		{
			if (shapeString.Equals(Constants.ShapeRectangular, StringComparison.OrdinalIgnoreCase))
				return ConnectorProfileType.Rectangular;

			if (shapeString.Equals(Constants.ShapeRound, StringComparison.OrdinalIgnoreCase) || shapeString.Equals(Constants.ShapeCircular, StringComparison.OrdinalIgnoreCase))
				return ConnectorProfileType.Round;

			if (shapeString.Equals(Constants.ShapeOval, StringComparison.OrdinalIgnoreCase))
				return ConnectorProfileType.Oval;

			return ConnectorProfileType.Invalid;
		}

		public static bool IsEndConnector(ConnectorType connType)
		{
			return connType == ConnectorType.End;
		}

		public static bool IsPhysicalConnector(ConnectorType connType)
		{
			return connType == ConnectorType.Physical;
		}

		/// <summary>
		/// Returns the first End connector in AllRefs whose owner is a different element, meaning
		/// the element joined across this connector. Returns null when there is none.
		/// </summary>
		private static Connector GetConnectedConnector(Connector connector)
		{
			Connector compareWith = null;
			foreach (Connector other in connector.AllRefs)
			{
				if (IsEndConnector(other.ConnectorType))
				{
					if (! other.Owner.Id.IntegerValue.Equals(connector.Owner.Id.IntegerValue))
					{
						compareWith = other;
						break;
					}
				}
			}
			return compareWith;
		}

		/// <summary>
		/// Walks from a connector to the nearest MEPCurve and sets symbol as that curve type's
		/// routing part, in the slot chosen by partType. The change applies to every curve of that
		/// type and needs an open transaction. Through a fitting, the result is whatever the last
		/// branch visited returned.
		/// </summary>
		public static bool setFamilySymbolInMEPCurve(Connector connector, FamilySymbol symbol, PartType partType)
		{
			Element element = connector.Owner;

			FamilyInstance familyInstance = element as FamilyInstance;
			MEPCurve mepCurve = element as MEPCurve;

      bool reachedCurve = (null != mepCurve);
      
			if (!reachedCurve)
			{
				if (null != familyInstance)
				{
					ConnectorSet connectors = familyInstance.MEPModel.ConnectorManager.Connectors;
					foreach (Connector fittingConnector in connectors)
					{
						// Skipping the connector we arrived through keeps the walk from going back
						// to where it came from.
						if (fittingConnector != connector)
						{
							Connector otherConnector = GetConnectedConnector(fittingConnector);

							if (null != otherConnector)
							{
								reachedCurve = setFamilySymbolInMEPCurve(otherConnector, symbol, partType);
							}
						}
					}
				}

				return reachedCurve;
			}

			// The slot set depends on the connector's domain and the curve's class together. Any
			// other pairing assigns nothing but still returns true.
			Domain domain = connector.Domain;

			if (domain == Domain.DomainHvac)
			{
				Duct duct = mepCurve as Duct;

				if (null != duct)
				{
					DuctType ductType = duct.DuctType;
					switch (partType)
					{
						case PartType.Elbow:
							ductType.Elbow = symbol;
							break;
						case PartType.Cross:
							ductType.Cross = symbol;
							break;
						case PartType.Tee:
							ductType.Tee = symbol;
							break;
						case PartType.Tap:
						case PartType.TapAdjustable:
							ductType.Tap = symbol;
							break;
						case PartType.Transition:
							ductType.Transition = symbol;
							break;
						case PartType.Union:
							ductType.Union = symbol;
							break;
						// Only duct types have a multi-shape transition slot. Pipe types report
						// MultiportTransition as unknown.
						case PartType.MultiportTransition:
							ductType.MultiShapeTransition = symbol;
							break;
						default:
							ImportCmd.Reports.AddError(false, "(InsertFitting) Unknown duct type fitting type: " + partType.ToString());
							break;
					}
				}
			}

			if (domain == Domain.DomainPiping)
			{
				Autodesk.Revit.DB.Plumbing.Pipe pipe = mepCurve as Autodesk.Revit.DB.Plumbing.Pipe;

				if (null != pipe)
				{

					Autodesk.Revit.DB.Plumbing.PipeType pipeType = pipe.PipeType;
					switch (partType)
					{
						case PartType.Elbow:
							pipeType.Elbow = symbol;
							break;
						case PartType.Cross:
							pipeType.Cross = symbol;
							break;
						case PartType.Tee:
							pipeType.Tee = symbol;
							break;
						case PartType.Tap:
						case PartType.TapAdjustable:
							pipeType.Tap = symbol;
							break;
						case PartType.Transition:
							pipeType.Transition = symbol;
							break;
						case PartType.Union:
							pipeType.Union = symbol;
							break;
						default:
							ImportCmd.Reports.AddError(false, "(InsertFitting) Unknown duct type fitting type: " + partType.ToString());
							break;
					}
				}
			}

			if (domain == Domain.DomainCableTrayConduit)
			{
				Autodesk.Revit.DB.Electrical.CableTray cableTray = mepCurve as Autodesk.Revit.DB.Electrical.CableTray;

				if (null != cableTray)
				{
					// Each cable tray Up/Down pair shares one slot, so both directions set the
					// same Tee, Transition, Cross or Elbow.
					ElementId cableTrayTypeId = cableTray.GetTypeId();
					Autodesk.Revit.DB.Electrical.CableTrayType cableTrayType = ImportCmd.ActiveDocument.get_Element(cableTrayTypeId) as Autodesk.Revit.DB.Electrical.CableTrayType;

					switch (partType)
					{
						case PartType.CableTrayTeeUp:
							cableTrayType.Tee = symbol;
							break;
						case PartType.CableTrayTeeDown:
							cableTrayType.Tee = symbol;
							break;
						case PartType.CableTrayTransitionUp:
							cableTrayType.Transition = symbol;
							break;
						case PartType.CableTrayTransitionDown:
							cableTrayType.Transition = symbol;
							break;
						case PartType.CableTrayCrossUp:
							cableTrayType.Cross = symbol;
							break;
						case PartType.CableTrayCrossDown:
							cableTrayType.Cross = symbol;
							break;
						case PartType.CableTrayElbowHorizontalUp:
							cableTrayType.Elbow = symbol;
							break;
						case PartType.CableTrayElbowHorizontalDown:
							cableTrayType.Elbow = symbol;
							break;
						case PartType.CableTrayElbowVerticalUp:
							cableTrayType.Elbow = symbol;
							break;
						case PartType.CableTrayElbowVerticalDown:
							cableTrayType.Elbow = symbol;
							break;
						default:
							ImportCmd.Reports.AddError(false, "(InsertFitting) Unknown Cable Tray fitting type: " + partType.ToString());
							break;
					}
				}
			}

			return reachedCurve;
		}

		// Static helpers
		public static string GetElementName(ElementId id)
		{
			// Returns "Duct or Pipe" for any MEPCurve, including cable trays, and "'Family'(Type)"
			// for a family instance. Any other element gives its own name. The id must resolve to
			// an element.
			Element element = ImportCmd.ActiveDocument.get_Element(id);
			MEPCurve mepCurve = element as MEPCurve;

			FamilyInstance familyInstance = element as FamilyInstance;

			if (null != mepCurve)
				return "Duct or Pipe";

			if (null != familyInstance)
			{
				return string.Format("'{0}'({1})", familyInstance.Symbol.Family.Name, familyInstance.Name);
			}

			return element.Name;
		}

		/// <summary>
		/// Reads FAMILY_CONTENT_PART_TYPE from the symbol's family and casts its integer to
		/// PartType. The parameter must exist.
		/// </summary>
		public static PartType getCableTrayPartType(FamilyInstance familyInstance)
		{
			Parameter parameter = familyInstance.Symbol.Family.get_Parameter(BuiltInParameter.FAMILY_CONTENT_PART_TYPE);
			return (PartType)parameter.AsInteger();
		}

		public static string CableTraySystemName()
		{
			// The same text as the name of the Domain.DomainCableTrayConduit enum member.
			return "DomainCableTrayConduit";
		}

		/// <summary>
		/// True for every domain except the four listed, so DomainCableTrayConduit and any other
		/// value count as cable tray.
		/// </summary>
		public static bool IsCableTrayDomain(Domain domain)
		{
			if (domain == Domain.DomainHvac) return false;
			if (domain == Domain.DomainElectrical) return false;
			if (domain == Domain.DomainPiping) return false;
			if (domain == Domain.DomainUndefined) return false;
			return true;
		}

		/// <summary>
		/// Tap and TapAdjustable are take-offs. IsTakeOffOrCap adds Cap to them.
		/// </summary>
		public static bool IsTakeOff(PartType partType)
		{
			return partType == PartType.TapAdjustable ||
						 partType == PartType.Tap;
		}
		public static bool IsTakeOffOrCap(PartType partType)
		{
			return IsTakeOff(partType) || partType == Autodesk.Revit.DB.PartType.Cap;
		}


    /// <summary>
    /// One row of a parameter listing, pairing a BuiltInParameter, its Parameter and a display
    /// string built by getParams.
    /// </summary>
    public class ParameterData
    {
      BuiltInParameter _enum;
      Parameter _parameter;
      string _valueString;
      public ParameterData(
        BuiltInParameter bip,
        Parameter parameter,
        string valueStringOrElementDescription)
      {
        _enum = bip;
        _parameter = parameter;
        _valueString = valueStringOrElementDescription;
      }

      public string Enum
      {
        get { return _enum.ToString(); }
      }

      public string Name
      {
        get { return _parameter.Definition.Name; }
      }

      public string Type
      {
        get
        {
          // For example, a length parameter stored as a double reads "Double/Length". With an
          // Invalid parameter type it reads just "Double".
          ParameterType ptype = _parameter.Definition.ParameterType;
          string s = (ptype == ParameterType.Invalid)
            ? "" : "/" + ptype.ToString();
          return _parameter.StorageType + s;
        }
      }
    }

    /// <summary>
    /// Shows the wait cursor until Dispose restores the earlier one on the same thread.
    /// </summary>
    private class WaitCursor : IDisposable
    {
      System.Windows.Forms.Cursor _oldCursor;
      public WaitCursor()
      {
        _oldCursor = System.Windows.Forms.Cursor.Current;
        System.Windows.Forms.Cursor.Current
          = System.Windows.Forms.Cursors.WaitCursor;
      }
      public void Dispose()
      {
        System.Windows.Forms.Cursor.Current = _oldCursor;
      }
    }

		/// <summary>
		/// Tries every BuiltInParameter value on the element and keeps those it has. ElementId
		/// values are shown as element descriptions, and all others through AsValueString. A wait
		/// cursor is shown while it runs.
		/// </summary>
		public static List<ParameterData> getParams(Element e)
    {
      List<ParameterData> ret = new List<ParameterData>();

      WaitCursor crs = new WaitCursor();

      Array bips = Enum.GetValues( typeof(BuiltInParameter));

      foreach (BuiltInParameter bip in bips)
      {
        try
        {
          Parameter parameter = e.get_Parameter(bip);

          if (null != parameter)
          {
            string valueStringOrElementDescription = (StorageType.ElementId == parameter.StorageType)
              ? RevitUtils.GetParameterStringValue(parameter, ImportCmd.ActiveDocument )
              : parameter.AsValueString();

            ret.Add(new ParameterData(bip, parameter, valueStringOrElementDescription));
          }
        }
        catch (Exception)
        {/* a few of these seem to cause crashes */
        }
      }

      crs.Dispose();
      return ret;
    }

    /// <summary>
    /// Orders references by ascending Proximity and returns 0 on ties, fit for List.Sort.
    /// </summary>
    static int ProximityComparison(ReferenceWithContext x, ReferenceWithContext y)
    {
      return x.Proximity > y.Proximity ? 1
         : x.Proximity < y.Proximity ? -1
         : 0;
    }
    // Get the value of a parameter as it is seen in the revit UI

    public static string GetParameterStringValue( Parameter param, Document doc )
    {
      // For an ElementId parameter with a document, a negative id is printed as a number with no
      // lookup. Any other id is described as "Category 'Name' id". Without a document, the plain
      // overload prints the raw id.
      string s;
      if (StorageType.ElementId == param.StorageType && doc != null)
      {
        ElementId idElem = param.AsElementId();
        int id = idElem.IntegerValue;
        if (0 > id)
        {
          s = id.ToString();
        }
        else
        {
          // The element for a non-negative id must exist, since ElementDescription reads its
          // Category and Name.
          Element elem = doc.get_Element(idElem);

          s = ElementDescription(elem, true);
        }
      }
      else
      {
        s = GetParameterStringValue(param);
      }
      return s;
    }

    /// <summary>
    /// Return a string identifying the element from its Revit UI parameter value representation
    /// "{0} '{1}' {2}"
    /// including category/class, element name, and optionally elementid
    /// </summary>
    public static string ElementDescription(Element e)
    {
      // Uses the category name, or the CLR type name when the element has no category.
      string s = (null == e.Category)
        ? e.GetType().Name
        : e.Category.Name;

      if (null != e.Name)
      {
        s += " '" + e.Name + "'";
      }
      return s;
    }

    public static string ElementDescription(Element e, bool includeId)
    {
      string s = ElementDescription(e);

      if (includeId)
      {
        // Appends a space and the integer id, for example "Walls 'Generic' 12345".
        s += " " + e.Id.IntegerValue.ToString();
      }

      return s;
    }

    /// <summary>
    /// At most two decimals, with trailing zeros dropped: 3.14159 gives "3.14" and 2.0 gives "2".
    /// The separator follows the current culture.
    /// </summary>
    public static string RealString(double a)
    {
      return a.ToString("0.##");
    }

    /// <summary>
    /// Returns the raw stored value, so doubles are in internal units rather than display units.
    /// String storage may return null.
    /// </summary>
    public static string GetParameterStringValue( Parameter param )
    {
      string s;

      switch (param.StorageType)
      {
        case StorageType.Double:
          s = RevitUtils.RealString(param.AsDouble());
          break;
        case StorageType.Integer:
          s = param.AsInteger().ToString();
          break;
        case StorageType.String:
          s = param.AsString();
          break;
        case StorageType.ElementId:
          s = param.AsElementId().IntegerValue.ToString();
          break;
        case StorageType.None:
          s = "?NONE?";
          break;
        default:
          s = "?ELSE?";
          break;
      }
      return s;
    }

  }
}
