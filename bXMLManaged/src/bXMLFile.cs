/*
 * A 184-byte sequential layout, matching the block size the wrapper requests before constructing a
 * file.
 */
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using Microsoft.VisualC;

[DebugInfoInPDB]
[NativeCppClass]
[MiscellaneousBits(64)]
[StructLayout(LayoutKind.Sequential, Size = 184)]
internal struct bXMLFile
{
	private long sf;
}
