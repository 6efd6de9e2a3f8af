/*
 * Adapts a Win32 window handle to the platform's window interface for a window manager service.
 * When the handle is a Form, the wrapper subscribes to the form's Closed event; on close it
 * unsubscribes and removes itself from the service's window collection. Its handle reads as zero
 * once the form is disposed, and activation shows a hidden form.
 */
using System;
using System.Windows.Forms;
using CalbeTroPlatformUIInterfaces;

namespace CalbeTro.Platform.DotNet
{
	internal class WindowWrapper : ISBDWindow2
	{
		private ISBDWindowManagerService	_oService;
		private IWin32Window				_oHandle;
		private Form						_oForm;
		private ISBDWindowSite				_oSite;
		private EventHandler				_oClosed;

		public WindowWrapper(ISBDWindowManagerService service, IWin32Window handle)
		{
			_oService	= service;
			_oHandle	= handle;
			_oForm		= handle as Form;

			if (_oForm!=null)
			{
				_oClosed		= new EventHandler(winForm_Closed);
				_oForm.Closed	+= _oClosed;
			}
		}

		private void winForm_Closed(object sender, EventArgs e)
		{
			_oForm.Closed	-= _oClosed;

			object oOwner = this;
			_oService.Windows.Remove(ref oOwner);
		}

		public IntPtr hWnd
		{
			get
			{
				if (_oForm!=null && _oForm.IsDisposed)
					return IntPtr.Zero;

				return _oHandle.Handle;
			}
		}

		public string Name
		{
			// The name is the handle value in decimal; for example, handle 0x1A2B gives "6699".
			get { return _oHandle.Handle.ToString(); }
		}

		public int HelpContext
		{
			get { return 0; }
		}

		public ISBDWindowSite Site
		{
			get { return _oSite; }
			set { _oSite = value; }
		}

		public void OnActivate(ISBDWindow Prev)
		{
			if (_oForm!=null)
			{
				if (_oForm.Visible==false)
					_oForm.Show();
			}
		}

		public void OnDeactivate(ISBDWindow Next)
		{
		}

		bool ISBDWindow2.CanSubclass
		{
			get { return false; }
		}
	}
}
