/*
 * Names compression levels for the zip component; the values are not consecutive, so casting other
 * integers gives unnamed levels.
 */
using System;
using System.CodeDom.Compiler;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.Expando;

namespace XceedZipLib
{
	[TypeIdentifier("db797681-40e0-11d2-9bd5-0060082ae372", "XceedZipLib.xcdCompressionLevel")]
	[Guid("94BA0EF0-64FD-11D2-9C0D-0060082AE372")]
	public enum xcdCompressionLevel
	{
		xclNone,
		xclLow = 1,
		xclMedium = 6,
		xclHigh = 9
	}
}
