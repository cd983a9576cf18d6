/*
 * A 56-byte sequential layout; the wrapper casts caller-supplied IntPtr values to pointers of this
 * type.
 */
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using Microsoft.VisualC;

[DebugInfoInPDB]
[NativeCppClass]
[MiscellaneousBits(64)]
[StructLayout(LayoutKind.Sequential, Size = 56)]
internal struct bXMLElement
{
	private long sd;
}
