// Stand-in for the desktop platform's interop assemblies (CalbeTroPlatformInterfaces,
// CalbeTroPlatformUIInterfaces, CalbeTroCommon) as plain managed types: only what the framework
// library uses or implements. There is no COM here.
using System;
using System.Runtime.InteropServices;

namespace CalbeTroPlatformInterfaces
{
    public enum DALRONOOperationType { DALRONO_OPERATION_COMMAND }

    public interface ISBDAttributes
    {
        object this[string Name] { get; }
        int Count { get; }
        void Add(string Name, ref object Value);
        void Remove(string Name);
        void Clear();
    }

    public interface ISBDServiceSite
    {
        ISBDService Service { get; set; }
        ISBDService GetService(Guid Identifier);
    }

    public interface ISBDService
    {
        Guid Identifier { get; }
        ISBDServiceSite Site { get; set; }
    }

    public interface ISBDServices
    {
        ISBDService get_Item(ref object Value);
        void Add(ISBDService Service);
        void Remove(ISBDService Service);
        void Clear();
        int Count { get; }
    }

    public interface ISBDApplicationSite
    {
        ISBDService GetService(Guid Identifier);
    }

    public interface ISBDApplication
    {
        Guid Identifier { get; }
        string Name { get; }
        ISBDAttributes Attributes { get; }
        ISBDApplicationSite Site { get; set; }
        ISBDService GetService(Guid Identifier);
        void Startup();
        void Shutdown();
    }

    public interface ISBDOperationNotify
    {
        void OnOperationInvoked(DALRONOOperationType Type, object Source, ISBDAttributes Attributes);
    }

    /// <summary>Like ISBDOperationNotify, but can cancel the operation by returning false.</summary>
    public interface ISBDOperationNotify2 : ISBDOperationNotify
    {
        bool OnOperationInvokedEx(DALRONOOperationType Type, object Source, ISBDAttributes Attributes);
    }

    public interface ISBDPropertyNotifyDetails
    {
        object get_Item(string Name);
        int Identifier { get; }
        void Parent(out object Source, out ISBDPropertyNotifyDetails Details);
    }

    public interface ISBDPropertyNotify
    {
        void OnPropertyChanged(object Source, ISBDPropertyNotifyDetails Details);
    }

    public interface ISBDSupportsPropertyNotify
    {
        void Add(ISBDPropertyNotify Notify);
        void Remove(ISBDPropertyNotify Notify);
    }
}

namespace CalbeTroPlatformUIInterfaces
{
    using CalbeTroPlatformInterfaces;

    public enum DALRONOCommandType
    {
        DALRONO_COMMAND_BUTTON, DALRONO_COMMAND_IMAGE, DALRONO_COMMAND_LABEL, DALRONO_COMMAND_PROGRESSBAR,
        DALRONO_COMMAND_WEBLINK_URL, DALRONO_COMMAND_WEBLINK_DOWNLOAD
    }

    public enum DALRONOWindowType { DALRONO_TYPE_HOSTED, DALRONO_TYPE_WINDOW }

    public enum DALRONOImageState { DALRONO_IMAGE_NORMAL, DALRONO_IMAGE_DISABLED }

    public enum DALRONOLabelAlignment { DALRONO_LABEL_ALIGN_LEFT, DALRONO_LABEL_ALIGN_CENTER, DALRONO_LABEL_ALIGN_RIGHT }

    [StructLayout(LayoutKind.Sequential)]
    public struct tagSBDMSG
    {
        public IntPtr hWnd;
        public uint message;
        public uint wParam;
        public int lParam;
        public int lResult;
    }

    /// <summary>A byte stream, read and written from its current position.</summary>
    public interface IStream
    {
        void Read(byte[] pv, int cb, out int pcbRead);
        void Write(byte[] pv, int cb, out int pcbWritten);
    }

    // The property ids below are the ones the shell is notified with when a property changes.
    public interface ISBDCommand
    {
        object InvokeCommand(ISBDAttributes Attributes);
        [DispId(1)] ISBDApplication Application { get; set; }
        [DispId(2)] string Name { get; }
        [DispId(3)] ISBDAttributes Attributes { get; set; }
        [DispId(4)] bool Visible { get; set; }
        [DispId(5)] string HotKey { get; set; }
        [DispId(6)] bool Enabled { get; set; }
        [DispId(7)] int HelpContext { get; set; }
        [DispId(8)] DALRONOCommandType Type { get; }
    }

    public interface ISBDCommandButton : ISBDCommand
    {
        [DispId(101)] string Caption { get; set; }
        [DispId(102)] bool Checked { get; set; }
        [DispId(103)] string ToolTip { get; set; }
    }

    public interface ISBDCommandImage : ISBDCommand { }

    public interface ISBDCommandLabel : ISBDCommand
    {
        [DispId(101)] string Caption { get; set; }
        [DispId(104)] uint ForeColor { get; set; }
        [DispId(105)] uint BackColor { get; set; }
        [DispId(106)] DALRONOLabelAlignment Alignment { get; set; }
        [DispId(107)] bool Bold { get; set; }
    }

    public interface ISBDCommandProgressBar : ISBDCommand
    {
        [DispId(108)] ISBDCommand CancelCommand { get; set; }
        [DispId(109)] int Max { get; set; }
        [DispId(110)] int Current { get; set; }
    }

    public interface ISBDCommandWebLinkUrl : ISBDCommandButton
    {
        [DispId(111)] string Target { get; set; }
        [DispId(112)] DALRONOWindowType Style { get; set; }
    }

    public interface ISBDCommandWebLinkDownload : ISBDCommandButton
    {
        [DispId(111)] string Target { get; set; }
        [DispId(113)] string Destination { get; set; }
    }

    public interface ISBDCommands
    {
        int Count { get; }
        ISBDCommand get_Item(ref object index);
        void Add(ISBDCommand command, ref object before);
        void Remove(ref object value);
        void Clear();
    }

    public interface ISBDApplicationUserInterfaceService : ISBDService
    {
        string Name { get; }
        ISBDAttributes Attributes { get; }
        void Startup();
        void Shutdown();
        void OnIdle();
        void OnActivate(ISBDApplication Previous);
        void OnDeactivate(ISBDApplication Next);
        bool PreTranslateMessage(ref tagSBDMSG message);
        object InvokeCommand(ISBDCommand Command, ISBDAttributes Attributes);
        ISBDService GetService(Guid Identifier);
    }

    public interface ISBDUserInterfaceService : ISBDService
    {
        IntPtr hWnd { get; }
        ISBDService GetService(Guid Identifier);
    }

    public interface ISBDWindowSite { }

    public interface ISBDWindow
    {
        IntPtr hWnd { get; }
        string Name { get; }
        int HelpContext { get; }
        ISBDWindowSite Site { get; set; }
        void OnActivate(ISBDWindow Prev);
        void OnDeactivate(ISBDWindow Next);
    }

    public interface ISBDWindow2 : ISBDWindow
    {
        bool CanSubclass { get; }
    }

    public interface ISBDWindows
    {
        void Add(ISBDWindow Window, DALRONOWindowType Type, ref object Before);
        void Remove(ref object Window);
    }

    public interface ISBDWindowManagerService : ISBDService
    {
        ISBDWindows Windows { get; }
    }

    public interface ISBDImageService : ISBDService
    {
        void LoadFromStream(IStream Stream, string[] Commands, int Width, int Height, DALRONOImageState State);
    }

    public interface ISBDOptions
    {
        ISBDOption Add(ISBDCommand Command, ref object Before);
    }

    public interface ISBDOption
    {
        ISBDCommand Command { get; }
        bool BeginGroup { get; set; }
        int Width { get; set; }
        int Height { get; set; }
        ISBDOptions Children { get; }
    }

    /// <summary>The menu: its options are filled by the application.</summary>
    public interface ISBDMenuService : ISBDService
    {
        ISBDOptions Options { get; }
    }
}

namespace CalbeTroCommon
{
    using System.IO;
    using CalbeTroPlatformUIInterfaces;

    public interface ISimpleByteStream
    {
        byte[] Data { get; set; }
    }

    public interface CSimpleByteStream : ISimpleByteStream, IStream { }

    public class CSimpleByteStreamClass : CSimpleByteStream
    {
        MemoryStream _stream = new MemoryStream();

        public byte[] Data
        {
            get { return _stream.ToArray(); }
            set { _stream = new MemoryStream(); _stream.Write(value, 0, value.Length); _stream.Position = 0; }
        }

        public void Read(byte[] pv, int cb, out int pcbRead) { pcbRead = _stream.Read(pv, 0, cb); }

        public void Write(byte[] pv, int cb, out int pcbWritten) { _stream.Write(pv, 0, cb); pcbWritten = cb; }
    }
}
