/*
 * Classifies a reported value as an error, a warning or a skipping reason.
 */
using System;
using System.CodeDom.Compiler;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.Expando;

namespace XceedZipLib
{
	[Guid("39956E20-EB8D-11d2-A5CD-00105A9C91C6")]
	public enum xcdValueType
	{
		xvtError,
		xvtWarning,
		xvtSkippingReason
	}
}
