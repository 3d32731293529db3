/*
 * COM interop declarations for the Windows CertEnroll PKCS #10 request interface, plus the
 * enumerations passed to it and to the sibling enrollment interfaces. Calls go through the native
 * vtable by position. The declaration order, together with the _VtblGap placeholders for members
 * that are left out, must therefore match the native layout exactly. Enum values cross the COM
 * boundary as their plain integers.
 */
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;

namespace CERTENROLLLib
{
	/// <summary>
	/// Every member is redeclared with new, so this interface holds the full slot sequence itself.
	/// Each DispId must equal the native one.
	/// </summary>
	[Guid("728AB363-217D-11DA-B2A4-000E7BBB2B09")]
	[TypeIdentifier]
	[ComImport]
	public interface IX509CertificateRequestPkcs10V4 : IX509CertificateRequestPkcs10V3
	{
		[MethodImpl(MethodImplOptions.InternalCall)]
		[DispId(1610743808)]
		new void Initialize([In] X509CertificateEnrollmentContext Context);

		[DispId(1610743809)]
		[MethodImpl(MethodImplOptions.InternalCall)]
		new void Encode();

		/// <summary>
		/// Reserves ten native slots, the count given by the name's suffix. Removing or resizing a
		/// gap shifts every later member onto the wrong native function.
		/// </summary>
		[SpecialName]
		new void _VtblGap1_10();

		[DispId(1610743820)]
		new bool SuppressDefaults
		{
			[MethodImpl(MethodImplOptions.InternalCall)]
			[DispId(1610743820)]
			get;
			[MethodImpl(MethodImplOptions.InternalCall)]
			[DispId(1610743820)]
			[param: In]
			set;
		}

		[SpecialName]
		new void _VtblGap2_6();

		[DispId(1610743828)]
		new CObjectId HashAlgorithm
		{
			[MethodImpl(MethodImplOptions.InternalCall)]
			[DispId(1610743828)]
			[return: MarshalAs(UnmanagedType.Interface)]
			get;
			[MethodImpl(MethodImplOptions.InternalCall)]
			[DispId(1610743828)]
			[param: In]
			[param: MarshalAs(UnmanagedType.Interface)]
			set;
		}

		[SpecialName]
		new void _VtblGap3_7();

		/// <summary>
		/// Loads an already encoded request instead of building one. If Encoding is omitted, the
		/// input string is read as Base64.
		/// </summary>
		[DispId(1610809348)]
		[MethodImpl(MethodImplOptions.InternalCall)]
		new void InitializeDecode([In][MarshalAs(UnmanagedType.BStr)] string strEncodedData, [In] EncodingType Encoding = EncodingType.XCN_CRYPT_STRING_BASE64);

		/// <summary>
		/// Checks the decoded request's signature. When no argument is given it passes
		/// AllowedKeySignature, which is 1.
		/// </summary>
		[DispId(1610809349)]
		[MethodImpl(MethodImplOptions.InternalCall)]
		new void CheckSignature([In] Pkcs10AllowedSignatureTypes AllowedSignatureTypes = Pkcs10AllowedSignatureTypes.AllowedKeySignature);

		[SpecialName]
		new void _VtblGap4_2();

		[DispId(1610809352)]
		new CX509PublicKey PublicKey
		{
			[MethodImpl(MethodImplOptions.InternalCall)]
			[DispId(1610809352)]
			[return: MarshalAs(UnmanagedType.Interface)]
			get;
		}

		[DispId(1610809353)]
		new IX509PrivateKey PrivateKey
		{
			[MethodImpl(MethodImplOptions.InternalCall)]
			[DispId(1610809353)]
			[return: MarshalAs(UnmanagedType.Interface)]
			get;
		}

        [SpecialName]
		new void _VtblGap5_3();

		[DispId(1610809357)]
		new CX500DistinguishedName Subject
		{
			[MethodImpl(MethodImplOptions.InternalCall)]
			[DispId(1610809357)]
			[return: MarshalAs(UnmanagedType.Interface)]
			get;
			[MethodImpl(MethodImplOptions.InternalCall)]
			[DispId(1610809357)]
			[param: In]
			[param: MarshalAs(UnmanagedType.Interface)]
			set;
		}

		[SpecialName]
		new void _VtblGap6_7();

		[DispId(1610809366)]
		new CX509Extensions X509Extensions
		{
			[MethodImpl(MethodImplOptions.InternalCall)]
			[DispId(1610809366)]
			[return: MarshalAs(UnmanagedType.Interface)]
			get;
		}
	}

	/// <summary>
	/// The values are powers of two, so they can be combined with |. For example,
	/// AllowUntrustedCertificate | AllowUntrustedRoot is 6, and AllowNone (0) sets no bits.
	/// </summary>
	[TypeIdentifier("728ab348-217d-11da-b2a4-000e7bbb2b09", "CERTENROLLLib.InstallResponseRestrictionFlags")]
	public enum InstallResponseRestrictionFlags
	{
		AllowNone = 0,
		AllowNoOutstandingRequest = 1,
		AllowUntrustedCertificate = 2,
		AllowUntrustedRoot = 4
	}

	/// <summary>
	/// The numbering skips 4, so each value is written out to keep SKIHashHPKP at 5.
	/// </summary>
	[TypeIdentifier("728ab348-217d-11da-b2a4-000e7bbb2b09", "CERTENROLLLib.KeyIdentifierHashAlgorithm")]
	public enum KeyIdentifierHashAlgorithm
	{
		SKIHashDefault = 0,
		SKIHashSha1 = 1,
		SKIHashCapiSha1 = 2,
		SKIHashSha256 = 3,
		SKIHashHPKP = 5
	}

	[TypeIdentifier("728ab348-217d-11da-b2a4-000e7bbb2b09", "CERTENROLLLib.Pkcs10AllowedSignatureTypes")]
	public enum Pkcs10AllowedSignatureTypes
	{
		AllowedKeySignature = 1,
		AllowedNullSignature = 2
	}

	/// <summary>
	/// There are no explicit values, so the members are 0 through 3 in declaration order.
	/// Reordering them changes what reaches the native side.
	/// </summary>
	[TypeIdentifier("728ab348-217d-11da-b2a4-000e7bbb2b09", "CERTENROLLLib.X509CertificateEnrollmentContext")]
	public enum X509CertificateEnrollmentContext
	{
		ContextNone,
		ContextUser,
		ContextMachine,
		ContextAdministratorForceMachine
	}
}
