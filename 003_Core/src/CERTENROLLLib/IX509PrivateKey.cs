/*
 * COM interop view of a CertEnroll private key. It exposes Open, the container and provider names
 * (both read-write) and the read-only unique container name. The three gap placeholders keep these
 * members at their native vtable positions.
 */
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;

namespace CERTENROLLLib
{
	[Guid("728AB30C-217D-11DA-B2A4-000E7BBB2B09")]
	[ComImport]
	[TypeIdentifier]
	public interface IX509PrivateKey
	{
		/// <summary>
		/// Takes no arguments. Whatever it acts on must be configured through the properties before
		/// the call.
		/// </summary>
		[DispId(1610743808)]
		[MethodImpl(MethodImplOptions.InternalCall)]
		void Open();

		[SpecialName]
		void _VtblGap1_7();

		[DispId(1610743816)]
		string ContainerName
		{
			[DispId(1610743816)]
			[MethodImpl(MethodImplOptions.InternalCall)]
			[return: MarshalAs(UnmanagedType.BStr)]
			get;
			[DispId(1610743816)]
			[MethodImpl(MethodImplOptions.InternalCall)]
			[param: In]
			[param: MarshalAs(UnmanagedType.BStr)]
			set;
		}

		[SpecialName]
		void _VtblGap2_8();

		[DispId(1610743826)]
		string ProviderName
		{
			[DispId(1610743826)]
			[MethodImpl(MethodImplOptions.InternalCall)]
			[return: MarshalAs(UnmanagedType.BStr)]
			get;
			[DispId(1610743826)]
			[MethodImpl(MethodImplOptions.InternalCall)]
			[param: In]
			[param: MarshalAs(UnmanagedType.BStr)]
			set;
		}

		[SpecialName]
		void _VtblGap3_22();

		/// <summary>
		/// Only a getter is declared, so the value can be read but not assigned through this
		/// interface.
		/// </summary>
		[DispId(1610743850)]
		string UniqueContainerName
		{
			[DispId(1610743850)]
			[MethodImpl(MethodImplOptions.InternalCall)]
			[return: MarshalAs(UnmanagedType.BStr)]
			get;
		}
	}
}
