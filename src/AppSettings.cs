/*
 * Exposes the viewer's appSettings values through one shared instance, and each getter reads the
 * configuration again instead of keeping values in fields.
 */
using System.Configuration;
using System.Globalization;

namespace DORDARIO.DzIMAGE.DzImageViewer
{
	public class AppSettings
	{
		public static AppSettings Default { get; } = new AppSettings();

		public string ImageFileDir => ConfigurationManager.AppSettings["ImageFileDir"];

		// Null while no folder is set, which leaves folder registration off.
		public PatientInfoFolderRegistConfig PatientInfoFolderRegistConfig { get {
			var folder = ConfigurationManager.AppSettings["PatientInfoFolder"];
			if (string.IsNullOrEmpty(folder)) return null;
			// The interval is parsed with the invariant culture, so "2.5" means two and a half
			// seconds on any locale; a missing or malformed interval throws here.
			return new PatientInfoFolderRegistConfig() { folder = folder, interval = double.Parse(ConfigurationManager.AppSettings["PatientInfoIntervalSeconds"], CultureInfo.InvariantCulture) };
		} }
	}
}
