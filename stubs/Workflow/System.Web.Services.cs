// Stand-in for System.Web.Services.Protocols.SoapException (.NET Framework only), the SOAP fault that Bitly catches.
namespace System.Web.Services.Protocols
{
    public class SoapException : Exception
    {
    }
}
