#pragma warning disable 1591

namespace GalvoMex
{
    using System;
    using System.Runtime.InteropServices;
    
    
    /// <summary>
    /// With InterfaceIsIDispatch, calls on this interface go through IDispatch.Invoke by DISPID
    /// rather than through a vtable slot, so the DISPID of each member is what must match the COM
    /// side.
    /// </summary>
    [System.Runtime.InteropServices.ComImport()]
    [System.Runtime.InteropServices.GuidAttribute("BC0DE1ED-6104-4AFB-9110-DEFF48A2AFE3")]
    [System.Runtime.InteropServices.InterfaceTypeAttribute(System.Runtime.InteropServices.ComInterfaceType.InterfaceIsIDispatch)]
    [System.Runtime.InteropServices.TypeLibTypeAttribute(System.Runtime.InteropServices.TypeLibTypeFlags.FDispatchable)]
    public interface _IImportEngineEvents
    {
        
        /// <summary>
        /// The progress value arrives as a double; no range is enforced here.
        /// </summary>
        [System.Runtime.InteropServices.DispIdAttribute(1)]
        void ProgressEvent([System.Runtime.InteropServices.In()] double Progress);
    }
    
    /// <summary>
    /// ComVisible(false) keeps this delegate out of what is exposed to COM; its single double
    /// parameter mirrors ProgressEvent, so a managed handler with this shape fits that callback.
    /// </summary>
    [System.Runtime.InteropServices.ComVisibleAttribute(false)]
    public delegate void _IImportEngineEvents_ProgressEventEventHandler([System.Runtime.InteropServices.In()] double Progress);
    
    /// <summary>
    /// Same dispatch-only pattern as _IImportEngineEvents, under its own GUID.
    /// </summary>
    [System.Runtime.InteropServices.ComImport()]
    [System.Runtime.InteropServices.GuidAttribute("1F23C63F-1F39-4DAF-BDAB-6C84FCD3321B")]
    [System.Runtime.InteropServices.InterfaceTypeAttribute(System.Runtime.InteropServices.ComInterfaceType.InterfaceIsIDispatch)]
    [System.Runtime.InteropServices.TypeLibTypeAttribute( System.Runtime.InteropServices.TypeLibTypeFlags.FDispatchable )]
    public interface IDataSourceEvents
    {
        
        /// <summary>
        /// DISPIDs are scoped to one interface, so reusing 1 here does not clash with
        /// ProgressEvent; the parameter may share the method's name because C# keeps them in
        /// separate scopes.
        /// </summary>
        [System.Runtime.InteropServices.DispIdAttribute(1)]
        void Progress([System.Runtime.InteropServices.In()] double Progress);
    }
    
    /// <summary>
    /// Non-COM-visible delegate whose signature matches Progress above.
    /// </summary>
    [System.Runtime.InteropServices.ComVisibleAttribute(false)]
    public delegate void IDataSourceEvents_ProgressEventHandler([System.Runtime.InteropServices.In()] double Progress);
    
    /// <summary>
    /// InterfaceIsDual means callers may bind either through the vtable, where slot order follows
    /// declaration order, or through IDispatch by DISPID; reordering members breaks early-bound
    /// calls even when DISPIDs stay the same.
    /// </summary>
    [System.Runtime.InteropServices.ComImport()]
    [System.Runtime.InteropServices.GuidAttribute("1DC02CC1-AF12-4553-A5B1-E78B8381B958")]
    [System.Runtime.InteropServices.InterfaceTypeAttribute(System.Runtime.InteropServices.ComInterfaceType.InterfaceIsDual)]
    [System.Runtime.InteropServices.TypeLibTypeAttribute(System.Runtime.InteropServices.TypeLibTypeFlags.FDispatchable | System.Runtime.InteropServices.TypeLibTypeFlags.FDual)]
    public interface IDataSourceError
    {
        /// <summary>
        /// Takes an IError and returns an IError, both marshalled as COM interface pointers.
        /// </summary>
        [System.Runtime.InteropServices.DispIdAttribute(1)]
        [return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.Interface)]
        IError SpecialiseError([System.Runtime.InteropServices.In()] [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.Interface)] IError error);
    }
    
    /// <summary>
    /// Dual collection interface; the three members below occupy vtable slots in the order written.
    /// </summary>
    [System.Runtime.InteropServices.ComImport()]
    [System.Runtime.InteropServices.GuidAttribute("F9BECA15-BFB7-4A99-B014-FB0A4D0190D2")]
    [System.Runtime.InteropServices.InterfaceTypeAttribute(System.Runtime.InteropServices.ComInterfaceType.InterfaceIsDual)]
    [System.Runtime.InteropServices.TypeLibTypeAttribute(System.Runtime.InteropServices.TypeLibTypeFlags.FDispatchable | System.Runtime.InteropServices.TypeLibTypeFlags.FDual)]
    public interface IFields
    {
        
        /// <summary>
        /// The parameter is typed as the CField class but crosses the boundary as an interface
        /// pointer, per the MarshalAs setting.
        /// </summary>
        [System.Runtime.InteropServices.DispIdAttribute(3)]
        void Add([System.Runtime.InteropServices.In()] [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.Interface)] CField Field);
        
        /// <summary>
        /// The lookup key is marshalled as a BSTR; the result comes back as an interface pointer
        /// wrapped as CField.
        /// </summary>
        [System.Runtime.InteropServices.DispIdAttribute(4)]
        [return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.Interface)]
        CField Find([System.Runtime.InteropServices.In()] [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.BStr)] string ID);
        
        /// <summary>
        /// Takes no arguments and returns nothing; the COM object decides what it releases.
        /// </summary>
        [System.Runtime.InteropServices.DispIdAttribute(5)]
        void CleanUp();
    }
    
    /// <summary>
    /// Value and DefaultValue are written as get_/set_ method pairs sharing one DISPID each, as COM
    /// property accessors do, so managed callers use method syntax instead of property syntax.
    /// </summary>
    [System.Runtime.InteropServices.ComImport()]
    [System.Runtime.InteropServices.GuidAttribute("F4C557D7-EB8B-4EC7-B4F7-0832CA26A0FE")]
    [System.Runtime.InteropServices.InterfaceTypeAttribute(System.Runtime.InteropServices.ComInterfaceType.InterfaceIsDual)]
    [System.Runtime.InteropServices.TypeLibTypeAttribute(System.Runtime.InteropServices.TypeLibTypeFlags.FDispatchable | System.Runtime.InteropServices.TypeLibTypeFlags.FDual)]
    public interface IField
    {
        
        /// <summary>
        /// UnmanagedType.Struct on an object means a VARIANT, so the returned object may be a boxed
        /// number, a string, a COM object or null.
        /// </summary>
        [System.Runtime.InteropServices.DispIdAttribute(4)]
        [return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.Struct)]
        object get_Value();

        /// <summary>
        /// The ref parameter requires a variable, not a literal, and [In] limits marshalling to the
        /// inbound direction, so changes made on the COM side are not copied back into the caller's
        /// variable.
        /// </summary>
        [System.Runtime.InteropServices.DispIdAttribute(4)]
        void set_Value([System.Runtime.InteropServices.In()] [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.Struct)] ref object pVal);

        /// <summary>
        /// Same VARIANT-returning getter shape as get_Value, under DISPID 5.
        /// </summary>
        [System.Runtime.InteropServices.DispIdAttribute(5)]
        [return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.Struct)]
        object get_DefaultValue();

        /// <summary>
        /// Same ref-with-[In] setter shape as set_Value.
        /// </summary>
        [System.Runtime.InteropServices.DispIdAttribute(5)]
        void set_DefaultValue([System.Runtime.InteropServices.In()] [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.Struct)] ref object pVal);

        /// <summary>
        /// A named setting, passed as a BSTR, is read back as a VARIANT.
        /// </summary>
        [System.Runtime.InteropServices.DispIdAttribute(11)]
        [return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.Struct)]
        object GetSetting([System.Runtime.InteropServices.In()] [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.BStr)] string setting);
        
        /// <summary>
        /// Unlike set_Value, the new value here is passed by value, so any expression can be
        /// supplied directly.
        /// </summary>
        [System.Runtime.InteropServices.DispIdAttribute(12)]
        void SetSetting([System.Runtime.InteropServices.In()] [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.BStr)] string setting, [System.Runtime.InteropServices.In()] [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.Struct)] object newVal);
        
        /// <summary>
        /// The bool uses default COM interop marshalling, which sends it as a VARIANT_BOOL.
        /// </summary>
        [System.Runtime.InteropServices.DispIdAttribute(13)]
        [return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.Interface)]
        CField Clone([System.Runtime.InteropServices.In()] bool recurse);
        
        /// <summary>
        /// The destination field is passed as an interface pointer; nothing is returned.
        /// </summary>
        [System.Runtime.InteropServices.DispIdAttribute(14)]
        void CopySettingsTo([System.Runtime.InteropServices.In()] [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.Interface)] CField destField);
    }
    
    /// <summary>
    /// The let_ members are property-put methods with no matching getters, so objects handed in
    /// cannot be read back through this interface.
    /// </summary>
    [System.Runtime.InteropServices.ComImport()]
    [System.Runtime.InteropServices.GuidAttribute("0D73DB22-4CC6-46FB-8453-8FD40DB77316")]
    [System.Runtime.InteropServices.InterfaceTypeAttribute(System.Runtime.InteropServices.ComInterfaceType.InterfaceIsDual)]
    [System.Runtime.InteropServices.TypeLibTypeAttribute(System.Runtime.InteropServices.TypeLibTypeFlags.FDispatchable | System.Runtime.InteropServices.TypeLibTypeFlags.FDual)]
    public interface IImportEngine
    {
        
        /// <summary>
        /// The parameter is typed as the CCSVDataSource class rather than an interface, so through
        /// this signature only that class's wrapper can be passed.
        /// </summary>
        [System.Runtime.InteropServices.DispIdAttribute(1)]
        void let_DataSource([System.Runtime.InteropServices.In()] [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.Interface)] CCSVDataSource pVal);

        /// <summary>
        /// The sink is accepted as any IDataSink interface pointer.
        /// </summary>
        [System.Runtime.InteropServices.DispIdAttribute(2)]
        void let_DataSink([System.Runtime.InteropServices.In()] [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.Interface)] IDataSink pVal);

        /// <summary>
        /// The schema is an MSXML2 IXMLDOMDocument2, the same document type ITransformation.Load
        /// accepts.
        /// </summary>
        [System.Runtime.InteropServices.DispIdAttribute(3)]
        void let_SourceSchema([System.Runtime.InteropServices.In()] [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.Interface)] MSXML2.IXMLDOMDocument2 pVal);
        
        /// <summary>
        /// Errors come back through an out parameter with no [In], so whatever the caller's
        /// variable held before the call is not sent; after the call it holds the collection the
        /// COM side returned.
        /// </summary>
        [System.Runtime.InteropServices.DispIdAttribute(4)]
        void Import([System.Runtime.InteropServices.In()] [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.BStr)] string Source, [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.Interface)] out CErrors pErrors);
    }
    
    /// <summary>
    /// Error collection offering two ways to add an entry: from separate parts, or from an existing
    /// IError.
    /// </summary>
    [System.Runtime.InteropServices.ComImport()]
    [System.Runtime.InteropServices.GuidAttribute("F34A057F-666B-4D28-A8BB-D06E200B19C7")]
    [System.Runtime.InteropServices.InterfaceTypeAttribute(System.Runtime.InteropServices.ComInterfaceType.InterfaceIsDual)]
    [System.Runtime.InteropServices.TypeLibTypeAttribute(System.Runtime.InteropServices.TypeLibTypeFlags.FDispatchable | System.Runtime.InteropServices.TypeLibTypeFlags.FDual)]
    public interface IErrors
    {
        
        /// <summary>
        /// Source is marshalled as IDispatch, so the object passed must support late binding; the
        /// code and help context travel as 32-bit ints.
        /// </summary>
        [System.Runtime.InteropServices.DispIdAttribute(3)]
        void Add([System.Runtime.InteropServices.In()] [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.IDispatch)] object Source, [System.Runtime.InteropServices.In()] [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.BStr)] string Description, [System.Runtime.InteropServices.In()] int ErrorCode, [System.Runtime.InteropServices.In()] int HelpContext);
        
        /// <summary>
        /// Adds an IError that already exists instead of building one from separate parts.
        /// </summary>
        [System.Runtime.InteropServices.DispIdAttribute(4)]
        void AddError([System.Runtime.InteropServices.In()] [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.Interface)] IError error);
    }

    
    /// <summary>
    /// Field-specific counterpart of IErrors, declaring only an Add method.
    /// </summary>
    [System.Runtime.InteropServices.ComImport()]
    [System.Runtime.InteropServices.GuidAttribute("E53E1A23-D3A8-47C5-95B4-E6FD9ACE2E95")]
    [System.Runtime.InteropServices.InterfaceTypeAttribute(System.Runtime.InteropServices.ComInterfaceType.InterfaceIsDual)]
    [System.Runtime.InteropServices.TypeLibTypeAttribute(System.Runtime.InteropServices.TypeLibTypeFlags.FDispatchable | System.Runtime.InteropServices.TypeLibTypeFlags.FDual)]
    public interface IFieldErrors
    {
        
        /// <summary>
        /// Same shape as IErrors.Add, except that Source is a CField marshalled as an interface
        /// pointer rather than a general IDispatch object.
        /// </summary>
        [System.Runtime.InteropServices.DispIdAttribute(3)]
        void Add([System.Runtime.InteropServices.In()] [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.Interface)] CField Source, [System.Runtime.InteropServices.In()] [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.BStr)] string Description, [System.Runtime.InteropServices.In()] int ErrorCode, [System.Runtime.InteropServices.In()] int HelpContext);

    }
    
    /// <summary>
    /// Transformation contract: load a schema, expose the sink fields, transform records, and map
    /// sink fields for error reporting.
    /// </summary>
    [System.Runtime.InteropServices.ComImport()]
    [System.Runtime.InteropServices.GuidAttribute("5AAEB2D9-3704-4801-BD48-F05C96A06DD7")]
    [System.Runtime.InteropServices.InterfaceTypeAttribute(System.Runtime.InteropServices.ComInterfaceType.InterfaceIsDual)]
    [System.Runtime.InteropServices.TypeLibTypeAttribute(System.Runtime.InteropServices.TypeLibTypeFlags.FDispatchable | System.Runtime.InteropServices.TypeLibTypeFlags.FDual)]
    public interface ITransformation
    {

        /// <summary>
        /// Takes the schema as an MSXML2 IXMLDOMDocument2 interface pointer.
        /// </summary>
        [System.Runtime.InteropServices.DispIdAttribute(1)]
        void Load([System.Runtime.InteropServices.In()] [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.Interface)] MSXML2.IXMLDOMDocument2 Schema);
        
        /// <summary>
        /// A real property here, unlike the get_/set_ pairs in IField; both accessors carry DISPID
        /// 2 and pass the CFields collection as an interface pointer.
        /// </summary>
        [System.Runtime.InteropServices.DispIdAttribute(2)]
        CFields SinkFields
        {
            [System.Runtime.InteropServices.DispIdAttribute(2)]
            [return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.Interface)]
            get;
            [System.Runtime.InteropServices.DispIdAttribute(2)]
            [param: System.Runtime.InteropServices.In()]
            [param: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.Interface)]
            set;
        }
        
        /// <summary>
        /// The error collection is passed in rather than returned, so entries are added to the
        /// caller's CErrors while the transformed records come back as the result.
        /// </summary>
        [System.Runtime.InteropServices.DispIdAttribute(3)]
        [return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.Interface)]
        CRecords Transform([System.Runtime.InteropServices.In()] [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.Interface)] CRecords Source, [System.Runtime.InteropServices.In()] [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.Interface)] CErrors Errors);
        
        /// <summary>
        /// Takes a sink field and returns a CField, both marshalled as interface pointers.
        /// </summary>
        [System.Runtime.InteropServices.DispIdAttribute(4)]
        [return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.Interface)]
        CField TransformErrorField([System.Runtime.InteropServices.In()] [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.Interface)] CField sinkField);
    }
    
    /// <summary>
    /// COM interop does not carry a base interface's vtable into a ComImport derived interface, so
    /// every ITransformation member is declared again with new, in the same order and with the same
    /// DISPIDs; that keeps the inherited slots first.
    /// </summary>
    [System.Runtime.InteropServices.ComImport()]
    [System.Runtime.InteropServices.GuidAttribute("F39C1A67-C827-4462-A272-0B3DB78204CD")]
    [System.Runtime.InteropServices.InterfaceTypeAttribute(System.Runtime.InteropServices.ComInterfaceType.InterfaceIsDual)]
    [System.Runtime.InteropServices.TypeLibTypeAttribute(System.Runtime.InteropServices.TypeLibTypeFlags.FDispatchable | System.Runtime.InteropServices.TypeLibTypeFlags.FDual)]
    public interface ITransformation2 : ITransformation
    {
        /// <summary>
        /// Redeclared first so it keeps vtable slot one, matching ITransformation.Load.
        /// </summary>
        [System.Runtime.InteropServices.DispIdAttribute(1)]
        new void Load([System.Runtime.InteropServices.In()] [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.Interface)] MSXML2.IXMLDOMDocument2 Schema);
        
        /// <summary>
        /// Redeclared with DISPID 2 on the property and on both accessors, as in the base
        /// interface.
        /// </summary>
        [System.Runtime.InteropServices.DispIdAttribute(2)]
        new CFields SinkFields
        {
            [System.Runtime.InteropServices.DispIdAttribute(2)]
            [return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.Interface)]
            get;
            [System.Runtime.InteropServices.DispIdAttribute(2)]
            [param: System.Runtime.InteropServices.In()]
            [param: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.Interface)]
            set;
        }
        
        /// <summary>
        /// Redeclared Transform with the base signature and DISPID 3, so a caller holding either
        /// interface reaches the same entry.
        /// </summary>
        [System.Runtime.InteropServices.DispIdAttribute(3)]
        [return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.Interface)]
        new CRecords Transform([System.Runtime.InteropServices.In()] [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.Interface)] CRecords Source, [System.Runtime.InteropServices.In()] [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.Interface)] CErrors Errors);
        
        /// <summary>
        /// Last redeclared base member; any member added later to this interface belongs after it.
        /// </summary>
        [System.Runtime.InteropServices.DispIdAttribute(4)]
        [return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.Interface)]
        new CField TransformErrorField([System.Runtime.InteropServices.In()] [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.Interface)] CField sinkField);
    }
    
    /// <summary>
    /// Record collection declaring only Add.
    /// </summary>
    [System.Runtime.InteropServices.ComImport()]
    [System.Runtime.InteropServices.GuidAttribute("60B871FF-E084-4135-A1E9-AA0706E89827")]
    [System.Runtime.InteropServices.InterfaceTypeAttribute(System.Runtime.InteropServices.ComInterfaceType.InterfaceIsDual)]
    [System.Runtime.InteropServices.TypeLibTypeAttribute(System.Runtime.InteropServices.TypeLibTypeFlags.FDispatchable | System.Runtime.InteropServices.TypeLibTypeFlags.FDual)]
    public interface IRecords
    {
        
        /// <summary>
        /// The record is passed as an interface pointer typed as the CRecord class.
        /// </summary>
        [System.Runtime.InteropServices.DispIdAttribute(3)]
        void Add([System.Runtime.InteropServices.In()] [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.Interface)] CRecord Record);
    }
}
#pragma warning restore 1591
