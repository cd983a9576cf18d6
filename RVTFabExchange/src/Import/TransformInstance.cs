using System;
using System.Collections.Generic;
using Autodesk.Revit.DB;

namespace RVTFabExchange.Import
{
    /// <summary>
    /// Moves and turns a fitting placed with NewFamilyInstance so that its connectors meet the
    /// imported ones. The first family connector is paired with the first imported connector and
    /// the second with the second.
    /// </summary>
    internal class TransformInstance
    {
        private FamilyInstance familyInstance;
        private ImpItem impItem;
        private List<ImpConnector> impConnectors;

        public TransformInstance(FamilyInstance familyInstance, ImpItem impItem, List<ImpConnector> impConnectors)
        {
            this.familyInstance = familyInstance;
            this.impItem = impItem;
            this.impConnectors = impConnectors;
        }

        /// <summary>
        /// The turn about the first outward direction brings the second connector's outward
        /// direction to the imported one. The move then puts both connectors on the imported
        /// connector axes, with the first one at its imported origin when the sizes agree.
        /// </summary>
        public void alignElbow()
        {
            align(false);
        }

        /// <summary>
        /// The ends of an offset are parallel, so the turn about the first outward direction brings
        /// the offset between the two connectors to the imported one. The move puts the first
        /// connector at its imported origin.
        /// </summary>
        public void alignOffset()
        {
            align(true);
        }

        private void align(bool parallelEnds)
        {
            List<Connector> connectors = familyInstance.MEPModel.ConnectorManager.GetList();
            Connector first = connectors[0];
            Connector second = connectors[1];
            ImpConnector impFirst = impConnectors[0];
            ImpConnector impSecond = impConnectors[1];
            XYZ outDir = impFirst.OutVec.Normalize();

            // Outward direction of the first connector
            XYZ dir = first.CoordinateSystem.BasisZ;
            if (!dir.IsCodirectionalTo(outDir))
            {
                if (dir.IsParallel(outDir))
                    rotate(first.Origin, first.CoordinateSystem.BasisX, Math.PI);
                else
                {
                    XYZ axis = dir.CrossProduct(outDir);
                    rotate(first.Origin, axis, Geom.AngleFromTo(dir, outDir, axis));
                }
            }

            // Turn about it
            XYZ from = parallelEnds ? second.Origin - first.Origin : second.CoordinateSystem.BasisZ;
            XYZ to = parallelEnds ? impSecond.Origin - impFirst.Origin : impSecond.OutVec;
            from = perpendicular(from, outDir);
            to = perpendicular(to, outDir);
            if (Geom.IsZero(from.GetLength()) || Geom.IsZero(to.GetLength()))
            {
                from = perpendicular(first.CoordinateSystem.BasisX, outDir);
                to = perpendicular(impFirst.WidthVec, outDir);
            }
            rotate(first.Origin, outDir, Geom.AngleFromTo(from, to, outDir));

            // Move, sliding along the first axis until the second connector meets its axis
            XYZ delta = impFirst.Origin - first.Origin;
            if (!parallelEnds)
            {
                XYZ secondDir = impSecond.OutVec.Normalize();
                XYZ w = perpendicular(second.Origin + delta - impSecond.Origin, secondDir);
                XYZ slide = perpendicular(outDir, secondDir);
                if (!Geom.IsZero(slide.GetLength()))
                    delta -= w.DotProduct(slide) / slide.DotProduct(slide) * outDir;
            }
            if (!Geom.IsZero(delta.GetLength()))
            {
                ElementTransformUtils.MoveElement(ImportCmd.ActiveDocument, familyInstance.Id, delta);
                ImportCmd.ActiveDocument.Regenerate();
            }
        }

        private void rotate(XYZ origin, XYZ axis, double angle)
        {
            if (Geom.IsZero(angle))
                return;
            ElementTransformUtils.RotateElement(ImportCmd.ActiveDocument, familyInstance.Id, Line.get_Unbound(origin, axis.Normalize()), angle);
            ImportCmd.ActiveDocument.Regenerate();
        }

        private static XYZ perpendicular(XYZ v, XYZ unitAxis)
        {
            return v - v.DotProduct(unitAxis) * unitAxis;
        }
    }
}
