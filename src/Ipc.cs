using System;
using System.Threading;

namespace DORDARIO.DzIMAGE.DzImageViewer
{
	public enum IpcTabInfoKind { patientid, date }

	public enum IpcOpenTabMode { startup, always }

	public class IpcTabInfoClass
	{
		public IpcTabInfoKind kind;
		public string value;
	}

	public class ipcclass : MarshalByRefObject
	{
		public SynchronizationContext context;
		public Action<object> cb;

		public void proc(string[] args)
		{
			context.Send(_ => cb(args), null);
		}

		// No lease, so later launches reach this object for as long as the window runs.
		public override object InitializeLifetimeService()
		{
			return null;
		}
	}
}
