/*
 * Sets how an already existing file is treated; xseAsk is 0, so a default-initialized value means
 * ask.
 */
using System;
using System.CodeDom.Compiler;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.Expando;

namespace XceedZipLib
{
	[TypeIdentifier("db797681-40e0-11d2-9bd5-0060082ae372", "XceedZipLib.xcdSfxExistingFileBehavior")]
	[Guid("94BA0EFE-64FD-11D2-9C0D-0060082AE372")]
	public enum xcdSfxExistingFileBehavior
	{
		xseAsk,
		xseSkip,
		xseOverwrite
	}
}
