/*
 * Holds one connector's shape, size, position, orientation vectors, service name and source flag,
 * and serializes it in two forms. Write appends comma-prefixed fields to a text row that
 * ElementConnectorData.Write has started and will end. WriteXml adds one CONNECTOR element under a
 * parent handle given by the caller, through the bXML wrapper, with typed child elements. Both
 * serializers read the fields as they stand, so the caller fills them in first.
 */
#region Header

using System;
using System.IO;

#endregion // Header

namespace RVTFabExchange.Export
{
  internal class ConnectorData
  {
    public string Shape;

    public double Height;
    public double Width;

    public Autodesk.Revit.DB.XYZ Location;
    public Autodesk.Revit.DB.XYZ ProjectedOrigin;
    public Autodesk.Revit.DB.XYZ NormalVector;
    public Autodesk.Revit.DB.XYZ WidthVector;

    public Boolean Source;
    public string Service;

    public void Write(StreamWriter streamWriter)
    {
      // Every field starts with a comma and no newline is written, so the row start and line end
      // come from the caller. For example, shape "Round" with width and height 0.5 gives
      // ",Round,0.5x0.5".
      streamWriter.Write(",{0}", this.Shape);
      streamWriter.Write(",{0}x{1}", this.Width, this.Height);
      // Location, NormalVector and WidthVector are dereferenced without checks, so each must be
      // set; ProjectedOrigin, Source and Service are left out of this text form.
      streamWriter.Write(",({0},{1},{2})", this.Location.X, this.Location.Y, this.Location.Z);
      streamWriter.Write(",({0},{1},{2})", this.NormalVector.X, this.NormalVector.Y, this.NormalVector.Z);
      streamWriter.Write(",({0},{1},{2})", this.WidthVector.X, this.WidthVector.Y, this.WidthVector.Z);
    }

    /// <summary>
    /// The method is unsafe because SetRealArray takes a raw pointer to the doubles, which is
    /// obtained by pinning the managed buffer.
    /// </summary>
    public unsafe void WriteXml(bXMLManaged.bXMLWrapper bXMLWriter, IntPtr slx_root)
    {
      // One three-slot buffer is reused for every vector; each use fills all three slots before
      // pinning, so no earlier values carry over.
      double[] doubBuf = new double[3]; //just don't want a million small allocs

      // The children are added in a fixed order: service, source, profile, height, width, origin,
      // the optional projected origin, normal direction and width direction.
      IntPtr eleConnector = bXMLWriter.AddChildElement(slx_root, bXMLManaged.Tag.CONNECTOR);

      IntPtr eleServiceName = bXMLWriter.AddChildElement(eleConnector, bXMLManaged.Tag.STRING);
      bXMLWriter.SetText(eleServiceName, this.Service);

      IntPtr eleSourceStatus = bXMLWriter.AddChildElement(eleConnector, bXMLManaged.Tag.BOOL);
      bXMLWriter.SetTextAttribute(eleSourceStatus, bXMLManaged.Attribute.TYPE, "bool");
      bXMLWriter.SetBool(eleSourceStatus, this.Source);

      IntPtr eleProfile = bXMLWriter.AddChildElement(eleConnector, bXMLManaged.Tag.PROFILE);
      bXMLWriter.SetText(eleProfile, this.Shape);

      IntPtr eleHeight = bXMLWriter.AddChildElement(eleConnector, bXMLManaged.Tag.HEIGHT);
      bXMLWriter.SetTextAttribute(eleHeight, bXMLManaged.Attribute.TYPE, "real");
      bXMLWriter.SetReal(eleHeight, this.Height);

      IntPtr eleWidth = bXMLWriter.AddChildElement(eleConnector, bXMLManaged.Tag.WIDTH);
      bXMLWriter.SetTextAttribute(eleWidth, bXMLManaged.Attribute.TYPE, "real");
      bXMLWriter.SetReal(eleWidth, this.Width);

      IntPtr eleOrigin = bXMLWriter.AddChildElement(eleConnector, bXMLManaged.Tag.ORIGIN);
      bXMLWriter.SetTextAttribute(eleOrigin, bXMLManaged.Attribute.TYPE, "real[3]");
      doubBuf[0]=this.Location.X;
      doubBuf[1]=this.Location.Y;
      doubBuf[2]=this.Location.Z;
      // fixed pins the array so the garbage collector cannot move it while the writer reads
      // through the pointer; the pointer is valid only inside this block.
      fixed (double* tmp = doubBuf)
      {
        bXMLWriter.SetRealArray(eleOrigin, tmp, 3);
      }

      // ProjectedOrigin is the only vector allowed to be null; when it is null, its element is
      // simply left out.
      if (this.ProjectedOrigin!=null)
      {
        IntPtr eleProjOrigin = bXMLWriter.AddChildElement(eleConnector, bXMLManaged.Tag.PROJECTORIGIN);
        bXMLWriter.SetTextAttribute(eleProjOrigin, bXMLManaged.Attribute.TYPE, "real[3]");
        doubBuf[0]=this.ProjectedOrigin.X;
        doubBuf[1]=this.ProjectedOrigin.Y;
        doubBuf[2]=this.ProjectedOrigin.Z;
        fixed (double* tmp = doubBuf)
        {
          bXMLWriter.SetRealArray(eleProjOrigin, tmp, 3);
        }
      }

      IntPtr eleNormalVector = bXMLWriter.AddChildElement(eleConnector, bXMLManaged.Tag.NORMALDIR);
      bXMLWriter.SetTextAttribute(eleNormalVector, bXMLManaged.Attribute.TYPE, "real[3]");
      doubBuf[0] = this.NormalVector.X;
      doubBuf[1] = this.NormalVector.Y;
      doubBuf[2] = this.NormalVector.Z;
      fixed (double* tmp = doubBuf)
      {
        bXMLWriter.SetRealArray(eleNormalVector, tmp, 3);
      }

      IntPtr eleWidthVector = bXMLWriter.AddChildElement(eleConnector, bXMLManaged.Tag.WIDTHDIR);
      bXMLWriter.SetTextAttribute(eleWidthVector, bXMLManaged.Attribute.TYPE, "real[3]");
      doubBuf[0] = this.WidthVector.X;
      doubBuf[1] = this.WidthVector.Y;
      doubBuf[2] = this.WidthVector.Z;
      fixed (double* tmp = doubBuf)
      {
        bXMLWriter.SetRealArray(eleWidthVector, tmp, 3);
      }
    }
  }
}
