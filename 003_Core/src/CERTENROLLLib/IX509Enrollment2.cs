/*
 * COM interop view of the CertEnroll enrollment object. Through it a caller sets the enrollment
 * context, starts from an existing request, produces the encoded request and installs the returned
 * response. The placeholder slots keep each declared member at its native vtable position.
 */
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;

namespace CERTENROLLLib
{
	[Guid("728AB350-217D-11DA-B2A4-000E7BBB2B09")]
	[ComImport]
	[TypeIdentifier]
	public interface IX509Enrollment2 : IX509Enrollment
	{
		[MethodImpl(MethodImplOptions.InternalCall)]
		[DispId(1610743808)]
		new void Initialize([In] X509CertificateEnrollmentContext Context);

		[SpecialName]
		new void _VtblGap1_1();

		/// <summary>
		/// Takes an already built request object, such as one exposed through the PKCS #10
		/// interface, as the starting point for CreateRequest.
		/// </summary>
		[DispId(1610743810)]
		[MethodImpl(MethodImplOptions.InternalCall)]
		new void InitializeFromRequest([In][MarshalAs(UnmanagedType.Interface)] IX509CertificateRequest pRequest);

		/// <summary>
		/// Returns the encoded request as a BSTR, in Base64 unless another EncodingType is given.
		/// </summary>
		[DispId(1610743811)]
		[MethodImpl(MethodImplOptions.InternalCall)]
		[return: MarshalAs(UnmanagedType.BStr)]
		new string CreateRequest([In] EncodingType Encoding = EncodingType.XCN_CRYPT_STRING_BASE64);

		[SpecialName]
		new void _VtblGap2_1();

		/// <summary>
		/// Restrictions is a combination of InstallResponseRestrictionFlags bits. strPassword and
		/// Encoding have no defaults here, so callers must pass both.
		/// </summary>
		[DispId(1610743813)]
		[MethodImpl(MethodImplOptions.InternalCall)]
		new void InstallResponse([In] InstallResponseRestrictionFlags Restrictions, [In][MarshalAs(UnmanagedType.BStr)] string strResponse, [In] EncodingType Encoding, [In][MarshalAs(UnmanagedType.BStr)] string strPassword);

		/// <summary>
		/// Eleven skipped slots sit between InstallResponse and CertificateFriendlyName.
		/// </summary>
		[SpecialName]
		new void _VtblGap3_11();

		[DispId(1610743825)]
		new string CertificateFriendlyName
		{
			[MethodImpl(MethodImplOptions.InternalCall)]
			[DispId(1610743825)]
			[return: MarshalAs(UnmanagedType.BStr)]
			get;
			[MethodImpl(MethodImplOptions.InternalCall)]
			[DispId(1610743825)]
			[param: In]
			[param: MarshalAs(UnmanagedType.BStr)]
			set;
		}
	}
}
