using System;
using System.Reflection;
using System.Threading;
using System.Windows;

namespace DORDARIO.DzIMAGE.DzImageViewer
{
	public class App : Application
	{
		[STAThread]
		public static void Main()
		{
			// The mutex shares its name with the IPC channel, so a second launch hands its arguments on.
			using (new Mutex(true, Assembly.GetEntryAssembly().GetName().Name, out var first)) {
				if (first) new App().Run(new DzImageViewer.MainWindow());
				else DzImageViewer.MainWindow.InvokeIpc(Environment.GetCommandLineArgs());
			}
		}
	}
}
