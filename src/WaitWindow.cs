/*
 * Shows a borderless modal window with a caption while a function runs on a thread-pool thread,
 * then returns that function's result. The cancel button appears after showcancelafter
 * milliseconds and only signals the token, so the function has to watch the token itself.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;

namespace DORDARIO.DzIMAGE.DzImageViewer
{
	public class WaitWindow : Window
	{
		public class WaitParams
		{
			public string caption;
			public string cancelcaption;
			public int showcancelafter;
			public Func<object, CancellationToken, object> cancellablefunc;
		}

		public static object DoWait(WaitParams param)
		{
			var cts = new CancellationTokenSource();
			var button = new Button() { Content = param.cancelcaption, Visibility = Visibility.Hidden };
			button.Click += (s, e) => cts.Cancel();

			var w = new WaitWindow() { SizeToContent = SizeToContent.WidthAndHeight, WindowStartupLocation = WindowStartupLocation.CenterScreen, WindowStyle = WindowStyle.None };
			w.Content = new StackPanel() { Margin = new Thickness(16), Children = { new TextBlock() { Text = param.caption }, button } };
			w.Loaded += async (s, e) => {
				await Task.Delay(param.showcancelafter);
				button.Visibility = Visibility.Visible;
			};

			var task = Task.Run(() => param.cancellablefunc(null, cts.Token));
			// The window closes through its dispatcher whether the task succeeds, faults or is
			// cancelled, which ends ShowDialog; task.Result then rethrows any failure wrapped in
			// an AggregateException.
			task.ContinueWith(t => w.Dispatcher.BeginInvoke(new Action(w.Close)));
			w.ShowDialog();
			return task.Result;
		}
	}
}
