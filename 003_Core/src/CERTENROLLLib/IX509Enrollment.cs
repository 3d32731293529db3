using System.Runtime.InteropServices;

namespace CERTENROLLLib
{
	/// <summary>
	/// The base of IX509Enrollment2, which redeclares the slots this client calls.
	/// </summary>
	[Guid("728AB346-217D-11DA-B2A4-000E7BBB2B09")]
	[ComImport]
	[TypeIdentifier]
	public interface IX509Enrollment
	{
	}

	/// <summary>
	/// The coclass interface: new creates the CX509Enrollment object and hands out its
	/// IX509Enrollment2.
	/// </summary>
	[Guid("728AB350-217D-11DA-B2A4-000E7BBB2B09")]
	[ComImport]
	[CoClass(typeof(CX509EnrollmentClass))]
	public interface CX509Enrollment : IX509Enrollment2
	{
	}

	[Guid("884E2046-217D-11DA-B2A4-000E7BBB2B09")]
	[ComImport]
	[ClassInterface(ClassInterfaceType.None)]
	public class CX509EnrollmentClass
	{
	}
}
