namespace CalbeTro.Platform.DotNet
{
using System;
using System.Reflection;
using CalbeTroPlatformUIInterfaces;

// The application's commands: created from descriptors and found by name.
public abstract partial class Application
{
	private Commands			_oCommands = new Commands ();

	public Commands Commands
	{
		get
		{
			return _oCommands;
		}
	}

	// Creates a command of the class that the descriptor's Type names. The application method
	// that Method names is stored in the command's attributes for InvokeCommand; CancelCommand
	// names another of the commands.
	protected void CreateCommands (
		CommandDescriptor []	descriptors
		)
	{
		foreach (CommandDescriptor d in descriptors)
		{
			Command		cmd;
			switch (d.Type)
			{
				case DALRONOCommandType.DALRONO_COMMAND_IMAGE:
					cmd = new CommandImage (this, d.Name, d.Visible, d.Enabled, d.HotKey);
					break;
				case DALRONOCommandType.DALRONO_COMMAND_LABEL:
					cmd = new CommandLabel (this, d.Name, d.Visible, d.Enabled, d.HotKey, d.Caption);
					break;
				case DALRONOCommandType.DALRONO_COMMAND_PROGRESSBAR:
					cmd = new CommandProgressBar (this, d.Name, d.Visible, d.Enabled, d.HotKey, d.Max);
					break;
				case DALRONOCommandType.DALRONO_COMMAND_WEBLINK_URL:
					cmd = new CommandWebLinkUrl (this, d.Name, d.Visible, d.Enabled, d.HotKey, d.Caption, d.ToolTip, d.Target, d.Style);
					break;
				case DALRONOCommandType.DALRONO_COMMAND_WEBLINK_DOWNLOAD:
					cmd = new CommandWebLinkDownload (this, d.Name, d.Visible, d.Enabled, d.HotKey, d.Caption, d.ToolTip, d.Target, d.Destination);
					break;
				default:
					cmd = new CommandButton (this, d.Name, d.Visible, d.Enabled, d.HotKey, d.Caption, d.ToolTip, d.Type);
					break;
			}
			cmd.HelpContext = d.HelpContext;

			MethodInfo	oMethod = this.GetType ().GetMethod (d.Method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
			if (oMethod != null)
			{
				object	oValue = oMethod;
				cmd.Attributes.Add (Command.COMMAND_METHOD, ref oValue);
			}

			object		oBefore = null;
			_oCommands.Add (cmd, ref oBefore);
		}

		// Cancel commands are joined once all the commands exist, so they may come in any order.
		foreach (CommandDescriptor d in descriptors)
		{
			CommandProgressBar	bar = this.GetCommand (d.Name) as CommandProgressBar;
			if (bar != null && d.CancelCommand != null)
			{
				bar.CancelCommand = this.GetCommand (d.CancelCommand);
			}
		}
	}

	// The command of that name, or null.
	protected ISBDCommand GetCommand (
		string		name
		)
	{
		object		oName = name;
		return name == null ? null : _oCommands.get_Item (ref oName);
	}
}

public partial class CommandProgressBar
{
	internal CommandProgressBar (
			CalbeTroPlatformInterfaces.ISBDApplication	application,
			string			name,
			bool			visible,
			bool			enabled,
			string			hotkey,
			int				max
		) : base (
				application,
				name,
				visible,
				enabled,
				hotkey,
				DALRONOCommandType.DALRONO_COMMAND_PROGRESSBAR
			)
	{
		_iMax = max;
	}
}

public partial class ImageWrapper
{
	// The bitmap has no palette, so there is none to set.
	public void set_hPal (IntPtr hPal)
	{
	}

	// The picture is never selected into a device context of its own (CurDC is zero), so the
	// previous context is zero and the bitmap's handle is handed back.
	public void SelectPicture (IntPtr hDC, out IntPtr hDCOut, out IntPtr hBmpOut)
	{
		hDCOut = this.CurDC;
		hBmpOut = this.Handle;
	}

	// Nothing is cached from the bitmap, so there is nothing to refresh.
	public void PictureChanged ()
	{
	}

	// Writes the bitmap, as a BMP file, to the stream.
	public int SaveAsFile (CalbeTroPlatformUIInterfaces.IStream hStream, int saveMemCopy)
	{
		using (System.IO.MemoryStream oMemory = new System.IO.MemoryStream ())
		{
			_oBitmap.Save (oMemory, System.Drawing.Imaging.ImageFormat.Bmp);
			byte []		aBytes = oMemory.ToArray ();
			int			iWritten;
			hStream.Write (aBytes, aBytes.Length, out iWritten);
		}
		return 0;
	}
}

public partial class ServiceSite
{
	// Another service of the same collection; ArgumentException when there is none.
	public CalbeTroPlatformInterfaces.ISBDService GetService (
			Guid		Identifier
		)
	{
		object		oValue = Identifier;
		CalbeTroPlatformInterfaces.ISBDService	oService = _oServices.get_Item (ref oValue);
		if (oService == null)
		{
			throw new ArgumentException ();
		}
		return oService;
	}
}
}
