/*
 * Exposes two members of the shell's folder object through COM: its title, which is also the
 * default member, and ParseName, which returns a FolderItem for a given name.
 */
using System;
using System.CodeDom.Compiler;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices.Expando;

namespace Shell32
{
	[ComImport]
	[TypeIdentifier]
	[Guid("BBCBDE60-C3FF-11CE-8350-444553540000")]
	[DefaultMember("Title")]
	public interface Folder
	{
		[DispId(0)]
		string Title
		{
			[MethodImpl(MethodImplOptions.InternalCall)]
			[return: MarshalAs(UnmanagedType.BStr)]
			[DispId(0)]
			get;
		}

		[MethodImpl(MethodImplOptions.InternalCall)]
		[return: MarshalAs(UnmanagedType.Interface)]
		[DispId(1610743813)]
		FolderItem ParseName([In][MarshalAs(UnmanagedType.BStr)] string bName);
	}
}
