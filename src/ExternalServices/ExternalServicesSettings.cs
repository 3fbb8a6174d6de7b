/*
 * Reads two app settings: enabled service tags, and a debug flag.
 */
using System;
using System.Configuration;

namespace DORDARIO.DzIMAGE.DzImageViewer.ExternalServices
{
	public static class ExternalServicesSettings
	{
		// The tags of the enabled services, separated by commas.
		public static string[] EnabledServices => (ConfigurationManager.AppSettings["EnabledServices"] ?? "").Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries);

		/// <summary>
		/// A missing or unparseable value counts as false.
		/// </summary>
		public static bool IsDebug => bool.TryParse(ConfigurationManager.AppSettings["ExternalServicesDebug"], out var v) && v;
	}
}
