/*
 * Collects one element's export data: type names, service names, guid, insulation and lining
 * thickness, level, transform, flexible-spline control points and its connectors. The caller fills
 * these public fields and then calls a writer. Write emits one text row: type1, type2, the word
 * Standard and the connector count, then each connector's fields, then a newline. WriteXml puts
 * the guid on the given root, adds type, service, optional insulation, level, transform and spline
 * elements, and then a connector set that each ConnectorData fills.
 */
#region Header

using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;

#endregion // Header



namespace RVTFabExchange.Export
{
  internal class ElementConnectorData
  {
    #region Properties
    public string type1;
    public string type2;
    /// <summary>
    /// service_names is read in parallel with service_types at the same index, so when it is not
    /// null it must be at least as long.
    /// </summary>
    public string[] service_names;
    public string[] service_types;

    public string guid;

    public List<ConnectorData> connectors = new List<ConnectorData>();

    public double InsulationThickness;
    public double LiningThickness;
    public string Level;
    /// <summary>
    /// When set, matrix must hold at least 16 doubles, because WriteXml reads exactly 16.
    /// </summary>
    public double[] matrix;
    /// <summary>
    /// splineControls stores three doubles per control point, so it needs at least 3 *
    /// splineControlCount values.
    /// </summary>
    public int splineControlCount;
    public double[] splineControls;
    #endregion // Properties
    #region Constructors

    public ElementConnectorData()
    {
      // A zero count means the spline list element is skipped entirely.
      splineControlCount = 0;
    }

    #endregion // Constructors

    public void Write(StreamWriter streamWriter)
    {
      // For example, type1 "Duct", type2 "Round" and two connectors start the row with
      // "Duct,Round,Standard,2".
      streamWriter.Write("{0},{1},Standard,{2}", this.type1, this.type2, this.connectors.Count);

      foreach (ConnectorData cdata in this.connectors)
      {
        cdata.Write(streamWriter);
      }
      streamWriter.Write(streamWriter.NewLine);
    }

    public unsafe void WriteXml(bXMLManaged.bXMLWrapper bXMLWriter, IntPtr slx_root)
    {
      // The guid becomes an attribute of the root itself, not a child element.
      bXMLWriter.SetTextAttribute(slx_root, bXMLManaged.Attribute.GUID, this.guid);

      // Set the element type
      IntPtr eleFabType = bXMLWriter.AddChildElement(slx_root, bXMLManaged.Tag.FABRICATIONCABLE);

      string type = type1;

      // type2 must not be null because Trim is called on it. "Duct" with "Round" gives
      // "Duct_Round", while a blank type2 leaves just "Duct".
      if (this.type2.Trim() != string.Empty)
      {
        type += "_" + type2;
      }

      bXMLWriter.SetText(eleFabType, type);

      // Set the element service
      IntPtr eleFabService = bXMLWriter.AddChildElement(slx_root, bXMLManaged.Tag.FABRICATIONSERVICE);

      string service = string.Empty;

      // Each pass overwrites service, so only the last index counts. For example, types
      // {"Supply","Return"} with names {"A",""} give "Return".
      for (int i = 0; service_types != null && (i < service_types.Count()); i++)
      {
        service = service_types[i];
        if (service_names != null && !string.IsNullOrEmpty(service_names[i]))
        {
          service += "_"+service_names[i];
        }
      }

      // A null or empty type array, or an empty last entry, falls back to "Not_Set".
      if (string.IsNullOrEmpty(service))
      {
        service = "Not_Set";
      }

      IntPtr eleServiceName = bXMLWriter.AddChildElement(eleFabService, bXMLManaged.Tag.STRING);
      bXMLWriter.SetText(eleServiceName, service);

      // Insulation wins over lining: with insulation 0.1 and lining 0.05, only "Outside" with 0.1
      // is written; lining is used only when insulation is not positive.
      if (this.InsulationThickness > 0.0f || this.LiningThickness > 0.0f)
      {
        string insulationType;
        double thickness;
        if (this.InsulationThickness > 0.0f)
        {
          insulationType = Constants.mapOutsideInsulationType;
          thickness = this.InsulationThickness;
        }
        else
        {
          insulationType = Constants.mapInsideInsulationType;
          thickness = this.LiningThickness;
        }

        // Set the element insulation
        IntPtr eleFabInsulation = bXMLWriter.AddChildElement(slx_root, bXMLManaged.Tag.FABRICATIONINSULATION);
        IntPtr eleInsType = bXMLWriter.AddChildElement(eleFabInsulation, bXMLManaged.Tag.INSULATIONTYPE);
        bXMLWriter.SetText(eleInsType, insulationType);

        IntPtr eleInsThickness = bXMLWriter.AddChildElement(eleFabInsulation, bXMLManaged.Tag.INSULATIONTHICKNESS);
        bXMLWriter.SetReal(eleInsThickness, thickness);
      }

      if (!string.IsNullOrEmpty(this.Level))
      {
        IntPtr eleFabLevel = bXMLWriter.AddChildElement(slx_root, bXMLManaged.Tag.FABRICATIONLEVEL);
        IntPtr eleFabName = bXMLWriter.AddChildElement(eleFabLevel, bXMLManaged.Tag.STRING);
        bXMLWriter.SetText(eleFabName, this.Level);
      }

      if (this.matrix!=null)
      {
        IntPtr eleFabMatrix = bXMLWriter.AddChildElement(slx_root, bXMLManaged.Tag.TRANSFORM);
        fixed (double* matrix = this.matrix)
        {
          bXMLWriter.SetRealArray(eleFabMatrix, matrix, 16);
        }
      }


      // Each control point becomes a GPOINT child of one LIST keyed "Flex spline controls". The
      // pointer moves three doubles per point, so a count of 2 reads indices 0 to 5.
      if (this.splineControlCount>0)
      {
        IntPtr eleFlexSplineControls = bXMLWriter.AddChildElement(slx_root, bXMLManaged.Tag.LIST);
        bXMLWriter.SetAttribute(eleFlexSplineControls, "key", "Flex spline controls");
        fixed (double* splineControl = this.splineControls)
        {
          double* currControl = splineControl;
          for (int i = 0; i < this.splineControlCount; ++i)
          {
            IntPtr gp = bXMLWriter.AddChildElement(eleFlexSplineControls, bXMLManaged.Tag.GPOINT);
            bXMLWriter.SetRealArray(gp, currControl, 3);
            currControl += 3;
          }
        }


      }

      // The connector set is always written, even when there are no connectors.
      IntPtr eleConnectors = bXMLWriter.AddChildElement(slx_root, bXMLManaged.Tag.CONNECTORSET);

      foreach (ConnectorData data in connectors)
      {
        data.WriteXml(bXMLWriter, eleConnectors);
      }
    }
  }
}
