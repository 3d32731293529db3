/*
 * COM interop view of a CertEnroll public key that declares only key identifier computation. The
 * six slots before it are reserved by a placeholder.
 */
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;

namespace CERTENROLLLib
{
	[Guid("728AB30B-217D-11DA-B2A4-000E7BBB2B09")]
	[ComImport]
	[TypeIdentifier]
	public interface IX509PublicKey
	{
		[SpecialName]
		void _VtblGap1_6();

		[DispId(1610743814)]
		[return: MarshalAs(UnmanagedType.BStr)]
		[MethodImpl(MethodImplOptions.InternalCall)]
		string ComputeKeyIdentifier([In] KeyIdentifierHashAlgorithm Algorithm, [In] EncodingType Encoding = EncodingType.XCN_CRYPT_STRING_BASE64);
	}
}
