// Stand-in for the native bXML library: the managed document model behind Module1.
// A document is a tree of elements and holds the table of tag names; an element has a tag id,
// attributes keyed by tag id, ordered children and one piece of data (text, real, int, bool,
// real array or int array). Each document and element sits behind a block of unmanaged memory
// so the wrapper can hold native-looking pointers to it.
// Binary file layout (little endian, BinaryWriter): "bXMS", int version 1, int key count and
// the key names, int name count and the tag names, bool has-root, then the tree depth first:
// int tag, int attribute count, (int key, byte kind 0 none/1 text/2 real, value)*, byte data
// kind 0 none/1 text/2 real/3 int/4 bool/5 real array/6 int array, the data (arrays with an
// int count first), int child count, children. Tag ids map to names, so a reader whose table
// orders the names differently still finds them by name.
// The XML form is written to the file name with ".xml" appended.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Xml;

namespace bXMLNative
{
	internal sealed class Element
	{
		public readonly Document Doc;
		public readonly IntPtr Handle;
		public int Tag;
		public readonly Dictionary<int, object> Attributes = new Dictionary<int, object>();
		public readonly List<Element> Children = new List<Element>();
		public object Data;
		// Unmanaged copies of strings handed out to the wrapper; they live as long as the element.
		public readonly List<IntPtr> Strings = new List<IntPtr>();

		public Element(Document doc, int tag)
		{
			Doc = doc;
			Tag = tag;
			Handle = Marshal.AllocHGlobal(56);
			Handles.Add(Handle, this);
		}

		public IntPtr Hand(string text)
		{
			if (text == null)
			{
				return IntPtr.Zero;
			}
			IntPtr p = Marshal.StringToHGlobalUni(text);
			Strings.Add(p);
			return p;
		}

		public void Free()
		{
			foreach (Element child in Children)
			{
				child.Free();
			}
			foreach (IntPtr p in Strings)
			{
				Marshal.FreeHGlobal(p);
			}
			Strings.Clear();
			Handles.Remove(Handle);
			Marshal.FreeHGlobal(Handle);
		}
	}

	internal sealed class Document
	{
		public readonly List<string> Names = new List<string>();
		public readonly List<string> Keys = new List<string>();
		public Element Root;

		public int TagId(string name)
		{
			int id = Names.IndexOf(name);
			if (id < 0)
			{
				Names.Add(name);
				id = Names.Count - 1;
			}
			return id;
		}

		public void SetRoot(Element root)
		{
			if (Root != null)
			{
				Root.Free();
			}
			Root = root;
		}

		public void WriteBinary(Stream stream)
		{
			BinaryWriter w = new BinaryWriter(stream);
			w.Write(new[] { 'b', 'X', 'M', 'S' });
			w.Write(1);
			w.Write(Keys.Count);
			foreach (string key in Keys)
			{
				w.Write(key);
			}
			w.Write(Names.Count);
			foreach (string name in Names)
			{
				w.Write(name);
			}
			w.Write(Root != null);
			if (Root != null)
			{
				Write(w, Root);
			}
			w.Flush();
		}

		private static void Write(BinaryWriter w, Element e)
		{
			w.Write(e.Tag);
			w.Write(e.Attributes.Count);
			foreach (KeyValuePair<int, object> a in e.Attributes)
			{
				w.Write(a.Key);
				if (a.Value is string)
				{
					w.Write((byte)1);
					w.Write((string)a.Value);
				}
				else if (a.Value is double)
				{
					w.Write((byte)2);
					w.Write((double)a.Value);
				}
				else
				{
					w.Write((byte)0);
				}
			}
			object d = e.Data;
			if (d is string)
			{
				w.Write((byte)1);
				w.Write((string)d);
			}
			else if (d is double)
			{
				w.Write((byte)2);
				w.Write((double)d);
			}
			else if (d is int)
			{
				w.Write((byte)3);
				w.Write((int)d);
			}
			else if (d is bool)
			{
				w.Write((byte)4);
				w.Write((bool)d);
			}
			else if (d is double[])
			{
				w.Write((byte)5);
				w.Write(((double[])d).Length);
				foreach (double v in (double[])d)
				{
					w.Write(v);
				}
			}
			else if (d is int[])
			{
				w.Write((byte)6);
				w.Write(((int[])d).Length);
				foreach (int v in (int[])d)
				{
					w.Write(v);
				}
			}
			else
			{
				w.Write((byte)0);
			}
			w.Write(e.Children.Count);
			foreach (Element child in e.Children)
			{
				Write(w, child);
			}
		}

		/// <summary>
		/// Replaces the tree with the one in the stream. File tag ids are mapped by name onto this
		/// document's table, so ids already handed out stay valid. An empty stream gives no root.
		/// </summary>
		public void ReadBinary(Stream stream)
		{
			SetRoot(null);
			Keys.Clear();
			if (stream.Length == 0)
			{
				return;
			}
			BinaryReader r = new BinaryReader(stream);
			if (new string(r.ReadChars(4)) != "bXMS" || r.ReadInt32() != 1)
			{
				throw new InvalidDataException("Not a bXML binary file.");
			}
			int keyCount = r.ReadInt32();
			for (int i = 0; i < keyCount; i++)
			{
				Keys.Add(r.ReadString());
			}
			int[] ids = new int[r.ReadInt32()];
			for (int i = 0; i < ids.Length; i++)
			{
				ids[i] = TagId(r.ReadString());
			}
			if (r.ReadBoolean())
			{
				Root = Read(r, ids);
			}
		}

		private Element Read(BinaryReader r, int[] ids)
		{
			Element e = new Element(this, ids[r.ReadInt32()]);
			int attributeCount = r.ReadInt32();
			for (int i = 0; i < attributeCount; i++)
			{
				int key = ids[r.ReadInt32()];
				byte kind = r.ReadByte();
				e.Attributes[key] = kind == 1 ? (object)r.ReadString() : kind == 2 ? (object)r.ReadDouble() : null;
			}
			switch (r.ReadByte())
			{
				case 1:
					e.Data = r.ReadString();
					break;
				case 2:
					e.Data = r.ReadDouble();
					break;
				case 3:
					e.Data = r.ReadInt32();
					break;
				case 4:
					e.Data = r.ReadBoolean();
					break;
				case 5:
					double[] reals = new double[r.ReadInt32()];
					for (int i = 0; i < reals.Length; i++)
					{
						reals[i] = r.ReadDouble();
					}
					e.Data = reals;
					break;
				case 6:
					int[] ints = new int[r.ReadInt32()];
					for (int i = 0; i < ints.Length; i++)
					{
						ints[i] = r.ReadInt32();
					}
					e.Data = ints;
					break;
			}
			int childCount = r.ReadInt32();
			for (int i = 0; i < childCount; i++)
			{
				e.Children.Add(Read(r, ids));
			}
			return e;
		}

		public void WriteXml(string path)
		{
			XmlWriterSettings settings = new XmlWriterSettings();
			settings.Indent = true;
			using (XmlWriter w = XmlWriter.Create(path, settings))
			{
				w.WriteStartDocument();
				if (Root != null)
				{
					WriteXml(w, Root);
				}
				w.WriteEndDocument();
			}
		}

		private void WriteXml(XmlWriter w, Element e)
		{
			w.WriteStartElement(XmlConvert.EncodeLocalName(Names[e.Tag]));
			foreach (KeyValuePair<int, object> a in e.Attributes)
			{
				if (a.Value != null)
				{
					w.WriteAttributeString(XmlConvert.EncodeLocalName(Names[a.Key]), Text(a.Value));
				}
			}
			if (e.Data != null)
			{
				w.WriteString(Text(e.Data));
			}
			foreach (Element child in e.Children)
			{
				WriteXml(w, child);
			}
			w.WriteEndElement();
		}

		private static string Text(object value)
		{
			if (value is double[])
			{
				return string.Join(" ", Array.ConvertAll((double[])value, v => v.ToString("R", CultureInfo.InvariantCulture)));
			}
			if (value is int[])
			{
				return string.Join(" ", (int[])value);
			}
			if (value is double)
			{
				return ((double)value).ToString("R", CultureInfo.InvariantCulture);
			}
			return Convert.ToString(value, CultureInfo.InvariantCulture);
		}

		public void Free()
		{
			SetRoot(null);
		}
	}

	internal sealed class FileState
	{
		public IntPtr Doc;
		public bool OwnsDoc;
		public string Name;
	}

	/// <summary>
	/// Maps the native pointers handed to the wrapper onto the managed objects behind them.
	/// </summary>
	internal static class Handles
	{
		private static readonly Dictionary<IntPtr, object> objects = new Dictionary<IntPtr, object>();

		public static void Add(IntPtr p, object o)
		{
			lock (objects)
			{
				objects[p] = o;
			}
		}

		public static void Remove(IntPtr p)
		{
			lock (objects)
			{
				objects.Remove(p);
			}
		}

		public static T Get<T>(IntPtr p) where T : class
		{
			object o;
			lock (objects)
			{
				objects.TryGetValue(p, out o);
			}
			return o as T;
		}
	}
}
