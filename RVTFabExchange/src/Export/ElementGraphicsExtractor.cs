using System;
using System.Collections.Generic;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using bXMLManaged;

namespace RVTFabExchange.Export
{
	/// For extracting element geometry.
	class ElementGraphicsExtractor
	{
		/// Cache Command data for graphics extraction
		ExternalCommandData cmdData;

		/// Geometry options
		Options options;

		/// Interface to native bxml writer
		bXMLWrapper bXMLWriter;

		/// <summary>
		/// Revit reports lengths in feet. The factor turns feet into millimetres (304.8) or inches
		/// (12).
		/// </summary>
		private double conversionFactor;

		/// Will extract graphics and write to bxml
		public ElementGraphicsExtractor(ExternalCommandData CmdData, ViewDetailLevel detail, bXMLWrapper writer, bool useMetric)
		{
			cmdData = CmdData;
			options = cmdData.Application.Application.Create.NewGeometryOptions();
			options.DetailLevel = detail;
			bXMLWriter = writer;
			if (useMetric)
			{
				conversionFactor = Constants.FeetToMillimeters;
			}
			else
			{
				conversionFactor = Constants.FeetToInches;
			}
		}
        
        /// <summary>
        /// Returns the transform of the first top-level GeometryInstance. Returns null when the
        /// element's geometry has none.
        /// </summary>
        public double[] GetFamilyInstanceMatrix(Element element)
        {
            GeometryElement geomElem = element.get_Geometry(options);
            if (geomElem == null)
            {
                return null;
            }
            foreach (GeometryObject geomObject in geomElem.Objects)
            {
                if (geomObject as GeometryInstance != null)
                {
                    // need to scale translation, but a change on basisZ
                    // may be needed for some families
                    Transform localTransform = (geomObject as GeometryInstance).Transform;
                    // Only the origin is scaled, so the basis stays a unit rotation. Example:
                    // origin (1, 2, 0) ft becomes (304.8, 609.6, 0) mm.
                    localTransform.Origin *= conversionFactor;
                    return GetMatrixArray(localTransform);
                }
            }
            return null;
        }

        /// Convert transform to double[]
        public double[] GetMatrixArray(Transform transform)
        {
            // 4x4 layout: each basis vector fills a row padded with 0, and the origin is the last
            // row padded with 1.
            return new double[] { 
                transform.BasisX.X, transform.BasisX.Y, transform.BasisX.Z,0, 
                transform.BasisY.X, transform.BasisY.Y, transform.BasisY.Z, 0, 
                transform.BasisZ.X, transform.BasisZ.Y, transform.BasisZ.Z, 0, 
                transform.Origin.X, transform.Origin.Y, transform.Origin.Z, 1
            };
        } 

		/// Write graphics of an element to bxml
		public void WriteGraphics(Element element, IntPtr slx_root)
		{
            GeometryElement gElement = element.get_Geometry(options);
			if (gElement != null)
			{
				// A rep child is written only when the element has geometry for these options.
				IntPtr SLXRepr = bXMLWriter.AddChildElement(slx_root, (int)enum_SLXType.rep);
				WriteObjects(gElement, Transform.Identity, SLXRepr);
			}

		}

		/// Write objects of an element recursive to bbxml
		private void WriteObjects(GeometryElement gElement, Transform transform, IntPtr slx_root)
		{
			// Solids are written with the given transform. Instances recurse into their symbol
			// geometry with their own transform composed onto it. All other geometry objects are
			// skipped.
			foreach (GeometryObject geoObject in gElement.Objects)
			{
				Solid solid = geoObject as Solid;
				if (solid != null)
				{
					WriteMesh(solid, transform, slx_root);
				}
				else
				{
					GeometryInstance geomInstance = geoObject as GeometryInstance;
					if (geomInstance != null)
					{
						// Family
						WriteObjects(geomInstance.SymbolGeometry, transform.Multiply(geomInstance.Transform), slx_root);
					}
				}
			}

		}

		private UV transform3DPointOnSurface(XYZ Coordinate, CylindricalFace face)
		{
			// for y/z, return values in the uv match the parameters that are used by the cylindrical face if converted to 
			// parameter space.

			Autodesk.Revit.DB.Transform faceTransform = Transform.Identity;
			faceTransform.BasisX = face.get_Radius(0).Normalize();
			faceTransform.BasisY = face.get_Radius(1).Normalize();
			faceTransform.BasisZ = face.Axis.Normalize();
			faceTransform.Origin = face.Origin;
			Coordinate = faceTransform.Inverse.OfPoint(Coordinate);
			double y = Coordinate.Z;
			double Major = face.get_Radius(0).GetLength();
			double Minor = face.get_Radius(1).GetLength();
			double xCoordFactor = Coordinate.X / Major;
			// Rounding can push the ratio slightly past ±1, and Acos would then return NaN.
			if (xCoordFactor > 1)
			{
				xCoordFactor = 1;
			}
			if (xCoordFactor < -1)
			{
				xCoordFactor = -1;
			}
			double x = Math.Acos(xCoordFactor);
			return new UV(x, y); //model space coordinates for the top 
		} 

		/// Write a solid
		private void WriteMesh(Solid solid, Transform transform, IntPtr slx_root)
		{
			if (solid == null || solid.Faces == null)
				return;

			IntPtr SLXSolid = bXMLWriter.AddChildElement(slx_root, (int)enum_SLXType.solid);
			IntPtr SLXT = bXMLWriter.AddChildElement(SLXSolid, (int)enum_SLXType.t);
			IntPtr SLXMesh = bXMLWriter.AddChildElement(SLXT, (int)enum_SLXType.mesh);

			if (transform != null)
			{
				//SLXMatrix16
				IntPtr SLXMatrix16 = bXMLWriter.AddChildElement(SLXMesh, (int)enum_SLXType.matrix16);
				bXMLWriter.SetTextAttribute(SLXMatrix16, (int)enum_SLXAttribute.type, "real[16]");
				// Vertices are written in feet. The scaled basis and origin in this matrix carry
				// the unit conversion.
				transform = transform.ScaleBasisAndOrigin(conversionFactor);
				double[] matrixArray = GetMatrixArray(transform);
				unsafe
				{
					fixed (double* p_matrix = matrixArray)
					{
						bXMLWriter.SetRealArray(SLXMatrix16, p_matrix, 16);
					}
				}
			}

			List<TriFace> pTriList = new List<TriFace>();
			List<XYZ> pVertList = new List<XYZ>();
			List<bool> vertisSurface = new List<bool>();

			// first pass : return all verteces and triangle indices
			int faceOffset = 0;
			foreach (Autodesk.Revit.DB.Face face in solid.Faces) // Let C# kill mesh, otherwise we would need a delete at end of loop
			{
                Mesh mesh = face.Triangulate();
				// Planar faces append every vertex. Curved faces reuse an earlier curved-face
				// vertex within tolerance, so adjacent curved patches share indices.
				bool isFromSurface = (face as PlanarFace == null);
				List<TriFace> triIndices = new List<TriFace>();
				for (int i = 0; i < mesh.NumTriangles; i++)
				{
					TriFace ti = new TriFace();
					if (isFromSurface)
					{
						ti.v1 = (int)mesh.get_Triangle(i).get_Index(0);
						ti.v2 = (int)mesh.get_Triangle(i).get_Index(1);
						ti.v3 = (int)mesh.get_Triangle(i).get_Index(2);
					}
					else
					{
						// faceOffset is the vertex count before this face. Planar vertices are
						// appended in order, so local index i becomes faceOffset + i.
						ti.v1 = (int)mesh.get_Triangle(i).get_Index(0) + faceOffset;
						ti.v2 = (int)mesh.get_Triangle(i).get_Index(1) + faceOffset;
						ti.v3 = (int)mesh.get_Triangle(i).get_Index(2) + faceOffset;
					}
					triIndices.Add(ti);
				}

				Dictionary<int, int> equalityLookupTable = new Dictionary<int, int>();

				// test vertices for double double vertices
				for (int i = 0; i < mesh.Vertices.Count; i++)
				{
					XYZ vertex = mesh.Vertices[i];

					// Int32DoubleTest for each vertex with added vertices if it is a planar face, if it is not planar 
					// each vertex is unique. Why? because a part of the Curved Surface will use the same face topology for 
					// more than one edge and if we try to match we could have problems with determining if the coordinate 
					// is really unique. A test can not determine error from it's own mesh!
					// If part of a cylindrical face we need the original values to recalculate the UV-Coords very accurate
					if (isFromSurface)
                    {
                        int lastFoundIndex = 0;
                        bool equalVertexFound = false;
						// Linear scan over all earlier vertices. Only curved-face vertices are
						// candidates, so planar and curved faces never share a vertex.
						for (int k = 0; (k < pVertList.Count && !equalVertexFound); k++)
						{
							// check if it is a surface.
							if (vertisSurface[k])
							{
								XYZ testItem = pVertList[k];
								if (testItem.IsAlmostEqualTo(vertex))
								{
									equalVertexFound = true;
									lastFoundIndex = k;
								}
							}
						}
						if (!equalVertexFound)
						{
							pVertList.Add(vertex);
							vertisSurface.Add(isFromSurface);
							lastFoundIndex = pVertList.Count - 1;
						}

						// Every curved-face vertex gets an entry here, so the remap below finds
						// every local index.
						equalityLookupTable.Add(i, lastFoundIndex);
					}
					else
					{
						pVertList.Add(vertex);
						vertisSurface.Add(false);
					}
				}

				// Swap added indices from the Int32DoudleTest
				if (isFromSurface)
				{
					for (int i = 0; i < triIndices.Count; i++)
					{
						triIndices[i].v1 = equalityLookupTable[triIndices[i].v1];
						triIndices[i].v2 = equalityLookupTable[triIndices[i].v2];
						triIndices[i].v3 = equalityLookupTable[triIndices[i].v3];
					}
				}

				// Must run after all of this face's vertices are added, because the next planar
				// face offsets from it.
				faceOffset = pVertList.Count;

				pTriList.AddRange(triIndices);
			}
			//SLXfaces
			IntPtr SLXfaces = bXMLWriter.AddChildElement(SLXMesh, (int)enum_SLXType.faces);
			foreach (TriFace tri in pTriList)
			{
				//SLXface
				IntPtr SLXface = bXMLWriter.AddChildElement(SLXfaces, (int)enum_SLXType.face);
				bXMLWriter.SetTextAttribute(SLXface, (int)enum_SLXAttribute.type, "int[3]");
				unsafe
				{
					fixed (int* p_triIndices = new int[] { tri.v1, tri.v2, tri.v3 })
					{
						bXMLWriter.SetIntArray(SLXface, p_triIndices, 3);
					}
				}
			}

			//vertices - for verteces we need facetopolgy as some elements return doubled vertices 
			//which basically only need to be driven unique

			IntPtr SLXvertices = bXMLWriter.AddChildElement(SLXMesh, (int)enum_SLXType.vertices);
			for (int i = 0; i < pVertList.Count; i++)
			{
				IntPtr SLXvertex = bXMLWriter.AddChildElement(SLXvertices, (int)enum_SLXType.vertex);
				bXMLWriter.SetTextAttribute(SLXvertex, (int)enum_SLXAttribute.type, "real[3]");
				unsafe
				{
					fixed (double* p_vert = new double[] { pVertList[i].X, pVertList[i].Y, pVertList[i].Z })
					{
						bXMLWriter.SetRealArray(SLXvertex, p_vert, 3);
					}
				}
			}
			IntPtr SLXedgelist = bXMLWriter.AddChildElement(SLXMesh, (int)enum_SLXType.edgelist);
			foreach (Autodesk.Revit.DB.Edge ed in solid.Edges)
			{
				IntPtr SLXedge = bXMLWriter.AddChildElement(SLXedgelist, (int)enum_SLXType.edge);
				IList<XYZ> points = ed.Tessellate();

				foreach (XYZ ptaux in points)
				{
					// find point
					for (int j = 0; j < pVertList.Count; j++)
					{
						XYZ ptTriangle = pVertList[j];
						// The tolerance is in feet, since vertices are unscaled. A tessellated
						// point can match several vertices, and each match is written. A point
						// with no match adds nothing.
						if ((ptTriangle - ptaux).GetLength() < 0.0001)
						{
							IntPtr SLXedgepoint = bXMLWriter.AddChildElement(SLXedge, (int)enum_SLXType.edgepoint);
							bXMLWriter.SetTextAttribute(SLXedgepoint, (int)enum_SLXAttribute.type, "int");
							bXMLWriter.SetInt(SLXedgepoint, j);
						}
					} // j
				} // ptaux
			}
			// Compress only after every child of the solid has been written.
			bXMLWriter.bXMLElement_Compress(SLXSolid);
		}
	}
}
