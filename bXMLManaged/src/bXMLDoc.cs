/*
 * A 72-byte sequential layout that the wrapper allocates and reaches only through pointers.
 */
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using Microsoft.VisualC;

[DebugInfoInPDB]
[NativeCppClass]
[MiscellaneousBits(64)]
[StructLayout(LayoutKind.Sequential, Size = 72)]
internal struct bXMLDoc
{
	private long sp;
}
