// Stand-in for the native bXML library: the entry points bXMLWrapper calls. Documents, files and
// elements are managed objects (stubs/bXML/Document.cs) found through the unmanaged pointers the
// wrapper holds. Each entry point is named for the native type it acts on (bXMLDoc_, bXMLElement_,
// bXMLFile_, bXMLNav_) and the wrapper method that calls it.
using System;
using System.IO;
using System.Runtime.InteropServices;
using bXMLNative;

internal static unsafe class Module1
{
	// ---- memory
	public static void* @new(ulong size)
	{
		IntPtr p = Marshal.AllocHGlobal(new IntPtr((long)size));
		byte* b = (byte*)p;
		for (ulong i = 0; i < size; i++)
		{
			b[i] = 0;
		}
		return (void*)p;
	}

	public static void delete(void* p)
	{
		if (p != null)
		{
			Marshal.FreeHGlobal(new IntPtr(p));
		}
	}

	// ---- document
	/// <summary>Constructs a document in the given memory.</summary>
	public static bXMLDoc* bXMLDoc_Construct(bXMLDoc* memory, long a, long b)
	{
		Handles.Add(new IntPtr(memory), new Document());
		return memory;
	}

	/// <summary>Destructs a document: frees its tree; the memory itself goes with delete.</summary>
	public static void bXMLDoc_Destruct(bXMLDoc* doc)
	{
		Document d = Doc(doc);
		if (d != null)
		{
			d.Free();
			Handles.Remove(new IntPtr(doc));
		}
	}

	/// <summary>Size in bytes of the document in its binary form.</summary>
	public static ulong bXMLDoc_GetSize(bXMLDoc* doc)
	{
		MemoryStream stream = new MemoryStream();
		Doc(doc).WriteBinary(stream);
		return (ulong)stream.Length;
	}

	/// <summary>Id of a tag name in the document's table, added if new.</summary>
	public static int bXMLDoc_AddTag(bXMLDoc* doc, char* name)
	{
		return Doc(doc).TagId(new string(name));
	}

	/// <summary>Creates the root element, replacing an earlier one.</summary>
	public static bXMLElement* bXMLDoc_AddRootElement(bXMLDoc* doc, int tag)
	{
		Document d = Doc(doc);
		Element root = new Element(d, tag);
		d.SetRoot(root);
		return (bXMLElement*)root.Handle;
	}

	public static bXMLElement* bXMLDoc_RootElement(bXMLDoc* doc)
	{
		Document d = Doc(doc);
		return d == null || d.Root == null ? null : (bXMLElement*)d.Root.Handle;
	}

	// ---- element
	public static int bXMLElement_ChildCount(bXMLElement* e)
	{
		Element el = El(e);
		return el == null ? 0 : el.Children.Count;
	}

	/// <summary>Unlock: the tree is always held expanded, so there is nothing to release.</summary>
	public static void bXMLElement_Unlock(bXMLElement* e, int keepChanges)
	{
	}

	/// <summary>Lock: the tree is always held expanded, so there is nothing to expand.</summary>
	public static void bXMLElement_Lock(bXMLElement* e)
	{
	}

	/// <summary>Compress: the binary form is written whole, so this only reports success.</summary>
	public static int bXMLElement_Compress(bXMLElement* e, int keepKids)
	{
		return 1;
	}

	public static bXMLElement* bXMLElement_AddChildElement(bXMLElement* parent, int tag)
	{
		Element p = El(parent);
		Element child = new Element(p.Doc, tag);
		p.Children.Add(child);
		return (bXMLElement*)child.Handle;
	}

	public static bXMLElement* bXMLElement_GetChildByIndex(bXMLElement* parent, int index)
	{
		Element p = El(parent);
		return p == null || index < 0 || index >= p.Children.Count ? null : (bXMLElement*)p.Children[index].Handle;
	}

	public static bXMLElement* bXMLElement_GetChildByTag(bXMLElement* parent, int tag)
	{
		Element p = El(parent);
		if (p != null)
		{
			foreach (Element child in p.Children)
			{
				if (child.Tag == tag)
				{
					return (bXMLElement*)child.Handle;
				}
			}
		}
		return null;
	}

	/// <summary>Text data, or null; the string stays valid while the element lives.</summary>
	public static char* bXMLElement_GetTextData(bXMLElement* e)
	{
		Element el = El(e);
		return el == null ? null : (char*)el.Hand(el.Data as string);
	}

	public static char* bXMLElement_GetTextAttribute(bXMLElement* e, int tag)
	{
		Element el = El(e);
		object value;
		return el != null && el.Attributes.TryGetValue(tag, out value) ? (char*)el.Hand(value as string) : null;
	}

	/// <summary>Real data (an int counts too); 0 when there is none.</summary>
	public static double bXMLElement_GetRealData(bXMLElement* e)
	{
		Element el = El(e);
		if (el != null && el.Data is double)
		{
			return (double)el.Data;
		}
		return el != null && el.Data is int ? (int)el.Data : 0.0;
	}

	/// <summary>Entry of a real (or int) array; 0 outside it.</summary>
	public static double bXMLElement_GetRealData(bXMLElement* e, int index)
	{
		Element el = El(e);
		double[] reals = el == null ? null : el.Data as double[];
		if (reals != null)
		{
			return index >= 0 && index < reals.Length ? reals[index] : 0.0;
		}
		int[] ints = el == null ? null : el.Data as int[];
		return ints != null && index >= 0 && index < ints.Length ? ints[index] : 0.0;
	}

	/// <summary>Real attribute, NaN when absent.</summary>
	public static double bXMLElement_GetRealAttribute(bXMLElement* e, int tag)
	{
		Element el = El(e);
		object value;
		return el != null && el.Attributes.TryGetValue(tag, out value) && value is double ? (double)value : double.NaN;
	}

	public static void bXMLElement_SetText(bXMLElement* e, char* text)
	{
		El(e).Data = text == null ? null : new string(text);
	}

	public static void bXMLElement_SetTextAttribute(bXMLElement* e, int tag, char* text)
	{
		El(e).Attributes[tag] = text == null ? null : new string(text);
	}

	/// <summary>Text attribute by a literal name, which joins the document's tag table.</summary>
	public static void bXMLElement_SetAttribute(bXMLElement* e, char* name, char* text)
	{
		Element el = El(e);
		el.Attributes[el.Doc.TagId(new string(name))] = text == null ? null : new string(text);
	}

	public static void bXMLElement_SetBool(bXMLElement* e, int value)
	{
		El(e).Data = value != 0;
	}

	public static void bXMLElement_SetInt(bXMLElement* e, int value)
	{
		El(e).Data = value;
	}

	public static void bXMLElement_SetReal(bXMLElement* e, double value)
	{
		El(e).Data = value;
	}

	public static void bXMLElement_SetRealArray(bXMLElement* e, double* values, int count)
	{
		double[] copy = new double[count];
		for (int i = 0; i < count; i++)
		{
			copy[i] = values[i];
		}
		El(e).Data = copy;
	}

	public static void bXMLElement_SetIntArray(bXMLElement* e, int* values, int count)
	{
		int[] copy = new int[count];
		for (int i = 0; i < count; i++)
		{
			copy[i] = values[i];
		}
		El(e).Data = copy;
	}

	public static void bXMLElement_SetRealAttribute(bXMLElement* e, int tag, double value)
	{
		El(e).Attributes[tag] = value;
	}

	// ---- file
	/// <summary>Constructs a file in the given memory.</summary>
	public static bXMLFile* bXMLFile_Construct(bXMLFile* memory)
	{
		Handles.Add(new IntPtr(memory), new FileState());
		return memory;
	}

	/// <summary>Destructs a file; a document it owns is destructed and freed with it.</summary>
	public static void bXMLFile_Destruct(bXMLFile* file)
	{
		FileState f = File(file);
		if (f == null)
		{
			return;
		}
		if (f.OwnsDoc && f.Doc != IntPtr.Zero)
		{
			bXMLDoc_Destruct((bXMLDoc*)f.Doc);
			delete((void*)f.Doc);
		}
		Handles.Remove(new IntPtr(file));
	}

	public static void bXMLFile_AddKeyElement(bXMLFile* file, char* name)
	{
		Doc((bXMLDoc*)File(file).Doc).Keys.Add(new string(name));
	}

	/// <summary>Sets the file name; the name is copied.</summary>
	public static void bXMLFile_SetFilename(bXMLFile* file, char* name)
	{
		File(file).Name = new string(name);
	}

	/// <summary>Writes the document as XML to the file name with ".xml" appended.</summary>
	public static int bXMLFile_WriteXML(bXMLFile* file, int a, char* b, int c, char* d)
	{
		FileState f = File(file);
		Doc((bXMLDoc*)f.Doc).WriteXml(f.Name + ".xml");
		return 1;
	}

	public static int bXMLFile_WriteBinary(bXMLFile* file)
	{
		FileState f = File(file);
		using (FileStream stream = new FileStream(f.Name, FileMode.Create, FileAccess.Write))
		{
			Doc((bXMLDoc*)f.Doc).WriteBinary(stream);
		}
		return 1;
	}

	/// <summary>Reads the file into the document; a missing or empty file leaves no root.</summary>
	public static int bXMLFile_ReadBinary(bXMLFile* file)
	{
		FileState f = File(file);
		Document d = Doc((bXMLDoc*)f.Doc);
		if (!System.IO.File.Exists(f.Name))
		{
			d.SetRoot(null);
			return 0;
		}
		using (FileStream stream = new FileStream(f.Name, FileMode.Open, FileAccess.Read))
		{
			d.ReadBinary(stream);
		}
		return 1;
	}

	/// <summary>Attaches a document to the file; with own != 0 the file frees it.</summary>
	public static void bXMLFile_SetDocument(bXMLFile* file, bXMLDoc* doc, int own)
	{
		FileState f = File(file);
		f.Doc = new IntPtr(doc);
		f.OwnsDoc = own != 0;
	}

	public static bXMLDoc* bXMLFile_GetDocument(bXMLFile* file)
	{
		return (bXMLDoc*)File(file).Doc;
	}

	// ---- navigator
	/// <summary>Copy-constructs a navigator.</summary>
	public static void bXMLNav_Copy(bXMLNav* source, bXMLNav* destination)
	{
		Buffer.MemoryCopy(source, destination, sizeof(bXMLNav), sizeof(bXMLNav));
	}

	/// <summary>Destructs a navigator; it holds nothing beyond its own block.</summary>
	public static void bXMLNav_Destruct(bXMLNav* nav)
	{
		byte* b = (byte*)nav;
		for (int i = 0; i < sizeof(bXMLNav); i++)
		{
			b[i] = 0;
		}
	}

	private static Document Doc(bXMLDoc* doc)
	{
		return Handles.Get<Document>(new IntPtr(doc));
	}

	private static Element El(bXMLElement* e)
	{
		return Handles.Get<Element>(new IntPtr(e));
	}

	private static FileState File(bXMLFile* file)
	{
		return Handles.Get<FileState>(new IntPtr(file));
	}
}
