/*
 * Exports MEP elements from a Revit command to a fabrication exchange file, either as a compressed
 * bXML document (".RIF" format) or as lines of text written by ElementConnectorData.Write. The
 * constructor fixes the unit factor, output mode and optional type-name mapping. ExtractData then
 * walks the design and graphics elements and builds one ElementConnectorData per family instance
 * or MEP curve. For each element, the private helpers fill in service names and types, a placement
 * matrix and the end-connector records: shape, size, axes, location, projected origin, source flag
 * and service. All lengths written by these helpers go through the one conversionFactor chosen at
 * construction, so every scaled value in a file shares its unit.
 */
#region Namespaces

#endregion

namespace RVTFabExchange.Export
{
    #region Namespaces

    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Windows.Forms;
    using Autodesk.Revit.DB;
    using Autodesk.Revit.DB.Mechanical;
    using Autodesk.Revit.DB.Plumbing;
    using Autodesk.Revit.Exceptions;
    using Autodesk.Revit.UI;
    using bXMLManaged;
    using Exception = System.Exception;
    using Application = RVTFabExchange.Application;

    #endregion

    /// <summary>
    /// Built once per export; the output mode, unit factor and mapping are fixed in the constructor
    /// and used by the single ExtractData pass.
    /// </summary>
    internal class ElementConnectorDataExtractor
    {
        private ExternalCommandData cmdData = null;
        /// <summary>
        /// Elements whose connector and property data are exported; they come first in the export
        /// order.
        /// </summary>
        private ElementSet designElements = null;
        /// <summary>
        /// Elements whose geometry is also written in the tagged-output path; entries not already
        /// in designElements are appended after them.
        /// </summary>
        private ElementSet graphicsElements = null;
        /// <summary>
        /// Selects the bXMLWrapper output path in ExtractData; when false, a plain StreamWriter is
        /// used instead.
        /// </summary>
        private bool xml = false;
        /// <summary>
        /// When set together with xml, the finished document is written in binary form rather than
        /// as XML text.
        /// </summary>
        private bool binary = false;
        /// <summary>
        /// Multiplier from Revit's internal feet to the chosen export unit; every length and
        /// location written by this class is scaled by it.
        /// </summary>
        private readonly double conversionFactor;
        private string fileLocation = null;
        /// <summary>
        /// Maps a "type1_type2" key to a replacement type name; it stays null when the mapping file
        /// is absent, and then no remapping happens.
        /// </summary>
        private LookupFile lookupDict = null;
        /// <summary>
        /// Created in ExtractData and closed in its finally block; its Canceled flag ends the
        /// element loop early.
        /// </summary>
        private ProgressForm progressForm;

        public ElementConnectorDataExtractor(ExternalCommandData CommandData, ElementSet dElements, ElementSet gElements, string FileLocation, bool UseMetric, string Format)
        {
            this.fileLocation = FileLocation;
            this.designElements = dElements;
            this.graphicsElements = gElements;
            this.cmdData = CommandData;

            // Metric output uses millimetres and imperial output uses inches, both from the
            // feet-based internal values.
            if (UseMetric)
            {
                this.conversionFactor = Constants.FeetToMillimeters;
            }
            else
            {
                this.conversionFactor = Constants.FeetToInches;
            }

            // Only the exact string ".RIF" turns on the tagged, binary output; any other format
            // string leaves both flags false and selects the text writer.
            if (Format == ".RIF")
            {
                this.xml = true;
                this.binary = true;
            }

            // A missing mapping file is not an error: the export then keeps the Revit family and
            // type names unchanged.
            try
            {
                this.lookupDict = new LookupFile("RevitMapping.dat");
                this.lookupDict.Read();
            }
            catch (System.IO.FileNotFoundException)
            {
                this.lookupDict = null;
            }
        }

        /// <summary>
        /// Finds where this element's axis meets a connected duct or pipe, by taking the element's
        /// other end connector and finding the closest points between its Z-axis line and the line
        /// through the curve's two end connectors. The point on the curve's line is returned in
        /// internal feet, and the caller scales it. It returns null when nothing qualifies or when
        /// Revit data along the way is null.
        /// </summary>
        private XYZ GetProjectedConnectorOrigin(Connector connector, ConnectorSet connectors)
        {
            XYZ projection = null;

            try
            {
                // The first qualifying reference wins, because the loop breaks as soon as a
                // projection is found.
                foreach (Connector refConnector in connector.AllRefs)
                {
                    // Only references that are not end-type connectors and belong to another
                    // element are considered, so the connector's own links and other end joins are
                    // skipped.
                    if (!RevitUtils.IsEndConnector(refConnector.ConnectorType) && refConnector.Owner != connector.Owner)
                    {
                        if (refConnector.Owner is Duct || refConnector.Owner is Pipe)
                        {
                            var mepCurveConnectors = this.GetEndPointConnectors(((MEPCurve)refConnector.Owner).ConnectorManager.Connectors);

                            // The curve's line is defined by exactly two end connectors; curves
                            // reporting any other count are skipped.
                            if (mepCurveConnectors.Count == 2)
                            {
                                // For a two-ended element this is the other end, so its origin and
                                // BasisZ direction give the line that is projected onto the curve.
                                var opposingConnector = this.GetOpposingConnector(connectors, connector);

                                if (opposingConnector != null)
                                {
                                    XYZ opposingOrigin = opposingConnector.Origin;
                                    XYZ direction = opposingConnector.CoordinateSystem.BasisZ;

                                    XYZ ptA;
                                    XYZ ptB;
                                    // The second line runs from the curve's first end connector
                                    // toward its second, and ptB is the point found on that line.
                                    if (Geom.ClosestPoints(out ptA, opposingOrigin, direction, out ptB, mepCurveConnectors[0].Origin, mepCurveConnectors[1].Origin.Subtract(mepCurveConnectors[0].Origin)))
                                    {
                                        projection = ptB;
                                        break;
                                    }
                                }
                            }
                        }
                    }
                }
            }
            catch (NullReferenceException)
            {
                // A null owner, curve or coordinate system along the way makes the whole
                // projection unavailable rather than aborting the export.
                projection = null;
            }
            catch (Autodesk.Revit.Exceptions.ArgumentNullException)
            {
                projection = null;
            }

            return projection;
        }

        /// <summary>
        /// Builds one ConnectorData per end-type connector, with sizes and locations scaled by
        /// conversionFactor. validateConnectorDims is true only for rectangular ducts, and then
        /// decides once, for the whole element, whether the width axis is taken from BasisY instead
        /// of BasisX.
        /// </summary>
        private List<ConnectorData> ExtractElementConnectionData(ConnectorManager connectorManager, bool validateConnectorDims)
        {
            List<ConnectorData> conList = new List<ConnectorData>();

            ConnectorSet connectors;

            try
            {
                // A null connector manager is caught here, and the caller then gets an empty list.
                connectors = connectorManager.Connectors;
            }
            catch (NullReferenceException)
            {
                return conList;
            }

            ConnectorSetIterator iter = connectors.ForwardIterator();

            bool dimsRequireSwap = false;
            if (validateConnectorDims)
            {
                // The swap decision covers all connectors of the element, not each one separately.
                dimsRequireSwap = this.CorrectConnectorDims(connectorManager.Connectors);
            }

            while (iter.MoveNext())
            {
                Connector connector = (Connector)iter.Current;

                // Only end-type connectors become records; other connector types in the set are
                // ignored.
                if (RevitUtils.IsEndConnector(connector.ConnectorType))
                {
                    ConnectorData conData = new ConnectorData();

                    XYZ pos = connector.Origin;
                    XYZ refOrigin = null;
                    // The projection is only looked up for connected connectors, so unconnected
                    // ones leave ProjectedOrigin unset.
                    if (connector.IsConnected)
                    {
                        refOrigin = this.GetProjectedConnectorOrigin(connector, connectors);
                    }

                    switch (connector.Shape)
                    {
                        // Here continue skips to the next connector, so invalid profiles produce
                        // no record at all.
                        case ConnectorProfileType.Invalid:
                            {
                                continue;
                            }
                        case ConnectorProfileType.Round:
                            {
                                // i.e. diameter

                                conData.Shape = "Round";
                                // Width and height both get the diameter; for example, a radius of
                                // 0.5 ft gives 1.0 ft, which is then multiplied by
                                // conversionFactor.
                                conData.Width = 2.0 * connector.Radius * this.conversionFactor;
                                conData.Height = 2.0 * connector.Radius * this.conversionFactor;
                                conData.NormalVector = connector.CoordinateSystem.BasisZ;
                                conData.WidthVector = connector.CoordinateSystem.BasisX;
                                conData.Location = pos * this.conversionFactor;
                                if (refOrigin != null)
                                {
                                    conData.ProjectedOrigin = refOrigin * this.conversionFactor;
                                }

                                break;
                            }
                        case ConnectorProfileType.Rectangular:
                            {
                                conData.Shape = "Rectangular";
                                conData.Width = connector.Width * this.conversionFactor;
                                conData.Height = connector.Height * this.conversionFactor;
                                conData.NormalVector = connector.CoordinateSystem.BasisZ;

                                // When the connected neighbour's width axis disagrees with this
                                // one, BasisY is reported as the width direction so that width and
                                // height line up with the neighbour.
                                if (dimsRequireSwap)
                                {
                                    conData.WidthVector = connector.CoordinateSystem.BasisY;
                                }
                                else
                                {
                                    conData.WidthVector = connector.CoordinateSystem.BasisX;
                                }

                                conData.Location = pos * this.conversionFactor;
                                if (refOrigin != null)
                                {
                                    conData.ProjectedOrigin = refOrigin * this.conversionFactor;
                                }

                                break;
                            }
                        case ConnectorProfileType.Oval:
                            {
                                conData.Shape = "Oval";
                                conData.Width = connector.Width * this.conversionFactor;
                                conData.Height = connector.Height * this.conversionFactor;
                                conData.NormalVector = connector.CoordinateSystem.BasisZ;
                                conData.WidthVector = connector.CoordinateSystem.BasisX;
                                conData.Location = pos * this.conversionFactor;
                                if (refOrigin != null)
                                {
                                    conData.ProjectedOrigin = refOrigin * this.conversionFactor;
                                }

                                break;
                            }
                    }

                    // Set for every record, whatever its shape.
                    conData.Source = this.IsSource(connector);

                    string systemName;
                    string systemType;

                    // Cable tray connectors take their service from the owning element's "Service
                    // Type" parameter; if that parameter is absent, or for other domains, the
                    // connector's MEP system is used.
                    if (RevitUtils.IsCableTrayDomain(connector.Domain) && this.GetSystemData(connector.Owner, out systemType, out systemName))
                    {
                        // The service string joins the two out values with an underscore; it stays
                        // unset when neither lookup succeeds.
                        conData.Service = systemName + "_" + systemType;
                    }
                    else if (this.GetSystemData(connector.MEPSystem, out systemType, out systemName))
                    {
                        conData.Service = systemName + "_" + systemType;
                    }

                    conList.Add(conData);
                }
            }

            return conList;
        }

        /// <summary>
        /// Returns true as soon as any connected end connector has a vertical end-type neighbour
        /// whose width axis disagrees with its own. The neighbour must have a BasisZ whose Z is
        /// exactly 1 or -1. A swap is needed when the widths are equal but the X axes are not
        /// parallel, or when the widths differ but the X axes are parallel. For example, equal
        /// widths with perpendicular X axes (dot product 0) need a swap.
        /// </summary>
        private bool CorrectConnectorDims(ConnectorSet connectors)
        {
            bool requiresSwap = false;

            foreach (Connector connector in connectors)
            {
                if (connector.IsConnected)
                {
                    if (RevitUtils.IsEndConnector(connector.ConnectorType))
                    {
                        foreach (Connector refConnector in connector.AllRefs)
                        {
                            // A reference with a null coordinate system or owner is skipped
                            // without affecting the result.
                            try
                            {
                                if (RevitUtils.IsEndConnector(refConnector.ConnectorType))
                                {
                                    if (refConnector != connector)
                                    {
                                        // The comparison is exact, so a neighbour whose axis is
                                        // only nearly vertical is not checked.
                                        if (Math.Abs(refConnector.CoordinateSystem.BasisZ.Z) == 1)
                                        {
                                            // Parallel here means an absolute dot product of
                                            // exactly 1, so both same-direction and
                                            // opposite-direction axes count.
                                            bool xAxesParallel = Math.Abs(connector.CoordinateSystem.BasisX.DotProduct(refConnector.CoordinateSystem.BasisX)) == 1;
                                            requiresSwap = (refConnector.Width == connector.Width && !xAxesParallel) || (refConnector.Width != connector.Width && xAxesParallel);
                                        }
                                    }

                                    if (requiresSwap)
                                    {
                                        return true;
                                    }
                                }
                            }
                            catch (NullReferenceException)
                            {
                            }
                        }
                    }
                }
            }

            // Only reached when no neighbour called for a swap, so the value here is false.
            return requiresSwap;
        }

        /// <summary>
        /// Returns the first end-type connector in the set other than pConnector, or null if there
        /// is none; for a two-ended fitting this is its other end.
        /// </summary>
        private Connector GetOpposingConnector(ConnectorSet connectors, Connector pConnector)
        {
            foreach (Connector connector in connectors)
            {
                if (connector != pConnector)
                {
                    if (RevitUtils.IsEndConnector(connector.ConnectorType))
                    {
                        return connector;
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Keeps only end-type connectors, in set order; GetProjectedConnectorOrigin relies on this
        /// returning exactly two for a straight curve.
        /// </summary>
        private List<Connector> GetEndPointConnectors(ConnectorSet connectors)
        {
            List<Connector> endPointConnectors = new List<Connector>();

            foreach (Connector connector in connectors)
            {
                if (RevitUtils.IsEndConnector(connector.ConnectorType))
                {
                    endPointConnectors.Add(connector);
                }
            }

            return endPointConnectors;
        }

        // this routne appears to associate the system, by looking thorugh its connectors
        private void GetConnectorSystemData(ConnectorSet connectors, ElementConnectorData data)
        {
            // Collects distinct service names, with matching types at the same index, from the
            // physical and end connectors. The front slot is held for the preferred system: a
            // connected connector with a real system outranks an unconnected one. For example, an
            // unconnected S1, then a connected S2, then an unconnected S3 give S2, S1, S3.
            int systemFlags = 0;
            var systemNames = new List<string>();
            var systemTypes = new List<string>();

            foreach (Connector connector in connectors)
            {
                if (RevitUtils.IsPhysicalConnector(connector.ConnectorType) || RevitUtils.IsEndConnector(connector.ConnectorType))
                {
                    // isStart marks a system found from the owner's cable tray parameter or from a
                    // mechanical or piping system, as opposed to an undefined duct or pipe system
                    // type.
                    bool datafound = false;
                    bool isStart = false;
                    bool connected = connector.IsConnected;
                    string systemName;
                    string systemType;

                    if (RevitUtils.IsCableTrayDomain(connector.Domain) && this.GetSystemData(connector.Owner, out systemName, out systemType))
                    {
                        datafound = true;
                        isStart = true;
                    }
                    else
                    {
                        // Duct or pipe connectors with an undefined system type are recorded as
                        // "Undefined" with an empty name, and they never take the front slot.
                        if (connector.Domain == Autodesk.Revit.DB.Domain.DomainHvac && connector.DuctSystemType == DuctSystemType.Undefined ||
                            connector.Domain == Autodesk.Revit.DB.Domain.DomainPiping && connector.PipeSystemType == PipeSystemType.Undefined)
                        {
                            systemType = "Undefined";
                            systemName = string.Empty;
                            datafound = true;
                            isStart = false;
                        }
                        else if (this.GetSystemData(connector.MEPSystem, out systemName, out systemType))
                        {
                            datafound = true;
                            isStart = true;
                        }
                    }

                    if (datafound)
                    {
                        // Duplicates are detected by name only, so a second connector on the same
                        // system, or a second undefined one with an empty name, adds nothing.
                        if (!systemNames.Contains(systemName))
                        {
                            // Level 2 means a connected system already holds the front slot; later
                            // connected systems are then appended.
                            if (connected && isStart)
                            {
                                if (systemFlags < 2)
                                {
                                    systemNames.Insert(0, systemName);
                                    systemTypes.Insert(0, systemType);
                                    systemFlags = 2;
                                }
                                else
                                {
                                    systemNames.Add(systemName);
                                    systemTypes.Add(systemType);
                                }
                            }
                            else if (isStart && !connected)
                            {
                                // Level 1 means an unconnected system holds the front slot; a
                                // later connected system can still displace it, but another
                                // unconnected one cannot.
                                if (systemFlags < 1)
                                {
                                    systemNames.Insert(0, systemName);
                                    systemTypes.Insert(0, systemType);
                                    systemFlags = 1;
                                }
                                else
                                {
                                    systemNames.Add(systemName);
                                    systemTypes.Add(systemType);
                                }
                            }
                            else
                            {
                                systemNames.Add(systemName);
                                systemTypes.Add(systemType);
                            }
                        }
                    }
                }
            }

            // The arrays replace any values already on data, keeping names and types aligned by
            // index.
            data.service_names = systemNames.ToArray();
            data.service_types = systemTypes.ToArray();
        }

        /// <summary>
        /// Prefers the curve's own mechanical or piping system, stored as a single name and type.
        /// Otherwise the connector-based lists replace both arrays entirely.
        /// </summary>
        private void GetMepCurveSystemData(MEPCurve mepCurve, ElementConnectorData data)
        {
            data.service_names = new string[1];
            data.service_types = new string[1];

            // The out arguments write straight into the first array slots; they are set to null
            // when no system is found, before being replaced.
            if (!this.GetSystemData(mepCurve.MEPSystem, out data.service_names[0], out data.service_types[0]))
            {
                this.GetConnectorSystemData(mepCurve.ConnectorManager.Connectors, data);
            }
        }

        /// <summary>
        /// Looks for a parameter in the electrical circuiting group named "Service Type", matched
        /// without regard to case; the first match supplies the type string and the fixed cable
        /// tray system name.
        /// </summary>
        private bool GetSystemData(Element element, out string system_name, out string system_type)
        {
            system_name = null;
            system_type = null;

            foreach (Parameter param in element.Parameters)
            {
                if (param.Definition.ParameterGroup == BuiltInParameterGroup.PG_ELECTRICAL_CIRCUITING &&
                    string.Compare(param.Definition.Name, "Service Type", true) == 0)
                {
                    system_name = RevitUtils.CableTraySystemName();
                    system_type = param.AsString();

                    // A found parameter counts as success even if its string value is null.
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Gets the system data from the mepSystem.
        /// the end is null, when the system is not initalized. This is the
        /// case, when the connector, even though "connected", isn't the start
        /// of the system.
        /// </summary>
        /// <param name="mepSystem">MEP system to inspect</param>
        /// <param name="system_name">variable that stores the system name</param>
        /// <param name="system_type">variable that stores the system type</param>
        /// <returns>True if successful</returns>
        private bool GetSystemData(MEPSystem mepSystem, out string system_name, out string system_type)
        {
            system_name = null;
            system_type = null;

            // Only mechanical and piping systems yield data; a null system or any other system
            // kind returns false with both outputs null.
            if (mepSystem != null)
            {
                MechanicalSystem hvac = mepSystem as MechanicalSystem;
                if (hvac != null)
                {
                    system_name = hvac.Name;
                    // The type is the name of the SystemType enum value, not a user-facing label.
                    system_type = hvac.SystemType.ToString();
                    return true;
                }

                PipingSystem ps = mepSystem as PipingSystem;
                if (ps != null)
                {
                    system_name = ps.Name;
                    system_type = ps.SystemType.ToString();
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// look through the mepSystem
        /// to find the connector matches.
        /// The mepSystem will also give the type of system and so we get the source
        /// for that relevant connectors.
        /// </summary>
        /// <param name="connector"> the parent connector that will be tested</param>
        /// <returns>true if the connector is a source terminal</returns>
        private bool IsSource(Connector connector)
        {
            // A connector is a source only if it belongs to a system, flows Out, and matches
            // either the system's base equipment connector or a same-system connector on a family
            // instance in the system. Positions are matched with IsAlmostEqualTo.
            var mepSystem = connector.MEPSystem;

            if (mepSystem != null)
            {// there is nothing in the system for the site pipes. but some site pipe systems are only initialized
                // from the base equipment.
                var owner = connector.Owner;
                var equipment = mepSystem.BaseEquipment;

                // Elements are matched by integer id, so the owner and base equipment compare
                // equal even as different object instances.
                if (owner != null && equipment != null && owner.Id.IntegerValue == equipment.Id.IntegerValue)
                {
                    var beConnector = mepSystem.BaseEquipmentConnector;
                    
                    // The connector must also sit at the base equipment connector's origin, so
                    // other outlets on the same equipment are not treated as sources.
                    if (connector.Direction == FlowDirectionType.Out && beConnector != null && beConnector.Origin.IsAlmostEqualTo(connector.Origin))
                    {
                        return true;
                    }
                }
                else
                {
                    // When the owner is not the base equipment, the owner is located among the
                    // system's elements, and its connectors are examined by position.
                    foreach (Element element in mepSystem.Elements)
                    {
                        if (element.Id.IntegerValue == owner.Id.IntegerValue)
                        {
                            var fi = element as FamilyInstance;

                            if (fi != null)
                            {
                                // the connector set will always return the connector,because
                                // the connector isn't really initialized in the system, in the way
                                // the outmost connector that connects to base equipment gets
                                // initialized.
                                var fiConnectors = fi.MEPModel.ConnectorManager.Connectors;

                                foreach (Connector fiCon in fiConnectors)
                                {
                                    // now compare the connector with the one given in param
                                    // for the origins
                                    if (fiCon.Origin.IsAlmostEqualTo(connector.Origin))

                                    {   // if the connector origins are the same and the system of the family instance is 
                                        // the same as the mepSystem then this connector is the source
                                        if (mepSystem.Name == fiCon.MEPSystem.Name && connector.Direction == FlowDirectionType.Out)
                                        {
                                            return true;
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Runs the whole export: it opens the writer, merges the element lists and builds the
        /// record for each element, then writes it in the chosen format. The finally block always
        /// saves and closes the output and the progress form, so a cancelled or failed run still
        /// leaves a file with the elements processed so far.
        /// </summary>
        public void ExtractData()
        {
            StreamWriter stm = null;
            bXMLWrapper xstm = null;

            ElementGraphicsExtractor geom_extractor = null;
            ElementPropertiesExtractor prop_extractor = null;

            IntPtr richTrData = IntPtr.Zero;

            bool validForExport = false;
            bool useLevelTransform = false;

            ConnectorManager conMgr = null;
            ElementConnectorData data = null;

            // The writer is created before the try block, so a failure to open the file propagates
            // without reaching the finally block.
            if (this.xml)
            {
                xstm = new bXMLWrapper(this.fileLocation, (int)XmlTags.NO_OF_TAGS);
            }
            else
            {
                stm = new StreamWriter(this.fileLocation);
            }

            try
            {
                if (this.xml)
                {
                    // The tag array must be initialised before any element is added, because every
                    // node below is created by tag index.
                    bXmlUtils.InitTagArray(xstm);

                    IntPtr doc = xstm.AddRootElement((int)XmlTags.SLX_DOC);
                    // Each exported element becomes an SLX_OBJECT child of this node.
                    richTrData = xstm.AddChildElement(doc, (int)XmlTags.SLX_OBJECTS);

                    // The extractors take their units from the document's display units,
                    // independently of the UseMetric flag passed to the constructor.
                    bool useMetric = this.cmdData.Application.ActiveUIDocument.Document.DisplayUnitSystem == DisplayUnit.METRIC;

                    geom_extractor = new ElementGraphicsExtractor(this.cmdData, Autodesk.Revit.DB.ViewDetailLevel.Fine, xstm, useMetric);
                    prop_extractor = new ElementPropertiesExtractor(this.cmdData, xstm, useMetric);
                }

                // Design elements come first; graphics-only elements follow, with duplicates
                // removed by ElementSet.Contains.
                IEnumerable<Element> allElements = from element in this.designElements.Cast<Element>() select element;

                if (allElements.Count() != 0)
                {
                    allElements = allElements.Concat(from element in this.graphicsElements.Cast<Element>() where !this.designElements.Contains(element) select element);
                }
                else
                {
                    allElements = from element in this.graphicsElements.Cast<Element>() select element;
                }

                progressForm = new ProgressForm();
                // The bar maximum equals the merged element count, and each element advances it by
                // one step.
                progressForm.progressBar.Maximum = allElements.Count();
                progressForm.Show(new WindowHandle(Application.Revit_hWnd));

                foreach (Element element in allElements)
                {
                    progressForm.progressBar.PerformStep();

                    // Pumps the message loop so the form repaints and a click on cancel can set
                    // Canceled before the next element.
                    System.Windows.Forms.Application.DoEvents();
                    
                    if (progressForm.Canceled)
                        break;

                    // Per-element state is reset, so data, connectors and transforms never carry
                    // over from the previous element.
                    validForExport = false;
                    conMgr = null;
                    data = null;
                    useLevelTransform = false;

                    // *** FAMILY INSTANCES *** //

                    FamilyInstance fi = element as FamilyInstance;

                    // Family instances are tried first; an element that is not a family instance
                    // falls through to the MEP curve check.
                    if (fi != null)
                    {
                        validForExport = true;

                        data = new ElementConnectorData();

                        // Family instances use the family name as type1 and the instance's Name as
                        // type2, and these form the mapping lookup key.
                        data.type1 = fi.Symbol.Family.Name;
                        data.type2 = fi.Name;

                        if (fi.Level != null)
                        {
                            data.Level = fi.Level.Name;
                        }

                        // check for a connector data
                        ConnectorSet fconSet = null;
                        // Instances whose MEP model or connector manager cannot be read are still
                        // exported, only without connector or service data.
                        try
                        {
                            if (fi.MEPModel != null)
                            {
                                conMgr = fi.MEPModel.ConnectorManager;
                                fconSet = conMgr.Connectors;
                            }
                        }
                        catch (Exception)
                        {
                            conMgr = null;
                            fconSet = null;
                        }

                        if (conMgr != null && fconSet != null)
                        {
                            this.GetConnectorSystemData(fconSet, data);
                        }

                        // geom_extractor is only created in the tagged-output path, the only one
                        // that writes the matrix; the curve matrix below is guarded the same way.
                        if (geom_extractor != null)
                        {
                            data.matrix = geom_extractor.GetFamilyInstanceMatrix(element);
                        }
                    }

                    // *** MEP CURVES *** //

                    if (!validForExport)
                    {
                        MEPCurve crv = element as MEPCurve;

                        if (crv != null)
                        {
                            validForExport = true;

                            data = new ElementConnectorData();

                            conMgr = crv.ConnectorManager;

                            // The domain is read from the connectors; only HVAC curves get the
                            // shape prefix in type1.
                            Domain mepDomain = RevitUtils.GetMepDomainFromConnector(conMgr);

                            if (mepDomain == Domain.DomainHvac)
                            {
                                // For example, a rectangular duct gives "Rectangular Duct", which
                                // is the one value that turns on useLevelTransform below.
                                data.type1 = RevitUtils.GetMepShapeStringFromConnector(conMgr).Trim() + " " + crv.GetType().Name.Trim();
                            }
                            else
                            {
                                data.type1 = crv.GetType().Name.Trim();
                            }

                            // Curves have no second type part, so their lookup key is type1
                            // followed by a bare underscore.
                            data.type2 = string.Empty;

                            if (crv.ReferenceLevel != null)
                            {
                                data.Level = crv.ReferenceLevel.Name;
                            }

                            FlexDuct fd = element as FlexDuct;
                            FlexPipe fp = element as FlexPipe;

                            if (fd != null || fp != null)
                            {
                                // Flex curves store their control points flattened as x, y, z
                                // triples; three points give nine values, with point 1 at indexes
                                // 3 to 5. The points are copied in internal feet, without
                                // conversionFactor.
                                data.splineControlCount = fd != null ? fd.Points.Count : fp.Points.Count;
                                data.splineControls = new double[data.splineControlCount * 3];

                                for (int ii = 0; ii < data.splineControlCount; ++ii)
                                {
                                    XYZ pt = fd != null ? fd.Points[ii] : fp.Points[ii];
                                    data.splineControls[ii * 3] = pt.X;
                                    data.splineControls[(ii * 3) + 1] = pt.Y;
                                    data.splineControls[(ii * 3) + 2] = pt.Z;
                                }
                            }

                            // Only rectangular ducts have their connector width axes checked for a
                            // swap when the connector records are built.
                            useLevelTransform = data.type1 == "Rectangular Duct";

                            conMgr = crv.ConnectorManager;
                            this.GetMepCurveSystemData(crv, data);

                            if (conMgr.Connectors.Size > 0)
                            {
                                // Reset followed by one MoveNext positions the iterator on the
                                // first connector, whose frame defines the curve's placement
                                // matrix.
                                ConnectorSetIterator csi = conMgr.Connectors.ForwardIterator();
                                csi.Reset();
                                csi.MoveNext();
                                Connector csiCon = (Connector)csi.Current;

                                if (csiCon != null && geom_extractor != null)
                                {
                                    Transform t = Transform.Identity;
                                    // The matrix's X axis points against the connector's normal,
                                    // while the connector's X and Y axes become the matrix's Y and
                                    // Z; only the origin is scaled.
                                    t.BasisX = -csiCon.CoordinateSystem.BasisZ;
                                    t.BasisY = csiCon.CoordinateSystem.BasisX;
                                    t.BasisZ = csiCon.CoordinateSystem.BasisY;
                                    t.Origin = csiCon.CoordinateSystem.Origin * this.conversionFactor;

                                    data.matrix = geom_extractor.GetMatrixArray(t);
                                }
                            }
                        }
                    }

                    // SAVE DATA TO FILE //
                    if (validForExport)
                    {
                        // The element's UniqueId identifies the record in the output.
                        data.guid = element.UniqueId;

                        if (this.lookupDict != null)
                        {
                            // For example, family "Elbow" with type "Standard" looks up
                            // "Elbow_Standard"; a hit replaces type1 and clears type2.
                            string lookupVal = this.lookupDict.Lookup(data.type1.Trim() + "_" + data.type2.Trim());
                            if (lookupVal != null)
                            {
                                data.type1 = lookupVal;
                                data.type2 = string.Empty;
                            }
                        }

                        if (conMgr != null)
                        {
                            if (conMgr.Connectors.Size > 0)
                            {
                                // useLevelTransform is passed as the flag for checking connector
                                // dimensions, so only rectangular ducts get that check.
                                data.connectors = this.ExtractElementConnectionData(conMgr, useLevelTransform);
                            }
                        }

                        if (this.xml)
                        {
                            // Insulation and lining thicknesses are only computed and written in
                            // the tagged-output path.
                            data.InsulationThickness = RevitUtils.GetInsulationThickness(element) * this.conversionFactor;
                            data.LiningThickness = RevitUtils.GetLiningThickness(element) * this.conversionFactor;

                            IntPtr datums = xstm.AddChildElement(richTrData, (int)XmlTags.SLX_OBJECT);
                            data.WriteXml(xstm, datums);

                            // Properties go into the same node as the connector data, after it.
                            prop_extractor.Write(element, datums);

                            // Geometry is written only for elements in the graphics set, even
                            // though design elements are exported too.
                            if (this.graphicsElements.Contains(element))
                            {
                                geom_extractor.WriteGraphics(element, datums);
                            }

                            // Each object node is compressed once all of its content has been
                            // added.
                            xstm.bXMLElement_Compress(datums);
                        }
                        else
                        {
                            // In text mode, elements that produced no connector records are left
                            // out of the file.
                            if (data.connectors.Count > 0)
                            {
                                data.Write(stm);
                            }
                        }
                    }
                }
            }
            finally
            {
                if (this.xml)
                {
                    // binary is only set together with xml, so a ".RIF" export takes the binary
                    // branch.
                    if (this.binary)
                    {
                        xstm.bXMLFile_WriteBinary();
                    }
                    else
                    {
                        xstm.bXMLFile_WriteXML();
                    }
                }
                else
                {
                    // Flushing before Close makes sure buffered lines for the processed elements
                    // reach the file.
                    stm.Flush();
                    stm.Close();
                }

                // The form is null if the run failed before it was created.
                if (this.progressForm != null)
                    this.progressForm.Close();
            }
        }
    }
}
