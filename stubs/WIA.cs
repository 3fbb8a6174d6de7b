// Stand-in for the Windows Image Acquisition COM library, so the print code builds without it.
// It prints nothing. On Windows, a COM reference to the real library takes its place.
namespace WIA
{
	public class Vector
	{
		public void Add(object value) {}
	}

	public class CommonDialog
	{
		public void ShowPhotoPrintingWizard(Vector files) {}
	}
}
