namespace CalbeTro.Platform.DotNet
{
using System;
using System.Collections;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using System.Drawing;
using CalbeTroPlatformInterfaces;
using CalbeTroPlatformUIInterfaces;
using CalbeTroCommon;

public abstract partial class Application
	: ISBDApplication
{
	private ISBDApplicationSite	_oSite;
	private Services			_oInternalServices;
	private Attributes			_oAttributes;
	private bool				_bActive;
	private string				_strTitle;

	public Application ()
	{
		_oInternalServices = new Services ();
		_oAttributes = new Attributes ();
		
		// Name is abstract, so this calls into the derived class before its own constructor has
		// run; its Name must not depend on derived fields.
		this.WindowTitle = this.Name;

		// The UI service must be registered before any later call to UIService, which looks it up
		// through GetService.
		this.RegisterService (new ApplicationUserInterfaceService (this));

		// load the splash screen - ignore any ArgumentOutOfRangeException
		if (this.SplashScreen != null)
		{
			// A missing, non-bitmap or wrongly sized splash resource is ignored so that
			// construction still succeeds; other exceptions still propagate out of the
			// constructor.
			try
			{
				this.LoadSplashScreen (this.SplashScreen);
			}
			catch (System.ArgumentOutOfRangeException)
			{

			}
		}
	}

	// ISBDApplication implementation
	public abstract Guid Identifier
	{
		get;
	}

	// ISBDApplication implementation
	public abstract string Name
	{
		get;
	}

	// ISBDApplication implementation
	public ISBDAttributes Attributes
	{
		get
		{
			return _oAttributes;
		}
	}

	// <b>ISBDApplication</b>::<i>Shutdown</i>
	// This method can be overridden by a derived class. The implementation must call
	// the base class to ensure correct behavior.
	public virtual void Shutdown ()
	{
	}

	// Calls the garbage collector to break circular references.
	private void Cleanup ()
	{
		// Collect, wait for finalizers, then collect again, so objects released by finalizers in
		// the first pass are reclaimed in the second.
		GC.Collect ();
		GC.WaitForPendingFinalizers ();
		GC.Collect ();
	}

	// <b>ISBDApplication</b>::<i>Startup</i>
	// This method can be overridden by a derived class. The implementation must call
	// the base class to ensure correct behavior.
	public virtual void Startup ()
	{
	}

	// ISBDServiceProvider implementation
	public ISBDService GetService (Guid Identifier)
	{
		// first check to see if our own service list contains the service
		object			oValue = Identifier;
		// The Guid is boxed because the services collection takes its key by reference as object;
		// the Hashtable then matches it by Guid value equality.
		ISBDService		oService = _oInternalServices.get_Item (ref oValue);

		// if we find it then return it
		if (oService != null)
		{
			return oService;
		}

		// otherwise ask the parent
		try
		{
			// A null site means the application is not hosted yet, so only locally registered
			// services can be found.
			if (_oSite != null)
			{
				oService = _oSite.GetService (Identifier);
			}
		}
		catch (System.ArgumentException)
		{
		}

		// if we still don't have it then tell them so
		if (oService == null)
		{
			// Callers get an exception, never null, when no service with this identifier exists
			// either locally or at the site.
			throw new System.ArgumentException ();
		}

		return oService;
	}

	// ISBDApplication::ISBDApplicationSite
	public ISBDApplicationSite Site
	{
		get
		{
			return _oSite;
		}
		set
		{
			// Assigning the same site again does nothing, so Cleanup only runs on a real change to
			// null.
			if (_oSite != value)
			{
				_oSite = value;

				if (_oSite == null)
				{
					// make sure we clean up any circular references to the garbage collector can
					// kill us off
					this.Cleanup ();
				}
			}
		}
	}

	// Registers a service with this application. If the service already exists it is replaced.
	protected void RegisterService (
		ISBDService			service
		)
	{
		// Services.Add uses Hashtable.Add, so registering a second service with the same
		// identifier throws instead of replacing it.
		_oInternalServices.Add (service);
	}

	protected void AddOptions (
		ISBDOptions			collection,
		OptionDescriptor [] options
		)
	{
		// A null options array throws here; an empty array adds nothing.
		foreach (OptionDescriptor option in options)
		{
			// only add an option if we can find a command with the identified name
			ISBDCommand		cmd = this.GetCommand (option.Command);

			// Options whose command name cannot be resolved are skipped silently, together with
			// their children.
			if (cmd != null)
			{
				object		oBefore = null;
				// A null before reference always appends, keeping options in descriptor order.
				ISBDOption	opt = collection.Add (cmd, ref oBefore);

				if (option.BeginGroup)
				{
					opt.BeginGroup = true;
				}

				// -1 is the unset marker from OptionDescriptor, leaving the option's own width.
				if (option.Width != -1)
				{
					opt.Width = option.Width;
				}

				if (option.Height != -1)
				{
					opt.Height = option.Height;
				}

				if (option.Children != null)
				{
					// Recurses into the option's own child collection, so nesting depth follows
					// the descriptor tree.
					this.AddOptions (opt.Children, option.Children);
				}
			}
		}
	}

	// Helper method to create a window wrapper and add to the application's
	// window collection.
	protected void ShowWindow (
		IWin32Window		form,
		bool				hosted
		)
	{
		ISBDWindowManagerService oWMS = (ISBDWindowManagerService) this.UIService.GetService (ServiceIdentifiers.WindowManagerService);
		WindowWrapper oWindow = new WindowWrapper (oWMS, form);

		object			oBefore = null;
		// The wrapper is added at the end of the window list because no before item is given.
		oWMS.Windows.Add (oWindow, hosted ? DALRONOWindowType.DALRONO_TYPE_HOSTED : DALRONOWindowType.DALRONO_TYPE_WINDOW, ref oBefore);
	}

	protected virtual string SplashScreen
	{
		get
		{
			return null;
		}
	}

	private void LoadSplashScreen (
		string			resource
		)
	{
		// The resource is looked up in the assembly of the derived class, not this base library.
		Stream stream = this.GetType ().Assembly.GetManifestResourceStream (resource);

		if (stream == null)
		{
			// tell them no valid file found
			throw new ArgumentOutOfRangeException ("resource", "Resource name must be fully qualified name of an embedded resource, e.g. \"CalbeTro.ApplicationName.ResourceName.bmp\", in the assembly " + this.GetType ().Assembly.Location);
		}

		try
		{
			// The image is decoded from an in-memory copy, which it keeps for its lifetime.
			MemoryStream copy = new MemoryStream ();
			stream.CopyTo (copy);
			Image image = Image.FromStream (copy);
			Bitmap bitmap = image as Bitmap;

			if (bitmap == null)
			{
				throw new ArgumentOutOfRangeException ("resource", "Resource must contain a valid bitmap image");
			}

			// The splash image must be exactly 500 by 300 pixels.
			if ((bitmap.Width != 500) || ((bitmap.Height != 300)))
			{
				throw new ArgumentOutOfRangeException ("resource", "Resource must contain a 500x300 bitmap image");
			}

			object				picture = new ImageWrapper (bitmap);
			// Attributes.Add throws on a duplicate key, so the splash screen can be stored only
			// once per application.
			this.Attributes.Add ("SplashScreen", ref picture);
		}
		finally
		{
			// The stream is closed even when validation throws; the bitmap kept by the wrapper
			// reads from its own copy.
			stream.Close ();
		}
	}

	// Loads an image file into a list of DALRONO commands. The command list is an array of
	// command names.
	protected void RegisterImages (
		string				filename,
		string []			commands,
		DALRONOImageState		state
		)
	{
		// load the file
		using (FileStream stream = new FileStream (filename, FileMode.Open, FileAccess.Read, FileShare.Read))
		{
			// The stream is disposed after the overload below has read it completely.
			this.RegisterImages (stream, commands, state);
		}
	}

	// Loads an image from an embedded resource into a list of DALRONO commands.
	protected void RegisterResourceImages (
		string				resource,
		string []			commands,
		DALRONOImageState		state
		)
	{
		// As for the splash screen, the resource must be in the derived class's assembly.
		Stream stream = this.GetType ().Assembly.GetManifestResourceStream (resource);

		if (stream == null)
		{
			// tell them no valid file found
			throw new ArgumentOutOfRangeException ("resource", "Resource name must be fully qualified name of resource, e.g. CalbeTro.ApplicationName.ResourceName.bmp");
		}

		try
		{
			this.RegisterImages (stream, commands, state);
		}
		finally
		{
			stream.Close ();
		}
	}

	// Loads an image from a stream into a list of DALRONO commands.
	protected void RegisterImages (
		Stream				stream,
		string []			commands,
		DALRONOImageState		state
		)
	{
		// copy the stream into a CSimpleByteStream so that the image service can use it. Reset the stream to the beginning so we
		// can load it up into a bitmap to get its size.
		long				lPos = stream.Position;

		// get the size to set the image size
		Image				image = Image.FromStream (stream);

		// reset the stream
		stream.Position = lPos;

		// load the stream into a byte array
		long				lLength = stream.Length - stream.Position;
		// The remainder from the restored position is read in full; the cast to int limits a
		// single image to 2 GB, and the loop repeats because Stream.Read may return fewer bytes
		// than asked.
		byte []				aBytes = new byte [lLength];
		long				lRead = 0;

		while (lRead < lLength)
		{
			// A stream that ends early makes Read return 0 and this loop would not advance; the
			// loop relies on Length being accurate for the stream.
			lRead += stream.Read (aBytes, (int) lRead, (int) (lLength - lRead));
		}

		// put that into an image object
		CSimpleByteStream	byteStream = new CSimpleByteStreamClass ();
		((ISimpleByteStream) byteStream).Data = aBytes;

		ISBDImageService	oIS = (ISBDImageService) this.UIService.GetService (ServiceIdentifiers.ImageService);
		
		// The image height is passed for both dimensions, so each command image is treated as a
		// square whose side is the strip height; a 160x16 strip yields ten 16x16 images.
		oIS.LoadFromStream ((CalbeTroPlatformUIInterfaces.IStream) byteStream, commands, image.Height, image.Height, state);
		image.Dispose ();
	}

	// ISBDApplication::OnActivate
	public virtual void OnActivate (
			ISBDApplication Previous
		)
	{
		_bActive = true;

		// use the other method
		this.WindowTitle = this.WindowTitle;
	}

	// ISBDApplication::OnDeactivate
	public virtual void OnDeactivate (
			ISBDApplication Next
		)
	{
		_bActive = false;
	}

	// Property for setting or retrieving the window caption for the application.
	public string WindowTitle
	{
		get
		{
			return _strTitle;
		}
		set
		{
			// save the title
			_strTitle = value;

			// if we are active then update the main window header
			if (this.Active)
			{
				// The caption is only written to the host window while this application is active.
				Interop.SetWindowText (this.UIService.hWnd, value);
			}
		}
	}

	public bool Active
	{
		get
		{
			return _bActive;
		}
	}

	// provides access to the UI service so that we can show windows
	protected ISBDUserInterfaceService UIService
	{
		get
		{
			return (ISBDUserInterfaceService) this.GetService (ServiceIdentifiers.UserInterfaceService);
		}
	}

// Windows Message Processing
//

	// <b>ISBDApplication</b>::<i>PreTranslateMessage</i>
	public virtual bool PreTranslateMessage (
			ref tagSBDMSG		message
		)
	{
		// based in CLR implementation of Control.PreProcessControlMessage:
		// let windows forms pre-process the message
		Control control = Control.FromChildHandle (message.hWnd);

		if (control != null)
		{
			// wParam is narrowed to int before widening to IntPtr, so values above 32 bits are
			// lost on a 64-bit process.
			Message msg = Message.Create (message.hWnd, (int) message.message, new IntPtr ((int) message.wParam), new IntPtr (message.lParam));

			// When Windows Forms handles the message, its result is copied back and the host is
			// told the message is consumed.
			if (control.PreProcessMessage (ref msg))
			{
				message.lResult = msg.Result.ToInt32 ();
				return true;
			}
		}

		return false;
	}

	// <b>ISBDApplication</b>::<i>InvokeCommand</i>
	public virtual object InvokeCommand (
			ISBDCommand			Command,
			ISBDAttributes		Attributes
		)
	{
		// most command invocations are handled dynamically by an application. To that end, this class
		// implements a dynamic command handling interface. Other command invocations however are
		// handled explicitly.
		MethodInfo		oMethod = (MethodInfo) Command.Attributes [CalbeTro.Platform.DotNet.Command.COMMAND_METHOD];

		if (oMethod != null)
		{
			// The stored MethodInfo is invoked on this application with the command and attributes
			// as its two arguments, so its signature must accept exactly those.
			return oMethod.Invoke (this, new object [] {Command, Attributes});
		}

		// Commands without a stored method produce null.
		return null;
	}
}

// DALRONO Interface: ISBDApplicationUserInterfaceService
// Provies access to the integration point within the service hosting the framework.

// This class is only used internally by <See cref="Application" />.
internal class ApplicationUserInterfaceService
	: ISBDApplicationUserInterfaceService
{
	// Owner application
	private Application			_oApplication;

	// Service site - exposed to owner application
	private ISBDServiceSite		_oSite;

	internal ApplicationUserInterfaceService (
			Application		application
		)
	{
		_oApplication = application;
	}

	// ISBDApplicationUserInterfaceService

	// <b>ISBDApplicationUserInterfaceService</b>::<i>OnActivate</i>
	public void OnActivate (
			ISBDApplication Previous
		)
	{
		_oApplication.OnActivate (Previous);
	}

	// <b>ISBDApplicationUserInterfaceService</b>::<i>PreTranslateMessage</i>
	public bool PreTranslateMessage (
			ref tagSBDMSG		message
		)
	{
		return _oApplication.PreTranslateMessage (ref message);
	}

	// <b>ISBDApplicationUserInterfaceService</b>::<i>OnIdle</i>
	// Reserved for future compatibility. Implementors should return S_OK.
	public void OnIdle ()
	{
	}

	// ISBDService
	// <b>ISBDService</b>::<b>Identifier</b>
	public Guid Identifier 
	{
		get
		{
			return ServiceIdentifiers.ApplicationUserInterfaceService;
		}
	}

	// <b>ISBDService</b>::<i>Shutdown</i>
	public void Shutdown ()
	{
		_oApplication.Shutdown ();
	}

	// ISBDComponent

	// <b>ISBDComponent</b>::<b>Attributes</b>
	public ISBDAttributes Attributes
	{
		get
		{
			return _oApplication.Attributes;
		}
	}

	// <b>ISBDComponent</b>::<b>Name</b>
	public string Name
	{
		get
		{
			return _oApplication.Name;
		}
	}

	// <b>ISBDComponent</b>::<i>Startup</i>
	public void Startup ()
	{
		_oApplication.Startup ();
	}

	// ISBDServiceProvider

	// <b>ISBDServiceProvider</b>::<i>GetService</i>
	public ISBDService GetService (
			Guid		Identifier
		)
	{
		// Throws if called before a site has been assigned by Services.Add.
		return _oSite.GetService (Identifier);
	}

	// Service Site
	// DALRONO Object: ISBDApplication
	public ISBDServiceSite Site
	{
		get
		{
			return _oSite;
		}
		set
		{
			_oSite = value;
		}
	}

	// ISBDApplicationUserInterfaceService

	// <b>ISBDApplicationUserInterfaceService</b>::<i>InvokeCommand</i>
	public object InvokeCommand (
			ISBDCommand			Command,
			ISBDAttributes		Attributes
		)
	{
		return _oApplication.InvokeCommand (Command, Attributes);
	}

	// <b>ISBDApplicationUserInterfaceService</b>::<i>OnDeactivate</i>
	public void OnDeactivate (
			ISBDApplication Next
		)
	{
		_oApplication.OnDeactivate (Next);
	}
}

// DALRONO Class: Attributes
// Implementation of ISBDAttributes.

public class Attributes
	: CalbeTroPlatformInterfaces.ISBDAttributes
{
	// Store the attributes in a hash table
	private Hashtable	_oMap;

	public Attributes ()
	{
		_oMap = new Hashtable ();
	}

	// ISBDAttributes

	// <b>ISBDAttributes</b>::<b>this [string]</b>
	public Object this [string Name]
	{
		get
		{
			// A missing name returns null rather than throwing.
			return _oMap [Name];
		}
	}

	// <b>ISBDAttributes</b>::<b>Count</b>
	public int Count
	{
		get
		{
			return _oMap.Count;
		}
	}

	// <b>ISBDAttributes</b>::<i>Remove</i>
	public void Remove (
			string		Name
		)
	{
		_oMap.Remove (Name);
	}

	// <b>ISBDAttributes</b>::<i>Clear</i>
	public void Clear ()
	{
		_oMap.Clear ();
	}

	// <b>ISBDAttributes</b>::<i>Add</i>
	public void Add (
			string		Name,
		ref object		Value
		)
	{
		// Hashtable.Add throws on a duplicate name; remove the old value first to replace it.
		_oMap.Add (Name, Value);
	}

}

// DALRONO Class: NotifyObject
// C# implementation of ISBDSupportsPropertyNotify.

public class NotifyObject
	: CalbeTroPlatformInterfaces.ISBDSupportsPropertyNotify
{
	// Keep a list of notifiers
	private ArrayList			_oNotifySinks;

	// Nothing to construct right now
	public NotifyObject ()
	{
	}

	// Notifies all registered sinks that a property has changed. The disp id is looked up using reflection
	// on the object's interfaces, matching the property name case sensitively; if none is found the id is 0.
	protected void OnPropertyChanged (
			string			name,
			object			value
		)
	{
		// don't do anything if no one is listening
		if (_oNotifySinks != null)
		{
			// there is always an ID available because this method can be called on values that may not have
			// DISPIDs but we want to raise a notify. To this end we use reflection to look up the id via
			// the interface. We are implying here that only interface members can provide notification.

			int			id = 0;

			// find the property in one of the object's interfaces - interfaces deriving from ISBDXXX
			foreach (Type type in this.GetType ().GetInterfaces ())
			{
				// GetProperty throws if an interface has more than one property of this name.
				PropertyInfo  property = type.GetProperty (name);

				if (property != null)
				{
					// we found it - now look for the DISPIDAttribute
					System.Runtime.InteropServices.DispIdAttribute disp = Attribute.GetCustomAttribute (property, typeof (DispIdAttribute)) as DispIdAttribute;

					if (disp != null)
					{
						// found it - we can leave
						id = disp.Value;
						// The first interface in reflection order with a DispId wins; if none has
						// one, sinks receive id 0.
						break;
					}
				}
			}

			// build the details object that we will pass in
			NotifyDetails		details = new NotifyDetails (id);

			// A sink that removes itself during this loop changes the list and makes enumeration
			// throw.
			foreach (ISBDPropertyNotify notify in _oNotifySinks)
			{
				notify.OnPropertyChanged (this, details);
			}
		}
	}



	// ISBDSupportsPropertyNotify
	public void Remove (
			CalbeTroPlatformInterfaces.ISBDPropertyNotify Notify
		)
	{
		if (_oNotifySinks != null)
		{
			_oNotifySinks.Remove (Notify);

			// we are done with the sink list if it is empty
			if (_oNotifySinks.Count == 0)
			{
				// The list is dropped when empty so OnPropertyChanged can skip its work with a
				// single null test.
				_oNotifySinks = null;
			}
		}
	}

	public void Add (
			CalbeTroPlatformInterfaces.ISBDPropertyNotify Notify
		)
	{
		if (_oNotifySinks == null)
		{
			_oNotifySinks = new ArrayList ();
		}

		// The same sink can be added twice and will then be notified twice; Remove takes out one
		// entry at a time.
		_oNotifySinks.Add (Notify);
	}

	// Notification details class
	private class NotifyDetails
		: CalbeTroPlatformInterfaces.ISBDPropertyNotifyDetails
	{
		private int			_iIdentifier;

		public NotifyDetails (
				int			id
			)
		{
			_iIdentifier = id;
		}

		// ISBDPropertyNotifyDetails

		// This implementation does not do Parent/Child notification across the API.
		public object get_Item (
				string		Name
			)
		{
			return null;
		}

		public int Identifier
		{
			get
			{
				return _iIdentifier;
			}
		}

		public void Parent (
				out object Source,
				out CalbeTroPlatformInterfaces.ISBDPropertyNotifyDetails Details
			)
		{
			Source = null;
			Details = null;
		}
	}
}

// DALRONO Class: Command
// C# implementation of ISBDCommand.

public class Command
	: NotifyObject
	, CalbeTroPlatformUIInterfaces.ISBDCommand
{
	// Used for dynamic method invokation from Application
	internal const string		COMMAND_METHOD = "{AB3042BE-2AEE-437e-B5A6-8501861BE1ED}";

	// Owner application
	private CalbeTroPlatformInterfaces.ISBDApplication		_oApplication;

	// Name
	private string						_strName;

	// Attributes
	private CalbeTroPlatformInterfaces.ISBDAttributes		_oAttributes;

	// Visible
	private bool						_bVisible;

	// HotKey
	private string						_strHotKey;

	// Enabled
	private bool						_bEnabled;

	// Help context id
	private int							_iHelpContext;

	// Type
	private CalbeTroPlatformUIInterfaces.DALRONOCommandType _eType;

	// Constructor
	internal Command (
			CalbeTroPlatformInterfaces.ISBDApplication	application,
			string					name,
			bool					visible,
			bool					enabled,
			string					hotkey,
			CalbeTroPlatformUIInterfaces.DALRONOCommandType	type
		)
	{
		_oApplication = application;
		_oAttributes = new Attributes ();
		_strName = name;
		_bVisible = visible;
		_bEnabled = enabled;
		_strHotKey = hotkey;
		_eType = type;
	}

	// ISBDCommand

	// Implementation of DALRONOInvokeCommand
	public object InvokeCommand (
			CalbeTroPlatformInterfaces.ISBDAttributes Attributes
		)
	{
		// The application may be interested in the before notification - we provide no after
		// notification for commands. Get the user interface service object and test to see if it 
		// supports notifications.
		try
		{
			// Any failure while notifying, including a missing UI service, is swallowed so the
			// command still runs.
			CalbeTroPlatformInterfaces.ISBDService			oService = this._oApplication.GetService (ServiceIdentifiers.UserInterfaceService);
			CalbeTroPlatformInterfaces.ISBDOperationNotify	oON = oService as CalbeTroPlatformInterfaces.ISBDOperationNotify;
			CalbeTroPlatformInterfaces.ISBDOperationNotify2	oON2 = oService as CalbeTroPlatformInterfaces.ISBDOperationNotify2;

			if (oON != null)
			{
				// We need to set up an attributes object to send containing the command and the attributes
				CalbeTroPlatformInterfaces.ISBDAttributes		oAttrs = new Attributes ();
				object obj = this;
				object val = Attributes;
				oAttrs.Add ("Command", ref obj);
				oAttrs.Add ("Attributes", ref val);

				// The extended interface is preferred because only it can cancel the command.
				if (oON2 != null)
				{
					// Returning false cancels the command; the application is not invoked.
					if (!oON2.OnOperationInvokedEx (CalbeTroPlatformInterfaces.DALRONOOperationType.DALRONO_OPERATION_COMMAND, obj, oAttrs))
					{
						// user canceled
						return null;
					}
				}
				else
				{
					oON.OnOperationInvoked (CalbeTroPlatformInterfaces.DALRONOOperationType.DALRONO_OPERATION_COMMAND, obj, oAttrs);
				}
			}
		}
		catch (Exception)
		{
			// no notification required - not an error
		}

		// Pass the InvokeCommand on immediately on to the DALRONOApp subclass
		CalbeTroPlatformUIInterfaces.ISBDApplicationUserInterfaceService	oAI = (CalbeTroPlatformUIInterfaces.ISBDApplicationUserInterfaceService) _oApplication.GetService (ServiceIdentifiers.ApplicationUserInterfaceService);

		if (oAI != null)
		{
			// call through to the app
			return oAI.InvokeCommand (this, Attributes);
		}

		return null;
	}

	// <b>ISBDCommand</b>::<b>Application</b>
	public ISBDApplication Application
	{
		get
		{
			return _oApplication;
		}
		set
		{
			_oApplication = value;
			OnPropertyChanged ("Application", value);
		}
	}

	// <b>ISBDCommand</b>::<b>Name</b>
	public string Name
	{
		get
		{
			return _strName;
		}
	}

	// <b>ISBDCommand</b>::<b>Attributes</b>
	public ISBDAttributes Attributes
	{
		get
		{
			return _oAttributes;
		}
		set
		{
			_oAttributes = value;
			OnPropertyChanged ("Attributes", value);
		}
	}

	// <b>ISBDCommand</b>::<b>Visible</b>
	public bool Visible
	{
		get
		{
			return _bVisible;
		}
		set
		{
			_bVisible = value;
			OnPropertyChanged ("Visible", value);
		}
	}

	// <b>ISBDCommand</b>::<b>HotKey</b>
	public string HotKey
	{
		get
		{
			return _strHotKey;
		}
		set
		{
			_strHotKey = value;
			OnPropertyChanged ("HotKey", value);
		}
	}

	// <b>ISBDCommand</b>::<b>Enabled</b>
	public bool Enabled
	{
		get
		{
			return _bEnabled;
		}
		set
		{
			_bEnabled = value;
			OnPropertyChanged ("Enabled", value);
		}
	}

	// <b>ISBDCommand</b>::<b>HelpContext</b>
	public int HelpContext
	{
		get
		{
			return _iHelpContext;
		}
		set
		{
			_iHelpContext = value;
			OnPropertyChanged ("HelpContext", value);
		}
	}

	// <b>ISBDCommand</b>::<b>Type</b>
	public DALRONOCommandType Type
	{
		get
		{
			return _eType;
		}
	}
}

public class CommandButton
	: Command
	, CalbeTroPlatformUIInterfaces.ISBDCommandButton
{
	// Caption
	private string		_strCaption;

	// Tooltip
	private string		_strToolTip;
	
	// Checked - not for dynamic use
	private bool		_bChecked;

	// Constructor
	internal CommandButton (
			ISBDApplication	application,
			string			name,
			bool			visible,
			bool			enabled,
			string			hotkey,
			string			caption,
			string			tooltip
		) : base (
				application,
				name,
				visible,
				enabled,
				hotkey,
				CalbeTroPlatformUIInterfaces.DALRONOCommandType.DALRONO_COMMAND_BUTTON
			)
	{
		_strCaption = caption;
		_strToolTip = tooltip;
	}

// constructor with a parameter to set the type
	internal CommandButton (
			ISBDApplication	application,
			string			name,
			bool			visible,
			bool			enabled,
			string			hotkey,
			string			caption,
			string			tooltip,
			DALRONOCommandType	Type
		) : base (
				application,
				name,
				visible,
				enabled,
				hotkey,
				Type
			)
	{
		_strCaption = caption;
		_strToolTip = tooltip;
	}

	// ISBDCommandButton

	// <b>ISBDCommandButton</b>::<b>Caption</b>
	public string Caption
	{
		get
		{
			return _strCaption;
		}
		set
		{
			_strCaption = value;
			OnPropertyChanged ("Caption", value);
		}
	}

	// <b>ISBDCommandButton</b>::<b>Checked</b>
	public bool Checked
	{
		get
		{
			return _bChecked;
		}
		set
		{
			_bChecked = value;
			OnPropertyChanged ("Checked", value);
		}
	}

	// <b>ISBDCommandButton</b>::<b>ToolTip</b>
	public string ToolTip
	{
		get
		{
			return _strToolTip;
		}
		set
		{
			_strToolTip = value;
			OnPropertyChanged ("ToolTip", value);
		}
	}
}

public class CommandImage
	: Command
	, CalbeTroPlatformUIInterfaces.ISBDCommandImage
{
	internal CommandImage (
			ISBDApplication	application,
			string			name,
			bool			visible,
			bool			enabled,
			string			hotkey
		) : base (
				application,
				name,
				visible,
				enabled,
				hotkey,
				DALRONOCommandType.DALRONO_COMMAND_IMAGE
			)
	{
	}
}

public class CommandLabel
	: Command
	, CalbeTroPlatformUIInterfaces.ISBDCommandLabel
{
	private string					_strCaption;

	private System.Drawing.Color	_foreColor;

	private System.Drawing.Color	_backColor;

	private	DALRONOLabelAlignment		_eAlignment;

	private bool					_bold;

	// Constructor
	internal CommandLabel (
			ISBDApplication	application,
			string			name,
			bool			visible,
			bool			enabled,
			string			hotkey,
			string			caption
		) : base (
				application,
				name,
				visible,
				enabled,
				hotkey,
				DALRONOCommandType.DALRONO_COMMAND_LABEL
			)
	{
		_strCaption = caption;
		_foreColor =  Color.FromKnownColor (System.Drawing.KnownColor.WindowText);
		_backColor = Color.Transparent;
		_eAlignment = DALRONOLabelAlignment.DALRONO_LABEL_ALIGN_LEFT;
	}

	// ISBDCommandLabel

	// <b>ISBDCommandLabel</b>::<b>Caption</b>
	public string Caption
	{
		get
		{
			return _strCaption;
		}
		set
		{
			_strCaption = value;
			OnPropertyChanged ("Caption", value);
		}
	}

	// <b>ISBDCommandLabel</b>::<b>ForeColor</b>
	public uint ForeColor
	{
		get
		{
			// Returns the Color structure as an ARGB value.
			return (uint) _foreColor.ToArgb ();
		}
		set
		{
			// The uint is reinterpreted as a signed ARGB value; 0xFF000000 becomes opaque black.
			_foreColor = Color.FromArgb ((int) value);
			// Unlike the other setters, the notification carries the Color, not the uint that was
			// assigned.
			OnPropertyChanged ("ForeColor", _foreColor);
		}
	}

	// <b>ISBDCommandLabel</b>::<b>BackColor</b>
	public uint BackColor
	{
		get
		{
			// Returns the Color structure as an ARGB value.
			return (uint) _backColor.ToArgb ();
		}
		set
		{
			_backColor = Color.FromArgb ((int) value);
			OnPropertyChanged ("BackColor", _backColor);
		}
	}

	// <b>ISBDCommandLabel</b>::<b>Alignment</b>
	public DALRONOLabelAlignment Alignment
	{
		get
		{
			return _eAlignment;
		}
		set
		{
			_eAlignment = value;
			OnPropertyChanged ("Alignment", value);
		}
	}

	// <b>ISBDCommandLabel</b>::<b>Bold</b>
	public bool Bold
	{
		get
		{
			return _bold;
		}
		set
		{
			_bold = value;
			OnPropertyChanged ("Bold", value);
		}
	}
}

public partial class CommandProgressBar
	: Command
	, CalbeTroPlatformUIInterfaces.ISBDCommandProgressBar
{
	private ISBDCommand			_oCancelCommand;

	private int					_iMax;

	private int					_iCurrent;

	// ISBDCommandProgressBar

	// <b>ISBDCommandProgressBar</b>::<b>CancelCommand</b>
	public CalbeTroPlatformUIInterfaces.ISBDCommand CancelCommand
	{
		get
		{
			return _oCancelCommand;
		}
		set
		{
			_oCancelCommand = value;
			OnPropertyChanged ("CancelCommand", value);
		}
	}

	// <b>ISBDCommandProgressBar</b>::<b>Max</b>
	public int Max 
	{
		get
		{
			return _iMax;
		}
		set
		{
			_iMax = value;
			OnPropertyChanged ("Max", value);
		}
	}

	// <b>ISBDCommandProgressBar</b>::<b>Current</b>
	public int Current 
	{
		get
		{
			return _iCurrent;
		}
		set
		{
			_iCurrent = value;
			OnPropertyChanged ("Current", value);
		}
	}
}

public class CommandWebLinkUrl
	: CommandButton
	, CalbeTroPlatformUIInterfaces.ISBDCommandWebLinkUrl
{
	// Target
	private string								_strTarget;

	// Style
	private CalbeTroPlatformUIInterfaces.DALRONOWindowType	_eStyle;

	// Constructor
	internal CommandWebLinkUrl (
			ISBDApplication						application,
			string								name,
			bool								visible,
			bool								enabled,
			string								hotkey,
			string								caption,
			string								tooltip,
			string								target,
			CalbeTroPlatformUIInterfaces.DALRONOWindowType		style
		) : base (
				application,
				name,
				visible,
				enabled,
				hotkey,
				caption,
				tooltip,
				CalbeTroPlatformUIInterfaces.DALRONOCommandType.DALRONO_COMMAND_WEBLINK_URL
			)
	{
		_strTarget = target;
		_eStyle = style;
	}

	// ISBDCommandWebLinkUrl

	// <b>ISBDCommandWebLinkUrl</b>::<b>Target</b>
	public string Target
	{
		get
		{
			return _strTarget;
		}
		set
		{
			_strTarget = value;
			OnPropertyChanged ("Target", value);
		}
	}

	// <b>ISBDCommandWebLinkUrl</b>::<b>Style</b>
	public CalbeTroPlatformUIInterfaces.DALRONOWindowType Style
	{
		get
		{
			return _eStyle;
		}
		set
		{
			_eStyle = value;
			OnPropertyChanged ("Style", value);
		}
	}
}


public class CommandWebLinkDownload
	: CommandButton
	, CalbeTroPlatformUIInterfaces.ISBDCommandWebLinkDownload
{
	// Target
	private string								_strTarget;

	// Destination
	private string								_strDestination;

	// Constructor
	internal CommandWebLinkDownload (
			ISBDApplication						application,
			string								name,
			bool								visible,
			bool								enabled,
			string								hotkey,
			string								caption,
			string								tooltip,
			string								target,
			string								destination
		) : base (
				application,
				name,
				visible,
				enabled,
				hotkey,
				caption,
				tooltip,
				CalbeTroPlatformUIInterfaces.DALRONOCommandType.DALRONO_COMMAND_WEBLINK_DOWNLOAD
			)
	{
		_strTarget = target;
		_strDestination = destination;
	}

	// ISBDCommandWebLinkDownload

	// <b>ISBDCommandWebLinkDownload</b>::<b>Target</b>
	public string Target
	{
		get
		{
			return _strTarget;
		}
		set
		{
			_strTarget = value;
			OnPropertyChanged ("Target", value);
		}
	}

	// <b>ISBDCommandWebLinkDownload</b>::<b>Destination</b>
	public string Destination
	{
		get
		{
			return _strDestination;
		}
		set
		{
			_strDestination = value;
			OnPropertyChanged ("Destination", value);
		}
	}
}

public struct CommandDescriptor 
{
	public string								Name;

	public CalbeTroPlatformUIInterfaces.DALRONOCommandType		Type;

	public bool									Enabled;

	public bool									Visible;

	public string								HotKey;

	public int									HelpContext;

	public string								Method;

	public string								Caption;

	public string								ToolTip;

	public string								CancelCommand;

	public int									Max;

	public string								Target;

	public CalbeTroPlatformUIInterfaces.DALRONOWindowType			Style;

	public string								Destination;

	// Init a CommandDescriptor
	public CommandDescriptor (
			string								name
		)
	{
		Name = name;
		Type = CalbeTroPlatformUIInterfaces.DALRONOCommandType.DALRONO_COMMAND_BUTTON;
		Enabled = true;
		Visible = true;
		HotKey = null;
		HelpContext = 0;
		// The default handler method name is "On" followed by the command name; "Save" gives
		// "OnSave".
		Method = "On" + name;
		Caption = name;
		ToolTip = name;
		CancelCommand = null;
		// A progress bar defaults to a maximum of 100.
		Max = 100;
		Target = "";
		Style = CalbeTroPlatformUIInterfaces.DALRONOWindowType.DALRONO_TYPE_HOSTED;
		Destination = "";
	}

	// Init a CommandDescriptor
	public CommandDescriptor (
			string								name,
			string								caption
		) : this (name)
	{
		Caption = caption;
	}
}

// DALRONO Class: Commands
// Implementation of ISBDCommands

public class Commands
	: CalbeTroPlatformUIInterfaces.ISBDCommands
{
	// Array is used for fast index accesss
	private ArrayList			_oList;

	// Map for access via Name
	private Hashtable			_oMap;

	// Constructor (class is not externally creatable)
	internal Commands ()
	{
		_oList = new ArrayList ();
		_oMap = new Hashtable ();
	}

	// ISBDCommands

	// <b>ISBDCommands</b>::<b>Count</b>
	public int Count
	{
		get
		{
			return _oList.Count;
		}
	}

	// <b>ISBDCommands</b>::<b>get_Item</b>
	public ISBDCommand get_Item (
		ref object index
		)
	{
		// An int selects by position, any other key by name, so a numeric name must be passed as a
		// string.
		if (index is int)
		{
			// index
			return (ISBDCommand) _oList [(int) index];
		}
		else
		{
			// name
			return (ISBDCommand) _oMap [index];
		}
	}

	// <b>ISBDCommands</b>::<i>Remove</i>
	public void Remove (
		ref object value
		)
	{
		// An unknown name returns null and nothing is removed; an out-of-range index throws.
		ISBDCommand		item = this.get_Item (ref value);

		if (item != null)
		{
			_oList.Remove (item);
			_oMap.Remove (item.Name);
		}
	}

	// <b>ISBDCommands</b>::<i>Clear</i>
	public void Clear ()
	{
		_oList.Clear ();
		_oMap.Clear ();
	}

	// <b>ISBDCommands</b>::<i>Add</i>
	public void Add (
			ISBDCommand command,
			ref object before
		)
	{
		int				ndx = -1;

		// try to find the before - if not found then append
		if (before != null)
		{
			// An unknown before item falls back to appending rather than failing.
			ISBDCommand	cmd = this.get_Item (ref before);

			if (cmd != null)
			{
				ndx = _oList.IndexOf (cmd);
			}
		}

		if (ndx == -1)
		{
			// add the command to the end of the list
			_oList.Add (command);
		}
		else
		{
			// insert the command into the list
			_oList.Insert (ndx, command);
		}

		// add the command to the name map
		_oMap.Add (command.Name, command);
	}
}

// DALRONO Interface: IDotNetHelper
// Provides a method for forcing .NET garbage collection.

[Guid("69C0DE5C-F89D-4e40-B879-F16889006837")]
[ComVisible (true)]
public class DotNetHelper
	: IDotNetHelper	
{
	public DotNetHelper ()
	{
	}

	// <b>IDotNetHelper</b>::<i>GCCollect</i>
	[ComVisible (true)]
	public void GCCollect ()
	{
		GC.Collect ();
		GC.WaitForPendingFinalizers ();
		GC.Collect ();
	}
}

// This class wraps a .NET Bitmap and exposes it as an IPicture object
public partial class ImageWrapper 
	: IPicture
{
	// We only support bitmap types
	private Bitmap		_oBitmap;

	// Images are read-only
	public ImageWrapper (
			Bitmap		bitmap
		)
	{
		_oBitmap = bitmap;
	}

	#region IPicture Members

	public IntPtr Handle
	{
		get
		{
			// Each read creates a new GDI bitmap handle; the caller owns it and must delete it.
			return _oBitmap.GetHbitmap ();
		}
	}

	public void get_hPal (ref IntPtr hPal)
	{
		hPal = IntPtr.Zero;
	}

	public short Type
	{
		// 1 is bitmap
		get
		{
			// 1 is the picture type value for a bitmap.
			return 1;
		}
	}

	public int Height
	{
		get
		{
			return _oBitmap.Height;
		}
	}

	public int Width
	{
		get
		{
			return _oBitmap.Width;
		}
	}

	public void Render(IntPtr hDC, int x, int y, int cx, int cy, int xSrc, int ySrc, int cxSrc, int cySrc, ref Rectangle bounds)
	{
		// a pretty slow version of a bitmap copy
		for (int iX = x; iX < x + cx; iX++)
		{
			for (int iY = y; iY < y + cy; iY++)
			{
				// Maps each destination pixel back into the source rectangle by linear scaling;
				// with cx=20 and cxSrc=10, destination columns x..x+19 read source columns
				// xSrc..xSrc+9, each twice.
				int		iXTarget = xSrc + (iX - x) * cxSrc / cx;
				int		iYTarget = ySrc + (iY - y) * cySrc / cy;

				// ToWin32 gives the COLORREF layout that SetPixel expects, not the ARGB layout of
				// Color.ToArgb.
				int		iColor = ColorTranslator.ToWin32 (_oBitmap.GetPixel (iXTarget, iYTarget));

				// now copy to target
				Interop.SetPixel (hDC, iX, iY, iColor);
			}
		}
	}

	public IntPtr CurDC
	{
		get
		{
			return IntPtr.Zero;
		}
	}

	public int KeepOriginalFormat
	{
		get
		{
			return 1;
		}
		set
		{
		}
	}

	public int Attributes
	{
		get
		{
			return 0;
		}
	}

	#endregion
}

// Internal DALRONO class: Interop
// Win32 declarations for setting window captions and drawing pixels.

internal class Interop
{
	// WIN32 interop for setting windows text
	[DllImport("user32.dll")]
	public static extern int SetWindowText (IntPtr hWnd, string text);

	// WIN32 interop for getting windows text
	[DllImport("user32.dll")]
	public static extern int GetWindowText (IntPtr hWnd, System.Text.StringBuilder text, int count);

	// Sets a pixel on the device context.
	[DllImport("gdi32.dll")]
	public static extern int SetPixel (
		IntPtr		hDC,

		// X
		int			x,

		// Y
		int			y,

		// OLE Color Value.
		int			color
	);

	// Never instantiate interop classes
	private Interop ()
	{
	}
}

// DALRONO Interface: ISBDOptions
// Provides a method for constructing your command graph.

// Provide a way to easily describe the command object hierarchy
public struct OptionDescriptor
{
	public string				Command;
	public int					Height;
	public int					Width;
	public bool					BeginGroup;
	public OptionDescriptor []	Children;

	public OptionDescriptor (
			string command
		)
	{
		this.Command = command;
		// -1 means "not set", so AddOptions leaves the size alone.
		this.Height = -1;
		this.Width = -1;
		this.BeginGroup = false;
		this.Children = null;
	}
}

// DALRONO Class: Services
// C# implementation of ISBDServices

public class Services
	: CalbeTroPlatformInterfaces.ISBDServices
{
	// Services collection - keyed on the service Identifier
	private Hashtable			_oMap;

	public Services ()
	{
		// Construct the map
		_oMap = new Hashtable ();
	}

	// ISBDServices

	// <b>ISBDServices</b>::<b>this [Identifier]
	public CalbeTroPlatformInterfaces.ISBDService get_Item (
			ref object Value
		)
	{
		return (CalbeTroPlatformInterfaces.ISBDService) _oMap [Value];
	}

	// <b>ISBDServices</b>::<i>Add</i>
	public void Add (CalbeTroPlatformInterfaces.ISBDService Service)
	{
		// Add to the services collection
		_oMap.Add (Service.Identifier, Service);

		// Create us a service site
		ServiceSite		oSS = new ServiceSite (Service, this);

		// Set the service site so that the service can query for
		// other services - this is an attempt by us to have this framework
		// provide services to the applications and the services. The application
		// by default is getting its services from the framework.
		Service.Site = oSS;
	}

	// <b>ISBDServices</b>::<i>Remove</i>
	public void Remove (CalbeTroPlatformInterfaces.ISBDService Service)
	{
		// Remove from collection
		_oMap.Remove (Service.Identifier);
		// Clearing the site lets the service drop its back reference to this collection.
		Service.Site = null;
	}

	// <b>ISBDServices</b>::<i>Clear</i>
	public void Clear ()
	{
		// First clear the service sites
		foreach (CalbeTroPlatformInterfaces.ISBDService Service in _oMap.Values)
		{
			// Sites are cleared before the map so every service is still reachable while it is
			// detached.
			Service.Site = null;
		}

		// Now clear the map!
		_oMap.Clear ();
	}

	// <b>ISBDServices</b>::<b>Count</b>
	public int Count
	{
		get
		{
			return _oMap.Count;
		}
	}
}

// DALRONO Object: ServiceSite
// Implements ISBDServiceSite.

public partial class ServiceSite
	: CalbeTroPlatformInterfaces.ISBDServiceSite
{
	// managed service
	private CalbeTroPlatformInterfaces.ISBDService		_oService;

	// our services list
	private CalbeTroPlatformInterfaces.ISBDServices		_oServices;

	internal ServiceSite (
			CalbeTroPlatformInterfaces.ISBDService		service,
			CalbeTroPlatformInterfaces.ISBDServices		services
		)
	{
		_oService = service;
		_oServices = services;
	}

	// ISBDServiceSite

	// <b>ISBDServiceSite</b>::<b>Service</b>
	public CalbeTroPlatformInterfaces.ISBDService Service
	{
		get
		{
			return _oService;
		}
		set
		{
			_oService = value;
		}
	}
}
}
