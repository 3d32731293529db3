using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace CERTENROLLLib
{
	[Guid("728AB30E-217D-11DA-B2A4-000E7BBB2B09")]
	[ComImport]
	[TypeIdentifier]
	public interface IX509Extensions
	{
		/// <summary>
		/// The seven slots before AddRange, in native order; declared only to keep AddRange in its
		/// place.
		/// </summary>
		[return: MarshalAs(UnmanagedType.Interface)]
		object get_ItemByIndex([In] int Index);

		int get_Count();

		[return: MarshalAs(UnmanagedType.IUnknown)]
		object get__NewEnum();

		void Add([In][MarshalAs(UnmanagedType.Interface)] object pVal);

		void Remove([In] int Index);

		void Clear();

		int get_IndexByObjectId([In][MarshalAs(UnmanagedType.Interface)] CObjectId pObjectId);

		/// <summary>
		/// Appends every extension of the given collection.
		/// </summary>
		[DispId(1610743815)]
		[MethodImpl(MethodImplOptions.InternalCall)]
		void AddRange([In][MarshalAs(UnmanagedType.Interface)] CX509Extensions pValue);
	}

	/// <summary>
	/// The coclass interfaces of the objects the request's properties hand out. They are only
	/// passed on, never created here, so they name no class; each has its default interface's IID.
	/// </summary>
	[Guid("728AB30E-217D-11DA-B2A4-000E7BBB2B09")]
	[ComImport]
	public interface CX509Extensions : IX509Extensions
	{
	}

	[Guid("728AB30B-217D-11DA-B2A4-000E7BBB2B09")]
	[ComImport]
	public interface CX509PublicKey : IX509PublicKey
	{
	}

	/// <summary>
	/// IObjectId; no member is called.
	/// </summary>
	[Guid("728AB300-217D-11DA-B2A4-000E7BBB2B09")]
	[ComImport]
	public interface CObjectId
	{
	}

	/// <summary>
	/// IX500DistinguishedName; no member is called.
	/// </summary>
	[Guid("728AB303-217D-11DA-B2A4-000E7BBB2B09")]
	[ComImport]
	public interface CX500DistinguishedName
	{
	}
}
