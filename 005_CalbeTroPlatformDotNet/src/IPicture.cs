/*
 * Declares a managed view of an IUnknown-based COM picture interface, so native picture objects
 * can report their handle, size and palette, draw into a device context, and save to a stream.
 */
using System;
using System.Runtime.InteropServices;
using System.Drawing;

namespace CalbeTro.Platform.DotNet
{
	[ComImport]
	[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
	[Guid("7BF80980-BF32-101A-8BBB-00AA00300CAB")]
	[ComVisible(true)]
	public interface IPicture 
	{
		/// <summary>
		/// Keep this member order, because COM calls bind to vtable slots in declaration order.
		/// </summary>
		IntPtr	Handle									{ get; }
		void	get_hPal(ref IntPtr hPal);
		short	Type									{ get; }
		int		Width									{ get; }
		int		Height									{ get; }
		void	Render(IntPtr hDC, int x, int y, int cx, int cy, int xSrc, int ySrc, int cxSrc, int cySrc, ref Rectangle bounds);
		void	set_hPal(IntPtr hPal);
		IntPtr	CurDC									{ get; }
		void	SelectPicture(IntPtr hDC, out IntPtr hDCOut, out IntPtr hBmpOut);
		int		KeepOriginalFormat						{ get; set; }
		void	PictureChanged();
		int		SaveAsFile(CalbeTroPlatformUIInterfaces.IStream hStream, int saveMemCopy);
		int		Attributes								{ get; }
	}
}
