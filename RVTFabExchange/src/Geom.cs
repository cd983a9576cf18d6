/*
 * Tolerance-based comparisons and vector helpers for geometric tests on Revit XYZ points and
 * directions. Geom compares doubles against Constants.Eps or a given tolerance and solves
 * line–line problems. LineSegment answers projection and containment queries through those
 * comparisons, and Extensions adds parallelism checks, Transform basis rebuilding and a
 * connector-list copy. LineSegment's fields are set only in its constructors; everything else is
 * stateless.
 */
using System;
using System.Collections.Generic;
using Autodesk.Revit.DB;

namespace RVTFabExchange
{
	/// <summary>
	/// Some helper
	/// </summary>
	static class Geom
	{

		public static bool IsZero(double val, double tol)
		{
			// Strict bound: |val| must be below tol, so a value equal to tol is not zero.
			return (val < tol && -val < tol);
		}

		public static bool IsZero(double val)
		{
			return IsZero(val, Constants.Eps);
		}

		public static bool IsEqual(double a, double b, double tol)
		{
			// Two values that are each within tol of zero count as equal even if their difference
			// exceeds tol, e.g. a = 0.9·tol and b = −0.9·tol.
			return IsZero(a, tol) && IsZero(b, tol) || IsZero(a - b, tol);
		}

		public static bool IsEqual(double a, double b)
		{
			return IsEqual(a, b, Constants.Eps);
		}
		public static bool IsSmallerOrEqual(double a, double b)
		{
			double diff = b - a;
			// True when a ≤ b, or when a exceeds b by less than Eps.
			return IsZero(diff, Constants.Eps) || diff > 0;
		}

		public static bool IsGreaterOrEqual(double a, double b)
		{
			double diff = a - b;
			return IsZero(diff, Constants.Eps) || diff > 0;
		}

		/// <summary>
		/// Because the axis is a × b itself, the turning test in the other overload never flips, so
		/// this one returns only the unsigned angle in [0, π].
		/// </summary>
		public static double AngleFromTo(XYZ a, XYZ b, out XYZ axis)
		{
			axis = a.CrossProduct(b);
			return AngleFromTo(a, b, axis);
		}
		/// <summary>
		/// Returns an angle in [0, 2π), measured from a to b turning about axis; e.g. a = X, b = Y
		/// gives π/2 with axis +Z and 3π/2 with axis −Z.
		/// </summary>
		public static double AngleFromTo(XYZ a, XYZ b, XYZ axis)
		{
			// Use instead of XYZ.AngleTo for full 360/2PI Angles
			a = a.Normalize();
			b = b.Normalize();
			double dot = a.DotProduct(b);
			double length = a.GetLength() * b.GetLength();
			if (length == 0d)
			{
				return 0.0;
			}
			// Rounding pulls a dot product pushed just outside [−1, 1] by floating error back to
			// ±1, so Acos does not return NaN; e.g. 1.0000000002 becomes 1.
			if (dot > 1.0 || dot < -1.0)
			{
				dot = Math.Round(dot, 5);
			}
			double radAngle = Math.Acos(dot / length);
			if (radAngle != 0d)
			{
				XYZ cross = a.CrossProduct(b);
				if (0d > axis.DotProduct(cross))
				{
					radAngle = Constants.TwoPi - radAngle;
				}
			}
			return radAngle;
		} 

		public static bool GetLineIntersection(XYZ p1, XYZ v1, XYZ p2, XYZ v2, out XYZ intersection)
		{
			intersection = null;
			if (v1.IsParallel(v2))
			{
				return false;
			}
			// The cross product's largest component marks the dominant normal axis, and the other
			// two axes form the plane where the 2D solve is best conditioned; e.g. v1 × v2 =
			// (0,0,5) gives index 0 and index2 1, solving in XY.
			int index = (v1.CrossProduct(v2).MaxCoordIndex() + 1)%3;
			int index2 = (index + 1)%3;
			double t = (v1[index2] * (p1[index] - p2[index]) - v1[index] * (p1[index2] - p2[index2])) / (v2[index]*v1[index2] - v2[index2]*v1[index]);
			intersection = p2 + t * v2;
			return true;
		}

		/// <summary>
		/// returns true if lines are not parallel, then p1 and p2 are the closest points on line 1 and 2.
		/// </summary>
		public static bool ClosestPoints(out XYZ p1, XYZ pt1, XYZ v1, out XYZ p2, XYZ pt2, XYZ v2)
		{
			XYZ W;
			bool hasClosestPoints = false;
			double A11 = 0d;
			double A12 = 0d;
			double A21 = 0d;
			double A22 = 0d;
			double B1 = 0d;
			double B2 = 0d;
			double t1 = 0d;
			double t2 = 0d;
			double tden = 0d;
			double tnum2 = 0d;
			XYZ temp1;
			XYZ temp2;
			W = pt2 - pt1;
			{
				A11 = v1.DotProduct(W);
				A12 = v1.DotProduct(v2);
				A22 = v1.DotProduct(v1);
				B1 = v2.DotProduct(W);
				B2 = v2.DotProduct(v2);
				A21 = v2.DotProduct(v1);
				tnum2 = A21 * A11 - A22 * B1;
				tden = A22 * B2 - A21 * A12;
			}
			p1 = XYZ.Zero;
			p2 = XYZ.Zero;
			// tden equals |v1|²|v2|² − (v1·v2)², i.e. |v1 × v2|², which tends to zero for parallel
			// lines. The 0.0001 cut-off is absolute, so it depends on the vectors' lengths. On
			// failure both points stay XYZ.Zero.
			if (Math.Abs(A22) > 0d && Math.Abs(tden) > 0.0001d)
			{
				hasClosestPoints = true;
				t2 = tnum2 / tden;
				// t1 and t2 solve the two conditions that the connecting vector be perpendicular
				// to both v1 and v2.
				t1 = (A11 + A12 * t2) / A22;
				temp1 = new XYZ(t1 * v1.X, t1 * v1.Y, t1 * v1.Z);
				temp2 = new XYZ(t2 * v2.X, t2 * v2.Y, t2 * v2.Z);
				p1 = pt1 + temp1;
				p2 = pt2 + temp2;
			}
			return hasClosestPoints;
		}
	}

	class LineSegment
	{
		private XYZ start;
		private XYZ end;
		/// <summary>
		/// end − start, not normalized; direction is its unit vector, so the parameters below are
		/// distances from start along direction.
		/// </summary>
		private XYZ lengthDirection;
		private XYZ direction;

		public XYZ Start
		{
			get { return start; }
		}

		public XYZ End
		{
			get { return end; }
		}

		public XYZ LengthDirection
		{
			get { return lengthDirection; }
		}

		public XYZ Direction
		{
			get { return direction; }
		}

		public LineSegment(XYZ start, XYZ end)
		{
			this.start = start;
			this.end = end;
			lengthDirection = end - start;
			direction = lengthDirection.Normalize();
		}

		public LineSegment(XYZ start, XYZ direction, double length)
		{
			this.start = start;
			this.direction = direction.Normalize();
			lengthDirection = this.direction * length;
			this.end = start + lengthDirection;
		}

		public double Length()
		{
			return LengthDirection.GetLength();
		}

		public double ParamStart()
		{
			return 0d;
		}

		public double ParamEnd()
		{
			return Length();
		}

		public double ParamOf(XYZ p)
		{
			// Equals Direction·(p − Start), a distance along the line, which matches ParamEval's
			// steps along the unit Direction; e.g. start (0,0,0), end (10,0,0) and p (4,7,0) give
			// 4.
			return LengthDirection.DotProduct(p - Start) / Length();
		}

		public XYZ ParamEval(double t)
		{
			return new XYZ(Start.X + Direction.X * t, Start.Y + Direction.Y * t, Start.Z + Direction.Z * t);
		}

		public double LineDistanceTo(XYZ p)
		{
			XYZ x;
			ClosestLinePointTo(p, out x);
			return (p - x).GetLength();
		}

		public bool ClosestLinePointTo(XYZ p, out XYZ result)
		{
			XYZ v = Start - p;
			XYZ v2 = End - p;

			// Formula: E = A + ( (P-A) . AB / |AB|^2) * AB
			result = Start + ((p - Start).DotProduct(Direction) * Direction);

			// The projection lies between the ends when Start − p and End − p have opposite or
			// zero components along Direction. For (0,0,0)–(10,0,0) and p = (5,3,0) they are −5
			// and 5, product −25, so the result is true with point (5,0,0). For p = (12,0,0) they
			// are −12 and −2, product 24, so it is false.
			return Geom.IsSmallerOrEqual(v.DotProduct(Direction) * v2.DotProduct(Direction), 0);
		}

		public bool ClosestLineSegmentPointTo(XYZ p, out XYZ result)
		{
			XYZ v = Start - p;
			XYZ v2 = End - p;

			// Formula: E = A + ( (P-A) . AB / |AB|^2) * AB
			result = Start + ((p - Start).DotProduct(Direction) * Direction);

			bool onSegment = Geom.IsSmallerOrEqual(v.DotProduct(Direction) * v2.DotProduct(Direction), 0);
			if (!onSegment)
			{
				// Off the segment, the endpoint nearer to p is returned; a tie picks Start.
				result = (Geom.IsSmallerOrEqual(v.GetLength(), v2.GetLength()) ? Start : End);
			}
			return onSegment;
		}

		public bool IsOnSegment(XYZ p)
		{
			if (IsOnLine(p))
			{
				XYZ v = Start - p;
				XYZ v2 = End - p;

				return Geom.IsSmallerOrEqual(v.DotProduct(Direction) * v2.DotProduct(Direction), 0);
			}
			return false;
		}

		/// <summary>
		/// True when p lies within tol of the segment. linePoint is p projected onto the line,
		/// segmentPoint the nearest point of the segment and offset the vector from segmentPoint to p.
		/// </summary>
		public bool IsOnLineSegment(XYZ p, out XYZ linePoint, out XYZ segmentPoint, out XYZ offset, double tol)
		{
			// linePoint may lie outside the segment; only segmentPoint decides the result.
			ClosestLinePointTo(p, out linePoint);
			ClosestLineSegmentPointTo(p, out segmentPoint);
			offset = p - segmentPoint;
			return Geom.IsZero(offset.GetLength(), tol);
		}

		public bool IsOnLine(XYZ p)
		{
			double d = LineDistanceTo(p);
			return Geom.IsZero(d);
		}

		public bool IsSimilar(LineSegment a)
		{
			// Compares direction only: parallel segments at different positions count as similar,
			// and opposite directions do not.
			return direction.IsCodirectionalTo(a.direction);
		}
	}
	static class Extensions
	{
		public static bool IsParallel(this XYZ a, XYZ b, double tol)
		{
			if (a.IsUnitLength() && b.IsUnitLength())
			{
				// Abs makes opposite vectors count as parallel.
				return Geom.IsEqual(Math.Abs(a.DotProduct(b)), 1d, tol);
			}
			a = a.Normalize();
			b = b.Normalize();
			return Geom.IsEqual(Math.Abs(a.DotProduct(b)), 1d, tol);
		}
		public static bool IsParallel(this XYZ a, XYZ b)
		{
			return IsParallel(a, b, Constants.Eps);
		}

		public static bool IsCodirectionalTo(this XYZ a, XYZ b, double tol)
		{
			if (a.IsUnitLength() && b.IsUnitLength())
			{
				return a.IsAlmostEqualTo(b, tol);
			}
			return a.Normalize().IsAlmostEqualTo(b.Normalize(), tol);
		}
		public static bool IsCodirectionalTo(this XYZ a, XYZ b)
		{
			return IsCodirectionalTo(a, b, Constants.Eps);
		}

		public static List<Connector> GetList(this ConnectorManager connectorManager)
		{
			List<Connector> list = new List<Connector>();
			foreach (Connector c in connectorManager.Connectors) list.Add(c);
			return list;
		}

		public static void SetXAxis(this Transform transform, XYZ xAxis)
		{
			transform.BasisX = xAxis;
			// Y is rebuilt from the existing BasisZ and the new X, then Z from X and Y, leaving
			// the three axes mutually perpendicular; the Transform passed in is changed in place.
			transform.BasisY = transform.BasisZ.CrossProduct(transform.BasisX);
			transform.BasisZ = transform.BasisX.CrossProduct(transform.BasisY);
		}

		public static void SetXYAxis(this Transform transform, XYZ xAxis, XYZ yAxis)
		{
			transform.BasisX = xAxis;
			// yAxis only fixes the plane together with xAxis: Z = X × yAxis, and Y is recomputed
			// perpendicular to X within that plane.
			transform.BasisZ = transform.BasisX.CrossProduct(yAxis);
			transform.BasisY = transform.BasisZ.CrossProduct(transform.BasisX);
		}

		public static int MaxCoordIndex(this XYZ p)
		{
			double x = Math.Abs(p.X);
			double y = Math.Abs(p.Y);
			// Ties go to the lower index: (1,1,1) gives 0 and (0,2,2) gives 1.
			if (x < y)
			{
				if (y < Math.Abs(p.Z))
				{
					return 2;
				}
				return 1;
			}
			else
			{
				if (x < Math.Abs(p.Z))
				{
					return 2;
				}
				return 0;
			}
		}
	}
}
