/*
 * Imports a binary-XML fabrication file into the active Revit document. ReadMappings runs first
 * and builds one ImpItem per distinct object name. ReadItems then makes four passes over the
 * object list: equipment, fittings without taps and caps, MEP curves, then taps and caps. Each
 * created object is recorded under its file GUID in handledItems so later passes skip it, and its
 * connectors go into connectorDictionary and createdCurveSegments, where later passes look for
 * neighbours and take-off hosts. Every object is built in its own SubTransaction, so a failure
 * discards only that object. Finally elements are joined and reconnected, vertical cable trays are
 * re-oriented and MEP systems are created.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;

using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.DB.Mechanical;
using Autodesk.Revit.DB.Plumbing;

using bXMLManaged;
using Autodesk.Revit.Attributes;

namespace RVTFabExchange.Import
{
    /// <summary>
    /// Holds all import state for one file: the parsed tree, the name-based mapping list, the
    /// per-run tracking collections that ReadItems resets, and duct and pipe type caches that
    /// persist for the reader's lifetime.
    /// </summary>
    class RIFReader
    {
        /// <summary>
        /// Reads the whole file into memory at construction and passes the reader to
        /// bXmlUtils.InitTagArray, so the tag lookups in every later method work on this in-memory
        /// tree.
        /// </summary>
        public RIFReader(string fileName) 
        {
            bXMLReader = new bXMLWrapper(fileName, (int)XmlTags.NO_OF_TAGS);
            bXMLReader.bXMLFile_ReadBinary();
            bXmlUtils.InitTagArray(this.bXMLReader);
        }

        /// <summary>
        /// Reports by name each object whose GUID is not in handledItems, so the report is only
        /// meaningful after all creation passes have run. Each child is locked only while its GUID
        /// and name are read.
        /// </summary>
        private void CheckUnhandledElems(IntPtr objects_xml)
        {
            List<string> notImported = new List<String>();
            int numChildren = bXMLReader.ChildCount(objects_xml);
            for (int i = 0; i < numChildren; i++)
            {
                IntPtr child_xml = bXMLReader.GetChildByIndex(objects_xml, i);
                bXMLReader.Lock(child_xml);
                string guid = bXMLReader.GetTextAttribute(child_xml, (int)XMLAttributeIndex.Byte_XILoaderGuid);
                if (!this.handledItems.ContainsKey(guid))
                {
                    IntPtr objectNamePtr = bXMLReader.GetChildByTag(child_xml, (int)XMLTokenIndex.Byte_XILoaderName);
                    string objectName = bXMLReader.GetTextData(objectNamePtr);
                    notImported.Add(objectName);
                    ImportCmd.Reports.AddNewItem("'" + objectName + "' not imported.");
                }
                bXMLReader.Unlock(child_xml, false);
            }
        }
        /// <summary>
        /// Returns the first Revit connector whose origin is within a tolerance of 1.0 of the
        /// imported origin and whose outward Z axis points the same way as the imported out vector;
        /// returns null when none matches. Example: an imported connector at (0,0,0) facing +X
        /// matches a Revit connector at (0.3,0,0) facing +X, but not one at the same point facing
        /// -X.
        /// </summary>
        private Connector FindConnector(ConnectorManager connMgr, ImpConnector impConnector)
        {
            foreach (Connector conn in connMgr.Connectors)
            {
                XYZ o = conn.Origin;
                XYZ d = conn.CoordinateSystem.BasisZ;
                if (impConnector.Origin.IsAlmostEqualTo(o, 1.0) && impConnector.OutVec.IsCodirectionalTo(d))
                {
                    return conn;
                }
            }
            return null;
        }
        /// <summary>
        /// Only MEP curves and family instances yield a connector manager. Any other element, or an
        /// id that finds no element, gives null, which callers treat as nothing to connect.
        /// </summary>
        private ConnectorManager GetConnectorManager(ElementId id)
        {
            Element elem = ImportCmd.ActiveDocument.get_Element(id);
            ConnectorManager connMgr = null;
            MEPCurve mepCurve = elem as MEPCurve;
            FamilyInstance familyInstance = elem as FamilyInstance;
            if (mepCurve != null) { connMgr = mepCurve.ConnectorManager; }
            else if (familyInstance != null) { connMgr = familyInstance.MEPModel.ConnectorManager; }
            return connMgr;
        }
        /// <summary>
        /// Connects c2 to c only when c is still free, the two origins are less than 1.0 apart, and
        /// c lies on c2's outward axis with an along-axis offset under 1.0. Before connecting, the
        /// end that belongs to an MEP curve is snapped onto the projected point: c if its owner is
        /// a curve, otherwise c2 if its owner is. The method returns false on every path.
        /// </summary>
        private bool CheckGeometryAndConnect(Connector c, Connector c2, string assertName)
        {
            if (GetConnectedConnector(c) == null)
            {
                XYZ cOrigin = c.Origin;
                XYZ diff = cOrigin - c2.Origin;
                if (diff.GetLength() < 1.0)
                {
                    // A unit segment along c2's outward axis. The point p on its line closest to
                    // c's origin gives d1, the sideways offset of c from that axis, and d2, the
                    // distance of p from c2 along the axis.
                    LineSegment l = new LineSegment(c2.Origin, c2.Origin + c2.CoordinateSystem.BasisZ);
                    XYZ p;
                    l.ClosestLinePointTo(cOrigin, out p);
                    XYZ d1 = p - cOrigin;
                    XYZ d2 = p - c2.Origin;
                    // Example: c2 at (0,0,0) facing +X and c at (0.4,0,0) give p=(0.4,0,0), d1=0
                    // and d2=0.4, so they connect. c at (0.4,0.2,0) gives a d1 of 0.2 and is left
                    // alone.
                    if (Geom.IsZero(d1.GetLength()) && d2.GetLength() < 1.0)
                    {
                        MEPCurve mepCurve = c.Owner as MEPCurve;
                        // Setting a curve connector's origin moves that curve end, so the curve is
                        // stretched onto p. If neither owner is a curve, they are connected
                        // without moving either end.
                        if (mepCurve != null) { c.Origin = p; }
                        else
                        {
                            mepCurve = c2.Owner as MEPCurve;
                            if (mepCurve != null) { c2.Origin = p; }
                        }
                        c2.ConnectTo(c);
                    }
                }
            }
            return false;
        }
        /// <summary>
        /// Follows the connection that the file records for one imported connector. It finds this
        /// element's matching Revit connector and looks up the partner by the recorded GUID in
        /// handledItems. It then finds the partner's imported connector with the recorded index and
        /// its Revit counterpart, and tries CheckGeometryAndConnect. It returns quietly at the
        /// first missing piece: no recorded connection, no connector manager, no geometric match,
        /// or a partner that was not imported or has no connectors.
        /// </summary>
        private void checkImportedNeighbour(KeyValuePair<string, HandledItem> kvp, ImpConnector impConnector)
        {
            if (impConnector.Connection == null)
            {
                return;
            }
            ConnectorManager connMgr = GetConnectorManager(kvp.Value.Id);
            if (connMgr == null) return;
            Connector c = FindConnector(connMgr, impConnector);
            if (c == null) return;
            string assertName = "";
            HandledItem im;
            if (handledItems.TryGetValue(impConnector.Connection.Guid, out im))
            {
                if (im.Connectors == null) return;
                RevitUtils.GetElementName(im.Id);
                ConnectorManager connMgr2 = GetConnectorManager(im.Id);
                if (connMgr2 == null) return;
                assertName = "'" + RevitUtils.GetElementName(kvp.Value.Id) + "' on Connector '" + impConnector.Index + "'";
                foreach (ImpConnector impConnector2 in im.Connectors)
                {
                    if (impConnector2.Index == impConnector.Connection.Index)
                    {
                        Connector c2 = FindConnector(connMgr2, impConnector2);
                        if (c2 != null)
                            CheckGeometryAndConnect(c, c2, assertName);
                        // Only the first partner connector carrying the recorded index is tried,
                        // whether or not it matched geometrically.
                        return;
                    }
                }
            }
        }

        /// <summary>
        /// Try to connect before exported inhibited connectors.
        /// </summary>
        private void checkImportedNeighbours()
        {
            Element item;
            // Each item is handled in its own try, so an exception is reported and the loop
            // continues with the next item.
            foreach (KeyValuePair<string, HandledItem> kvp in handledItems)
            {
                try
                {
                    item = ImportCmd.ActiveDocument.get_Element(kvp.Value.Id);
                    // Items whose element can no longer be found, and items imported without
                    // connectors, are skipped.
                    if (item == null || kvp.Value.Connectors == null)
                        continue;

                    foreach (ImpConnector impConnector in kvp.Value.Connectors)
                        checkImportedNeighbour(kvp, impConnector);
                }
                catch (Exception ex)
                {
                    ImportCmd.Reports.AddError(false, "Exception occurs in checkImportedNeighbours:\n" + ex.Message);
                }
            }
        }
        /// <summary>
        /// Try to connect cureves and familyInstances based on a geometry match.
        /// The MEPSystem is not copied with this method.
        /// </summary>
        private void checkNeighboursBasedOnGeometry()
        {
            // Connects created elements purely by position, in three rounds. First, each free end
            // of a created curve is tried against the free ends of every other created curve. Then
            // free connectors of created family instances are tried against free curve ends, first
            // with an along-axis tolerance of 0.06 and then again with 1.0. Whenever a pair
            // qualifies, the curve end is moved onto the projected point and connected.
            try
            {
                XYZ rootP;
                foreach (CreatedCurveSegment mepCurveSegment in createdCurveSegments)
                {
                    System.Collections.IEnumerator c = mepCurveSegment.MEPCurveInstance.ConnectorManager.Connectors.GetEnumerator();
                    while (c.MoveNext())
                    {
                        Connector rootConn = (Connector)c.Current;
                        if (GetConnectedConnector(rootConn) == null)
                        {
                            rootP = rootConn.Origin;
                            foreach (CreatedCurveSegment target in createdCurveSegments)
                            {
                                // A curve is never compared with itself.
                                if (mepCurveSegment.MEPCurveInstance.Id != target.MEPCurveInstance.Id)
                                {
                                    foreach (Connector ctcConn in target.MEPCurveInstance.ConnectorManager.Connectors)
                                    {
                                        if (GetConnectedConnector(ctcConn) == null)
                                        {
                                            XYZ diff = rootP - ctcConn.Origin;
                                            // Curve ends must first be less than 0.1 apart. The
                                            // family rounds below have no such distance test and
                                            // rely on the axis test alone.
                                            if (diff.GetLength() < 0.1)
                                            {
                                                LineSegment l = new LineSegment(ctcConn.Origin, ctcConn.Origin + ctcConn.CoordinateSystem.BasisZ);
                                                XYZ projected;
                                                l.ClosestLinePointTo(rootP, out projected);
                                                XYZ d1 = projected - rootP;
                                                XYZ d2 = projected - ctcConn.Origin;
                                                // The root must lie on the target's outward axis
                                                // (zero sideways offset by Geom.IsZero) with an
                                                // along-axis offset below 0.06. Example: a target
                                                // end at (0,0,0) facing +X and a root at (0.05,0,0)
                                                // qualify; a root at (0.08,0,0) does not.
                                                if (Geom.IsZero(d1.GetLength()) && d2.GetLength() < 0.06)
                                                {
                                                    // Moving the target end onto the projected point
                                                    // closes the gap before ConnectTo.
                                                    ctcConn.Origin = projected;
                                                    ctcConn.ConnectTo(rootConn);
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
                foreach (FamilyInstance familyInstance in createdFamilyInstances)
                {
                    // Instances without an MEP model or without a connector set are skipped.
                    if (familyInstance.MEPModel != null && familyInstance.MEPModel.ConnectorManager.Connectors != null)
                    {
                        System.Collections.IEnumerator c = familyInstance.MEPModel.ConnectorManager.Connectors.GetEnumerator();
                        while (c.MoveNext())
                        {
                            Connector rootConn = (Connector)c.Current;
                            if (GetConnectedConnector(rootConn) == null)
                            {
                                rootP = rootConn.Origin;
                                foreach (CreatedCurveSegment mepCurveSegment in createdCurveSegments)
                                {
                                    foreach (Connector ctcConn in mepCurveSegment.MEPCurveInstance.ConnectorManager.Connectors)
                                    {
                                        if (GetConnectedConnector(ctcConn) == null)
                                        {
                                            LineSegment l = new LineSegment(ctcConn.Origin, ctcConn.Origin + ctcConn.CoordinateSystem.BasisZ);
                                            XYZ projected;
                                            l.ClosestLinePointTo(rootP, out projected);
                                            XYZ d1 = projected - rootP;
                                            XYZ d2 = projected - ctcConn.Origin;
                                            if (Geom.IsZero(d1.GetLength()) && d2.GetLength() < 0.06)
                                            {
                                                ctcConn.Origin = projected;
                                                ctcConn.ConnectTo(rootConn);
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
                // Repeats the family round with a tolerance of 1.0. Connectors joined in the
                // previous round are no longer free, so this round only catches along-axis offsets
                // from 0.06 up to 1.0. Example: a root 0.5 in front of a free curve end is
                // rejected in the previous round and accepted here, and the curve end moves 0.5
                // onto it.
                foreach (FamilyInstance fi in createdFamilyInstances)
                {
                    if (fi.MEPModel != null && fi.MEPModel.ConnectorManager.Connectors != null)
                    {
                        System.Collections.IEnumerator c = fi.MEPModel.ConnectorManager.Connectors.GetEnumerator();
                        while (c.MoveNext())
                        {
                            Connector rootConn = (Connector)c.Current;
                            if (GetConnectedConnector(rootConn) == null)
                            {
                                rootP = rootConn.Origin;
                                foreach (CreatedCurveSegment mepCurveSegment in createdCurveSegments)
                                {
                                    foreach (Connector ctcConn in mepCurveSegment.MEPCurveInstance.ConnectorManager.Connectors)
                                    {
                                        if (GetConnectedConnector(ctcConn) == null)
                                        {
                                            LineSegment l = new LineSegment(ctcConn.Origin, ctcConn.Origin + ctcConn.CoordinateSystem.BasisZ);
                                            XYZ projected;
                                            l.ClosestLinePointTo(rootP, out projected);
                                            XYZ d1 = projected - rootP;
                                            XYZ d2 = projected - ctcConn.Origin;
                                            if (Geom.IsZero(d1.GetLength()) && d2.GetLength() < 1.0)
                                            {
                                                ctcConn.Origin = projected;
                                                ctcConn.ConnectTo(rootConn);
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Any exception ends all remaining rounds, and only its message is reported.
                ImportCmd.Reports.AddError(false, "Exception occurs in import:\n" + ex.Message);
            }
        }

        /// <summary>
        /// Creates one straight or flexible curve per unhandled object whose name matches a mapping
        /// entry with the symbol name MEPCurveType and that has exactly two connectors. Each
        /// attempt runs in its own SubTransaction. On success the curve is recorded in
        /// handledItems, createdCurveSegments and connectorDictionary, and the search over mapping
        /// entries stops. Returns false only when the user cancels, after unlocking the current
        /// child; otherwise it regenerates and returns true.
        /// </summary>
        public bool ReadMEPCurveItems(IntPtr objects_xml)
        {
            int numChildren = bXMLReader.ChildCount(objects_xml);
            for (int i = 0; i < numChildren; i++)
            {
                IntPtr child_xml = bXMLReader.GetChildByIndex(objects_xml, i);
                bXMLReader.Lock(child_xml);

                string guid = bXMLReader.GetTextAttribute(child_xml, (int)XMLAttributeIndex.Byte_XILoaderGuid);
                // The report calls take first the condition that is expected to hold, so this line
                // reports only a null GUID.
                ImportCmd.Reports.AddError(guid != null, "Invalid GUID");
                if (!this.handledItems.ContainsKey(guid))
                {
                    IntPtr nameChild = bXMLReader.GetChildByTag(child_xml, (int)XMLTokenIndex.Byte_XILoaderName);
                    string itemName = bXMLReader.GetTextData(nameChild);

                    IntPtr dataLinkChild = bXMLReader.GetChildByTag(child_xml, (int)XMLTokenIndex.Byte_XILoaderDataLink);
                    // The system name is the text of the data link's first child. It is passed to
                    // ImpServiceSystem together with the created curve.
                    IntPtr dataLinkTextChild = bXMLReader.GetChildByIndex(dataLinkChild, 0);
                    string systemName = bXMLReader.GetTextData(dataLinkTextChild);

                    foreach (ImpItem impItem in this.ImpFamilyItemMapping)
                    {
                        // Cancellation is checked for every mapping entry, so the loop stops
                        // promptly even with a long mapping list.
                        if (progressForm.Canceled)
                        {
                            bXMLReader.Unlock(child_xml, false);
                            return false;
                        }
                        // Only entries that have a family and the symbol name MEPCurveType are
                        // curve candidates; ReadFamilyItems uses the complementary set.
                        if (string.IsNullOrEmpty(impItem.Family) || impItem.FamilySymbolName != "MEPCurveType")
                            continue;

                        List<ImpConnector> impConnectors;
                        // Connectors are read again for every candidate entry, before the name
                        // comparison.
                        ReadConnectors(child_xml, out impConnectors);

                        // Objects with any number of connectors other than two never become curves
                        // here and stay unhandled.
                        if (impItem.Name == itemName && impConnectors.Count == 2)
                        {
                            ImportCmd.Reports.Add(impItem);
                            progressForm.progressBar.PerformStep();
                            System.Windows.Forms.Application.DoEvents();

                            // The first two imported connector origins are the curve's end points.
                            XYZ c0 = impConnectors[0].Origin;
                            XYZ c1 = impConnectors[1].Origin;
    
                            using (SubTransaction subTransaction = new SubTransaction(ImportCmd.ActiveDocument))
                            {
                                try
                                {
                                    subTransaction.Start();

                                    // Marks flex curves. Their connectors are snapped one by one
                                    // to the imported ends below, instead of the whole curve being
                                    // moved.
                                    bool useFirstCreatedFamilyInstance = false;
                                    MEPCurveType curveType;
                                    MEPCurve curve = null;
                                    try
                                    {
                                        // When no curve type is found, curve stays null and the
                                        // sub-transaction is rolled back below.
                                        if (RevitUtils.lookForMepCurveType(impItem, out curveType))
                                        {
                                            if (curveType is DuctType)
                                                curve = ImportCmd.CreationDocument.NewDuct(c0, c1, curveType as DuctType);
                                            else if (curveType is FlexDuctType)
                                            {
                                                curve = CreateFlexCurve(child_xml, impItem, curveType, impConnectors);
                                                useFirstCreatedFamilyInstance = true;
                                            }
                                            else if (curveType is PipeType)
                                                curve = ImportCmd.CreationDocument.NewPipe(c0, c1, curveType as PipeType);
                                            else if (curveType is FlexPipeType)
                                            {
                                                curve = CreateFlexCurve(child_xml, impItem, curveType, impConnectors);
                                                useFirstCreatedFamilyInstance = true;
                                            }
                                            else if (curveType is CableTrayType)
                                            {
                                                // Cable trays are created without a level, by
                                                // passing InvalidElementId.
                                                curve = CableTray.Create(ImportCmd.ActiveDocument, curveType.Id, c0, c1, ElementId.InvalidElementId);

                                                // check if exported cableTray is having wrong orientation
                                                // if yes, rotate using center into correct orientation
                                                ElementId id = checkAndRotateCableTray(curve as CableTray,impConnectors);
                                                // checkAndRotateCableTray returns an id only for a
                                                // tray whose end faces straight up or down. These
                                                // ids are collected in a list created on first use
                                                // and checked again in ReadItems after all
                                                // connections have been made.
                                                if (null != id)
                                                {
                                                    // if cabletray found in cabletray check list, then add cableTrayId in the cabletray check list
                                                    if (null == lstCableTrayCheck)
                                                    {
                                                        lstCableTrayCheck = new List<ElementId>();
                                                    }
                                                    lstCableTrayCheck.Add(id);
                                                }
                                                
                                            }
                                            else
                                                ImportCmd.Reports.AddError(false, impItem, "Unknown MEPCurveType");
                                        }
                                    }
                                    catch (Exception ex)
                                    {
                                        ImportCmd.Reports.AddError(false, impItem, string.Format("MEPCurve creation failed, exception: {0}", ex.Message));
                                        curve = null;
                                    }
                                    finally
                                    {
                                        // The finally block runs on every path, so the
                                        // service-system mapping also receives a null curve when
                                        // creation failed.
                                        ImportCmd.ImpServiceSystem.addElementToFinalMapping(curve, systemName);
                                    }
                                    // A failed curve is rolled back, and the loop moves on to the
                                    // next mapping entry rather than giving up on the object.
                                    if (curve == null)
                                    {
                                        ImportCmd.Reports.AddError(curve != null, impItem, "MEPCurve creation failed");
                                        subTransaction.RollBack();
                                        continue;
                                    }

                                    // Finds the curve connector that faces like the first imported
                                    // connector and compares width axes. If Revit's width axis is
                                    // not parallel to the imported one, width and height are
                                    // exchanged when sizing. Example: an imported width of 0.5
                                    // along Z and height of 0.3, with the Revit connector's X axis
                                    // along Y, set Width to 0.3 and Height to 0.5.
                                    bool swap = false;
                                    foreach (Connector conn in curve.ConnectorManager.Connectors)
                                    {
                                        XYZ outVec = conn.CoordinateSystem.BasisZ;
                                        if (outVec.IsCodirectionalTo(impConnectors[0].OutVec))
                                        {
                                            XYZ widthVec = conn.CoordinateSystem.BasisX;
                                            swap = !widthVec.IsParallel(impConnectors[0].WidthVec);
                                            break;
                                        }
                                    }
                                    // The size comes from the first imported connector only; the
                                    // dimension mappings in ReadParameters may then override it.
                                    setCurveConnectorParameter(curve, impItem, impConnectors[0], swap);
                                    ReadParameters(child_xml, curve, impItem);

                                    // Check and correct offsets
                                    try // to avoid transaction.Commit() throws
                                    {
                                        // For straight curves, delta is set once, from the first
                                        // connector that lies off both imported ends, as the
                                        // nearest end minus that connector's origin; the whole
                                        // curve is then moved by it. For flex curves, delta is
                                        // recomputed for every connector and is only used for the
                                        // dictionary key. Example: ends (0,0,0) and (10,0,0) with
                                        // connectors at (0,0,0.1) and (10,0,0.1) give a delta of
                                        // (0,0,-0.1), keys at the imported ends, and a move of
                                        // (0,0,-0.1).
                                        XYZ delta = XYZ.Zero;
                                        ConnectorSet connectors = curve.ConnectorManager.Connectors;
                                        foreach (Connector connector in connectors)
                                        {
                                            if (useFirstCreatedFamilyInstance)
                                            {
                                                if (c0.DistanceTo(connector.Origin) < c1.DistanceTo(connector.Origin))
                                                    delta = c0 - connector.Origin;
                                                else
                                                    delta = c1 - connector.Origin;
                                            }
                                            else if (delta.GetLength() == 0 && !connector.Origin.IsAlmostEqualTo(c0) && !connector.Origin.IsAlmostEqualTo(c1))
                                            {
                                                if (c0.DistanceTo(connector.Origin) < c1.DistanceTo(connector.Origin))
                                                    delta = c0 - connector.Origin;
                                                else
                                                    delta = c1 - connector.Origin;
                                            }

                                            XYZ origin = connector.Origin + delta;
                                            // Keys are the corrected positions, compared through
                                            // XyzComparer. The first connector stored at a
                                            // position keeps that key.
                                            if (!connectorDictionary.ContainsKey(origin))
                                                connectorDictionary.Add(origin, new CreatedConnector(connector, CreatedConnector.ModelType.MEPCurve));
                                        }
                                        if (!useFirstCreatedFamilyInstance && delta.GetLength() > 0)
                                        {
                                            // The move happens after the keys were stored, and the
                                            // keys already reflect the final position.
                                            ElementTransformUtils.MoveElement(ImportCmd.ActiveDocument, curve.Id, delta);
                                        }
                                    }
                                    catch (Exception ex)
                                    {
                                        ImportCmd.Reports.AddError(false, "Something is wrong with the connectors: " + ex.Message);
                                    }

                                    // The segment spans the imported end points, not the curve's
                                    // actual ends. CreateTakeOff and GetVirtualPOrigin test
                                    // against it.
                                    createdCurveSegments.Add(new CreatedCurveSegment(curve,c0,c1));
                                    HandledItem im = new HandledItem();
                                    handledItems.Add(guid, im);
                                    im.Id = curve.Id;
                                    im.Connectors = impConnectors;

                                    subTransaction.Commit();
                                    // break leaves the mapping loop, so an object produces at most
                                    // one curve.
                                    break; // sucess
                                }
                                catch (Exception ex)
                                {
                                    // Exceptions thrown after creation are reported, and the
                                    // uncommitted sub-transaction is then disposed below.
                                    ImportCmd.Reports.AddError(false, impItem, ex.Message);
                                }
                                finally // to de-reference marked Elements in error cases.
                                {
                                    subTransaction.Dispose();
                                }
                            }
                        }
                    }
                }
                bXMLReader.Unlock(child_xml, false);
            }
            ImportCmd.ActiveDocument.Regenerate(); // needed in RVT2014 for correct connector content
            return true;
        }
        /// <summary>
        /// Creates family instances for unhandled objects whose name matches a mapping entry other
        /// than MEPCurveType. The flags select the pass. (false,false) keeps instances whose MEP
        /// model is not a MechanicalFitting. (true,false) keeps mechanical fittings except
        /// take-offs and caps. (true,true) keeps all mechanical fittings; since earlier passes mark
        /// theirs handled, this mostly leaves take-offs and caps. A rejected instance is rolled
        /// back and stays unhandled for a later pass. Returns false only on cancel.
        /// </summary>
        public bool ReadFamilyItems(IntPtr objects_xml, bool includeFittings, bool includeTakeOffsAndCaps)
        {
            int numChildren = bXMLReader.ChildCount(objects_xml);
            for (int i = 0; i < numChildren; i++)
            {
                IntPtr child_xml = bXMLReader.GetChildByIndex(objects_xml, i);
                bXMLReader.Lock(child_xml);

                string guid = bXMLReader.GetTextAttribute(child_xml, (int)XMLAttributeIndex.Byte_XILoaderGuid);
                if (!this.handledItems.ContainsKey(guid))
                {
                    IntPtr nameChild = bXMLReader.GetChildByTag(child_xml, (int)XMLTokenIndex.Byte_XILoaderName);
                    string itemName = bXMLReader.GetTextData(nameChild);

                    IntPtr dataLinkChild = bXMLReader.GetChildByTag(child_xml, (int)XMLTokenIndex.Byte_XILoaderDataLink);
                    IntPtr dataLinkTextChild = bXMLReader.GetChildByIndex(dataLinkChild, 0);
                    string systemName = bXMLReader.GetTextData(dataLinkTextChild);

                    // The optional matrix gives the placement. pos is its scaled origin; it stays
                    // null without a matrix, which only matters for hosted placement.
                    XYZ pos = null;
                    Transform matrix = null;
                    IntPtr matrixChild = bXMLReader.GetChildByTag(child_xml, (int)XMLTokenIndex.Byte_XILoaderMatrix);
                    if (matrixChild != System.IntPtr.Zero)
                    {
                        matrix = GetXmlMatrixData(matrixChild);
                        pos = matrix.Origin;
                    }
                    // Objects without a level link look for a level named Level 2. If
                    // lookupForLevel finds none, the instance is placed without a level.
                    string levelName = "Level 2";
                    IntPtr levelChild = bXMLReader.GetChildByTag(child_xml, (int)XMLTokenIndex.Byte_LevelLink);
                    if (levelChild != System.IntPtr.Zero)
                    {
                        levelName = bXMLReader.GetTextData(levelChild);
                    }

                    foreach (ImpItem impItem in this.ImpFamilyItemMapping)
                    {
                        if (progressForm.Canceled)
                        {
                            bXMLReader.Unlock(child_xml, false);
                            return false;
                        }

                        if (string.IsNullOrEmpty(impItem.Family) || impItem.FamilySymbolName == "MEPCurveType")
                            continue;

                        if (impItem.Name == itemName)
                        {
                            FamilySymbol familySymbol = GetFamilySymbol(impItem);
                            // A missing symbol, already reported by GetFamilySymbol, ends the
                            // search for this object.
                            if (familySymbol == null)
                                break;

                            // Read Connectors
                            List<ImpConnector> impConnectors;
                            ReadConnectors(child_xml, out impConnectors);
                            if (impConnectors.Count == 0)
                            {
                                // Parts without connectors cannot be aligned or connected, so the
                                // object is left unhandled.
                                ImportCmd.Reports.AddWarning(false, impItem, "Import doesn't support parts without any connector, this Family is ignored.");
                                break; // abstract connection
                            }

                            // Find hosting object
                            HostObject hostObject = null;
                            Face face = null;
                            try
                            {
                                // Hosted families take their frame from the first imported
                                // connector and search for a host face of the mapped HostFaceType.
                                // With no face type, air terminals default to a ceiling facing +Z
                                // with width along +X, and any other hosted family is not
                                // inserted. A host that cannot be found also leaves the object
                                // uninserted.
                                if (RevitUtils.elementNeedsHostObject(familySymbol))
                                {
                                    XYZ outVec = impConnectors[0].OutVec;
                                    XYZ widthVec = impConnectors[0].WidthVec;
                                    XYZ heightVec = impConnectors[0].HeightVec;

                                    HostFaceType hft = impItem.HostFaceType;
                                    if (hft == HostFaceType.None)
                                    {
                                        // The category name is lower-cased and compared with the
                                        // English name.
                                        if (familySymbol.Category.Name.ToLower().Equals("air terminals"))
                                        {
                                            ImportCmd.Reports.AddWarning(false, "Host face type not defined, host type is searched for ceilings '(0 0 1).");
                                            outVec = new XYZ(0, 0, 1);
                                            widthVec = new XYZ(1, 0, 0);
                                            heightVec = new XYZ(0, 1, 0);
                                            hft = HostFaceType.Ceiling;
                                        }
                                        else
                                        {
                                            ImportCmd.Reports.AddWarning(false, "Host face type not defined, family instance not inserted.");
                                            break;
                                        }
                                    }
                                    hostObject = RevitUtils.lookForHostObject(out face,
                                                                              hft,
                                                                              impConnectors[0].Origin,
                                                                              outVec,
                                                                              widthVec,
                                                                              heightVec) as HostObject;
                                    if (hostObject == null)
                                    {
                                        ImportCmd.Reports.AddWarning(false, "Hosting object not found, family instance not inserted.");
                                        break;
                                    }
                                }
                            }
                            catch (Exception ex)
                            {
                                // An exception during host lookup is reported. Creation then
                                // continues unhosted, because hostObject is still null.
                                ImportCmd.Reports.AddError(false, "Hosting object lookup throw an exception: " + ex.Message);
                            }

                            using (SubTransaction subTransaction = new SubTransaction(ImportCmd.ActiveDocument))
                            {
                                try
                                {
                                    subTransaction.Start();

                                    // Create instance
                                    FamilyInstance familyInstance = null;
                                    string asserterror = "Family creation failed";
                                    try
                                    {
                                        // Hosted instances are placed on the face at the matrix
                                        // origin, oriented by the first connector's width vector.
                                        // Unhosted ones start at the document origin and are moved
                                        // into place by the alignment below.
                                        if (hostObject != null && face != null)
                                            familyInstance = ImportCmd.CreationDocument.NewFamilyInstance(face, pos, impConnectors[0].WidthVec, familySymbol);
                                        else
                                        {
                                            Level level = RevitUtils.lookupForLevel(levelName);
                                            if (level != null)
                                                familyInstance = ImportCmd.CreationDocument.NewFamilyInstance(XYZ.Zero, familySymbol, level, Autodesk.Revit.DB.Structure.StructuralType.NonStructural);
                                            else
                                                familyInstance = ImportCmd.CreationDocument.NewFamilyInstance(XYZ.Zero, familySymbol, Autodesk.Revit.DB.Structure.StructuralType.NonStructural);
                                        }
                                    }
                                    catch (Exception ex)
                                    {
                                        asserterror += ": ";
                                        asserterror += ex.Message;
                                    }
                                    // A null instance, whether caused by an exception or not,
                                    // rolls back and ends the search for this object.
                                    if (familyInstance == null)
                                    {
                                        subTransaction.RollBack();
                                        ImportCmd.Reports.AddError(false, impItem, asserterror);
                                        break;
                                    }

                                    // Determine if the family instance belongs to any domain with the sizing requirment
                                    Connector firstConn = RevitUtils.getFirstConnector(familyInstance.MEPModel.ConnectorManager);
                                    bool useFirstCreatedFamilyInstance = false;
                                    bool isCableTray = false;
                                    // The first connector's domain decides whether the import
                                    // continues: only HVAC, piping and cable tray/conduit
                                    // instances go on. The progress bar still steps for rejected
                                    // instances.
                                    if (firstConn == null || (firstConn.Domain != Domain.DomainHvac && firstConn.Domain != Domain.DomainPiping && firstConn.Domain != Domain.DomainCableTrayConduit))
                                    {
                                        progressForm.progressBar.PerformStep();
                                        System.Windows.Forms.Application.DoEvents();

                                        subTransaction.RollBack();
                                        ImportCmd.Reports.AddWarning(false, impItem, "Only HVAC, Piping & Electrical are supported, this family is ignored.");
                                        break;
                                    }
                                    if (firstConn.Domain == Domain.DomainCableTrayConduit)
                                    {
                                        isCableTray = true;

                                        // For the cable tray part types listed by number, the
                                        // instance is aligned directly by
                                        // TransformInstance.alignElbow below, instead of being
                                        // rebuilt as a fitting.
                                        switch (RevitUtils.getCableTrayPartType(familyInstance))
                                        {
                                            case (PartType)35:
                                            case (PartType)36:
                                            case (PartType)43:
                                            case (PartType)44:
                                                useFirstCreatedFamilyInstance = true;
                                                break;
                                        }

                                    }

                                    bool fitting = false;
                                    MechanicalFitting mechanicalFitting = familyInstance.MEPModel as MechanicalFitting;
                                    // These tests apply the pass flags. A rejection here neither
                                    // reports nor steps progress, since a later pass may handle
                                    // the object.
                                    if (!includeFittings && mechanicalFitting != null)
                                    {
                                        subTransaction.RollBack();
                                        break;
                                    }
                                    if (includeFittings && mechanicalFitting == null)
                                    {
                                        subTransaction.RollBack();
                                        break;
                                    }
                                    // Take-offs and caps are kept back until the final pass.
                                    if (!includeTakeOffsAndCaps && mechanicalFitting != null && RevitUtils.IsTakeOffOrCap(mechanicalFitting.PartType))
                                    {
                                        subTransaction.RollBack();
                                        break;
                                    }
                                    // From here on, a cap is handled like a plain family: it skips
                                    // the fitting branch, is aligned with AlignFamily, and can
                                    // contribute system candidates.
                                    if (mechanicalFitting != null && mechanicalFitting.PartType == PartType.Cap)
                                        mechanicalFitting = null;

                                    // Now we can report it
                                    ImportCmd.Reports.Add(impItem);

                                    // Some more parameters
                                    ReadParameters(child_xml, familyInstance, impItem);

                                    // Alignment of the family instance
                                    XYZ correctConnectorLocation0 = null;
                                    XYZ correctConnectorOutDir0 = null;
                                    XYZ correctConnectorWidthDir0 = null;
                                    XYZ correctConnectorLocation1 = null;
                                    XYZ correctConnectorOutDir1 = null;

                                    List<ElementId> tempCurvesIds = null;
                                    // Together with fitting, this flag chooses the alignment
                                    // below. A fitting with this flag false uses AlignFitting, a
                                    // fitting with it true needs nothing more, and no fitting
                                    // means AlignFamily.
                                    bool use_family_alignment = true;

                                    ConnectorSet familyConnectors = familyInstance.MEPModel.ConnectorManager.Connectors;
                                    bool isMechanicalFitting = mechanicalFitting != null;
                                    if (isMechanicalFitting || isCableTray)
                                    {
                                        try // to avoid transaction.AssimilateFailures() throws
                                        {
                                            // Only mechanical fittings reach here for HVAC, so
                                            // mechanicalFitting is never null when isHvac is true.
                                            bool isHvac = firstConn != null && firstConn.Domain == Domain.DomainHvac;
                                            // && binds tighter than ||. HVAC elbows (when
                                            // useNewFamilyInstanceForElbows is set) and the listed
                                            // cable tray parts both keep the placed instance and
                                            // are aligned by TransformInstance.alignElbow.
                                            if (isHvac && useNewFamilyInstanceForElbows && PartType.Elbow == mechanicalFitting.PartType
                                                || isCableTray && useFirstCreatedFamilyInstance)
                                            {
                                                TransformInstance transformInstance = new TransformInstance(familyInstance, impItem, impConnectors);
                                                transformInstance.alignElbow();
                                                use_family_alignment = true;
                                                fitting = true;
                                            }
                                            else if (isMechanicalFitting && PartType.Offset == mechanicalFitting.PartType)
                                            {
                                                // Offsets likewise keep the placed instance and are
                                                // aligned by alignOffset.
                                                TransformInstance transformInstance = new TransformInstance(familyInstance, impItem, impConnectors);
                                                transformInstance.alignOffset();
                                                use_family_alignment = true;
                                                fitting = true;
                                            }
                                            else
                                            {
                                                // InsertFitting may replace familyInstance with a
                                                // newly created fitting. It returns the alignment
                                                // targets through the ref arguments and the
                                                // temporary stub curve ids through tempCurvesIds;
                                                // its flag argument here is use_family_alignment.
                                                fitting = InsertFitting(
                                                  ref familyInstance,
                                                  ref use_family_alignment,
                                                  ref correctConnectorLocation0,
                                                  ref correctConnectorOutDir0,
                                                  ref correctConnectorWidthDir0,
                                                  ref correctConnectorLocation1,
                                                  ref correctConnectorOutDir1,
                                                  ref tempCurvesIds,
                                                  subTransaction,
                                                  child_xml,
                                                  impItem,
                                                  impConnectors,
                                                  familyConnectors);

                                                // Parameters are read again because familyInstance
                                                // may now be a different element.
                                                ReadParameters(child_xml, familyInstance, impItem);
                                            }
                                        }
                                        catch (Exception ex)
                                        {
                                            // Alignment of the family instance. Fitting doesn't work.
                                            ImportCmd.Reports.Add(false, impItem, string.Format("Fitting creation failed, using NewFamilyInstance instead: {0}", ex.Message));
                                            // After an exception, fitting stays false, so the
                                            // instance held in familyInstance is aligned with
                                            // AlignFamily instead.
                                            use_family_alignment = true;
                                        }

                                        // InsertFitting returns neither a fitting nor the fallback
                                        // flag in three cases: an unknown part type with all stubs
                                        // made, a transition missing stubs, or a failed take-off.
                                        // The object is then dropped.
                                        if (!fitting && !use_family_alignment)
                                        {
                                            subTransaction.RollBack();
                                            break;
                                        }
                                    }

                                    progressForm.progressBar.PerformStep();
                                    System.Windows.Forms.Application.DoEvents();

                                    ImportCmd.Reports.AddWarning(mechanicalFitting == null || fitting, impItem, "Use the NewFamilyInstance() instead of New...Fitting() instance");
                                    // The first phase is committed and the document regenerated so
                                    // that the new fitting's connectors have their final
                                    // positions. The same sub-transaction is then started again
                                    // for cleanup and bookkeeping.
                                    subTransaction.Commit();

                                    ImportCmd.ActiveDocument.Regenerate();

                                    subTransaction.Start();

                                    // Stub curves only served to create the fitting, so the
                                    // fitting's connectors are disconnected from them and the
                                    // stubs are deleted. In ADN sample mode the stubs are kept
                                    // instead, and the fitting itself is deleted while the object
                                    // is still marked as handled.
                                    if (tempCurvesIds != null)
                                    {
                                        foreach (Connector conn in familyInstance.MEPModel.ConnectorManager.Connectors)
                                        {
                                            Connector conn2 = GetConnectedConnector(conn);
                                            if (conn2 != null)
                                                conn2.DisconnectFrom(conn);
                                        }
                                        if(create_ADN_sample_ducts)
                                        {
                                            HandledItem handledItem = new HandledItem();
                                            handledItem.Id = familyInstance.Id;
                                            handledItem.Connectors = impConnectors;
                                            handledItems.Add(guid, handledItem);
                                            ImportCmd.ActiveDocument.Delete(familyInstance);
                                            subTransaction.Commit();
                                            break;
                                        }
                                        ImportCmd.ActiveDocument.Delete(tempCurvesIds);
                                    }

                                    if (fitting)
                                    {
                                        if (!use_family_alignment)
                                        {
                                            AlignFitting(
                                              familyInstance,
                                              correctConnectorLocation0,
                                              correctConnectorOutDir0,
                                              correctConnectorWidthDir0,
                                              correctConnectorLocation1,
                                              correctConnectorOutDir1);
                                        }
                                    }
                                    else
                                    {
                                        // Plain families and fallback fittings are moved and
                                        // turned to match the imported connectors and matrix.
                                        AlignFamily(familyInstance, hostObject, impItem, matrix, impConnectors);
                                    }
                                    // The instance is recorded only after alignment, so later
                                    // passes see the final geometry.
                                    createdFamilyInstances.Add(familyInstance);
                                    HandledItem im = new HandledItem();
                                    im.Id = familyInstance.Id;
                                    im.Connectors = impConnectors;
                                    handledItems.Add(guid, im);

                                    // The connector set is read again because alignment and
                                    // fitting creation change positions and may have replaced the
                                    // element.
                                    familyConnectors = familyInstance.MEPModel.ConnectorManager.Connectors;
                                    foreach (Connector connector in familyConnectors)
                                    {
                                        if (!connectorDictionary.ContainsKey(connector.Origin))
                                        {
                                            connectorDictionary.Add(connector.Origin, new CreatedConnector(connector, fitting ? CreatedConnector.ModelType.Fitting : CreatedConnector.ModelType.Family));
                                        }

                                        // A line of length 1.0 from the connector along its
                                        // outward axis. The imported connector that lies on it and
                                        // faces the same way is treated as this connector's
                                        // counterpart.
                                        LineSegment line = new LineSegment(connector.Origin, connector.CoordinateSystem.BasisZ, 1.0);

                                        ImpConnector imConn = null;
                                        try
                                        {
                                            foreach (ImpConnector imp in impConnectors)
                                            {
                                                if (line.IsOnLine(imp.Origin)
                                                    && connector.CoordinateSystem.BasisZ.IsCodirectionalTo(imp.OutVec))
                                                {
                                                    imConn = imp;
                                                    break;
                                                }
                                            }
                                        }
                                        catch (Exception ex)
                                        {
                                            ImportCmd.Reports.AddError(false, "Exception finding the already imported connectors: " + ex.Message);
                                        }

                                        // collect systems candidates
                                        if (!isMechanicalFitting && imConn != null && imConn.MEPSystemName != null)
                                        {
                                            // System candidates come only from non-fitting
                                            // instances (caps included) in HVAC or piping, using
                                            // the system name of the imported counterpart.
                                            if (connector.Domain == Domain.DomainHvac || connector.Domain == Domain.DomainPiping)
                                            {
                                                try
                                                {
                                                    ImpSystemCandidate candidate = null;
                                                    // Candidates are grouped by domain and
                                                    // case-insensitive name, plus the duct system type
                                                    // for HVAC or the pipe system type for piping.
                                                    // Example: two air terminals with system names 'SA'
                                                    // and 'sa' and the same duct system type join one
                                                    // candidate.
                                                    foreach (ImpSystemCandidate item in impSystemCandidates)
                                                    {
                                                        if (item.Domain == connector.Domain && item.Name.Equals(imConn.MEPSystemName, StringComparison.OrdinalIgnoreCase))
                                                        {
                                                            if (item.Domain == Domain.DomainHvac
                                                                ? (item.DuctSystemType == connector.DuctSystemType)
                                                                : item.Domain == Domain.DomainPiping
                                                                    ? (item.PipeSystemType == connector.PipeSystemType)
                                                                    : false)
                                                            {
                                                                candidate = item;
                                                                break;
                                                            }
                                                        }
                                                    }
                                                    if (candidate == null)
                                                    {
                                                        candidate = new ImpSystemCandidate(imConn.MEPSystemName, connector);
                                                        impSystemCandidates.Add(candidate);
                                                    }
                                                    candidate.AddConnector(connector);
                                                }
                                                catch (Exception ex)
                                                {
                                                    ImportCmd.Reports.AddError(false, "Exception collecting MEP system candidates: " + ex.Message);
                                                }
                                            }
                                        }

                                    }

                                    subTransaction.Commit();
                                    break; // success
                                }
                                catch (Exception ex)
                                {
                                    ImportCmd.Reports.AddError(false, impItem, ex.Message);
                                }
                                finally // to de-reference marked Elements in error cases.
                                {
                                    subTransaction.Dispose();
                                }
                            }
                        }
                    }
                }
                bXMLReader.Unlock(child_xml, false);
            }
            return true;
        }

        /// <summary>
        /// Gives transitions a second chance. For each unhandled object matching a non-curve entry,
        /// a trial instance is placed and kept only if it is a MechanicalFitting of part type
        /// Transition. For each imported connector it takes the stored connector at that exact
        /// origin key or creates a temporary stub curve. With exactly two connectors it calls
        /// NewTransitionFitting. Stubs and the trial instance are deleted, and the transition is
        /// recorded in handledItems. Failures roll back and try the next mapping entry; only cancel
        /// returns false.
        /// </summary>
        public bool ReadTransitionItemsAgain(IntPtr objects_xml)
        {
            int numChildren = bXMLReader.ChildCount(objects_xml);
            for (int i = 0; i < numChildren; i++)
            {
                IntPtr child_xml = bXMLReader.GetChildByIndex(objects_xml, i);
                bXMLReader.Lock(child_xml);

                string guid = bXMLReader.GetTextAttribute(child_xml, (int)XMLAttributeIndex.Byte_XILoaderGuid);
                if (!this.handledItems.ContainsKey(guid))
                {
                    IntPtr nameChild = bXMLReader.GetChildByTag(child_xml, (int)XMLTokenIndex.Byte_XILoaderName);
                    string itemName = bXMLReader.GetTextData(nameChild);
                    Transform matrix = null;
                    IntPtr matrixChild = bXMLReader.GetChildByTag(child_xml, (int)XMLTokenIndex.Byte_XILoaderMatrix);
                    if (matrixChild != System.IntPtr.Zero)
                        matrix = GetXmlMatrixData(matrixChild);

                    foreach (ImpItem impItem in this.ImpFamilyItemMapping)
                    {
                        if (progressForm.Canceled)
                        {
                            bXMLReader.Unlock(child_xml, false);
                            return false;
                        }

                        if (string.IsNullOrEmpty(impItem.Family) || impItem.FamilySymbolName == "MEPCurveType")
                            continue;

                        if (impItem.Name == itemName)
                        {
                            FamilySymbol familySymbol = GetFamilySymbol(impItem);
                            if (familySymbol == null)
                                break;

                            // Read Connectors
                            List<ImpConnector> impConnectors;
                            ReadConnectors(child_xml, out impConnectors);

                            using (SubTransaction subTransaction = new SubTransaction(ImportCmd.ActiveDocument))
                            {
                                subTransaction.Start();

                                // Create instance
                                FamilyInstance familyInstance = ImportCmd.CreationDocument.NewFamilyInstance(
                                  XYZ.Zero,
                                  familySymbol,
                                  Autodesk.Revit.DB.Structure.StructuralType.NonStructural);

                                if (familyInstance == null)
                                {
                                    subTransaction.RollBack();
                                    ImportCmd.Reports.AddError(false, impItem, "Family creation failed");
                                    continue;
                                }

                                FamilyInstance lastCreated = null;
                                MechanicalFitting mepTransitionFitting = familyInstance.MEPModel as MechanicalFitting;
                                if (mepTransitionFitting != null)
                                {
                                    // Any other fitting type is rolled back here; this method
                                    // handles only transitions.
                                    if (mepTransitionFitting.PartType != PartType.Transition)
                                    {
                                        subTransaction.RollBack();
                                        continue;
                                    }
                                    ImportCmd.Reports.Add(impItem);
                                    List<ElementId> toDelete = new List<ElementId>();
                                    List<CreatedConnector> connectors = new List<CreatedConnector>();
                                    foreach (ImpConnector impCon in impConnectors)
                                    {
                                        // Existing connectors are found by key lookup on the
                                        // imported origin, through the dictionary's comparer.
                                        if (connectorDictionary.ContainsKey(impCon.Origin))
                                        {
                                            connectors.Add(connectorDictionary[impCon.Origin]);
                                        }
                                        else
                                        {
                                            Connector newCon;
                                            // Stubs here start at the imported origin itself, with
                                            // no move-away offset and no width check.
                                            MEPCurve curv = CreateMEPCurve(impItem, impCon, mepTransitionFitting.ConnectorManager.Connectors, false, false, out newCon);
                                            if (curv != null)
                                            {
                                                toDelete.Add(curv.Id);
                                                connectors.Add(new CreatedConnector(newCon, CreatedConnector.ModelType.MEPCurve));
                                            }
                                        }
                                    }
                                    // Both connectors are needed; a single failed stub leaves one
                                    // connector, and the object is rolled back.
                                    if (connectors.Count == 2)
                                    {
                                        // NewTransitionFitting is given a curve connector first.
                                        // If neither connector comes from a curve, the transition
                                        // is not inserted.
                                        if (connectors[0].Type == CreatedConnector.ModelType.MEPCurve)
                                        {
                                            lastCreated = ImportCmd.CreationDocument.NewTransitionFitting(connectors[0].RequireConnector(), connectors[1].RequireConnector());
                                        }
                                        else if (connectors[1].Type == CreatedConnector.ModelType.MEPCurve)
                                        {
                                            lastCreated = ImportCmd.CreationDocument.NewTransitionFitting(connectors[1].RequireConnector(), connectors[0].RequireConnector());
                                        }
                                        else
                                        {
                                            ImportCmd.Reports.AddError(false, impItem, "Transition was not inserted.");
                                        }
                                    }
                                    // Stubs are deleted whether or not the transition was created.
                                    ImportCmd.ActiveDocument.Delete(toDelete);
                                }
                                if (lastCreated == null)
                                {
                                    subTransaction.RollBack();
                                    continue;
                                }
                                else
                                {
                                    progressForm.progressBar.PerformStep();
                                    System.Windows.Forms.Application.DoEvents();

                                    ReadParameters(child_xml, lastCreated, impItem);
                                    // Parameters are copied to the transition before the trial
                                    // instance is removed.
                                    ImportCmd.ActiveDocument.Delete(familyInstance);
                                    HandledItem im = new HandledItem();
                                    im.Id = lastCreated.Id;
                                    im.Connectors = impConnectors;
                                    handledItems.Add(guid, im);

                                    subTransaction.Commit();
                                    break; // success
                                }
                            }
                        }
                    }
                }
                bXMLReader.Unlock(child_xml, false);
            }
            return true;
        }

        /// <summary>
        /// Resets the per-run collections and runs the passes in a fixed order, regenerating after
        /// each one. Equipment and fittings come before curves. Taps and caps come last because
        /// CreateTakeOff needs createdCurveSegments to find the curve a take-off sits on.
        /// Cancelling skips the remaining passes. Post-processing is skipped when the root is
        /// missing and in ADN sample mode. Always returns true; errors are only reported.
        /// </summary>
        public bool ReadItems()
        {
            // A new progress window is created for each run; the finally block below closes it.
            progressForm = new ProgressForm();

            handledItems = new Dictionary<string, HandledItem>();
            // Point keys are compared through XyzComparer rather than XYZ's own equality.
            connectorDictionary = new Dictionary<XYZ,CreatedConnector>(new XyzComparer());
            createdCurveSegments = new List<CreatedCurveSegment>();
            createdFamilyInstances = new List<FamilyInstance>();
            impSystemCandidates = new List<ImpSystemCandidate>();

            try
            {
      
                // Get root node
                IntPtr root_xml = bXMLReader.RootElement();
                if (root_xml != System.IntPtr.Zero)
                {
                    bXMLReader.Lock (root_xml);
                    IntPtr items_xml = bXMLReader.GetChildByTag(root_xml, (int)XMLTokenIndex.Byte_XILoaderObjectList);
                    if (items_xml != System.IntPtr.Zero)
                    {
                        bXMLReader.Lock (items_xml);

                        // manyImpObjs comes from ReadMappings, which must have run first for the
                        // progress range to be meaningful.
                        progressForm.progressBar.Maximum = manyImpObjs;
                        // The progress window is owned by the Revit main window.
                        progressForm.Show(new WindowHandle(Application.Revit_hWnd));

                        // First read equipment
                        if (!progressForm.Canceled)
                        {
                            ImportCmd.Reports.AddNewItem("Equipment:");
                            ReadFamilyItems(items_xml, false, false);
                            ImportCmd.ActiveDocument.Regenerate(); // needed in RVT2014 for correct connector content
                        }

                        // Second read fittings
                        if (!progressForm.Canceled)
                        {
                            ImportCmd.Reports.AddNewItem("Fittings (no taps and caps):");
                            ReadFamilyItems(items_xml, true, false);
                            ImportCmd.ActiveDocument.Regenerate(); // needed in RVT2014 for correct connector content
                        }

                        // Third MEPCurves
                        if (!progressForm.Canceled)
                        {
                            ImportCmd.Reports.AddNewItem("MEPCurves:");
                            ReadMEPCurveItems(items_xml);
                            ImportCmd.ActiveDocument.Regenerate(); // needed in RVT2014 for correct connector content
                        }

                        // Fourth read taps and caps
                        if (!progressForm.Canceled)
                        {
                            ImportCmd.Reports.AddNewItem("Taps and caps:");
                            ReadFamilyItems(items_xml, true, true);
                            ImportCmd.ActiveDocument.Regenerate(); // needed in RVT2014 for correct connector content
                        }

                        // Unhandled objects are listed only after all four passes.
                        if (!create_ADN_sample_ducts)
                            CheckUnhandledElems(items_xml);
                        
                        bXMLReader.Unlock(items_xml, false);
                    }
                    bXMLReader.Unlock(root_xml, false);

                    if (!create_ADN_sample_ducts)
                    {
                        // Post-processing runs in this order: join, connect the pairs recorded in
                        // the file, re-orient vertical cable trays against their now-connected
                        // neighbours, and finally build systems from the candidates.
                        ImportCmd.ActiveDocument.AutoJoinElements();

                        checkImportedNeighbours();

                        // correct any wrong oriented CableTray
                        if (null != lstCableTrayCheck)
                        {
                            // Runs only after connections exist, since it compares each tray with
                            // the connector it is attached to.
                            checkAndRotateConnectedCableTray();
                        }
                        CheckMEPSystemCandidates();
                    }
                }
            }
            catch (Exception ex)
            {
                ImportCmd.Reports.AddError(false, "Exception occurs in import:\n" + ex.Message);
            }
            finally
            {
                // The progress window is closed on every path.
                progressForm.Close();
            }
            return true;
        }

        /// <summary>
        /// Resets insulation and lining thickness to 0, then applies the object's optional lining
        /// assembly scaled by DrawingFeetFactor: the name Outside sets insulation, Inside sets
        /// lining, and other names set nothing. It then replaces the shared ImpItem's dimension
        /// list with this object's values and applies each mapping for this item name that is set
        /// and not n/a. Because the ImpItem is shared by all objects of that name, SetParameter
        /// must read the dimensions right after this call. Errors are reported; the result is
        /// always true.
        /// </summary>
        public bool ReadParameters(IntPtr object_xml, Element element, ImpItem impItem)
        {
            try
            {
                IntPtr nameChild;
                IntPtr parameterChild;

                // Both thicknesses are reset first, so an object without a lining assembly ends up
                // with neither.
                Parameter p = element.get_Parameter("Insulation Thickness");
                if (p != null && !p.IsReadOnly)
                    p.Set(0);

                p = element.get_Parameter("Lining Thickness");
                if (p != null && !p.IsReadOnly)
                    p.Set(0);

                // The assembly's name and thickness are both optional; a missing thickness stays
                // 0.
                IntPtr liningChild = bXMLReader.GetChildByTag(object_xml, (int)XMLTokenIndex.Byte_XILoaderLiningAssembly);
                if (liningChild != System.IntPtr.Zero)
                {
                    string name = string.Empty;
                    double thickness = 0.0;
                    nameChild = bXMLReader.GetChildByTag(liningChild, (int)XMLTokenIndex.Byte_XILoaderNameEx);
                    if (nameChild != System.IntPtr.Zero)
                    {
                        name = bXMLReader.GetTextData(nameChild);
                    }
                    parameterChild = bXMLReader.GetChildByTag(liningChild, (int)XMLTokenIndex.Byte_XILoaderParameter);
                    if (parameterChild != System.IntPtr.Zero)
                    {
                        thickness = bXMLReader.GetRealData(parameterChild);
                    }
                    thickness *= ImportCmd.DrawingFeetFactor;
                    if (name.Equals("Outside"))
                    {
                        RevitUtils.SetInsulationThickness(element, thickness);
                    }
                    else if (name.Equals("Inside"))
                    {
                        RevitUtils.SetLiningThickness(element, thickness);
                    }
                }

                // The list is cleared even when the object has no dimension node, in which case no
                // mappings are applied.
                impItem.ItemDimensions.Clear();
                IntPtr dimensionsChild = bXMLReader.GetChildByTag(object_xml, (int)XMLTokenIndex.Byte_XILoaderDimension);
                if (dimensionsChild != System.IntPtr.Zero)
                {
                    bXMLReader.Lock(dimensionsChild);
                    int numChildren = bXMLReader.ChildCount(dimensionsChild);
                    for (int i = 0; i < numChildren; i++)
                    {
                        IntPtr child_xml = bXMLReader.GetChildByIndex(dimensionsChild, i);
                        bXMLReader.Lock(child_xml);
                        // Each dimension child gives its name through an attribute and its value
                        // as real data. Values are stored unscaled and converted later by
                        // SetParameter.
                        string name = bXMLReader.GetTextAttribute(child_xml, (int)XMLAttributeIndex.Byte_XILoaderDimensionIndex);
                        double value = bXMLReader.GetRealData(child_xml);
                        impItem.ItemDimensions.Add(new ImpDimension(name, value));
                        bXMLReader.Unlock(child_xml, false);
                    }
                    bXMLReader.Unlock(dimensionsChild, false);

                    MappingDimensions mappingDimensions = MappingFamilyDictionary.DimensionMappings(impItem.Name); // Should contain the found key!
                    foreach (MappingDimension dimMapping in mappingDimensions)
                    {
                        // Mappings disabled after a failed formula have ImpDimName set to n/a and
                        // are skipped.
                        if (dimMapping.ImpDimName != null && !dimMapping.ImpDimName.Equals("n/a"))
                            SetParameter(element, impItem, dimMapping, true);
                    }
                }
            }
            catch (Exception ex)
            {
                ImportCmd.Reports.AddError(false, "Exception ReadParameters: " + ex.Message);
            }
            return true;
        }
        /// <summary>
        /// Builds one ImpConnector per child of the object's connector node, in file order.
        /// Origins, the optional pOrigin, width and height are scaled by DrawingFeetFactor;
        /// direction vectors are used as read. The height direction is out × width, so out (1,0,0)
        /// and width (0,1,0) give (0,0,1). A connection is stored only when both a GUID and a
        /// parsable index are present. Always returns true.
        /// </summary>
        public bool ReadConnectors(IntPtr object_xml, out List<ImpConnector> impConnectors)
        {
            IntPtr connector_xml = bXMLReader.GetChildByTag(object_xml, (int)XMLTokenIndex.Byte_XILoaderConnector);
            int numChildren = bXMLReader.ChildCount(connector_xml);
            impConnectors = new List<ImpConnector>(numChildren);
            for (int i = 0; i < numChildren; i++)
            {
                IntPtr connectorChild = bXMLReader.GetChildByIndex(connector_xml, i);
                ImpConnector impConnector = new ImpConnector();

                impConnector.Index = -1; // no index allocation
                string indexStr = bXMLReader.GetTextAttribute(connectorChild, (int)XMLAttributeIndex.Byte_XILoaderConnectorIndex);
                // int.TryParse sets the index to 0 on failure, so an unparsable attribute is set
                // back to -1. An empty or missing attribute keeps -1.
                if (!string.IsNullOrEmpty(indexStr) && !int.TryParse(indexStr, out impConnector.Index))
                {
                    impConnector.Index = -1;
                }

                IntPtr originChild = bXMLReader.GetChildByTag(connectorChild, (int)XMLTokenIndex.ByteOrigin);
                impConnector.Origin = GetXmlPointData(originChild);
                impConnector.Origin = impConnector.Origin.Multiply(ImportCmd.DrawingFeetFactor);

                // if available preset the point offset
                IntPtr poriginChild = bXMLReader.GetChildByTag(connectorChild, (int)XMLTokenIndex.Byte_XILoaderpOrigin);
                // CreateTakeOff treats the connector that carries a pOrigin as the host side.
                if (poriginChild != System.IntPtr.Zero)
                {
                    impConnector.POrigin = GetXmlPointData(poriginChild);
                    impConnector.POrigin = impConnector.POrigin.Multiply(ImportCmd.DrawingFeetFactor);
                }

                IntPtr outDirChild = bXMLReader.GetChildByTag(connectorChild, (int)XMLTokenIndex.Byte_XILoaderOutDir);
                impConnector.OutVec = GetXmlPointData(outDirChild);

                IntPtr widDirChild = bXMLReader.GetChildByTag(connectorChild, (int)XMLTokenIndex.Byte_XILoaderWidDir);
                impConnector.WidthVec = GetXmlPointData(widDirChild);

                impConnector.HeightVec = impConnector.OutVec.CrossProduct(impConnector.WidthVec);

                IntPtr widChild = bXMLReader.GetChildByTag(connectorChild, (int)XMLTokenIndex.Byte_XILoaderWidth);
                impConnector.Width = bXMLReader.GetRealData(widChild) * ImportCmd.DrawingFeetFactor;

                IntPtr heiChild = bXMLReader.GetChildByTag(connectorChild, (int)XMLTokenIndex.Byte_XILoaderHeight);
                impConnector.Height = bXMLReader.GetRealData(heiChild) * ImportCmd.DrawingFeetFactor;

                IntPtr shapeChild = bXMLReader.GetChildByTag(connectorChild, (int)XMLTokenIndex.Byte_XILoaderProfile);
                string shape = bXMLReader.GetTextData(shapeChild);
                // The profile is taken from the node text. If that gives no known shape, it is
                // taken from the shape attribute; a shape that is still unknown is reported and
                // kept as Invalid.
                impConnector.Shape = RevitUtils.GetShape(shape);
                if (impConnector.Shape == ConnectorProfileType.Invalid)
                {
                    shape = bXMLReader.GetTextAttribute(shapeChild, (int)XMLAttributeIndex.Byte_XILoaderProfileShape);
                    impConnector.Shape = RevitUtils.GetShape(shape);
                    if (impConnector.Shape == ConnectorProfileType.Invalid)
                    {
                        ImportCmd.Reports.Add(false, "Unknown profile type (shape).");
                    }
                }

                IntPtr systemLink = bXMLReader.GetChildByTag(connectorChild, (int)XMLTokenIndex.Byte_XILoaderDataLink);
                if (systemLink != System.IntPtr.Zero)
                {
                    impConnector.MEPSystemName = bXMLReader.GetTextData(systemLink);
                }

                IntPtr connection = bXMLReader.GetChildByTag(connectorChild, (int)XMLTokenIndex.Byte_XILoaderConnection);
                if (connection != System.IntPtr.Zero)
                {
                    string connGuid = bXMLReader.GetTextAttribute(connection, (int)XMLAttributeIndex.Byte_XILoaderGuid);
                    if (!string.IsNullOrEmpty(connGuid))
                    {
                        int connIndex = -1;

                        string connIndexStr = bXMLReader.GetTextAttribute(connection, (int)XMLAttributeIndex.Byte_XILoaderConnectorIndex);
                        if (!string.IsNullOrEmpty(connIndexStr) && int.TryParse(connIndexStr, out connIndex))
                        {
                            impConnector.Connection = new ImpConnectorConnection();
                            impConnector.Connection.Guid = connGuid;
                            impConnector.Connection.Index = connIndex;
                        }
                    }
                }
                
                impConnectors.Add(impConnector);
            }
            return true;
        }
        /// <summary>
        /// Looks the type up only while the referenced cache field is null, and stores the result
        /// there; a failed lookup leaves null and is retried on the next call. The three helpers
        /// that follow do the same for flex ducts, pipes and flex pipes.
        /// </summary>
        Autodesk.Revit.DB.MEPCurveType fDuctGetType(ref DuctType cachedType, ConnectorProfileType shape)
        {
            if (cachedType == null) cachedType = RevitUtils.lookForMEPCurveFamily(typeof(DuctType), shape) as DuctType;
            return cachedType;
        }
        Autodesk.Revit.DB.MEPCurveType fFlexDuctGetType(ref FlexDuctType cachedType, ConnectorProfileType shape)
        {
            if (cachedType == null) cachedType = RevitUtils.lookForMEPCurveFamily(typeof(FlexDuctType), shape) as FlexDuctType;
            return cachedType;
        }

        Autodesk.Revit.DB.MEPCurveType fPipeGetType(ref PipeType cachedType, ConnectorProfileType shape)
        {
            if (cachedType == null) cachedType = RevitUtils.lookForMEPCurveFamily(typeof(PipeType), shape) as PipeType;
            return cachedType;
        }

        Autodesk.Revit.DB.MEPCurveType fFlexPipeGetType(ref FlexPipeType cachedType, ConnectorProfileType shape)
        {
            if (cachedType == null) cachedType = RevitUtils.lookForMEPCurveFamily(typeof(FlexPipeType), shape) as FlexPipeType;
            return cachedType;
        }

        /// <summary>
        /// Returns a cached duct or flex-duct type per profile. For rigid ducts, any other profile
        /// uses the round slot: if that slot is empty it is filled by a lookup with the other
        /// profile, and later round requests get that result. Flex ducts use the rectangular slot
        /// for oval as well, so whichever of the two is requested first decides the type returned
        /// for both.
        /// </summary>
        public MEPCurveType GetDuctCurveType(ConnectorProfileType shape, bool isFlex)
        {
            if (!isFlex)
            {
                switch (shape)
                {
                    case ConnectorProfileType.Rectangular:
                        return fDuctGetType(ref this.ductTypeRect, shape);
                    case ConnectorProfileType.Oval:
                        return fDuctGetType(ref this.ductTypeOval, shape);
                    case ConnectorProfileType.Round:
                        return fDuctGetType(ref this.ductTypeRound, shape);
                }
                return fDuctGetType(ref this.ductTypeRound, shape);
            }
            switch (shape)
            {
                case ConnectorProfileType.Rectangular:
                    return fFlexDuctGetType(ref this.flexDuctTypeRect, shape);
                case ConnectorProfileType.Oval:
                    return fFlexDuctGetType(ref this.flexDuctTypeRect, shape);
                case ConnectorProfileType.Round:
                    return fFlexDuctGetType(ref this.flexDuctTypeRound, shape);
            }
            return fFlexDuctGetType(ref this.flexDuctTypeRound, shape);
        }

        public MEPCurveType GetPipeCurveType(bool isFlex)
        {
            if (!isFlex)
            {
                // Pipes and flexible pipes are looked up using the Round profile of their
                // connectors.
                return fPipeGetType(ref this.pipeType, ConnectorProfileType.Round);
            }
            return fFlexPipeGetType(ref this.flexPipeType, ConnectorProfileType.Round);
        }

        /// <summary>
        /// Does required by a Tee with with one turn flow in only in two directions.
        /// </summary>
        public bool SortCreatedConnectorsForTeeCreation(ref List<CreatedConnector> createdConnectors)
        {
            // Reorders the connectors so that the first pair at different points facing exactly
            // opposite ways (the straight run) comes first, followed by the rest. This puts the
            // branch last for NewTeeFitting and the last two for NewCrossFitting. Example: ends
            // facing -X and +X plus one facing +Y are sorted run, run, branch. Without such a pair
            // the list is left unchanged and false is returned. A connector at the same point as
            // either run end is dropped from the sorted list.
            List<CreatedConnector> sorted = null;
            foreach (CreatedConnector c1 in createdConnectors)
            {
                XYZ c1OutDir = c1.Connector.CoordinateSystem.BasisZ;
                c1OutDir = c1OutDir.Negate();
                foreach (CreatedConnector c2 in createdConnectors)
                {
                    if (!c1.Connector.Origin.IsAlmostEqualTo(c2.Connector.Origin) &&
                        c1OutDir.IsCodirectionalTo(c2.Connector.CoordinateSystem.BasisZ))
                    {
                        sorted = new List<CreatedConnector>();
                        sorted.Add(c1);
                        sorted.Add(c2);
                        break;
                    }
                }
                if (sorted != null)
                    break;
            }
            if (sorted != null)
            {
                foreach (CreatedConnector c2 in createdConnectors)
                {
                    if (!c2.Connector.Origin.IsAlmostEqualTo(sorted[0].Connector.Origin) &&
                       !c2.Connector.Origin.IsAlmostEqualTo(sorted[1].Connector.Origin))
                        sorted.Add(c2);
                }
                createdConnectors = sorted;
            }
            return sorted != null;
        }
        /// <summary>
        /// Corrects a fitting built by InsertFitting toward the first two imported connectors. The
        /// fitting connector facing like the first imported out direction is face 0, and the one
        /// facing like the second is face 1; delta is the gap from face 0 to the first imported
        /// origin. Take-offs only get a half turn about the first axis when the width directions
        /// differ. Elbows are moved by delta and may get a half turn. Tees are moved by delta plus
        /// a correction. Other part types, or a missing face 0, are left unchanged. Always returns
        /// true.
        /// </summary>
        public bool AlignFitting(FamilyInstance familyInstance,
                                                 Autodesk.Revit.DB.XYZ correctConnectorLocation0,
                                                 Autodesk.Revit.DB.XYZ correctConnectorOutDir0,
                                                 Autodesk.Revit.DB.XYZ correctConnectorWidthDir0,
                                                 Autodesk.Revit.DB.XYZ correctConnectorLocation1,
                                                 Autodesk.Revit.DB.XYZ correctConnectorOutDir1)
        {
            try
            {
                if (correctConnectorOutDir0 != null && correctConnectorLocation0 != null)
                {
                    XYZ faceLocation0 = null;
                    XYZ faceLocation1 = null;
                    XYZ faceWidthDir0 = null;
                    ConnectorSet connectors = familyInstance.MEPModel.ConnectorManager.Connectors;
                    foreach (Connector connector in connectors)
                    {
                        Transform pilotCoordinateSystem = connector.CoordinateSystem;
                        if (correctConnectorOutDir0.IsCodirectionalTo(pilotCoordinateSystem.BasisZ))
                        {
                            faceLocation0 = connector.Origin;
                            faceWidthDir0 = pilotCoordinateSystem.BasisX;
                        }
                        else if (correctConnectorOutDir1 != null && correctConnectorOutDir1.IsCodirectionalTo(pilotCoordinateSystem.BasisZ))
                            faceLocation1 = connector.Origin;
                    }

                    // Correcting the estimated offset when the alignment vectors provides this.
                    if (faceLocation0 != null)
                    {
                        //
                        // Offset correction
                        //
                        XYZ delta = correctConnectorLocation0 - faceLocation0;

                        // Rotation correcting of elbows
                        MechanicalFitting mechanicalFitting = familyInstance.MEPModel as MechanicalFitting;
                        if (mechanicalFitting != null)
                        {
                            if (RevitUtils.IsTakeOff(mechanicalFitting.PartType))
                            {
                                // A width direction that is not codirectional with the imported
                                // one is corrected by a half-turn about the outward axis.
                                if (!faceWidthDir0.IsCodirectionalTo(correctConnectorWidthDir0))
                                {
                                    Line axis = Line.get_Unbound(correctConnectorLocation0, correctConnectorOutDir0);
                                    ElementTransformUtils.RotateElement(ImportCmd.ActiveDocument,
                                                                        familyInstance.Id,
                                                                        axis,
                                                                        Math.PI);
                                }
                            }
                            else if (mechanicalFitting.PartType == PartType.Elbow)
                            {
                                if (!Geom.IsZero(delta.GetLength()))
                                {
                                    ElementTransformUtils.MoveElement(ImportCmd.ActiveDocument, familyInstance.Id, delta);
                                    // Fabrication ductwork fitting family can't move exactly,
                                    // because the offset is not available.
                                    ImportCmd.ActiveDocument.Regenerate();
                                }
                                // Decides whether an elbow needs a half turn in plan. Both
                                // corrected faces are projected onto the second imported
                                // connector's line, and the offsets are flattened to XY. Example:
                                // the line runs along Y through (5,0,0) and face 0 is at (0,0,0),
                                // giving (5,0,0). Face 1 at (-5,3,0) gives (10,0,0), the same
                                // direction, so there is no turn. Face 1 at (6,3,0) gives
                                // (-1,0,0), so the elbow is turned by π about the first axis.
                                XYZ faceLocation0Corrected = faceLocation0 + delta;
                                // Choose the nearest fLoc, when existing
                                if (correctConnectorLocation1 != null && correctConnectorOutDir1 != null)
                                {
                                    XYZ faceLocation1Corrected = faceLocation1 + delta;

                                    LineSegment corLine1 = new LineSegment(correctConnectorLocation1, correctConnectorLocation1 + correctConnectorOutDir1);
                                    // Pilot Line : Don't look for the shortest segment over, two lines may be T-skew!!!
                                    XYZ proj1;
                                    corLine1.ClosestLinePointTo(faceLocation0Corrected, out proj1);
                                    XYZ pl1_cl1 = proj1 - faceLocation0Corrected;
                                    XYZ pl1_cl1_XYplane = new XYZ(pl1_cl1.X, pl1_cl1.Y, 0);

                                    LineSegment corLine2 = new LineSegment(correctConnectorLocation1, correctConnectorLocation1 + correctConnectorOutDir1);
                                    // Pilot Line : Don't look for the shortest segment over, two lines may be T-skew!!!
                                    XYZ proj2;
                                    corLine2.ClosestLinePointTo(faceLocation1Corrected, out proj2);
                                    XYZ pl2_cl1 = proj2 - faceLocation1Corrected;
                                    XYZ pl2_cl1_XYplane = new XYZ(pl2_cl1.X, pl2_cl1.Y, 0);

                                    // The elbow is turned a half when its two faces lie on
                                    // different sides of the second connector's line.
                                    if (!Geom.IsZero(pl2_cl1_XYplane.GetLength()) &&
                                        !Geom.IsZero(pl1_cl1_XYplane.GetLength()) &&
                                        !pl2_cl1_XYplane.IsCodirectionalTo(pl1_cl1_XYplane))
                                    {
                                        Line axis2 = Line.get_Unbound(faceLocation0Corrected, correctConnectorOutDir0);
                                        ElementTransformUtils.RotateElement(ImportCmd.ActiveDocument,
                                                                            familyInstance.Id,
                                                                            axis2,
                                                                            Math.PI);
                                    }
                                }
                            }
                            else if (mechanicalFitting.PartType == PartType.Tee)
                            {
                                // Choose the nearest fLoc, when existing
                                if (correctConnectorLocation1 != null && correctConnectorOutDir1 != null)
                                {
                                    // Shifts the second imported line by delta, projects face 0
                                    // onto it, and adds the projection's offset from the shifted
                                    // point to delta. Example: delta (1,0,0), second origin
                                    // (0,2,0) along +Y and face 0 at (0,0,0). The shifted line
                                    // passes through (1,2,0) and the projection is (1,0,0), so
                                    // delta becomes (1,-2,0).
                                    XYZ corLoc1Corrected = correctConnectorLocation1 + delta;
                                    LineSegment faceLocation1Corrected = new LineSegment(
                                      corLoc1Corrected,
                                      corLoc1Corrected + correctConnectorOutDir1);
                                    XYZ projectedPoint;
                                    faceLocation1Corrected.ClosestLinePointTo(faceLocation0, out projectedPoint);

                                    XYZ d1 = projectedPoint - corLoc1Corrected;
                                    delta += d1;
                                }
                                if (!Geom.IsZero(delta.GetLength()))
                                {
                                    ElementTransformUtils.MoveElement(ImportCmd.ActiveDocument,
                                                                      familyInstance.Id,
                                                                      delta);
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                ImportCmd.Reports.AddError(false, "Exception finding the correct offset: " + ex.Message);
            }
            return true;
        }
        /// <summary>
        /// Rebuilds the placed instance as a fitting using Revit's connector-based fitting
        /// creation. The first two imported connectors become the alignment targets. Take-offs go
        /// to CreateTakeOff. Other part types get one temporary stub curve per imported connector;
        /// when every instance connector has a stub, the matching New...Fitting call is made on the
        /// stub connectors. Stubs are returned in tempCurvesIds for the caller to detach and
        /// delete. On success the placed instance is deleted and true is returned.
        /// useFirstCreatedFamilyInstance is set only when a non-transition lacks stubs, which tells
        /// the caller to align the placed instance instead.
        /// </summary>
        public bool InsertFitting(ref FamilyInstance familyInstance,
                                                  ref bool useFirstCreatedFamilyInstance,
                                                  ref Autodesk.Revit.DB.XYZ correctConnectorLocation0,
                                                  ref Autodesk.Revit.DB.XYZ correctConnectorOutDir0,
                                                  ref Autodesk.Revit.DB.XYZ correctConnectorWidthDir0,
                                                  ref Autodesk.Revit.DB.XYZ correctConnectorLocation1,
                                                  ref Autodesk.Revit.DB.XYZ correctConnectorOutDir1,
                                                  ref List<ElementId> tempCurvesIds,
                                                  SubTransaction subTransaction,
                                                  IntPtr object_xml,
                                                  ImpItem impItem,
                                                  List<ImpConnector> impConnectors,
                                                  ConnectorSet connectors)
        {
            useFirstCreatedFamilyInstance = false;
            bool fitting = false;
            correctConnectorLocation0 = null;
            correctConnectorOutDir0 = null;
            correctConnectorWidthDir0 = null;
            correctConnectorLocation1 = null;
            correctConnectorOutDir1 = null;

            PartType partType;
            ConnectorManager connManager = null;
            MechanicalFitting mechanicalFitting = familyInstance.MEPModel as MechanicalFitting;
            if (mechanicalFitting == null)
            {
                partType = RevitUtils.getCableTrayPartType(familyInstance);
            }
            else
            {
                partType = mechanicalFitting.PartType;
            }

            ElementId basicFitting_id = familyInstance.Id;
            // Stubs for elbows and transitions are created shifted away by
            // Constants.MoveAwayVector.
            bool isElbowOrTransition = partType == PartType.Elbow || partType == PartType.Transition;
            // We have to transform us -> imp connector shape if different between this two shapes
            if (RevitUtils.IsTakeOff(partType))
            {
                foreach (ImpConnector im in impConnectors)
                {
                    if (correctConnectorLocation0 == null)
                    {
                        correctConnectorLocation0 = im.Origin;
                        correctConnectorOutDir0 = im.OutVec;
                        correctConnectorWidthDir0 = im.WidthVec;
                    }
                    else if (correctConnectorLocation1 == null)
                    {
                        correctConnectorLocation1 = im.Origin;
                        correctConnectorOutDir1 = im.OutVec;
                    }
                }
                // create TakeOff
                familyInstance = CreateTakeOff(object_xml, impItem, connectors);
                fitting = familyInstance != null;
            }
            else // others than take-offs
            {
                tempCurvesIds = new List<ElementId>();
                List<CreatedConnector> createdConnectors = new List<CreatedConnector>();
                foreach (ImpConnector im in impConnectors)
                {
                    if (correctConnectorLocation0 == null)
                    {
                        correctConnectorLocation0 = im.Origin;
                        correctConnectorOutDir0 = im.OutVec;
                        correctConnectorWidthDir0 = im.WidthVec;
                    }
                    else if (correctConnectorLocation1 == null)
                    {
                        correctConnectorLocation1 = im.Origin;
                        correctConnectorOutDir1 = im.OutVec;
                    }

                    if (mechanicalFitting == null)
                    {
                        connManager = familyInstance.MEPModel.ConnectorManager;
                    }
                    else
                    {
                        connManager = mechanicalFitting.ConnectorManager;
                    }
                    // Be carful: The outward direction controlls the offset of the connector origins.
                    Connector newConn;
                    MEPCurve curve = CreateMEPCurve(impItem, im, connManager.Connectors,
                        isElbowOrTransition, // cause the curve for trasition is to be overtaken by the transition
                        true, 
                        out newConn);
                    if (curve != null)
                    {
                        if (tempCurvesIds == null)
                            tempCurvesIds = new List<ElementId>();
                        tempCurvesIds.Add(curve.Id);
                        createdConnectors.Add(new CreatedConnector(newConn, CreatedConnector.ModelType.MEPCurve));
                    }
                }
                // All stubs must exist. connectors is the placed instance's own connector set, so
                // its size is the expected count.
                if (createdConnectors.Count == connectors.Size)
                {
                    if (partType == PartType.Elbow)
                    {
                        // setup Shapes regarding the producing Angle
                        RevitUtils.setFamilySymbolInMEPCurve(
                          createdConnectors[0].RequireConnector(),
                          familyInstance.Symbol,
                          partType);
                        XYZ normal = RevitUtils.fittingNormal(mechanicalFitting);
                        // Orders the elbow's inputs by turning direction, comparing out0 × out1
                        // with the fitting normal. Example: out directions +X and +Y give +Z. If
                        // the normal is +Z the stubs are passed in file order; otherwise they are
                        // reversed.
                        XYZ xyz = impConnectors[0].OutVec.CrossProduct(impConnectors[1].OutVec);
                        if (normal.IsCodirectionalTo(xyz))
                        {
                            familyInstance = ImportCmd.CreationDocument.NewElbowFitting(
                              createdConnectors[0].RequireConnector(),
                              createdConnectors[1].RequireConnector());
                        }
                        else
                        {
                            familyInstance = ImportCmd.CreationDocument.NewElbowFitting(
                              createdConnectors[1].RequireConnector(),
                              createdConnectors[0].RequireConnector());
                        }
                        fitting = true;
                    }
                    else if (
                        partType == PartType.Union
                        || partType == (PartType)44
                        || partType == (PartType)36
                    )
                    {
                        RevitUtils.setFamilySymbolInMEPCurve(
                        createdConnectors[0].RequireConnector(),
                        familyInstance.Symbol,
                        partType);
                        familyInstance = ImportCmd.CreationDocument.NewUnionFitting(
                          createdConnectors[0].RequireConnector(),
                          createdConnectors[1].RequireConnector());
                        fitting = true;
                    }
                    else if (partType == PartType.Transition || partType == (PartType)39 || partType == (PartType)47)
                    {
                        PartType intermediateMeshPartType = partType;
                        // When the two stub profiles differ, the symbol is set up with part type
                        // 15 instead of the transition's own type.
                        if (createdConnectors[0].Connector.Shape != createdConnectors[1].Connector.Shape)
                            intermediateMeshPartType = (PartType)15;

                        RevitUtils.setFamilySymbolInMEPCurve(
                          createdConnectors[0].RequireConnector(),
                          familyInstance.Symbol,
                          intermediateMeshPartType);
                        familyInstance = ImportCmd.CreationDocument.NewTransitionFitting(
                          createdConnectors[0].RequireConnector(),
                          createdConnectors[1].RequireConnector());
                        fitting = true;
                        useFirstCreatedFamilyInstance = false;
                    }
                    else if (partType == PartType.Tee || partType == (PartType)25 || partType == (PartType)46 || partType == (PartType)38)
                    {
                        RevitUtils.setFamilySymbolInMEPCurve(
                          createdConnectors[0].RequireConnector(),
                          familyInstance.Symbol,
                          partType);
                        // The run connectors go first, so the third connector (and the fourth for
                        // a cross) becomes the branch.
                        SortCreatedConnectorsForTeeCreation(ref createdConnectors);
                        familyInstance = ImportCmd.CreationDocument.NewTeeFitting(
                          createdConnectors[0].RequireConnector(),
                          createdConnectors[1].RequireConnector(),
                          createdConnectors[2].RequireConnector());
                        fitting = true;
                    }
                    else if (partType == PartType.Cross || partType == (PartType)26 || partType == (PartType)37 || partType == (PartType)45)
                    {
                        RevitUtils.setFamilySymbolInMEPCurve(
                          createdConnectors[0].RequireConnector(),
                          familyInstance.Symbol,
                          partType);
                        SortCreatedConnectorsForTeeCreation(ref createdConnectors);
                        familyInstance = ImportCmd.CreationDocument.NewCrossFitting(
                          createdConnectors[0].RequireConnector(),
                          createdConnectors[1].RequireConnector(),
                          createdConnectors[2].RequireConnector(),
                          createdConnectors[3].RequireConnector());
                        fitting = true;
                    }
                    else
                    {
                        ImportCmd.Reports.Add(false, impItem, "Part type '{0}' was not found.");
                    }
                }
                else if (partType == PartType.Transition)
                {
                    // A transition that lacks stubs is neither built nor given the fallback, so
                    // the caller drops the object.
                    RevitUtils.setFamilySymbolInMEPCurve(
                      createdConnectors[0].RequireConnector(),
                      familyInstance.Symbol,
                      partType);
                    useFirstCreatedFamilyInstance = false; // cause not possible?
                }
                else // Fallback strategy
                {
                    // If stubs are missing for any other part type, the placed instance is kept
                    // and aligned as a plain family.
                    useFirstCreatedFamilyInstance = true;
                }
            }
            if (fitting)
            {
                // Delete the initially NewFamilyInstance because it isn't needed.
                // A fitting instance was created before it!
                ImportCmd.ActiveDocument.Delete(basicFitting_id);
            }
            return fitting;
        }

        /// <summary>
        /// Adds at most one new pair per call. For the first unpaired imported connector, it builds
        /// a line of length 1.0 from that connector's origin and out direction, both mapped through
        /// the inverse file matrix. It compares this line with IsSimilar against each unpaired
        /// Revit connector's line. Revit connectors are taken where the instance currently stands,
        /// which for unhosted instances is the document origin where ReadFamilyItems placed them.
        /// Returns true when a pair was added.
        /// </summary>
        private bool lookForMatchingConnector(FamilyInstance familyInstance,
                                              List<Connector> connectors,
                                              Transform impTransformInverse,
                                              List<ImpConnector> impConnectors,
                                              ref Dictionary<Connector, ImpConnector> alignConnectors)
        {
            if (impConnectors != null && connectors != null)
            {
                foreach (ImpConnector impConnector in impConnectors)
                {
                    if (alignConnectors.ContainsValue(impConnector))
                        continue;

                    LineSegment impLine = new LineSegment(impTransformInverse.OfPoint(impConnector.Origin), impTransformInverse.OfVector(impConnector.OutVec), 1.0);
                    foreach (Connector connector in connectors)
                    {
                        if (alignConnectors.ContainsKey(connector))
                            continue;

                        LineSegment line = new LineSegment(connector.Origin, connector.CoordinateSystem.BasisZ, 1.0);
                        if (line.IsSimilar(impLine))
                        {
                            alignConnectors.Add(connector, impConnector);
                            return true;
                        }
                    }
                }
            }
            return false;
        }
        /// <summary>
        /// Turns the instance about the matrix Z axis through the connector until its hand
        /// orientation matches the matrix X axis. It uses the angle that Geom.AngleFromTo measures
        /// about that axis.
        /// </summary>
        private void alignToFamilyHandOrientation(FamilyInstance familyInstance, Connector connector, Transform impTransform)
        {
            XYZ handOrientation = familyInstance.HandOrientation;
            double angle = Geom.AngleFromTo(handOrientation, impTransform.BasisX, impTransform.BasisZ);
            if (!Geom.IsZero(angle))
            {
                Line axis = Line.get_Unbound(connector.Origin, impTransform.BasisZ);
                ElementTransformUtils.RotateElement(ImportCmd.ActiveDocument, familyInstance.Id, axis, angle);
                ImportCmd.ActiveDocument.Regenerate();
            }
        }
        /// <summary>
        /// Nothing happens when the directions already agree. Opposite directions give a half turn
        /// about the connector's Y axis; otherwise Geom.AngleFromTo supplies both the angle and the
        /// axis. Hosted instances always turn about the vertical through the connector.
        /// </summary>
        private void alignToConnectorOutDir(FamilyInstance familyInstance, HostObject hostObject, ImpConnector impConnector, Connector connector)
        {
            XYZ outDir = connector.CoordinateSystem.BasisZ;
            if (outDir.IsCodirectionalTo(impConnector.OutVec))
                return;

            XYZ rotationDir = connector.CoordinateSystem.BasisY;
            double angle = outDir.IsParallel(impConnector.OutVec) ? Math.PI : Geom.AngleFromTo(outDir, impConnector.OutVec, out rotationDir);
            if (!Geom.IsZero(angle))
            {
                Line axis = null;
                if (hostObject != null)
                    axis = Line.get_Unbound(connector.Origin, new XYZ(0, 0, 1));
                else
                    axis = Line.get_Unbound(connector.Origin, rotationDir);
                ElementTransformUtils.RotateElement(ImportCmd.ActiveDocument, familyInstance.Id, axis, angle);
                ImportCmd.ActiveDocument.Regenerate();
            }
        }
        /// <summary>
        /// Twists the instance about the connector's outward axis until its width axis matches the
        /// imported width vector.
        /// </summary>
        private void alignToConnectorWidthDir(FamilyInstance familyInstance, ImpConnector impConnector, Connector connector)
        {
            XYZ widthDir = connector.CoordinateSystem.BasisX;
            XYZ outDir = connector.CoordinateSystem.BasisZ;
            double angle = Geom.AngleFromTo(widthDir, impConnector.WidthVec, outDir);
            if (!Geom.IsZero(angle))
            {
                Line axis = Line.get_Unbound(connector.Origin, outDir);
                ElementTransformUtils.RotateElement(ImportCmd.ActiveDocument, familyInstance.Id, axis, angle);
                ImportCmd.ActiveDocument.Regenerate();
            }
        }
        /// <summary>
        /// Aligns the instance to one connector pair: first position, then outward direction, then,
        /// for unhosted instances, width direction. Each step regenerates before the next one reads
        /// the connector. A hosted instance is not moved; a position mismatch flips its facing
        /// instead.
        /// </summary>
        private void alignToConnector(FamilyInstance familyInstance, HostObject hostObject, ImpConnector impConnector, Connector connector)
        {
            XYZ delta = impConnector.Origin - connector.Origin;
            if (!Geom.IsZero(delta.GetLength()))
            {
                if (hostObject != null)
                    familyInstance.flipFacing();
                else
                    ElementTransformUtils.MoveElement(ImportCmd.ActiveDocument, familyInstance.Id, delta);
                ImportCmd.ActiveDocument.Regenerate();
            }
            alignToConnectorOutDir(familyInstance, hostObject, impConnector, connector);
            if (hostObject == null)
                alignToConnectorWidthDir(familyInstance, impConnector, connector);
        }
        /// <summary>
        /// Swaps the origins of exactly two connectors; any other count is left alone.
        /// </summary>
        private void flipConnectorsType(FamilyInstance familyInstance, List<Connector> connectors)
        {
            if (connectors.Count != 2)
                return;

            XYZ origin = connectors[0].Origin;
            connectors[0].Origin = connectors[1].Origin;
            connectors[1].Origin = origin;
        }
        /// <summary>
        /// Pairs the instance's connectors with imported ones and aligns on those pairs. A
        /// single-connector family is paired with the first imported connector; otherwise up to two
        /// pairs are found. With no pair, the instance is only moved so its location point sits at
        /// the matrix origin. Otherwise the first pair fixes position and directions. With one
        /// pair, a hand-oriented item also matches the matrix X axis. With two pairs, the second
        /// pair's outward directions are made to agree, turning as if the instance were unhosted.
        /// </summary>
        public void AlignFamily(FamilyInstance familyInstance, HostObject hostObject, ImpItem impItem, Transform impTransform, List<ImpConnector> impConnectors)
        {
            try
            {
                List<Connector> connectors = familyInstance.MEPModel.ConnectorManager.GetList();
                Transform impTransformInverse = impTransform.Inverse;
                Dictionary<Connector, ImpConnector> alignConnectors = new Dictionary<Connector, ImpConnector>();
                LocationPoint location = familyInstance.Location as LocationPoint;
                try
                {
                    // A single connector is paired without any geometric test.
                    if (familyInstance.MEPModel.ConnectorManager.Connectors.Size == 1)
                    {
                        alignConnectors.Add(RevitUtils.getFirstConnector(familyInstance.MEPModel.ConnectorManager), impConnectors[0]);
                    }
                    else
                    {
                        lookForMatchingConnector(familyInstance, connectors, impTransformInverse, impConnectors, ref alignConnectors);
                        lookForMatchingConnector(familyInstance, connectors, impTransformInverse, impConnectors, ref alignConnectors);
                    }
                }
                catch (Exception ex)
                {
                    ImportCmd.Reports.AddError(false, "Strange connectors?: " + ex.Message);
                }

                if (alignConnectors.Count == 0)
                {
                    // Without any pair, the file matrix alone places the instance, with no
                    // rotation.
                    XYZ delta = impTransform.Origin - location.Point;
                    ElementTransformUtils.MoveElement(ImportCmd.ActiveDocument, familyInstance.Id, delta);
                    ImportCmd.ActiveDocument.Regenerate();
                }
                else
                {
                    KeyValuePair<Connector, ImpConnector> first = alignConnectors.First();
                    alignToConnector(familyInstance, hostObject, first.Value, first.Key);
                    if (alignConnectors.Count == 1)
                    {
                        if (impItem.Handoriented)
                            alignToFamilyHandOrientation(familyInstance, alignConnectors.First().Key, impTransform);
                    }
                    else
                    {
                        KeyValuePair<Connector, ImpConnector> last = alignConnectors.Last();
                        alignToConnectorOutDir(familyInstance, null, last.Value, last.Key);
                    }
                }
            }
            catch (Exception ex)
            {
                ImportCmd.Reports.AddError(false, "Family alignment throw an exception: " + ex.Message);
            }
        }

        /// <summary>
        /// Spline points are scaled to feet by DrawingFeetFactor. The result is true only when there
        /// are more than two points, so a file with just the two ends falls back to the two-stub
        /// path in CreateFlexCurve.
        /// </summary>
        public bool GetFlexPoints(IntPtr object_xml, out List<XYZ> points, List<ImpConnector> impConnectors)
        {
            points = null;
            IntPtr point_xml = bXMLReader.GetChildByTag(object_xml, (int)XMLTokenIndex.Byte_XILoaderPoint);
            if (point_xml != System.IntPtr.Zero)
            {
                points = new List<XYZ>();
                int numChildren = bXMLReader.ChildCount(point_xml);
                for (int i = 0; i < numChildren; i++)
                {
                    IntPtr pointChild = bXMLReader.GetChildByIndex(point_xml, i);
                    points.Add(GetXmlPointData(pointChild).Multiply(ImportCmd.DrawingFeetFactor));
                }
            }
            // A missing or empty point node is reported. One or two points pass without a report
            // but still return false.
            ImportCmd.Reports.Add(points != null && points.Count > 0, "Flex pipe doesn't define any spline point");
            return points != null && points.Count > 2;
        }
        /// <summary>
        /// Returns the first connector at p within Revit's default tolerance, or null.
        /// </summary>
        static public Connector GetConnector(ConnectorSet connectors, Autodesk.Revit.DB.XYZ p)
        {
            foreach (Connector curConnector in connectors)
            {
                if (curConnector.Origin.IsAlmostEqualTo(p))
                    return curConnector;
            }
            return null;
        }
        /// <summary>
        /// Returns the first connector that is not at p, which for a two-ended curve is the other
        /// end, or null.
        /// </summary>
        static public Connector GetOtherConnector(ConnectorSet connectors, Autodesk.Revit.DB.XYZ p)
        {
            foreach (Connector curConnector in connectors)
            {
                if (!curConnector.Origin.IsAlmostEqualTo(p))
                    return curConnector;
            }
            return null;
        }
        /// <summary>
        /// Looks the parameter up on the element, then on the family of the instance's symbol. A
        /// missing parameter gives a warning, and a read-only one is skipped without a report. With
        /// convert, length-type values are multiplied by DrawingFeetFactor, area types by its
        /// square and volume types by its cube, and angles are converted from degrees to radians.
        /// Example: with a factor of 0.5, an area of 8 becomes 2, and an angle of 90 becomes π/2.
        /// Any exception is swallowed.
        /// </summary>
        public void SetParameter(Element element, ImpItem impItem, string key, double value, bool convert)
        {
            try
            {
                Parameter instanceParameter = element.get_Parameter(key);
                if (instanceParameter == null)
                {
                    FamilyInstance familyInstance = element as FamilyInstance;
                    if (familyInstance != null && familyInstance.Symbol != null && familyInstance.Symbol.Family != null)
                        instanceParameter = familyInstance.Symbol.Family.get_Parameter(key);
                }

                ImportCmd.Reports.AddWarning(instanceParameter != null, impItem, string.Format("Parameter '{0}' not found in the family parameters.", key));
                if (instanceParameter != null && !instanceParameter.IsReadOnly)
                {
                    if (convert)
                    {
                        double k = ImportCmd.DrawingFeetFactor;
                        double power = 1.0;
                        switch (instanceParameter.Definition.ParameterType)
                        {
                            case ParameterType.Length:
                            case (ParameterType)116:
                            case (ParameterType)143:
                            case (ParameterType)182:
                                power = k; break;
                            case ParameterType.Area:
                            case (ParameterType)117:
                                power = Math.Pow(k, 2); break;
                            case ParameterType.Volume:
                            case (ParameterType)155:
                                power = Math.Pow(k, 3); break;
                            case ParameterType.Angle:
                                power = Math.PI / 180.0; break;
                        }
                        value *= power;
                    }

                    instanceParameter.Set(value);
                }
            }
            catch
            {
            }
        }
        /// <summary>
        /// Sorts longer names first, so that substituting a short name cannot break a longer name
        /// that contains it; for example, W1 is replaced before W.
        /// </summary>
        private int SortForCalc(ImpDimension left, ImpDimension right)
        {
            return right.Name.Length - left.Name.Length;
        }
        /// <summary>
        /// Gives the distance between the two connectors of a two-connector family instance. Any
        /// other element leaves value unchanged and returns false.
        /// </summary>
        private bool connectorDistance(Element element, ref double value)
        {
            FamilyInstance familyInstance = element as FamilyInstance;
            if (familyInstance == null || familyInstance.MEPModel == null || familyInstance.MEPModel.ConnectorManager.Connectors.Size != 2) return false;

            XYZ p1 = null, p2 = null;
            foreach (Connector connector in familyInstance.MEPModel.ConnectorManager.Connectors)
            {
                if (p1 == null) p1 = connector.Origin;
                else p2 = connector.Origin;
            }
            value = p1.DistanceTo(p2);
            return true;
        }
        /// <summary>
        /// Finds the value for one mapping and sets it. A Dimension mapping takes the matching
        /// imported dimension, a Constant takes its constant, and a Calculation substitutes
        /// dimension values into the formula and evaluates it. Example: the formula W1+W with W1=2
        /// and W=0.5 becomes 2+0.5, which gives 2.5. A formula that reads connectorDist after
        /// substitution means the distance between the two connectors. A value that is still NaN is
        /// not set.
        /// </summary>
        public void SetParameter(Element element, ImpItem impItem, MappingDimension mapItem, bool convert)
        {
            string paraName;
            double paraValue;

            try
            {
                paraName = mapItem.RevitDimName;
                paraValue = double.NaN;
                if (mapItem.DimTypeItem == DimType.Dimension)
                {
                    ImpDimension item = impItem.ItemDimensions.Find(x => x.Equals(mapItem.ImpDimName));
                    if (item != null)
                    {
                        paraValue = item.Value;
                    }
                }
                else if (mapItem.DimTypeItem == DimType.Constant)
                {
                    paraValue = mapItem.ConstValue;
                }
                else if (mapItem.DimTypeItem == DimType.Calculation)
                {
                    try
                    {
                        if (mapItem.Formula != null)
                        {
                            string formulaStr = mapItem.Formula;
                            impItem.ItemDimensions.Sort(SortForCalc);
                            foreach (ImpDimension dimVal in impItem.ItemDimensions)
                            {
                                int index = formulaStr.IndexOf(dimVal.Name);
                                while (index >= 0)
                                {
                                    // Values are written with the invariant culture, so the
                                    // calculator receives a decimal point rather than a comma.
                                    formulaStr = formulaStr.Replace(dimVal.Name, dimVal.Value.ToString(System.Globalization.CultureInfo.InvariantCulture));
                                    index = formulaStr.IndexOf(dimVal.Name);
                                }
                            }
                            if (formulaStr.Equals("connectorDist"))
                            {
                                connectorDistance(element, ref paraValue);
                            }
                            else paraValue = ExpressionCalculator.Calculate(formulaStr);
                        }
                    }
                    catch (Exception ex)
                    {
                        Autodesk.Revit.UI.TaskDialog.Show("Dimension mapping to 'calculate'",
                            "Formula: \"" + mapItem.Formula + "\"\nFor parameter: " + mapItem.RevitDimName + " parsing failed.\n" + ex.Message);
                        // A failing formula shows a dialog and then disables the mapping:
                        // ImpDimName set to n/a makes ReadParameters skip it from then on.
                        mapItem.ImpDimName = "n/a";
                        mapItem.Formula = null;
                    }
                }
                
                if (!double.IsNaN(paraValue))
                {
                    SetParameter(element, impItem, paraName, paraValue, convert);
                }
            }
            catch (Exception ex)
            {
                ImportCmd.Reports.AddError(false, "Parameter '" + mapItem.RevitDimName + "' can't be evaluated: " + ex.Message);
            }
        }
        /// <summary>
        /// Round profiles set Diameter from the imported width. Other profiles set Width and
        /// Height, exchanged when swap is set. Values are passed without conversion because
        /// ReadConnectors already scaled them.
        /// </summary>
        void setCurveConnectorParameter(MEPCurve curve, ImpItem impItem, ImpConnector impConnector, bool swap)
        {
            switch (impConnector.Shape)
            {
                case ConnectorProfileType.Round: SetParameter(curve, impItem, "Diameter", impConnector.Width, false); break;
                    default: 
                            if (swap)
                            {
                                SetParameter(curve, impItem, "Width", impConnector.Height, false);
                                SetParameter(curve, impItem, "Height", impConnector.Width, false);
                            }
                            else
                            {
                                SetParameter(curve, impItem, "Width", impConnector.Width, false);
                                SetParameter(curve, impItem, "Height", impConnector.Height, false);
                            }
                    break;
            }
        }
        /// <summary>
        /// Creates a straight stub 2.0 long from the imported origin along the imported out
        /// direction, shifted by Constants.MoveAwayVector when moveAway is set. The first connector
        /// of the given set picks the domain: a pipe, a duct of the imported profile, or a default
        /// cable tray. Any other domain creates nothing, and null is returned. The stub is sized
        /// from the imported connector, and newFirstConnector returns its end at the start point.
        /// Example: origin (0,0,0) facing +X gives a stub to (2,0,0) with newFirstConnector at
        /// (0,0,0). Exceptions are swallowed without a report.
        /// </summary>
        public MEPCurve CreateMEPCurve(ImpItem impItem, ImpConnector impConnector, ConnectorSet connectors, bool moveAway, bool checkHeightWidth, out Connector newFirstConnector)
        {
            MEPCurve newCurve = null;
            newFirstConnector = null;
            try
            {
                using (SubTransaction subTransaction = new SubTransaction(ImportCmd.ActiveDocument))
                {
                    subTransaction.Start();

                    Connector firstConnector = RevitUtils.getFirstConnector(connectors);
                    XYZ newFirstConnectorOrigin = moveAway ? (impConnector.Origin + Constants.MoveAwayVector) : impConnector.Origin;
                    XYZ newSecondConnectorOrigin = newFirstConnectorOrigin + 2.0 * impConnector.OutVec;
                    switch (firstConnector.Domain)
                    {
                        case Domain.DomainPiping:
                            newCurve = ImportCmd.CreationDocument.NewPipe(newFirstConnectorOrigin, newSecondConnectorOrigin,
                                GetPipeCurveType(false) as PipeType);
                            break;
                        case Domain.DomainHvac:
                            // setup connector shape type requirements
                            newCurve = ImportCmd.CreationDocument.NewDuct(newFirstConnectorOrigin, newSecondConnectorOrigin,
                                GetDuctCurveType(impConnector.Shape, false) as DuctType);
                            break;
                        case Domain.DomainCableTrayConduit:
                            // Cable tray stubs use the type found when looking up with an Invalid
                            // profile.
                            newCurve = CableTray.Create(ImportCmd.ActiveDocument, RevitUtils.lookForMEPCurveFamily(typeof(CableTrayType), ConnectorProfileType.Invalid).Id, newFirstConnectorOrigin, newSecondConnectorOrigin, ElementId.InvalidElementId);
                            break;
                    }

                    setCurveConnectorParameter(newCurve, impItem, impConnector, false);
                    newFirstConnector = GetConnector(newCurve.ConnectorManager.Connectors, newFirstConnectorOrigin);
                    // HVAC stubs when checkHeightWidth is set, and all cable tray stubs, get a
                    // single quarter turn about their axis when their width axis is not parallel
                    // to the imported one.
                    if ((firstConnector.Domain == Domain.DomainHvac && checkHeightWidth)
                        || firstConnector.Domain == Domain.DomainCableTrayConduit)
                    {
                        // Correct shape direction by turn about the flow direction.
                        if (!impConnector.WidthVec.IsParallel(newFirstConnector.CoordinateSystem.BasisX))
                        {
                            Line axis = Line.get_Unbound(newFirstConnector.Origin, newFirstConnector.CoordinateSystem.BasisZ);
                            ElementTransformUtils.RotateElement(ImportCmd.ActiveDocument,
                                                                newCurve.Id,
                                                                axis,
                                                                Math.PI / 2);
                        }
                    }
                    subTransaction.Commit();
                }
                // Needed in RVT2014 for correct connector content
                ImportCmd.ActiveDocument.Regenerate();
            }
            catch (Exception)
            {
                // Don't show errors because setParameter is failing often
            }
            return newCurve;
        }
        /// <summary>
        /// Looking for shortest distance between pipe connector and a createdCurve.
        /// </summary>
        /// <returns>Returns double.MaxValue if no one was found.</returns>
        private double GetVirtualPOrigin(ImpConnector impConnector, out Autodesk.Revit.DB.XYZ pointOnSegment)
        {
            // Segments parallel to the out direction, within a tolerance of 0.1, are skipped, and
            // the nearest remaining segment wins. An exception returns the best distance found so
            // far.
            pointOnSegment = null;
            double virtualPOrigin = double.MaxValue;
            XYZ pO = impConnector.Origin;
            XYZ oV = impConnector.OutVec;
            try
            {
                XYZ proj;
                foreach (CreatedCurveSegment so in createdCurveSegments)
                {
                    so.Segment.ClosestLineSegmentPointTo(pO, out proj);
                    if (!oV.IsParallel(so.Segment.Direction, 0.1) && proj.DistanceTo(pO) < virtualPOrigin)
                    {
                        pointOnSegment = proj;
                        virtualPOrigin = proj.DistanceTo(pO);
                    }
                }
            }
            catch
            {
            }
            return virtualPOrigin;
        }
        /// <summary>
        /// Searching in the neigboured item list for a connector with the same outward direction
        /// and a shape what is identical to the provided.. Thereby considering the the
        /// maximum allowed distance between the two departed connectors.
        /// </summary>
        /// <param name="maxDistance">Tolerates closest pipe connectors only within this maximum distance test. (e.g few centimeters)</param>
        /// <returns>Connector from a item instance related items, in another case null.</returns>
        private Connector GetNeighboredBranchConnector(ImpConnector impConnector, double maxDistance)
        {
            // A null connector has no neighbour.
            if (impConnector == null)
            {
                return null;
            }
            Connector neighboredConnector = null;
            double minDistance = double.MaxValue;
            XYZ pO = impConnector.Origin;
            // The wanted connector faces opposite the imported one and must have the same profile.
            // Distances are measured to the dictionary key, which for curves is the corrected
            // position. A zero distance stops the search. Exceptions are swallowed, and the best
            // connector found so far is returned.
            XYZ oV = impConnector.OutVec.Negate();
            try
            {
                double distance;
                foreach (KeyValuePair<XYZ, CreatedConnector> im in connectorDictionary)
                {
                    if (im.Value != null && im.Value.Connector != null && im.Value.Connector.CoordinateSystem != null
                        && im.Value.Connector.Shape == impConnector.Shape
                        && im.Value.Connector.CoordinateSystem.BasisZ.IsCodirectionalTo(oV))
                    {
                        distance = im.Key.DistanceTo(pO);
                        if (distance < minDistance && distance < maxDistance)
                        {
                            neighboredConnector = im.Value.Connector;
                            minDistance = distance;
                            if (Geom.IsZero(minDistance))
                                break;
                        }
                    }
                }
            }
            catch (Exception)
            {
            }
            return neighboredConnector;
        }

        /// <summary>
        /// Builds a take-off in its own sub-transaction, committed only when NewTakeoffFitting
        /// succeeded. The host side is the imported connector that carries a pOrigin (the last one
        /// if there are several), and the other connector is the pilot. The pilot's mating
        /// connector is taken from connectorDictionary within 1.0, or otherwise from a temporary
        /// stub curve starting at the pilot. The take-off is attached to the first created curve
        /// segment on which pOrigin lies, and the stubs are deleted afterwards.
        /// </summary>
        public FamilyInstance CreateTakeOff(IntPtr object_xml, ImpItem impItem, ConnectorSet connectors)
        {
            SubTransaction subTransaction = new SubTransaction(ImportCmd.ActiveDocument);
            subTransaction.Start();

            FamilyInstance newTakeOff = null;
            List<ImpConnector> impConnectors;
            ReadConnectors(object_xml, out impConnectors);
            Connector familyInstanceConnector = RevitUtils.getFirstConnector(connectors);
            XYZ pOrigin = null;
            ImpConnector hostConnector = null;
            ImpConnector pilotConnector = null;
            foreach (ImpConnector impCon in impConnectors)
            {
                if (impCon.POrigin != null)
                {
                    hostConnector = impCon;
                    pOrigin = impCon.POrigin;
                }
                else
                {
                    pilotConnector = impCon;
                }
            }
            ImportCmd.Reports.Add(hostConnector != null && pilotConnector != null, impItem, "Take-off POrigin not defined, try the find the owner via a 'closest connector'?");

            // Without a pOrigin, the connector nearer to a created curve segment becomes the host,
            // and that nearest point becomes pOrigin. This path reads the first two imported
            // connectors. Example: distances of 0.05 and 1.2 make connector 0 the host; on a tie,
            // connector 1 wins.
            if (hostConnector == null)
            {

                XYZ hostDelta;
                double hostDistance = GetVirtualPOrigin(impConnectors[0], out hostDelta);

                XYZ pilotDelta;
                double pilotDistance = GetVirtualPOrigin(impConnectors[1], out pilotDelta);
                if (hostDistance < pilotDistance)
                {
                    pOrigin = hostDelta;
                    hostConnector = impConnectors[0];
                    pilotConnector = impConnectors[1];
                }
                else
                {
                    pOrigin = pilotDelta;
                    hostConnector = impConnectors[1];
                    pilotConnector = impConnectors[0];
                }
            }

            if (hostConnector != null && pilotConnector != null)
            {
                try
                {
                    double distance = pOrigin.DistanceTo(pilotConnector.Origin);
                    // Only stored connectors within 1.0 of the pilot origin count as an existing
                    // branch.
                    Connector neighboredConnector = GetNeighboredBranchConnector(pilotConnector, 1.0);

                    MEPCurve cuts = null;
                    if (neighboredConnector == null)
                    {
                        XYZ pilotOrigin = pilotConnector.Origin;
                        XYZ pilotEnd = pilotConnector.Origin + pilotConnector.OutVec;
                        cuts = familyInstanceConnector.Domain != Domain.DomainHvac
                                        ? (MEPCurve)ImportCmd.CreationDocument.NewPipe(pilotOrigin, pilotEnd, GetPipeCurveType(false) as PipeType)
                                        : (MEPCurve)ImportCmd.CreationDocument.NewDuct(pilotOrigin, pilotEnd, GetDuctCurveType(impItem.Shape, false) as DuctType);
                        setCurveConnectorParameter(cuts, impItem, pilotConnector, false);
                        neighboredConnector = GetConnector(cuts.ConnectorManager.Connectors, pilotOrigin);
                    }

                    MEPCurve otherEndPilotCurve = null;
                    if (neighboredConnector != null)
                    {
                        try
                        {                           
                            foreach (CreatedCurveSegment so in createdCurveSegments)
                            {
                                if (so.IsLocatedOn(pOrigin))
                                {
                                    Connector host = neighboredConnector;
                                    // When the neighbour belongs to a family, a unit curve is
                                    // drawn back from it against its outward direction. That
                                    // curve's connector at the neighbour's point is then used as
                                    // the host.
                                    if (!(neighboredConnector.Owner is MEPCurve))
                                    {
                                        // is not a MEPCurve defines
                                        // p.e. a branch from a Tap
                                        otherEndPilotCurve = familyInstanceConnector.Domain != Domain.DomainHvac
                                            ? (MEPCurve)ImportCmd.ActiveDocument.Create.NewPipe(neighboredConnector.Origin, neighboredConnector.Origin - neighboredConnector.CoordinateSystem.BasisZ, GetPipeCurveType(false) as PipeType)
                                            : (MEPCurve)ImportCmd.ActiveDocument.Create.NewDuct(neighboredConnector.Origin, neighboredConnector.Origin - neighboredConnector.CoordinateSystem.BasisZ, GetDuctCurveType(impItem.Shape, false) as DuctType);
                                        setCurveConnectorParameter(otherEndPilotCurve, impItem, impConnectors[1], false);
                                        host = GetConnector(otherEndPilotCurve.ConnectorManager.Connectors, neighboredConnector.Origin);
                                    }
                                    if (newTakeOff == null)
                                    {
                                        // The host's origin is remembered so that a move caused by
                                        // NewTakeoffFitting can be detected.
                                        XYZ previousOrigin = host.Origin;

                                        newTakeOff = ImportCmd.CreationDocument.NewTakeoffFitting(host, so.MEPCurveInstance);

                                        // Correct position: Wrongly on Middle of the MEPCurve!
                                        if (otherEndPilotCurve != null
                                            && !previousOrigin.IsAlmostEqualTo(host.Origin))
                                        {
                                            // If creation moved the host end, the temporary
                                            // curve's other end is put back at the host's former
                                            // position and connected to the neighbour. The curve
                                            // is then kept rather than deleted.
                                            Connector other = GetOtherConnector(otherEndPilotCurve.ConnectorManager.Connectors, host.Origin);
                                            other.Origin = previousOrigin;
                                            other.ConnectTo(neighboredConnector);
                                            otherEndPilotCurve = null;
                                        }
                                        break;
                                    }
                                    else
                                    {
                                        ImportCmd.Reports.AddError(false, impItem, "Duplicate attached take-off owner found.");
                                        break;
                                    }
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            ImportCmd.Reports.AddError(false, impItem, ex.Message);
                        }
                        // The pilot stub is deleted whether or not the take-off was created.
                        if (cuts != null) // cutting stub curve
                            ImportCmd.ActiveDocument.Delete(cuts);
                        if (otherEndPilotCurve != null)
                            ImportCmd.ActiveDocument.Delete(otherEndPilotCurve);
                    }
                }
                catch
                {
                    // Any exception leaves newTakeOff null, so the whole sub-transaction is rolled
                    // back.
                    newTakeOff = null;
                }
            }
            if (newTakeOff != null)
            {
                subTransaction.Commit();
            }
            else
            {
                subTransaction.RollBack();
            }
            return newTakeOff;
        }
        /// <summary>
        /// Creates a flex pipe or flex duct in its own sub-transaction. With more than two file
        /// points, the curve follows them as a spline. Otherwise, or when that fails, the
        /// sub-transaction is restarted and two temporary unit curves are built, one from each
        /// imported end along its out direction and sized through ReadParameters. The flex curve is
        /// then created between their start connectors, and the temporary curves are deleted. The
        /// fallback needs at least two imported connectors. The sub-transaction commits only when a
        /// curve exists.
        /// </summary>
        public MEPCurve CreateFlexCurve(IntPtr object_xml, ImpItem impItem, MEPCurveType curveType, List<ImpConnector> impConnectors)
        {
            MEPCurve newCurve = null;
            FlexDuctType flexDuctType = curveType as FlexDuctType;
            FlexPipeType flexPipeType = curveType as FlexPipeType;

            SubTransaction subTransaction = new SubTransaction(ImportCmd.ActiveDocument);
            subTransaction.Start();
            try
            {
                List<XYZ> points;
                if (GetFlexPoints(object_xml, out points, impConnectors))
                {
                    // A FlexDuctType gives a flex duct; anything else is created as a flex pipe.
                    newCurve = flexDuctType == null
                        ? (MEPCurve)ImportCmd.CreationDocument.NewFlexPipe(points, flexPipeType)
                        : (MEPCurve)ImportCmd.CreationDocument.NewFlexDuct(points, flexDuctType);
                }
            }
            catch
            {
                newCurve = null;
                subTransaction.RollBack();
                subTransaction.Start();
            }

            if (newCurve == null)
            {
                subTransaction.RollBack();
                subTransaction.Start();
                try
                {
                    XYZ c0 = impConnectors[0].Origin;
                    XYZ c1 = impConnectors[0].Origin + impConnectors[0].OutVec;
                    MEPCurve tempCurve_0 = flexDuctType == null
                        ? (MEPCurve)ImportCmd.CreationDocument.NewPipe(c0, c1, GetPipeCurveType(false) as PipeType)
                        : (MEPCurve)ImportCmd.CreationDocument.NewDuct(c0, c1, GetDuctCurveType(impItem.Shape, false) as DuctType);
                    ReadParameters(object_xml, tempCurve_0, impItem);
                    Connector curveConn0 = GetConnector(tempCurve_0.ConnectorManager.Connectors, c0);

                    XYZ c2 = impConnectors[1].Origin;
                    XYZ c3 = impConnectors[1].Origin + impConnectors[1].OutVec;
                    MEPCurve tempCurve_1 = flexDuctType == null
                        ? (MEPCurve)ImportCmd.CreationDocument.NewPipe(c2, c3, GetPipeCurveType(false) as PipeType)
                        : (MEPCurve)ImportCmd.CreationDocument.NewDuct(c2, c3, GetDuctCurveType(impItem.Shape, false) as DuctType);
                    ReadParameters(object_xml, tempCurve_1, impItem);
                    Connector curveConn1 = GetConnector(tempCurve_1.ConnectorManager.Connectors, c2);

                    if (curveConn0 != null && curveConn1 != null)
                    {
                        newCurve = flexDuctType == null
                            ? (MEPCurve)ImportCmd.CreationDocument.NewFlexPipe(curveConn0, curveConn1, flexPipeType)
                            : (MEPCurve)ImportCmd.CreationDocument.NewFlexDuct(curveConn0, curveConn1, flexDuctType);

                        ImportCmd.ActiveDocument.Delete(tempCurve_0);
                        ImportCmd.ActiveDocument.Delete(tempCurve_1);
                    }
                }
                catch
                {
                    newCurve = null;
                }
            }
            if (newCurve != null)
            {
                subTransaction.Commit();
            }
            else
            {
                subTransaction.RollBack();
            }
            return newCurve;
        }

        /// <summary>
        /// Loads the document's MEP systems once and keeps them across calls. For each candidate,
        /// it looks for an existing mechanical or piping system with the same case-insensitive
        /// name; if one exists, nothing more is done for that candidate. Otherwise, when the
        /// candidate has more than one connector, a new system is created around a root connector.
        /// The root is the only outgoing connector, else the only incoming one, else the first
        /// bidirectional one; the remaining connectors of the other group become members.
        /// </summary>
        public void CheckMEPSystemCandidates()
        {
            try
            {
                if (MEPSystems == null)
                {
                    MEPSystems = RevitUtils.lookForMEPSystems();
                }
                
                foreach (ImpSystemCandidate candidate in impSystemCandidates)
                {
                    MEPSystem system = null;
                    foreach (MEPSystem mep in MEPSystems)
                    {
                        switch (candidate.Domain)
                        {
                            case Domain.DomainHvac:
                                // continue inside the switch skips to the next system; break only
                                // leaves the switch.
                                if (!(mep is MechanicalSystem)) continue;
                                break;
                            case Domain.DomainPiping:
                                if(!(mep is PipingSystem)) continue;
                                break;
                            default:
                                continue;
                        }
                        if (mep.Name.Equals(candidate.Name, StringComparison.OrdinalIgnoreCase))
                        {
                            system = mep;
                            break;
                        }
                    }
                    if (system == null && candidate.ConnectorCount() > 1)
                    {
                        Connector root = null;
                        ConnectorSet rest = null;

                        // Example: one outgoing and three incoming connectors make the outgoing
                        // one the root and the three incoming ones the members. Two outgoing and
                        // one incoming make the incoming one the root. A single bidirectional
                        // connector leaves no members and is reported.
                        if (candidate.ConnectorsOut.Size == 1)
                        {
                            root = RevitUtils.getFirstConnector(candidate.ConnectorsOut);
                            rest = candidate.ConnectorsIn;
                        }
                        else if (candidate.ConnectorsIn.Size == 1)
                        {
                            root = RevitUtils.getFirstConnector(candidate.ConnectorsIn);
                            rest = candidate.ConnectorsOut;
                        }
                        else if (candidate.ConnectorsBidirectional.Size > 0)
                        {
                            foreach (Connector conn in candidate.ConnectorsBidirectional)
                            {
                                if (root == null)
                                {
                                    root = conn;
                                }
                                else
                                {
                                    if (rest == null)
                                    {
                                        rest = new ConnectorSet();
                                    }
                                    rest.Insert(conn);
                                }
                            }
                        }
                        else
                        {
                            ImportCmd.Reports.AddError(false, "Invalid system definition. Can't identify a singleton system root.");
                        }

                        if (root != null && rest != null)
                        {
                            if (candidate.Domain == Domain.DomainHvac)
                            {
                                system = ImportCmd.CreationDocument.NewMechanicalSystem(root, rest, candidate.DuctSystemType);
                            }
                            else if (candidate.Domain == Domain.DomainPiping)
                            {
                                system = ImportCmd.CreationDocument.NewPipingSystem(root, rest, candidate.PipeSystemType);
                            }
                        }
                        else
                        {
                            ImportCmd.Reports.AddError(root != null, "Invalid system definition, system is not created. Base equipment connector was not found.");
                            ImportCmd.Reports.AddError(rest != null, "Invalid system definition, system is not created. No other connectors were found, to add them to the system.");
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                ImportCmd.Reports.AddError(false, "MEP system creation exception: " + ex.Message);
            }
        }

        /// <summary>
        /// Only a tray whose first connector faces exactly straight up or down, by the comparison
        /// with ±1 below, can be rotated and has its id returned; any other tray returns null.
        /// </summary>
        public ElementId checkAndRotateCableTray(CableTray cableTray, List<ImpConnector> lstImpConnectors)
        {
            // check export of Cabletray (whether they are exported correctly)
            // if yes, return 0 (dont need to check the rotation)
            // else, get the elementId of the cabletray and store into the list for checking afterwards (readItem)

            Connector connector = null;
            ConnectorManager connManager = cableTray.ConnectorManager;
            XYZ connectorBasisZ = null;
            ElementId id = null;
            // get the first connector
            connector = RevitUtils.getFirstConnector(connManager);
            
            // connector basisZ
            connectorBasisZ = connector.CoordinateSystem.BasisZ.Normalize();
            // basisZ denotes cabletray orientation, check if orientation is 0 or 180 degree
            if (connectorBasisZ.Z == 1 || connectorBasisZ.Z == -1)// check if values are normalized to -1 and 1
            {
                id = cableTray.Id;
                // rotate once, the cabletray only has two connectors, rotating either connector can
                // bring the cabletray to same orientation
                // get conn0 basisX
                XYZ conn0_basisX = connector.CoordinateSystem.BasisX.Normalize();
                // compare with ImpConnectors[0] WidthVec
                XYZ impConn0_widthVec = lstImpConnectors[0].WidthVec.Normalize();

                // if value is wrong, rotate based on cabletray center.
                if (!impConn0_widthVec.IsParallel(conn0_basisX))
                {
                    // do rotation.
                    LocationCurve locationCurve = cableTray.Location as LocationCurve;
                    Autodesk.Revit.DB.Line line = locationCurve.Curve as Autodesk.Revit.DB.Line;
                    XYZ dir = line.get_EndPoint(1)- line.get_EndPoint(0);

                    Autodesk.Revit.DB.Line axis = ImportCmd.UIApplication.Application.Create.NewLineUnbound(line.Origin, dir);
                    // The degree conversion is undone on the next line, so the turn equals AngleTo
                    // in radians, between 0 and π, always in the positive sense about the tray
                    // axis. Example: a 90° mismatch turns the tray by π/2.
                    double angle = 180.0 * impConn0_widthVec.AngleTo(conn0_basisX) / System.Math.PI;
                    cableTray.Location.Rotate(axis, angle * Math.PI / 180.0);
                }
            }
            return id;
        }

        /// <summary>
        /// For each collected tray, every connector attached to a neighbour compares its own Y axis
        /// with the neighbour's X axis. A negative dot product turns the tray by π about its own
        /// axis and ends the check for that tray; a zero dot product only produces a warning.
        /// Example: opposite axes give -1, and the tray is turned.
        /// </summary>
        public void checkAndRotateConnectedCableTray()
        {
            Connector connectedConn = null;

            // checking connection connector
            XYZ connBasisY = null;
            XYZ connectedConnBasisX = null;

            foreach (ElementId id in lstCableTrayCheck)
            {
                CableTray cableTray = ImportCmd.ActiveDocument.get_Element(id) as CableTray;
                foreach (Connector conn in cableTray.ConnectorManager.Connectors)
                {
                    connectedConn = GetConnectedCableTrayConnector(conn);
                    if (null != connectedConn)
                    {   
                        connBasisY = conn.CoordinateSystem.BasisY.Normalize();
                        connectedConnBasisX = connectedConn.CoordinateSystem.BasisX.Normalize();
                        double dotProd = connectedConnBasisX.DotProduct(connBasisY);
                        double angle = connectedConnBasisX.AngleTo(connBasisY);

                        if (dotProd < 0)
                        {
                            // do rotation.
                            LocationCurve locationCurve = cableTray.Location as LocationCurve;
                            Autodesk.Revit.DB.Line line = locationCurve.Curve as Autodesk.Revit.DB.Line;
                            XYZ dir = line.get_EndPoint(1) - line.get_EndPoint(0);

                            Autodesk.Revit.DB.Line axis = ImportCmd.UIApplication.Application.Create.NewLineUnbound(line.Origin, dir);
                            cableTray.Location.Rotate(axis, System.Math.PI);

                            break;
                        }
                        else if (dotProd == 0)
                        {
                            ImportCmd.Reports.AddWarning(false, "checkAndRotateConnect:need to rotate");
                        }
                    }
                }
            }
        }
        /// <summary>
        /// Returns the first reference that is a cable-tray connector or belongs to another
        /// element. A non-cable-tray connector of the same element is skipped. Returns null when
        /// none qualifies.
        /// </summary>
        public Autodesk.Revit.DB.Connector GetConnectedCableTrayConnector(Connector connector)
        {
            Connector nextConnector = null;
            foreach (Connector con in connector.AllRefs)
            {
                if (con.Domain != Domain.DomainCableTrayConduit && con.Owner.Id.IntegerValue.Equals(connector.Owner.Id.IntegerValue))
                    continue;

                nextConnector = con;
                break;
            }
            return nextConnector;
        }
        #region life_cycle

        public MappingFamilyDictionary MappingFamilyDictionary
        {
            get { return mappingFamilyDictionary; }
        }
        public List<ImpItem> ImpFamilyItemMapping
        {
            get { return impFamilyItemMapping; }
        }

        /// <summary>
        /// Must run before ReadItems. Creates one ImpItem for each object name that the list's
        /// equality does not already find. Each item takes its shape from the first connector and
        /// its dimension names with value 0, sorted, with n/a inserted first. Each object's system
        /// name is registered with ImpServiceSystem, which is cleared first, and the object count
        /// becomes manyImpObjs. Returns false only when the file has no root.
        /// </summary>
        public bool ReadMappings()
        {
            bool hasNoError = false;

            mappingFamilyDictionary = new MappingFamilyDictionary();
            impFamilyItemMapping = new List<ImpItem>();

            IntPtr root_xml = bXMLReader.RootElement();
            if (root_xml != System.IntPtr.Zero)
            {
                hasNoError = true;
                bXMLReader.Lock(root_xml);
                IntPtr items_xml = bXMLReader.GetChildByTag(root_xml, (int)XMLTokenIndex.Byte_XILoaderObjectList);
                if (items_xml != System.IntPtr.Zero)
                {
                    bXMLReader.Lock(items_xml);
                    manyImpObjs = bXMLReader.ChildCount(items_xml);
                    ImportCmd.ImpServiceSystem.clear();
                    for (int i = 0; i < manyImpObjs; i++)
                    {
                        
                        IntPtr object_xml = bXMLReader.GetChildByIndex(items_xml, i);
                        bXMLReader.Lock(object_xml);

                        IntPtr nameChild = bXMLReader.GetChildByTag(object_xml, (int)XMLTokenIndex.Byte_XILoaderName);
                        string itemName = bXMLReader.GetTextData(nameChild);
                        IntPtr dataLinkChild = bXMLReader.GetChildByTag(object_xml, (int)XMLTokenIndex.Byte_XILoaderDataLink);
                        IntPtr dataLinkTextChild = bXMLReader.GetChildByIndex(dataLinkChild,0);
                        string systemName = bXMLReader.GetTextData(dataLinkTextChild);

                        ImportCmd.ImpServiceSystem.addFABentry(systemName);

                        ImpItem impItem = new ImpItem(itemName, MappingFamilyDictionary);
                        if (!impFamilyItemMapping.Contains(impItem))
                        {
                            List<ImpConnector> impConnectors;
                            if (ReadConnectors(object_xml, out impConnectors) && impConnectors.Count > 0)
                            {
                                // GetDuctCurveType later uses this shape for the stub ducts in
                                // take-offs and flex fallbacks.
                                impItem.Shape = impConnectors[0].Shape;
                            }

                            IntPtr dimensionsChild = bXMLReader.GetChildByTag(object_xml, (int)XMLTokenIndex.Byte_XILoaderDimension);
                            if (dimensionsChild != System.IntPtr.Zero)
                            {
                                bXMLReader.Lock(dimensionsChild);
                                int numChildren = bXMLReader.ChildCount(dimensionsChild);
                                for (int j = 0; j < numChildren; j++)
                                {
                                    IntPtr dimChild_xml = bXMLReader.GetChildByIndex(dimensionsChild, j);
                                    bXMLReader.Lock(dimChild_xml);
                                    string dimName = bXMLReader.GetTextAttribute(dimChild_xml, (int)XMLAttributeIndex.Byte_XILoaderDimensionIndex);
                                    impItem.ItemDimensions.Add(new ImpDimension(dimName, 0));
                                    bXMLReader.Unlock(dimChild_xml, false);
                                }
                                impItem.ItemDimensions.Sort(); // Better searching
                                // n/a is inserted after sorting, so it stays first, ahead of the
                                // real names.
                                impItem.ItemDimensions.Insert(0, new ImpDimension("n/a", 0));
                                bXMLReader.Unlock(dimensionsChild, false);
                            }

                            impFamilyItemMapping.Add(impItem);
                            bXMLReader.Unlock(object_xml, false);
                        }
                    }
                    bXMLReader.Unlock(items_xml, false);
                }
                bXMLReader.Unlock(root_xml, false);
            }

            return hasNoError;
        }

        #endregion

        #region geom_helpers
        /// <summary>
        /// Reads three consecutive reals, starting at index, as a point.
        /// </summary>
        private XYZ GetXmlPointData(IntPtr root_xml, int index)
        {
            double x = bXMLReader.GetRealData(root_xml, index);
            double y = bXMLReader.GetRealData(root_xml, index + 1);
            double z = bXMLReader.GetRealData(root_xml, index + 2);
            return new XYZ(x, y, z);
        }
        private XYZ GetXmlPointData(IntPtr root_xml)
        {
            return this.GetXmlPointData(root_xml, 0);
        }
        /// <summary>
        /// Takes the first three of each group of four values: positions 0, 4 and 8 give the X, Y
        /// and Z axes, and position 12 gives the origin. Only the origin is scaled by
        /// DrawingFeetFactor.
        /// </summary>
        private Transform GetXmlMatrixData(IntPtr root_xml)
        {
            Transform t = Transform.Identity;
            t.BasisX = this.GetXmlPointData(root_xml, 0);
            t.BasisY = this.GetXmlPointData(root_xml, 4);
            t.BasisZ = this.GetXmlPointData(root_xml, 8);
            t.Origin = this.GetXmlPointData(root_xml, 12).Multiply(ImportCmd.DrawingFeetFactor);
            return t;
        }
        /// <summary>
        /// gcs is overwritten for each connector, so the result comes from the last connector in
        /// the set; an empty set gives null. The value is the inverse of the imported connector
        /// frame multiplied by the Revit connector's frame.
        /// </summary>
        private Transform MapConnector(ConnectorSet revitConnectorSet, ImpConnector impConnector)
        {
            Transform gcs = null;
            foreach (Connector rConn in revitConnectorSet)
            {
                Transform rcs = rConn.CoordinateSystem;
                Transform ics = Transform.Identity;
                ics.BasisX = impConnector.WidthVec;
                ics.BasisY = impConnector.HeightVec;
                ics.BasisZ = impConnector.OutVec;
                gcs = ics.Inverse.Multiply(rcs);
            }
            return gcs;
        }
        #endregion
        #region rif_helpers
        /// <summary>
        /// Returns the first end-type connector among the references that belongs to another
        /// element. Returns null when the connector is free or has only other kinds of reference.
        /// </summary>
        public Connector GetConnectedConnector(Connector connector)
        {
            Connector nextConnector = null;
            foreach (Connector con in connector.AllRefs)
            {
                if (RevitUtils.IsEndConnector(con.ConnectorType))
                {
                    if (!con.Owner.Id.IntegerValue.Equals(connector.Owner.Id.IntegerValue))
                    {
                        nextConnector = con;
                        break;
                    }
                }
            }
            return nextConnector;
        }

        /// <summary>
        /// Uses the symbol cached on the ImpItem, or asks RevitUtils.lookForFamilySymbol to fill
        /// it. A symbol that is still missing is reported, and null is returned.
        /// </summary>
        public Autodesk.Revit.DB.FamilySymbol GetFamilySymbol(ImpItem impItem)
        {
            FamilySymbol familySymbol = impItem.FamilySymbol as FamilySymbol;
            if (familySymbol == null && RevitUtils.lookForFamilySymbol(impItem))
                familySymbol = impItem.FamilySymbol as FamilySymbol;

            ImportCmd.Reports.AddError(familySymbol != null, impItem,
                string.Format("Family symbol '{0}'not found.", impItem.FamilySymbolName));

            return familySymbol;
        }
        #endregion
        private MappingFamilyDictionary mappingFamilyDictionary = null;
        private List<ImpItem> impFamilyItemMapping = null;

        /// <summary>
        /// When set, fittings keep their stub curves and are deleted themselves, and ReadItems
        /// skips the unhandled-object report and all post-processing.
        /// </summary>
        private bool create_ADN_sample_ducts = false;
        #region attributes

        private bXMLWrapper bXMLReader;

        /// <summary>
        /// When set, HVAC elbows keep the placed instance and are aligned by
        /// TransformInstance.alignElbow instead of going through NewElbowFitting.
        /// </summary>
        private bool useNewFamilyInstanceForElbows = true;

        /// <summary>
        /// Object count set by ReadMappings and used as the progress bar's maximum.
        /// </summary>
        private int manyImpObjs;

        private ProgressForm progressForm;

        // Let the free the connectors on place very rugged.
        private System.Collections.Generic.Dictionary<Autodesk.Revit.DB.XYZ, CreatedConnector> connectorDictionary;
        // Need for correct connecting form equipment connectors to system connectors
        private System.Collections.Generic.List<CreatedCurveSegment> createdCurveSegments;
        // If we insert family instances e.g. tapIn, lateral, tee, transition we need a neighboured element
        // to connect them to.
        // The created family instances, a family instance is a item too, may be tested by family instance connectors!
        private List<FamilyInstance> createdFamilyInstances;
        /// <summary>
        /// Filled once by CheckMEPSystemCandidates and not refreshed afterwards.
        /// </summary>
        private List<MEPSystem> MEPSystems;
        private List<ImpSystemCandidate> impSystemCandidates;
        /// <summary>
        /// Created when the first vertical cable tray is found; null means there is nothing to
        /// re-check.
        /// </summary>
        private List<ElementId> lstCableTrayCheck;
        /// <summary>
        /// Type caches filled on first use and kept for the reader's lifetime. The flex rectangular
        /// slot also serves oval profiles.
        /// </summary>
        private DuctType ductTypeRect;
        private DuctType ductTypeRound;
        private DuctType ductTypeOval;
        private FlexDuctType flexDuctTypeRect;
        private FlexDuctType flexDuctTypeRound;
        private PipeType pipeType;
        private FlexPipeType flexPipeType;
        #endregion
        #region import
        #region load
        /// <summary>
        /// Keyed by file GUID. It marks objects already created so later passes skip them, lets
        /// checkImportedNeighbours find a connection's partner, and tells CheckUnhandledElems what
        /// was left out.
        /// </summary>
        private Dictionary<string, HandledItem> handledItems;
        #endregion
        #endregion
    }
}
