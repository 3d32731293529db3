using System.Runtime.InteropServices;

namespace CERTENROLLLib
{
	/// <summary>
	/// The base of every request interface. Its members are called through the derived interfaces,
	/// which redeclare them slot for slot, so none is declared here.
	/// </summary>
	[Guid("728AB341-217D-11DA-B2A4-000E7BBB2B09")]
	[ComImport]
	[TypeIdentifier]
	public interface IX509CertificateRequest
	{
	}

	/// <summary>
	/// Stands between IX509CertificateRequest and V4; the native IX509CertificateRequestPkcs10 and
	/// V2 in between are never named here, and V4 redeclares their slots.
	/// </summary>
	[Guid("54EA9942-3D66-4530-B76E-7C9170D3EC52")]
	[ComImport]
	[TypeIdentifier]
	public interface IX509CertificateRequestPkcs10V3 : IX509CertificateRequest
	{
	}

	/// <summary>
	/// The coclass interface: new creates the CX509CertificateRequestPkcs10 object and hands out
	/// its IX509CertificateRequestPkcs10V4.
	/// </summary>
	[Guid("728AB363-217D-11DA-B2A4-000E7BBB2B09")]
	[ComImport]
	[CoClass(typeof(CX509CertificateRequestPkcs10Class))]
	public interface CX509CertificateRequestPkcs10 : IX509CertificateRequestPkcs10V4
	{
	}

	[Guid("884E2042-217D-11DA-B2A4-000E7BBB2B09")]
	[ComImport]
	[ClassInterface(ClassInterfaceType.None)]
	public class CX509CertificateRequestPkcs10Class
	{
	}

	/// <summary>
	/// Only the encodings this client asks for. The values go to native code as they are; NOCRLF
	/// is a flag combined with one of the others.
	/// </summary>
	[TypeIdentifier("728ab348-217d-11da-b2a4-000e7bbb2b09", "CERTENROLLLib.EncodingType")]
	public enum EncodingType
	{
		XCN_CRYPT_STRING_BASE64 = 0x1,
		XCN_CRYPT_STRING_HEXRAW = 0xC,
		XCN_CRYPT_STRING_NOCRLF = 0x40000000
	}
}
