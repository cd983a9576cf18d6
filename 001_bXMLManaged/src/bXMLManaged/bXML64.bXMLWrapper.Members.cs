using System;
using System.Runtime.InteropServices;

namespace bXMLManaged
{
	public partial class bXMLWrapper
	{
		/// <summary>
		/// Gives the document-only wrapper a tag buffer for every byte-sized tag index.
		/// </summary>
		private unsafe void Initialise()
		{
			Tags = (int*)Module1.@new(256uL * 4);
		}

		/// <summary>
		/// Puts into Tags[index] the document's id for the name, which the document adds if new.
		/// </summary>
		public unsafe void AddTag(int index, string name)
		{
			string s = name;
			char* nameChars = (char*)(void*)Marshal.StringToHGlobalUni(s);
			Tags[index] = Module1.lv(bXMLDocUnman, nameChars);
			Marshal.FreeHGlobal(new IntPtr(nameChars));
		}

		public unsafe IntPtr AddRootElement(int tag)
		{
			return new IntPtr(Module1.lw(bXMLDocUnman, Tags[tag]));
		}

		public unsafe IntPtr AddChildElement(IntPtr ParentPtr, int tag)
		{
			return new IntPtr(Module1.ma((bXMLElement*)(void*)ParentPtr, Tags[tag]));
		}

		/// <summary>
		/// IntPtr.Zero when the document has no root.
		/// </summary>
		public unsafe IntPtr RootElement()
		{
			return new IntPtr(Module1.lx(bXMLDocUnman));
		}

		public unsafe IntPtr GetChildByIndex(IntPtr ElementPtr, int index)
		{
			return new IntPtr(Module1.mb((bXMLElement*)(void*)ElementPtr, index));
		}

		/// <summary>
		/// The first child with the tag, or IntPtr.Zero.
		/// </summary>
		public unsafe IntPtr GetChildByTag(IntPtr ElementPtr, int tag)
		{
			return new IntPtr(Module1.mc((bXMLElement*)(void*)ElementPtr, Tags[tag]));
		}

		public unsafe string GetTextData(IntPtr ElementPtr)
		{
			char* text = Module1.md((bXMLElement*)(void*)ElementPtr);
			return (text != null) ? new string(text) : null;
		}

		/// <summary>
		/// Null when the element has no text attribute with the tag.
		/// </summary>
		public unsafe string GetTextAttribute(IntPtr ElementPtr, int tag)
		{
			char* text = Module1.me((bXMLElement*)(void*)ElementPtr, Tags[tag]);
			return (text != null) ? new string(text) : null;
		}

		public unsafe double GetRealData(IntPtr ElementPtr)
		{
			return Module1.mf((bXMLElement*)(void*)ElementPtr);
		}

		public unsafe double GetRealData(IntPtr ElementPtr, int index)
		{
			return Module1.mg((bXMLElement*)(void*)ElementPtr, index);
		}

		/// <summary>
		/// NaN when the element has no real attribute with the tag.
		/// </summary>
		public unsafe double GetRealAttribute(IntPtr ElementPtr, int tag)
		{
			return Module1.mh((bXMLElement*)(void*)ElementPtr, Tags[tag]);
		}

		public unsafe void SetText(IntPtr ElementPtr, string Value)
		{
			char* valueChars = (char*)(void*)Marshal.StringToHGlobalUni(Value);
			Module1.mi((bXMLElement*)(void*)ElementPtr, valueChars);
			Marshal.FreeHGlobal(new IntPtr(valueChars));
		}

		public unsafe void SetTextAttribute(IntPtr ElementPtr, int tag, string Value)
		{
			char* valueChars = (char*)(void*)Marshal.StringToHGlobalUni(Value);
			Module1.mj((bXMLElement*)(void*)ElementPtr, Tags[tag], valueChars);
			Marshal.FreeHGlobal(new IntPtr(valueChars));
		}

		public unsafe void SetAttribute(IntPtr ElementPtr, string Name, string Value)
		{
			char* nameChars = (char*)(void*)Marshal.StringToHGlobalUni(Name);
			char* valueChars = (char*)(void*)Marshal.StringToHGlobalUni(Value);
			Module1.mk((bXMLElement*)(void*)ElementPtr, nameChars, valueChars);
			Marshal.FreeHGlobal(new IntPtr(valueChars));
			Marshal.FreeHGlobal(new IntPtr(nameChars));
		}

		public unsafe void SetBool(IntPtr ElementPtr, [MarshalAs(UnmanagedType.U1)] bool Value)
		{
			Module1.ml((bXMLElement*)(void*)ElementPtr, Value ? 1 : 0);
		}

		public unsafe void SetInt(IntPtr ElementPtr, int Value)
		{
			Module1.mm((bXMLElement*)(void*)ElementPtr, Value);
		}

		public unsafe void SetReal(IntPtr ElementPtr, double Value)
		{
			Module1.mn((bXMLElement*)(void*)ElementPtr, Value);
		}

		/// <summary>
		/// The values are copied, so the caller's buffer may go once this returns.
		/// </summary>
		public unsafe void SetRealArray(IntPtr ElementPtr, double* Values, int count)
		{
			Module1.mp((bXMLElement*)(void*)ElementPtr, Values, count);
		}

		/// <summary>
		/// The values are copied, so the caller's buffer may go once this returns.
		/// </summary>
		public unsafe void SetIntArray(IntPtr ElementPtr, int* Values, int count)
		{
			Module1.mq((bXMLElement*)(void*)ElementPtr, Values, count);
		}

		public unsafe void SetRealAttribute(IntPtr ElementPtr, int tag, double Value)
		{
			Module1.mr((bXMLElement*)(void*)ElementPtr, Tags[tag], Value);
		}
	}
}
