// Stand-in for the MSHTML COM interop assembly (the type library of Internet Explorer's
// mshtml.dll), which no package serves. Declarations only of what Oblera.Win32Channel's Service
// calls, as IDispatch interfaces called by their dispatch ids; the document object of the real
// browser does the work.
using System.Runtime.InteropServices;

namespace MSHTML
{
    [ComImport, Guid("626FC520-A41E-11CF-A731-00A0C9082637"), InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    public interface IHTMLDocument
    {
    }

    [ComImport, Guid("332C4425-26CB-11D0-B483-00C04FD90119"), InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    public interface IHTMLDocument2
    {
        [DispId(1067)]
        IHTMLElement createElement([MarshalAs(UnmanagedType.BStr)] string eTag);
    }

    [ComImport, Guid("3050F485-98B5-11CF-BB82-00AA00BDCE0B"), InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    public interface IHTMLDocument3
    {
        [DispId(1088)]
        IHTMLElement getElementById([MarshalAs(UnmanagedType.BStr)] string v);
    }

    [ComImport, Guid("3050F1FF-98B5-11CF-BB82-00AA00BDCE0B"), InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    public interface IHTMLElement
    {
    }

    [ComImport, Guid("25336920-03F9-11CF-8FD0-00AA00686F13")]
    public class HTMLDocumentClass
    {
    }

    /// <summary>
    /// The HTML document object, as ObjectFromLresult hands it back.
    /// </summary>
    [ComImport, Guid("3050F55F-98B5-11CF-BB82-00AA00BDCE0B"), InterfaceType(ComInterfaceType.InterfaceIsIDispatch), CoClass(typeof(HTMLDocumentClass))]
    public interface HTMLDocument
    {
    }
}
