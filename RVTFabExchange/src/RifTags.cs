using System;
using bXMLManaged;

namespace RVTFabExchange
{
	/// <summary>
	/// The tag table of the RIF files: both readers and writers size their wrapper with
	/// XmlTags.NO_OF_TAGS and name every index here. Tag names are the XmlTags names in lower
	/// case without the SLX_ prefix.
	/// </summary>
	internal static class bXmlUtils
	{
		public static void InitTagArray(bXMLWrapper bXMLWriter)
		{
			bXMLWriter.AddTag((int)XmlTags.SLX_DOC, "doc");
			bXMLWriter.AddTag((int)XmlTags.SLX_OBJECTS, "objects");
			bXMLWriter.AddTag((int)XmlTags.SLX_OBJECT, "object");
			bXMLWriter.AddTag((int)XmlTags.SLX_GEOMETRY, "geometry");
			bXMLWriter.AddTag((int)XmlTags.SLX_SHELL, "shell");
			bXMLWriter.AddTag((int)XmlTags.SLX_MATRIX, "matrix");
			bXMLWriter.AddTag((int)XmlTags.SLX_VERTICES, "vertices");
			bXMLWriter.AddTag((int)XmlTags.SLX_INDICES, "indices");
			bXMLWriter.AddTag((int)XmlTags.SLX_XYZ, "xyz");
			bXMLWriter.AddTag((int)XmlTags.SLX_TRI, "tri");
			bXMLWriter.AddTag((int)XmlTags.SLX_TYPE, "type");
			bXMLWriter.AddTag((int)XmlTags.SLX_GUID, "guid");
			bXMLWriter.AddTag((int)XmlTags.SLX_CONNECTORS, "connectors");
			bXMLWriter.AddTag((int)XmlTags.SLX_CONNECTOR, "connector");
			bXMLWriter.AddTag((int)XmlTags.SLX_NORM, "norm");
			bXMLWriter.AddTag((int)XmlTags.SLX_RIGHT, "right");
			bXMLWriter.AddTag((int)XmlTags.SLX_ORIGIN, "origin");
			bXMLWriter.AddTag((int)XmlTags.SLX_HEIGHT, "height");
			bXMLWriter.AddTag((int)XmlTags.SLX_WIDTH, "width");
			bXMLWriter.AddTag((int)XmlTags.SLX_SHAPE, "shape");
			bXMLWriter.AddTag((int)XmlTags.SLX_SERVICE, "service");
			bXMLWriter.AddTag((int)XmlTags.SLX_NAME, "name");
			bXMLWriter.AddTag((int)XmlTags.SLX_EDGES, "edges");
			bXMLWriter.AddTag((int)XmlTags.SLX_EDGE, "edge");
			bXMLWriter.AddTag((int)XmlTags.SLX_VERTEX, "vertex");
			bXMLWriter.AddTag((int)XmlTags.SLX_SERVICES, "services");
			bXMLWriter.AddTag((int)XmlTags.SLX_INSULATION, "insulation");
			bXMLWriter.AddTag((int)XmlTags.SLX_GAUGE, "gauge");
			bXMLWriter.AddTag((int)XmlTags.SLX_SECTION, "section");
			bXMLWriter.AddTag((int)XmlTags.SLX_SOURCE, "source");
			bXMLWriter.AddTag((int)XmlTags.SLX_PROPERTIES, "properties");
			bXMLWriter.AddTag((int)XmlTags.SLX_PROPERTY, "property");
			bXMLWriter.AddTag((int)XmlTags.SLX_GROUP, "group");
			bXMLWriter.AddTag((int)XmlTags.SLX_PORIGIN, "porigin");
			bXMLWriter.AddTag((int)XmlTags.SLX_INDEX, "index");
			bXMLWriter.AddTag((int)XmlTags.SLX_CONNECTION, "connection");
		}
	}

	/// <summary>
	/// Element tags as the import reads them; each is the XmlTags index of the same meaning.
	/// </summary>
	internal enum XMLTokenIndex
	{
		Byte_XILoaderObjectList = (int)XmlTags.SLX_OBJECTS,
		Byte_XILoaderName = (int)XmlTags.SLX_NAME,
		Byte_XILoaderDataLink = (int)XmlTags.SLX_SERVICE,
		Byte_XILoaderMatrix = (int)XmlTags.SLX_MATRIX,
		Byte_LevelLink = (int)XmlTags.SLX_GROUP,
		Byte_XILoaderConnector = (int)XmlTags.SLX_CONNECTORS,
		ByteOrigin = (int)XmlTags.SLX_ORIGIN,
		Byte_XILoaderpOrigin = (int)XmlTags.SLX_PORIGIN,
		Byte_XILoaderOutDir = (int)XmlTags.SLX_NORM,
		Byte_XILoaderWidDir = (int)XmlTags.SLX_RIGHT,
		Byte_XILoaderWidth = (int)XmlTags.SLX_WIDTH,
		Byte_XILoaderHeight = (int)XmlTags.SLX_HEIGHT,
		Byte_XILoaderProfile = (int)XmlTags.SLX_SHAPE,
		Byte_XILoaderConnection = (int)XmlTags.SLX_CONNECTION,
		Byte_XILoaderLiningAssembly = (int)XmlTags.SLX_INSULATION,
		Byte_XILoaderNameEx = (int)XmlTags.SLX_TYPE,
		Byte_XILoaderParameter = (int)XmlTags.SLX_GAUGE,
		Byte_XILoaderDimension = (int)XmlTags.SLX_PROPERTIES,
		Byte_XILoaderPoint = (int)XmlTags.SLX_VERTICES
	}

	/// <summary>
	/// Attribute tags as the import reads them; they share the index space of the element tags.
	/// </summary>
	internal enum XMLAttributeIndex
	{
		Byte_XILoaderGuid = (int)XmlTags.SLX_GUID,
		Byte_XILoaderConnectorIndex = (int)XmlTags.SLX_INDEX,
		Byte_XILoaderDimensionIndex = (int)XmlTags.SLX_NAME,
		Byte_XILoaderProfileShape = (int)XmlTags.SLX_SHAPE
	}

	/// <summary>
	/// Geometry and property tags the export writes.
	/// </summary>
	internal enum enum_SLXType
	{
		rep = (int)XmlTags.SLX_GEOMETRY,
		solid = (int)XmlTags.SLX_SHELL,
		t = (int)XmlTags.SLX_MATRIX,
		mesh = (int)XmlTags.SLX_SECTION,
		matrix16 = (int)XmlTags.SLX_MATRIX,
		faces = (int)XmlTags.SLX_INDICES,
		face = (int)XmlTags.SLX_TRI,
		vertices = (int)XmlTags.SLX_VERTICES,
		vertex = (int)XmlTags.SLX_XYZ,
		edgelist = (int)XmlTags.SLX_EDGES,
		edge = (int)XmlTags.SLX_EDGE,
		edgepoint = (int)XmlTags.SLX_VERTEX,
		property = (int)XmlTags.SLX_PROPERTY,
		dimensions = (int)XmlTags.SLX_PROPERTIES
	}

	/// <summary>
	/// Attribute tags of the geometry and property elements.
	/// </summary>
	internal enum enum_SLXAttribute
	{
		type = (int)XmlTags.SLX_TYPE,
		name = (int)XmlTags.SLX_NAME,
		code = (int)XmlTags.SLX_SECTION
	}
}

namespace bXMLManaged
{
	using RVTFabExchange;

	/// <summary>
	/// Element tags the export writes for objects and connectors.
	/// </summary>
	internal static class Tag
	{
		public const int CONNECTORSET = (int)XmlTags.SLX_CONNECTORS;
		public const int CONNECTOR = (int)XmlTags.SLX_CONNECTOR;
		public const int STRING = (int)XmlTags.SLX_NAME;
		public const int BOOL = (int)XmlTags.SLX_SOURCE;
		public const int PROFILE = (int)XmlTags.SLX_SHAPE;
		public const int HEIGHT = (int)XmlTags.SLX_HEIGHT;
		public const int WIDTH = (int)XmlTags.SLX_WIDTH;
		public const int ORIGIN = (int)XmlTags.SLX_ORIGIN;
		public const int PROJECTORIGIN = (int)XmlTags.SLX_PORIGIN;
		public const int NORMALDIR = (int)XmlTags.SLX_NORM;
		public const int WIDTHDIR = (int)XmlTags.SLX_RIGHT;
		public const int FABRICATIONCABLE = (int)XmlTags.SLX_NAME;
		public const int FABRICATIONSERVICE = (int)XmlTags.SLX_SERVICE;
		public const int FABRICATIONINSULATION = (int)XmlTags.SLX_INSULATION;
		public const int INSULATIONTYPE = (int)XmlTags.SLX_TYPE;
		public const int INSULATIONTHICKNESS = (int)XmlTags.SLX_GAUGE;
		public const int FABRICATIONLEVEL = (int)XmlTags.SLX_GROUP;
		public const int TRANSFORM = (int)XmlTags.SLX_MATRIX;
		public const int LIST = (int)XmlTags.SLX_VERTICES;
		public const int GPOINT = (int)XmlTags.SLX_XYZ;
	}

	/// <summary>
	/// Attribute tags the export writes; they share the index space of the element tags.
	/// </summary>
	internal static class Attribute
	{
		public const int TYPE = (int)XmlTags.SLX_TYPE;
		public const int GUID = (int)XmlTags.SLX_GUID;
	}
}
