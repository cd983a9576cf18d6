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
			char* nameChars = (char*)(void*)Marshal.StringToHGlobalUni(name);
			Tags[index] = Module1.bXMLDoc_AddTag(bXMLDocUnman, nameChars);
			Marshal.FreeHGlobal(new IntPtr(nameChars));
		}

		public unsafe IntPtr AddRootElement(int tag)
		{
			return new IntPtr(Module1.bXMLDoc_AddRootElement(bXMLDocUnman, Tags[tag]));
		}

		public unsafe IntPtr AddChildElement(IntPtr ParentPtr, int tag)
		{
			return new IntPtr(Module1.bXMLElement_AddChildElement((bXMLElement*)(void*)ParentPtr, Tags[tag]));
		}

		/// <summary>
		/// IntPtr.Zero when the document has no root.
		/// </summary>
		public unsafe IntPtr RootElement()
		{
			return new IntPtr(Module1.bXMLDoc_RootElement(bXMLDocUnman));
		}

		public unsafe IntPtr GetChildByIndex(IntPtr ElementPtr, int index)
		{
			return new IntPtr(Module1.bXMLElement_GetChildByIndex((bXMLElement*)(void*)ElementPtr, index));
		}

		/// <summary>
		/// The first child with the tag, or IntPtr.Zero.
		/// </summary>
		public unsafe IntPtr GetChildByTag(IntPtr ElementPtr, int tag)
		{
			return new IntPtr(Module1.bXMLElement_GetChildByTag((bXMLElement*)(void*)ElementPtr, Tags[tag]));
		}

		public unsafe string GetTextData(IntPtr ElementPtr)
		{
			char* text = Module1.bXMLElement_GetTextData((bXMLElement*)(void*)ElementPtr);
			return (text != null) ? new string(text) : null;
		}

		/// <summary>
		/// Null when the element has no text attribute with the tag.
		/// </summary>
		public unsafe string GetTextAttribute(IntPtr ElementPtr, int tag)
		{
			char* text = Module1.bXMLElement_GetTextAttribute((bXMLElement*)(void*)ElementPtr, Tags[tag]);
			return (text != null) ? new string(text) : null;
		}

		public unsafe double GetRealData(IntPtr ElementPtr)
		{
			return Module1.bXMLElement_GetRealData((bXMLElement*)(void*)ElementPtr);
		}

		public unsafe double GetRealData(IntPtr ElementPtr, int index)
		{
			return Module1.bXMLElement_GetRealData((bXMLElement*)(void*)ElementPtr, index);
		}

		/// <summary>
		/// NaN when the element has no real attribute with the tag.
		/// </summary>
		public unsafe double GetRealAttribute(IntPtr ElementPtr, int tag)
		{
			return Module1.bXMLElement_GetRealAttribute((bXMLElement*)(void*)ElementPtr, Tags[tag]);
		}

		public unsafe void SetText(IntPtr ElementPtr, string Value)
		{
			char* valueChars = (char*)(void*)Marshal.StringToHGlobalUni(Value);
			Module1.bXMLElement_SetText((bXMLElement*)(void*)ElementPtr, valueChars);
			Marshal.FreeHGlobal(new IntPtr(valueChars));
		}

		public unsafe void SetTextAttribute(IntPtr ElementPtr, int tag, string Value)
		{
			char* valueChars = (char*)(void*)Marshal.StringToHGlobalUni(Value);
			Module1.bXMLElement_SetTextAttribute((bXMLElement*)(void*)ElementPtr, Tags[tag], valueChars);
			Marshal.FreeHGlobal(new IntPtr(valueChars));
		}

		public unsafe void SetAttribute(IntPtr ElementPtr, string Name, string Value)
		{
			char* nameChars = (char*)(void*)Marshal.StringToHGlobalUni(Name);
			char* valueChars = (char*)(void*)Marshal.StringToHGlobalUni(Value);
			Module1.bXMLElement_SetAttribute((bXMLElement*)(void*)ElementPtr, nameChars, valueChars);
			Marshal.FreeHGlobal(new IntPtr(valueChars));
			Marshal.FreeHGlobal(new IntPtr(nameChars));
		}

		public unsafe void SetBool(IntPtr ElementPtr, [MarshalAs(UnmanagedType.U1)] bool Value)
		{
			Module1.bXMLElement_SetBool((bXMLElement*)(void*)ElementPtr, Value ? 1 : 0);
		}

		public unsafe void SetInt(IntPtr ElementPtr, int Value)
		{
			Module1.bXMLElement_SetInt((bXMLElement*)(void*)ElementPtr, Value);
		}

		public unsafe void SetReal(IntPtr ElementPtr, double Value)
		{
			Module1.bXMLElement_SetReal((bXMLElement*)(void*)ElementPtr, Value);
		}

		/// <summary>
		/// The values are copied, so the caller's buffer may go once this returns.
		/// </summary>
		public unsafe void SetRealArray(IntPtr ElementPtr, double* Values, int count)
		{
			Module1.bXMLElement_SetRealArray((bXMLElement*)(void*)ElementPtr, Values, count);
		}

		/// <summary>
		/// The values are copied, so the caller's buffer may go once this returns.
		/// </summary>
		public unsafe void SetIntArray(IntPtr ElementPtr, int* Values, int count)
		{
			Module1.bXMLElement_SetIntArray((bXMLElement*)(void*)ElementPtr, Values, count);
		}

		public unsafe void SetRealAttribute(IntPtr ElementPtr, int tag, double Value)
		{
			Module1.bXMLElement_SetRealAttribute((bXMLElement*)(void*)ElementPtr, Tags[tag], Value);
		}
	}
}
