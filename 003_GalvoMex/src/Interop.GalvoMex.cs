/*
 * Declares the managed bindings of a COM type library so .NET code can create its coclasses and
 * call them: a CSV data source, error, field, field-list and record collections, a transformation
 * and an import engine. The records a source reads can go to a transformation and come back as a
 * new CRecords, and the import engine is handed a source, a sink and an MSXML schema before Import
 * runs. Apart from the two sink helpers, every member is extern: the runtime supplies the body and
 * forwards each call to the COM object by vtable slot or dispatch ID. Progress values travel back
 * as doubles through events, and the sink helpers pass each one to a stored delegate.
 */
namespace GalvoMex
{
    using System;
    using System.Runtime.CompilerServices;
    using System.Runtime.InteropServices;

    /// <summary>
    /// ClassInterfaceType.None means no class interface is generated, so COM reaches this object
    /// only through _IImportEngineEvents.
    /// </summary>
    [ClassInterface(ClassInterfaceType.None)]
    public sealed class _IImportEngineEvents_SinkHelper : _IImportEngineEvents
    {
        /// <summary>
        /// Null means no handler is attached, and incoming ProgressEvent calls are then dropped
        /// without error.
        /// </summary>
        public _IImportEngineEvents_ProgressEventEventHandler m_ProgressEventDelegate;
        /// <summary>
        /// Public and writable by any caller; the constructor only sets it to zero.
        /// </summary>
        public int m_dwCookie;

        /// <summary>
        /// The delegate runs on whichever thread makes the callback, before this method returns, so
        /// a slow handler delays the COM caller.
        /// </summary>
        public void ProgressEvent(double a)
        {
            if (this.m_ProgressEventDelegate != null)
            {
                this.m_ProgressEventDelegate(a);
            }
        }

        /// <summary>
        /// Internal, so only code in this assembly can create a helper; it starts with no delegate
        /// and a zero cookie.
        /// </summary>
        internal _IImportEngineEvents_SinkHelper()
        {
            this.m_dwCookie = 0;
            this.m_ProgressEventDelegate = null;
        }
    }

    /// <summary>
    /// Same pattern as the import engine helper, but for the data source's IDataSourceEvents
    /// callbacks.
    /// </summary>
    [ClassInterface(ClassInterfaceType.None)]
    public sealed class IDataSourceEvents_SinkHelper : IDataSourceEvents
    {
        public IDataSourceEvents_ProgressEventHandler m_ProgressDelegate;
        public int m_dwCookie;

        /// <summary>
        /// Forwards the progress value unchanged when a delegate is set; otherwise the value is
        /// discarded.
        /// </summary>
        public void Progress(double a)
        {
            if (this.m_ProgressDelegate != null)
            {
                this.m_ProgressDelegate(a);
            }
        }

        internal IDataSourceEvents_SinkHelper()
        {
            this.m_dwCookie = 0;
            this.m_ProgressDelegate = null;
        }
    }

    /// <summary>
    /// The ComSourceInterfaces string is a null-separated list of source interface names ending in
    /// a double null; the runtime uses it to find the outgoing interface behind the Progress event.
    /// </summary>
    [ComImport, Guid("C8D84AE6-9EC2-4C69-8EEC-C6BCF9FB13D3"), TypeLibType(TypeLibTypeFlags.FCanCreate), ClassInterface(ClassInterfaceType.None), ComSourceInterfaces("GalvoMex.IDataSourceEvents\0\0")]
    public class CCSVDataSourceClass : IDataSource, CCSVDataSource, IDataSourceEvents_Event, IDataSourceError
    {
        /// <summary>
        /// The add and remove accessors come from the runtime, which connects each handler to the
        /// object's IDataSourceEvents callbacks.
        /// </summary>
        public virtual extern event IDataSourceEvents_ProgressEventHandler Progress;
        /// <summary>
        /// Name goes out as a BSTR and Value as a VARIANT passed by reference, so the COM side may
        /// change the caller's variable.
        /// </summary>
        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime), DispId(3)]
        public virtual extern void SetParameter([In, MarshalAs(UnmanagedType.BStr)] string Name, [In, MarshalAs(UnmanagedType.Struct)] ref object Value);
        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime), DispId(4)]
        public virtual extern void Load([In, MarshalAs(UnmanagedType.BStr)] string FileName);
        /// <summary>
        /// The caller supplies the CErrors collection, and Read returns the records it built as a
        /// CRecords interface.
        /// </summary>
        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime), DispId(5)]
        [return: MarshalAs(UnmanagedType.Interface)]
        public virtual extern CRecords Read([In, MarshalAs(UnmanagedType.Interface)] CErrors Errors);
        /// <summary>
        /// Comes from IDataSourceError and has no DispId; it takes one IError pointer and returns
        /// another.
        /// </summary>
        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
        [return: MarshalAs(UnmanagedType.Interface)]
        public virtual extern IError SpecialiseError([In, MarshalAs(UnmanagedType.Interface)] IError error);
    }

    [ComImport, Guid("5EA6C618-A38B-4C82-B7D4-616D64AFDACF"), TypeLibType(TypeLibTypeFlags.FCanCreate), ClassInterface(ClassInterfaceType.None)]
    public class CErrorsClass : IErrors, CErrors
    {
        /// <summary>
        /// Source is marshaled as IDispatch, so the object passed must support dispatch; the two
        /// ints pass through unchanged.
        /// </summary>
        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime), DispId(3)]
        public virtual extern void Add([In, MarshalAs(UnmanagedType.IDispatch)] object Source, [In, MarshalAs(UnmanagedType.BStr)] string Description, [In] int ErrorCode, [In] int HelpContext);
        /// <summary>
        /// Takes an existing IError, unlike Add, which takes its parts separately.
        /// </summary>
        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime), DispId(4)]
        public virtual extern void AddError([In, MarshalAs(UnmanagedType.Interface)] IError error);
    }

    [ComImport, Guid("A282EF21-7A42-4A3B-9317-EBC1490A25A7"), TypeLibType(TypeLibTypeFlags.FCanCreate), ClassInterface(ClassInterfaceType.None)]
    public class CFieldClass : IField, CField
    {
        /// <summary>
        /// get_Value and set_Value share DispId 4 because they are the read and write halves of a
        /// single Value property.
        /// </summary>
        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime), SpecialName, DispId(4)]
        [return: MarshalAs(UnmanagedType.Struct)]
        public virtual extern object get_Value();
        /// <summary>
        /// The new value travels as a VARIANT by reference, so the argument must be a variable.
        /// </summary>
        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime), SpecialName, DispId(4)]
        public virtual extern void set_Value([In, MarshalAs(UnmanagedType.Struct)] ref object pVal);
        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime), SpecialName, DispId(5)]
        [return: MarshalAs(UnmanagedType.Struct)]
        public virtual extern object get_DefaultValue();
        /// <summary>
        /// Shares DispId 5 with get_DefaultValue as the write half of the same property.
        /// </summary>
        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime), SpecialName, DispId(5)]
        public virtual extern void set_DefaultValue([In, MarshalAs(UnmanagedType.Struct)] ref object pVal);
        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime), DispId(11)]
        [return: MarshalAs(UnmanagedType.Struct)]
        public virtual extern object GetSetting([In, MarshalAs(UnmanagedType.BStr)] string setting);
        /// <summary>
        /// Unlike set_Value, newVal is passed by value, so the COM side cannot change the caller's
        /// variable.
        /// </summary>
        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime), DispId(12)]
        public virtual extern void SetSetting([In, MarshalAs(UnmanagedType.BStr)] string setting, [In, MarshalAs(UnmanagedType.Struct)] object newVal);
        /// <summary>
        /// Returns the copy through the CField interface.
        /// </summary>
        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime), DispId(13)]
        [return: MarshalAs(UnmanagedType.Interface)]
        public virtual extern CField Clone([In] bool recurse);
        /// <summary>
        /// The destination is an existing CField supplied by the caller.
        /// </summary>
        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime), DispId(14)]
        public virtual extern void CopySettingsTo([In, MarshalAs(UnmanagedType.Interface)] CField destField);
    }

    [ComImport, Guid("0DBE004B-D8C2-4647-8FC5-C09DAC1C1907"), ClassInterface(ClassInterfaceType.None), TypeLibType(TypeLibTypeFlags.FCanCreate)]
    public class CFieldErrorsClass : IFieldErrors, CFieldErrors
    {
        /// <summary>
        /// Source is typed as a CField here, where CErrorsClass.Add takes any dispatch object.
        /// </summary>
        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime), DispId(3)]
        public virtual extern void Add([In, MarshalAs(UnmanagedType.Interface)] CField Source, [In, MarshalAs(UnmanagedType.BStr)] string Description, [In] int ErrorCode, [In] int HelpContext);
    }

    [ComImport, Guid("0199677C-0359-4CCE-8ABC-E06A730D3055"), ClassInterface(ClassInterfaceType.None), TypeLibType(TypeLibTypeFlags.FCanCreate)]
    public class CFieldsClass : IFields, CFields
    {
        /// <summary>
        /// The field is passed as a CField interface pointer.
        /// </summary>
        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime), DispId(3)]
        public virtual extern void Add([In, MarshalAs(UnmanagedType.Interface)] CField Field);
        /// <summary>
        /// The ID string is marshaled as a BSTR and the match comes back as a CField.
        /// </summary>
        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime), DispId(4)]
        [return: MarshalAs(UnmanagedType.Interface)]
        public virtual extern CField Find([In, MarshalAs(UnmanagedType.BStr)] string ID);
        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime), DispId(5)]
        public virtual extern void CleanUp();
    }

    /// <summary>
    /// Its ComSourceInterfaces entry names _IImportEngineEvents, which
    /// _IImportEngineEvents_SinkHelper implements, so ProgressEvent handlers attach through that
    /// interface.
    /// </summary>
    [ComImport, Guid("E4BF2D69-056E-4009-87F2-44CDE2F8AAD9"), TypeLibType(TypeLibTypeFlags.FCanCreate), ClassInterface(ClassInterfaceType.None), ComSourceInterfaces("GalvoMex._IImportEngineEvents\0\0")]
    public class CImportEngineClass : IImportEngine, CImportEngine, _IImportEngineEvents_Event
    {
        /// <summary>
        /// Handlers receive a double progress value, as the sink helper's ProgressEvent forwards
        /// it.
        /// </summary>
        public virtual extern event _IImportEngineEvents_ProgressEventEventHandler ProgressEvent;
        /// <summary>
        /// The let_ methods are write-only property puts with no getters here; DataSource accepts a
        /// CCSVDataSource rather than the wider IDataSource.
        /// </summary>
        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime), SpecialName, DispId(1)]
        public virtual extern void let_DataSource([In, MarshalAs(UnmanagedType.Interface)] CCSVDataSource pVal);
        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime), SpecialName, DispId(2)]
        public virtual extern void let_DataSink([In, MarshalAs(UnmanagedType.Interface)] IDataSink pVal);
        /// <summary>
        /// The schema is an MSXML2.IXMLDOMDocument2, the same type CTransformationClass.Load
        /// accepts.
        /// </summary>
        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime), SpecialName, DispId(3)]
        public virtual extern void let_SourceSchema([In, MarshalAs(UnmanagedType.Interface)] MSXML2.IXMLDOMDocument2 pVal);
        /// <summary>
        /// Source is a BSTR, and errors come back through the out parameter as a fresh CErrors, so
        /// the caller does not supply one.
        /// </summary>
        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime), DispId(4)]
        public virtual extern void Import([In, MarshalAs(UnmanagedType.BStr)] string Source, [MarshalAs(UnmanagedType.Interface)] out CErrors pErrors);
    }

    [ComImport, Guid("C534EA78-0A5F-4BAC-BE59-9CC4E38BC298"), TypeLibType(TypeLibTypeFlags.FCanCreate), ClassInterface(ClassInterfaceType.None)]
    public class CRecordsClass : IRecords, CRecords
    {
        /// <summary>
        /// Takes one CRecord at a time.
        /// </summary>
        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime), DispId(3)]
        public virtual extern void Add([In, MarshalAs(UnmanagedType.Interface)] CRecord Record);
    }

    /// <summary>
    /// The public members answer calls made through the class and ITransformation2; the explicit
    /// ITransformation members further down answer calls made through ITransformation.
    /// </summary>
    [ComImport, Guid("DB95F017-3AF3-4F79-9B37-9FB9A5F150DC"), ClassInterface(ClassInterfaceType.None), TypeLibType(TypeLibTypeFlags.FCanCreate)]
    public class CTransformationClass : ITransformation2, CTransformation, ITransformation
    {
        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime), DispId(1)]
        public virtual extern void Load([In, MarshalAs(UnmanagedType.Interface)] MSXML2.IXMLDOMDocument2 Schema);
        /// <summary>
        /// Get and set share DispId 2 as the two halves of one property holding a CFields
        /// collection.
        /// </summary>
        [DispId(2)]
        public virtual extern CFields SinkFields { [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime), DispId(2)] [return: MarshalAs(UnmanagedType.Interface)] get; [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime), DispId(2)] [param: In, MarshalAs(UnmanagedType.Interface)] set; }
        /// <summary>
        /// Takes the source records and a caller-supplied CErrors and returns the transformed
        /// records as a new CRecords reference.
        /// </summary>
        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime), DispId(3)]
        [return: MarshalAs(UnmanagedType.Interface)]
        public virtual extern CRecords Transform([In, MarshalAs(UnmanagedType.Interface)] CRecords Source, [In, MarshalAs(UnmanagedType.Interface)] CErrors Errors);
        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime), DispId(4)]
        [return: MarshalAs(UnmanagedType.Interface)]
        public virtual extern CField TransformErrorField([In, MarshalAs(UnmanagedType.Interface)] CField sinkField);
        /// <summary>
        /// Explicit implementation, reached only by casting to ITransformation; it carries no
        /// DispId.
        /// </summary>
        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
        extern void ITransformation.Load([In, MarshalAs(UnmanagedType.Interface)] MSXML2.IXMLDOMDocument2 Schema);
        /// <summary>
        /// The same property as the public SinkFields, reached through ITransformation.
        /// </summary>
        extern CFields ITransformation.SinkFields
        {
            [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
            [return: MarshalAs(UnmanagedType.Interface)]
            get;
            [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
            [param: In, MarshalAs(UnmanagedType.Interface)]
            set;
        }
        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
        [return: MarshalAs(UnmanagedType.Interface)]
        extern CRecords ITransformation.Transform([In, MarshalAs(UnmanagedType.Interface)] CRecords Source, [In, MarshalAs(UnmanagedType.Interface)] CErrors Errors);
        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
        [return: MarshalAs(UnmanagedType.Interface)]
        extern CField ITransformation.TransformErrorField([In, MarshalAs(UnmanagedType.Interface)] CField sinkField);
    }

    /// <summary>
    /// Values follow declaration order from zero; for example _dalrono_ft_Decimal is 3, so
    /// reordering or inserting a member shifts every number after it.
    /// </summary>
    [Guid("FBA023CE-3797-496B-8AB5-A4879BD009E2")]
    public enum FieldType
    {
        _dalrono_ft_String,
        _dalrono_ft_Boolean,
        _dalrono_ft_Integer,
        _dalrono_ft_Decimal,
        _dalrono_ft_DateTime,
        _dalrono_ft_Fields
    }

    /// <summary>
    /// FDual and FDispatchable let callers reach this interface either by vtable slot or through
    /// IDispatch with the listed DispIds.
    /// </summary>
    [ComImport, Guid("7B13E611-B4FE-454C-9CD5-8FD4CC35B0A9"), TypeLibType(TypeLibTypeFlags.FDual | TypeLibTypeFlags.FDispatchable)]
    public interface IDataSink
    {
        [DispId(1)]
        string Name { [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime), DispId(1)] [return: MarshalAs(UnmanagedType.BStr)] get; }
        [DispId(2)]
        MSXML2.IXMLDOMDocument2 Schema { [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime), DispId(2)] [return: MarshalAs(UnmanagedType.Interface)] get; }
        /// <summary>
        /// Each call writes one record and returns any failure as an IError rather than throwing.
        /// </summary>
        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime), DispId(3)]
        [return: MarshalAs(UnmanagedType.Interface)]
        IError Write([In, MarshalAs(UnmanagedType.Interface)] CRecord Record);
    }

    /// <summary>
    /// Name, Schema and Write are declared again so their vtable slots come first, matching
    /// IDataSink's order; reordering them would send calls to the wrong slot.
    /// </summary>
    [ComImport, Guid("B6FA3C75-D9FF-446E-A7F0-6536653B6786"), TypeLibType(TypeLibTypeFlags.FDual | TypeLibTypeFlags.FDispatchable)]
    public interface IDataSink2 : IDataSink
    {
        [DispId(1)]
        string Name { [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime), DispId(1)] [return: MarshalAs(UnmanagedType.BStr)] get; }
        [DispId(2)]
        MSXML2.IXMLDOMDocument2 Schema { [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime), DispId(2)] [return: MarshalAs(UnmanagedType.Interface)] get; }
        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime), DispId(3)]
        [return: MarshalAs(UnmanagedType.Interface)]
        IError Write([In, MarshalAs(UnmanagedType.Interface)] CRecord Record);
        /// <summary>
        /// Write-only: the CFields can be handed to the sink but not read back through this
        /// interface.
        /// </summary>
        [DispId(4)]
        CFields UnusedFields { [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime), DispId(4)] [param: In, MarshalAs(UnmanagedType.Interface)] set; }
    }

    /// <summary>
    /// Declares SetParameter, Load and Read in vtable order with the same DispIds 3 to 5 that
    /// CCSVDataSourceClass uses.
    /// </summary>
    [ComImport, Guid("78AAA04B-F2C9-4918-B2BB-41052E3C03CC"), TypeLibType(TypeLibTypeFlags.FDual | TypeLibTypeFlags.FDispatchable)]
    public interface IDataSource
    {
        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime), DispId(3)]
        void SetParameter([In, MarshalAs(UnmanagedType.BStr)] string Name, [In, MarshalAs(UnmanagedType.Struct)] ref object Value);
        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime), DispId(4)]
        void Load([In, MarshalAs(UnmanagedType.BStr)] string FileName);
        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime), DispId(5)]
        [return: MarshalAs(UnmanagedType.Interface)]
        CRecords Read([In, MarshalAs(UnmanagedType.Interface)] CErrors Errors);
    }
}
