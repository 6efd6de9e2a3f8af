namespace GalvoMex
{
    using System;
    using System.Runtime.InteropServices;

    /// <summary>
    /// The classes' default interfaces: each carries its class's default interface GUID and names
    /// the class that creates it, and the classes with events add their event interface.
    /// </summary>
    [ComImport, Guid("0D73DB22-4CC6-46FB-8453-8FD40DB77316"), CoClass(typeof(CImportEngineClass))]
    public interface CImportEngine : IImportEngine, _IImportEngineEvents_Event
    {
    }

    [ComImport, Guid("78AAA04B-F2C9-4918-B2BB-41052E3C03CC"), CoClass(typeof(CCSVDataSourceClass))]
    public interface CCSVDataSource : IDataSource, IDataSourceEvents_Event
    {
    }

    [ComImport, Guid("F34A057F-666B-4D28-A8BB-D06E200B19C7"), CoClass(typeof(CErrorsClass))]
    public interface CErrors : IErrors
    {
    }

    [ComImport, Guid("F4C557D7-EB8B-4EC7-B4F7-0832CA26A0FE"), CoClass(typeof(CFieldClass))]
    public interface CField : IField
    {
    }

    [ComImport, Guid("F9BECA15-BFB7-4A99-B014-FB0A4D0190D2"), CoClass(typeof(CFieldsClass))]
    public interface CFields : IFields
    {
    }

    [ComImport, Guid("E53E1A23-D3A8-47C5-95B4-E6FD9ACE2E95"), CoClass(typeof(CFieldErrorsClass))]
    public interface CFieldErrors : IFieldErrors
    {
    }

    [ComImport, Guid("60B871FF-E084-4135-A1E9-AA0706E89827"), CoClass(typeof(CRecordsClass))]
    public interface CRecords : IRecords
    {
    }

    [ComImport, Guid("F39C1A67-C827-4462-A272-0B3DB78204CD"), CoClass(typeof(CTransformationClass))]
    public interface CTransformation : ITransformation2
    {
    }

    /// <summary>
    /// A record as the component passes it; nothing here calls its members.
    /// </summary>
    [ComImport, Guid("3A0C1E52-7B4D-4F6A-9E21-5C8D0F3B6A71"), InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    public interface CRecord
    {
    }

    /// <summary>
    /// An error as the component passes it; nothing here calls its members.
    /// </summary>
    [ComImport, Guid("9D4E2B61-0C7F-4A3E-B158-2F6A7C9E4D03"), InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    public interface IError
    {
    }

    /// <summary>
    /// The engine's event as .NET sees it. The runtime builds the named provider, which advises a
    /// sink on the component's connection point for each handler.
    /// </summary>
    [ComEventInterface(typeof(_IImportEngineEvents), typeof(_IImportEngineEvents_EventProvider)), ComVisible(false)]
    public interface _IImportEngineEvents_Event
    {
        event _IImportEngineEvents_ProgressEventEventHandler ProgressEvent;
    }

    [ComEventInterface(typeof(IDataSourceEvents), typeof(IDataSourceEvents_EventProvider)), ComVisible(false)]
    public interface IDataSourceEvents_Event
    {
        event IDataSourceEvents_ProgressEventHandler Progress;
    }

    internal sealed partial class _IImportEngineEvents_EventProvider
    {
        event _IImportEngineEvents_ProgressEventEventHandler _IImportEngineEvents_Event.ProgressEvent
        {
            add { add_ProgressEvent(value); }
            remove { remove_ProgressEvent(value); }
        }

        /// <summary>
        /// Unadvises every sink still listed and releases the connection point.
        /// </summary>
        private void Finalize()
        {
            System.Threading.Monitor.Enter(this);
            try
            {
                if (m_ConnectionPoint != null)
                {
                    foreach (_IImportEngineEvents_SinkHelper oSink in m_aEventSinkHelpers)
                        m_ConnectionPoint.Unadvise(oSink.m_dwCookie);
                    m_aEventSinkHelpers = null;
                    Marshal.ReleaseComObject(m_ConnectionPoint);
                    m_ConnectionPoint = null;
                }
            }
            finally
            {
                System.Threading.Monitor.Exit(this);
            }
        }
    }

    internal sealed partial class IDataSourceEvents_EventProvider
    {
        event IDataSourceEvents_ProgressEventHandler IDataSourceEvents_Event.Progress
        {
            add { add_Progress(value); }
            remove { remove_Progress(value); }
        }

        /// <summary>
        /// Unadvises every sink still listed and releases the connection point.
        /// </summary>
        private void Finalize()
        {
            System.Threading.Monitor.Enter(this);
            try
            {
                if (m_ConnectionPoint != null)
                {
                    foreach (IDataSourceEvents_SinkHelper oSink in m_aEventSinkHelpers)
                        m_ConnectionPoint.Unadvise(oSink.m_dwCookie);
                    m_aEventSinkHelpers = null;
                    Marshal.ReleaseComObject(m_ConnectionPoint);
                    m_ConnectionPoint = null;
                }
            }
            finally
            {
                System.Threading.Monitor.Exit(this);
            }
        }
    }
}
