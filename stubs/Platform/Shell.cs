// Stand-in for the desktop platform itself: a plain shell that loads one application, gives it
// the user-interface service (main window handle, service lookup, operation notifications), a
// window manager, an image service and a menu service, and records what the application does.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using CalbeTroPlatformInterfaces;
using CalbeTroPlatformUIInterfaces;

namespace CalbeTroPlatformShell
{
    public class Shell : ISBDApplicationSite, ISBDPropertyNotify
    {
        // The keys under which the platform registers its services.
        public static readonly Guid UserInterfaceService = new Guid("3A9F742A-3C8F-40B3-BCA3-E889BE147920");
        public static readonly Guid ApplicationUserInterfaceService = new Guid("2A1F753B-3C8F-40B3-BCA3-E889BE147920");
        public static readonly Guid MenuService = new Guid("8F481D93-B9B3-404E-98B8-4134FDAAC262");
        public static readonly Guid ImageService = new Guid("744CFE40-480F-48E3-8C0F-FD30C9C43EBA");
        public static readonly Guid WindowManagerService = new Guid("C768D64B-91D5-437A-A455-EBC46E379E37");

        [DllImport("libwinapi.so")]
        static extern int GetWindowText(IntPtr hWnd, StringBuilder text, int count);

        readonly Dictionary<Guid, ISBDService> _services = new Dictionary<Guid, ISBDService>();

        public Shell()
        {
            UI = new UserInterface(this);
            Menu = new Menu(this);
            Images = new Images();
            Windows = new WindowManager();
            foreach (ISBDService service in new ISBDService[] { UI, Menu, Images, Windows })
                _services.Add(service.Identifier, service);
        }

        public UserInterface UI { get; private set; }
        public Menu Menu { get; private set; }
        public Images Images { get; private set; }
        public WindowManager Windows { get; private set; }
        public ISBDApplication Application { get; private set; }
        public ISBDApplicationUserInterfaceService ApplicationUI { get; private set; }
        /// <summary>Property changes of the menu's commands: the command's name and the property's id.</summary>
        public List<string> PropertyChanges = new List<string>();

        public ISBDService GetService(Guid Identifier)
        {
            ISBDService service;
            if (!_services.TryGetValue(Identifier, out service))
                throw new ArgumentException("No such service");
            return service;
        }

        /// <summary>Sets the site, gets the application's user-interface service and starts it.</summary>
        public void Load(ISBDApplication application)
        {
            Application = application;
            application.Site = this;
            ApplicationUI = (ISBDApplicationUserInterfaceService)application.GetService(ApplicationUserInterfaceService);
            ApplicationUI.Startup();
        }

        public void Unload()
        {
            ApplicationUI.Shutdown();
            Application.Site = null;
        }

        public object Invoke(string command)
        {
            ISBDOption option = Menu.All().First(o => o.Command.Name == command);
            return option.Command.InvokeCommand(new ShellAttributes());
        }

        public void Activate() { ApplicationUI.OnActivate(null); }

        public void Deactivate() { ApplicationUI.OnDeactivate(null); }

        /// <summary>The shell's main window caption.</summary>
        public string Caption
        {
            get
            {
                var text = new StringBuilder(256);
                GetWindowText(UI.hWnd, text, text.Capacity);
                return text.ToString();
            }
        }

        /// <summary>
        /// Renders the application's splash picture into a memory surface of the given size, calling
        /// it late-bound as the platform does, and returns the surface as a bitmap.
        /// </summary>
        public Bitmap RenderSplash(int width, int height)
        {
            object picture = Application.Attributes["SplashScreen"];
            Type type = picture.GetType();
            IntPtr surface = Marshal.AllocHGlobal((2 + width * height) * 4);
            try
            {
                Marshal.WriteInt32(surface, 0, width);
                Marshal.WriteInt32(surface, 4, height);
                object[] args = { surface, 0, 0, width, height, 0, 0, type.GetProperty("Width").GetValue(picture, null),
                    type.GetProperty("Height").GetValue(picture, null), new Rectangle(0, 0, width, height) };
                type.GetMethod("Render").Invoke(picture, args);
                var bitmap = new Bitmap(width, height);
                for (int y = 0; y < height; y++)
                    for (int x = 0; x < width; x++)
                        bitmap.SetPixel(x, y, ColorTranslator.FromWin32(Marshal.ReadInt32(surface, (2 + y * width + x) * 4)));
                return bitmap;
            }
            finally
            {
                Marshal.FreeHGlobal(surface);
            }
        }

        /// <summary>The bytes the splash picture saves into a stream.</summary>
        public byte[] SaveSplash()
        {
            object picture = Application.Attributes["SplashScreen"];
            var stream = new CalbeTroCommon.CSimpleByteStreamClass();
            picture.GetType().GetMethod("SaveAsFile").Invoke(picture, new object[] { stream, 1 });
            return stream.Data;
        }

        public void OnPropertyChanged(object Source, ISBDPropertyNotifyDetails Details)
        {
            PropertyChanges.Add(((ISBDCommand)Source).Name + ":" + Details.Identifier);
        }
    }

    public class ShellAttributes : ISBDAttributes
    {
        readonly Hashtable _map = new Hashtable();
        public object this[string Name] { get { return _map[Name]; } }
        public int Count { get { return _map.Count; } }
        public void Add(string Name, ref object Value) { _map.Add(Name, Value); }
        public void Remove(string Name) { _map.Remove(Name); }
        public void Clear() { _map.Clear(); }
    }

    public abstract class Service : ISBDService
    {
        protected Service(Guid identifier) { Identifier = identifier; }
        public Guid Identifier { get; private set; }
        public ISBDServiceSite Site { get; set; }
    }

    public class UserInterface : Service, ISBDUserInterfaceService, ISBDOperationNotify2
    {
        readonly Shell _shell;

        public UserInterface(Shell shell) : base(Shell.UserInterfaceService) { _shell = shell; }

        /// <summary>The main window's handle, a number the native stand-in keeps a caption for.</summary>
        public IntPtr hWnd { get { return new IntPtr(0x5BD); } }
        /// <summary>When set, invoked operations are cancelled.</summary>
        public bool CancelOperations;
        public List<string> Operations = new List<string>();

        public ISBDService GetService(Guid Identifier) { return _shell.GetService(Identifier); }

        public void OnOperationInvoked(DALRONOOperationType Type, object Source, ISBDAttributes Attributes)
        {
            OnOperationInvokedEx(Type, Source, Attributes);
        }

        public bool OnOperationInvokedEx(DALRONOOperationType Type, object Source, ISBDAttributes Attributes)
        {
            Operations.Add(Type + ":" + ((ISBDCommand)Attributes["Command"]).Name);
            return !CancelOperations;
        }
    }

    public class Option : ISBDOption
    {
        public Option(ISBDCommand command, Shell shell) { Command = command; Children = new Options(shell); Width = -1; Height = -1; }
        public ISBDCommand Command { get; private set; }
        public bool BeginGroup { get; set; }
        public int Width { get; set; }
        public int Height { get; set; }
        public ISBDOptions Children { get; private set; }
        public IList<Option> Items { get { return ((Options)Children).Items; } }
    }

    public class Options : ISBDOptions
    {
        readonly Shell _shell;
        public Options(Shell shell) { _shell = shell; Items = new List<Option>(); }
        public IList<Option> Items { get; private set; }

        public ISBDOption Add(ISBDCommand Command, ref object Before)
        {
            var option = new Option(Command, _shell);
            int index = Items.IndexOf(Before as Option);
            Items.Insert(index < 0 ? Items.Count : index, option);
            var notify = Command as ISBDSupportsPropertyNotify;
            if (notify != null)
                notify.Add(_shell);
            return option;
        }
    }

    public class Menu : Service, ISBDMenuService
    {
        public Menu(Shell shell) : base(Shell.MenuService) { Options = new Options(shell); }
        public ISBDOptions Options { get; private set; }
        public IList<Option> Items { get { return ((Options)Options).Items; } }

        public IEnumerable<Option> All() { return All(Items); }

        static IEnumerable<Option> All(IEnumerable<Option> options)
        {
            return options.SelectMany(o => new[] { o }.Concat(All(o.Items)));
        }
    }

    /// <summary>Cuts a loaded image strip into one square image per command.</summary>
    public class Images : Service, ISBDImageService
    {
        public Images() : base(Shell.ImageService) { }
        public Dictionary<string, Bitmap> ByCommand = new Dictionary<string, Bitmap>();

        public void LoadFromStream(IStream Stream, string[] Commands, int Width, int Height, DALRONOImageState State)
        {
            var bytes = new MemoryStream();
            var buffer = new byte[4096];
            int read;
            for (Stream.Read(buffer, buffer.Length, out read); read > 0; Stream.Read(buffer, buffer.Length, out read))
                bytes.Write(buffer, 0, read);
            using (var strip = new Bitmap(bytes))
            {
                for (int i = 0; i < Commands.Length && (i + 1) * Width <= strip.Width; i++)
                    ByCommand[Commands[i]] = strip.Clone(new Rectangle(i * Width, 0, Width, Height), strip.PixelFormat);
            }
        }
    }

    public class WindowManager : Service, ISBDWindowManagerService
    {
        public WindowManager() : base(Shell.WindowManagerService) { Windows = new WindowList(); }
        public ISBDWindows Windows { get; private set; }
        public IList<ISBDWindow> Items { get { return ((WindowList)Windows).Items; } }
    }

    public class WindowList : ISBDWindows
    {
        public List<ISBDWindow> Items = new List<ISBDWindow>();
        /// <summary>A window is shown when it is added.</summary>
        public void Add(ISBDWindow Window, DALRONOWindowType Type, ref object Before)
        {
            Items.Add(Window);
            Window.OnActivate(null);
        }
        public void Remove(ref object Window) { Items.Remove((ISBDWindow)Window); }
    }
}
