/*
 * Owns a native document, an optional native file bound to it, and a tag buffer, each allocated
 * with Module1.@new and held as a raw pointer. The file-name constructor builds the document and
 * the file, links them, and passes the file name on. The parameterless constructor builds only the
 * document. Element methods pass caller-supplied IntPtr values straight through to Module1.
 * Dispose(false) goes through OnFinalize back to Dispose(), so both disposal paths end in
 * ReleaseNative.
 */
using System;
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;

namespace bXMLManaged
{
	public partial class bXMLWrapper : IDisposable
	{
		private unsafe bXMLDoc* bXMLDocUnman;

		private unsafe bXMLFile* bXMLFileUnman;

		/// <summary>
		/// Holds one int per tag and is set only by the file-name constructor; otherwise it stays
		/// null, which ReleaseNative checks for.
		/// </summary>
		private unsafe int* Tags;

		private unsafe bXMLNav* bXMLNavUnman;

		public double conversionFactor;

		public unsafe bXMLWrapper(string fileName, int TagCount)
		{
			bXMLFile* fileMemory = null;
			bXMLDoc* docMemory = null;
			ulong count = (ulong)TagCount;
			// count * 4 would overflow once count exceeds 2^62 - 1, so larger counts request
			// ulong.MaxValue instead. A TagCount of 10 gives 40 bytes. A TagCount of -1 casts to
			// 18446744073709551615 and also takes the ulong.MaxValue branch.
			ulong byteCount = ((count <= 4611686018427387903uL) ? (count * 4) : ulong.MaxValue);
			Tags = (int*)Module1.@new(byteCount);
			// If the construct call throws, constructed stays false and the finally block deletes
			// the raw block. The file block below uses the same guard.
			docMemory = (bXMLDoc*)Module1.@new(72uL);
			bool constructed = false;
			try
			{
				if (docMemory != null)
				{
					bXMLDocUnman = Module1.bXMLDoc_Construct(docMemory, 0L, 0L);
					constructed = true;
				}
				else
				{
					bXMLDocUnman = null;
					constructed = true;
				}
			}
			finally
			{
				if (!constructed)
				{
					Module1.delete(docMemory);
				}
			}
			fileMemory = (bXMLFile*)Module1.@new(184uL);
			constructed = false;
			try
			{
				if (fileMemory != null)
				{
					bXMLFileUnman = Module1.bXMLFile_Construct(fileMemory);
					constructed = true;
				}
				else
				{
					bXMLFileUnman = null;
					constructed = true;
				}
			}
			finally
			{
				if (!constructed)
				{
					Module1.delete(fileMemory);
				}
			}
			// This binding is what ReleaseNative later compares, through bXMLFile_GetDocument, to
			// decide what to tear down.
			Module1.bXMLFile_SetDocument(bXMLFileUnman, bXMLDocUnman, 1);
			// The UTF-16 copy is freed as soon as bXMLFile_SetFilename returns, so the pointer is
			// valid only during that call.
			char* fileNameChars = (char*)(void*)Marshal.StringToHGlobalUni(fileName);
			Module1.bXMLFile_SetFilename(bXMLFileUnman, fileNameChars);
			Marshal.FreeHGlobal(new IntPtr(fileNameChars));
		}

		public unsafe bXMLWrapper()
		{
			bXMLDoc* docMemory = (bXMLDoc*)Module1.@new(72uL);
			bool constructed = false;
			bXMLDoc* doc;
			try
			{
				if (docMemory != null)
				{
					doc = Module1.bXMLDoc_Construct(docMemory, 0L, 0L);
					constructed = true;
				}
				else
				{
					doc = null;
					constructed = true;
				}
			}
			finally
			{
				if (!constructed)
				{
					Module1.delete(docMemory);
				}
			}
			bXMLDocUnman = doc;
			// No tag buffer is allocated here, and the file pointer stays null until
			// Create_bXMLFile sets it.
			bXMLFileUnman = null;
			Initialise();
		}

		private void OnFinalize()
		{
			Dispose();
		}

		private unsafe void ReleaseNative()
		{
			bXMLFile* file = bXMLFileUnman;
			if (file != null)
			{
				bXMLDoc* doc = bXMLDocUnman;
				// If the file still holds this document, only the file is destructed and deleted.
				// The document pointer is then cleared, so the block below skips it.
				if (Module1.bXMLFile_GetDocument(file) == doc)
				{
					if (bXMLFileUnman != null)
					{
						Module1.bXMLFile_Destruct(bXMLFileUnman);
						Module1.delete(bXMLFileUnman);
					}
					bXMLFileUnman = null;
					bXMLDocUnman = null;
				}
				else
				{
					// The file holds some other document, so the file is freed on its own and this
					// document is destructed below.
					if (bXMLFileUnman != null)
					{
						Module1.bXMLFile_Destruct(bXMLFileUnman);
						Module1.delete(bXMLFileUnman);
					}
					bXMLFileUnman = null;
				}
			}
			// Each pointer is nulled after its release, so a second call finds nothing left to
			// free.
			if (bXMLDocUnman != null)
			{
				Module1.bXMLDoc_Destruct(bXMLDocUnman);
				Module1.delete(bXMLDocUnman);
				bXMLDocUnman = null;
			}
			if (Tags != null)
			{
				Module1.delete(Tags);
				Tags = null;
			}
		}

		public unsafe int ChildCount(IntPtr ElementPtr)
		{
			// ElementPtr must address a native bXMLElement; it is cast without any check.
			return Module1.bXMLElement_ChildCount((bXMLElement*)(void*)ElementPtr);
		}

		public unsafe void Unlock(IntPtr ElementPtr, [MarshalAs(UnmanagedType.U1)] bool Keepchanges)
		{
			Module1.bXMLElement_Unlock((bXMLElement*)(void*)ElementPtr, Keepchanges ? 1 : 0);
		}

		public unsafe void Lock(IntPtr ElementPtr)
		{
			Module1.bXMLElement_Lock((bXMLElement*)(void*)ElementPtr);
		}

		[return: MarshalAs(UnmanagedType.U1)]
		public unsafe bool bXMLElement_Compress(IntPtr ElementPtr, [MarshalAs(UnmanagedType.U1)] bool keepkids)
		{
			return Module1.bXMLElement_Compress((bXMLElement*)(void*)ElementPtr, keepkids ? 1 : 0) != 0;
		}

		[return: MarshalAs(UnmanagedType.U1)]
		public unsafe bool bXMLElement_Compress(IntPtr ElementPtr)
		{
			// This makes the same call with keepkids passed as 0. Any nonzero native result is
			// reported as true.
			return Module1.bXMLElement_Compress((bXMLElement*)(void*)ElementPtr, 0) != 0;
		}

		/// <summary>
		/// Replaces the file pointer; an earlier file is freed, after it has handed back the
		/// document that the new file takes over.
		/// </summary>
		public unsafe void Create_bXMLFile()
		{
			bXMLFile* earlierFile = bXMLFileUnman;
			if (earlierFile != null)
			{
				Module1.bXMLFile_SetDocument(earlierFile, null, 0);
				Module1.bXMLFile_Destruct(earlierFile);
				Module1.delete(earlierFile);
			}
			bXMLFile* fileMemory = (bXMLFile*)Module1.@new(184uL);
			bool constructed = false;
			bXMLFile* file;
			try
			{
				if (fileMemory != null)
				{
					file = Module1.bXMLFile_Construct(fileMemory);
					constructed = true;
				}
				else
				{
					file = null;
					constructed = true;
				}
			}
			finally
			{
				if (!constructed)
				{
					Module1.delete(fileMemory);
				}
			}
			bXMLFileUnman = file;
			Module1.bXMLFile_SetDocument(file, bXMLDocUnman, 1);
		}

		public unsafe void bXMLFile_AddKeyElement(string Name)
		{
			char* nameChars = (char*)(void*)Marshal.StringToHGlobalUni(Name);
			Module1.bXMLFile_AddKeyElement(bXMLFileUnman, nameChars);
			Marshal.FreeHGlobal(new IntPtr(nameChars));
		}

		public unsafe void bXMLFile_SetFilename(string Name)
		{
			char* nameChars = (char*)(void*)Marshal.StringToHGlobalUni(Name);
			Module1.bXMLFile_SetFilename(bXMLFileUnman, nameChars);
			Marshal.FreeHGlobal(new IntPtr(nameChars));
		}

		public unsafe void bXMLFile_WriteXML()
		{
			// Only the file pointer is supplied; the other four arguments are zero or null.
			Module1.bXMLFile_WriteXML(bXMLFileUnman, 0, null, 0, null);
		}

		public unsafe void bXMLFile_WriteBinary()
		{
			Module1.bXMLFile_WriteBinary(bXMLFileUnman);
		}

		public unsafe void bXMLFile_ReadBinary()
		{
			Module1.bXMLFile_ReadBinary(bXMLFileUnman);
		}

		public unsafe void bXMLFile_SetDocument()
		{
			Module1.bXMLFile_SetDocument(bXMLFileUnman, bXMLDocUnman, 1);
		}

		public unsafe int bXMLDoc_GetSize()
		{
			// The native size is narrowed to int by an unchecked cast.
			return (int)Module1.bXMLDoc_GetSize(bXMLDocUnman);
		}

		[HandleProcessCorruptedStateExceptions]
		protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
		{
			if (disposing)
			{
				ReleaseNative();
				return;
			}
			OnFinalize();
		}

		public void Dispose()
		{
			Dispose(true);
			GC.SuppressFinalize(this);
		}
	}
}
