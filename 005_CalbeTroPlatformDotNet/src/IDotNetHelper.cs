/*
 * Declares a COM-visible interface exposing a single garbage-collection request.
 */
using System;
using System.Runtime.InteropServices;

namespace CalbeTro.Platform.DotNet
{
	[ComVisible(true), Guid("DC96BC72-4FB0-496a-B409-E27EC7C8B754")]
	public interface IDotNetHelper
	{
		void GCCollect();
	}
}
