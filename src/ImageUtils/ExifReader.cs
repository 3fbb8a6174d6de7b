/*
 * Returns an image's property with Id 0x0110 as ASCII text with trailing NULs removed, or null
 * when the property is absent or the file cannot be loaded.
 */
using System.Drawing;
using System.Linq;
using System.Text;

namespace DORDARIO.DzIMAGE.DzImageViewer.ImageUtils
{
	public class ExifReader
	{
		public string ReadModel(string path)
		{
			try {
				using (var image = Image.FromFile(path)) {
					var item = image.PropertyItems.FirstOrDefault(o => o.Id == 0x0110);
					return (item == null) ? null : Encoding.ASCII.GetString(item.Value).TrimEnd('\0');
				}
			}
			catch {
				return null;
			}
		}
	}
}
