/*
 * A 96-byte sequential layout for a navigator, with static helpers that forward a copy between two
 * pointers, or a destruction, to Module1 without freeing any memory.
 */
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using Microsoft.VisualC;

[NativeCppClass]
[MiscellaneousBits(64)]
[DebugInfoInPDB]
[StructLayout(LayoutKind.Sequential, Size = 96)]
public struct bXMLNav
{
	private long rz;

	[SpecialName]
	public unsafe static void CopyNative(bXMLNav* source, bXMLNav* destination)
	{
		Module1.bXMLNav_Copy(source, destination);
	}

	[SpecialName]
	public unsafe static void FreeNative(bXMLNav* source)
	{
		Module1.bXMLNav_Destruct(source);
	}
}
