// Stand-in for the MSXML interop assembly: the schema document type that the import component's
// declarations name. No members are called.
using System.Runtime.InteropServices;

namespace MSXML2
{
    [ComImport, Guid("2933BF95-7B36-11D2-B20E-00C04F983E60"), InterfaceType(ComInterfaceType.InterfaceIsDual)]
    public interface IXMLDOMDocument2
    {
    }
}
