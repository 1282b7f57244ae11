/*
 * Lists result codes of the zip component: xerSuccess is 0, xerProcessStarted is 1, and the other
 * codes start at 500.
 */
using System;
using System.CodeDom.Compiler;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.Expando;

namespace XceedZipLib
{
	[Guid("94BA0EF8-64FD-11D2-9C0D-0060082AE372")]
	public enum xcdError
	{
		xerSuccess,
		xerProcessStarted,
		/// <summary>
		/// Later members count up by one, so xerNotLicensed is 530 and the explicit 531 on
		/// xerInvalidSfxProperty keeps the run unbroken.
		/// </summary>
		xerEmptyZipFile = 500,
		xerSeekInZipFile,
		xerEndOfZipFile,
		xerOpenZipFile,
		xerCreateTempFile,
		xerReadZipFile,
		xerWriteTempZipFile,
		xerWriteZipFile,
		xerMoveTempFile,
		xerNothingToDo,
		xerCannotUpdateAndSpan,
		xerMemory,
		xerSplitSizeTooSmall,
		xerSfxBinaryNotFound,
		xerReadSfxBinary,
		xerCannotUpdateSpanned,
		xerBusy,
		xerInsertDiskAbort,
		xerUserAbort,
		xerNotAZipFile,
		xerUninitializedString,
		xerUninitializedArray,
		xerInvalidArrayDimensions,
		xerInvalidArrayType,
		xerCannotAccessArray,
		xerUnsupportedDataType,
		xerWarnings,
		xerFilesSkipped,
		xerDiskNotEmptyAbort,
		xerRemoveWithoutTemp,
		xerNotLicensed,
		xerInvalidSfxProperty = 531,
		xerInternalError = 999
	}
}
