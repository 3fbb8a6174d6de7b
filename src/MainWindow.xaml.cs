/*
 * Runs the main viewer window. Each tab holds a list of picture records loaded from the database,
 * filtered either by patient or by shooting day. Tab requests come from this process's own command
 * line at load, and from later launches that pass their arguments in over a named IPC channel.
 * Those requests are queued in ipctabinfolist and opened immediately or on a button click,
 * depending on the /opentab mode. A timer-driven folder check can show a notice panel that starts
 * a bulk patient registration. The UI thread's SynchronizationContext is captured so background
 * callbacks can post their work back to the window.
 */
using System;
using System.CodeDom.Compiler;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Channels.Ipc;
using System.Text;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Threading;

using DORDARIO.DzIMAGE.DzImageViewer.Models;

namespace DORDARIO.DzIMAGE.DzImageViewer
{
	/// <summary>
	/// MainWindow.xaml の相互作用ロジック
	/// </summary>
	public partial class MainWindow
	{
		/// <summary>
		/// Pending tab requests in arrival order; a repeated kind and value pair is moved to the
		/// end instead of being added twice.
		/// </summary>
		private List<IpcTabInfoClass> ipctabinfolist = new List<IpcTabInfoClass>();
		/// <summary>
		/// Created only when a folder registration config is set; it is null before load, after
		/// close, or when no config exists.
		/// </summary>
		private PatientInfoFolderRegistClass _pifrc;

		public MainWindow()
		{
			InitializeComponent();
			// Loading order: the IPC server is registered before the startup arguments are
			// handled. Startup arguments use the startup minimum mode, so they open tabs only when
			// their /opentab mode is at least that level.
			Loaded += (s, e) => {
				RegisterIpc();
				InitializePatientInfoFolderRegist();
				OpenTabsByCommandLineArgs(Environment.GetCommandLineArgs(), IpcOpenTabMode.startup);
			};
			Closed += (s, e) => DeinitializePatientInfoFolderRegist();
		}

		#region Data area tabs

		/// <summary>
		/// The tab keeps the patient record in its Tag, which the external service menu reads
		/// later.
		/// </summary>
		private void ListAreaUser_DoOpenTabProc(VPatientsPictureStatus data, bool select)
		{
			OpenDataAreaTab(data.Code, data, select, t => t.PatientId == data.Id);
		}

		/// <summary>
		/// A day's tab covers the half-open range from midnight of that day to midnight of the
		/// next, so a shot taken at 23:59 is included and one at 00:00 the next day is not.
		/// </summary>
		private void ListAreaCarender_DoOpenTabProc(DateTime? date)
		{
			var next = date?.AddDays(1);
			// The null case compares with a literal null, which SQL writes as IS NULL.
			if (date == null) OpenDataAreaTab("日付なし", null, true, t => null == t.ShootingDate);
			else OpenDataAreaTab(date.Value.ToString("yyyy/MM/dd"), null, true, t => t.ShootingDate >= date && t.ShootingDate < next);
		}

		/// <summary>
		/// Loads every record that matches the filter and is not flagged deleted. Records without a
		/// camera model are filled in before the tab is shown, and the list becomes the tab's
		/// content.
		/// </summary>
		private void OpenDataAreaTab(string header, VPatientsPictureStatus patient, bool select, Expression<Func<PicturesInformation, bool>> filter)
		{
			var accessor = new LinqDBAccess();
			accessor.cbfunc = (ctx => ctx.GetTable<PicturesInformation>().Where(filter).Where(t => !t.DeletFlag).ToList());
			var content = accessor.DoAccess() as List<PicturesInformation>;
			NormalizeCameraModelInfo(content);

			var tab = new TabItem() { Header = header, Tag = patient, Content = content };
			DataAreaTab.Items.Add(tab);
			if (select) DataAreaTab.SelectedItem = tab;
		}

		private void CloseAllTabs()
		{
			DataAreaTab.Items.Clear();
		}

		private void DataAreaTab_SelectionChanged(object sender, SelectionChangedEventArgs e)
		{
			// The template's menu exists only once the selected tab has been laid out.
			Dispatcher.BeginInvoke(new Action(InitializeExternalServices), DispatcherPriority.Loaded);
		}

		private void MenuItem_Omnidoc_Click(object sender, RoutedEventArgs e)
		{
			// Tabs opened by date have a null Tag, so the action does nothing there.
			var patient = (DataAreaTab.SelectedItem as TabItem)?.Tag as VPatientsPictureStatus;
			if (patient != null) InvokeOmnidoc(patient.Code);
		}

		private void MenuItem_PicturePrint_Click(object sender, RoutedEventArgs e)
		{
			// Assumes the selected tab's content is the list that OpenDataAreaTab stored.
			DoPicturePrint(((List<PicturesInformation>)DataAreaTab.SelectedContent).Select(o => o.Id));
		}

		private void MenuItem_PatientInfoBulkRegist_Click(object sender, RoutedEventArgs e)
		{
			// Runs only when the sender is a config object, as in the notice panel's button
			// handler. A null config or an ordinary menu item does nothing.
			if (sender is PatientInfoFolderRegistConfig config) PatientInfoFolderRegistClass.Regist(config);
		}

		#endregion

		private void NormalizeCameraModelInfo(IEnumerable<IDataAreaInfoContent> content)
		{
			if (content == null) return;

			// Lazy query: Count enumerates it once, and the background work enumerates it again.
			var target = content.Where(o => null == o.CameraModel);
			if (target.Count() == 0) return;

			var param = new WaitWindow.WaitParams();

			param.caption = I18n.TextResources.s001_c99_no3001;
			param.cancelcaption = I18n.TextResources.s001_c99_no3002;
			// The cancel button appears only after this delay.
			param.showcancelafter = 3000;
			param.cancellablefunc = ((object o, CancellationToken ct) => {
				normalizecameramodelinfo(target, ct);
				return null;
			});

			WaitWindow.DoWait(param);
		}

		/// <summary>
		/// Reads each record's model from its thumbnail's EXIF data, updates the in-memory record,
		/// and sends one batched UPDATE for all found models. Cancellation stops the loop but still
		/// writes whatever was collected.
		/// </summary>
		private void normalizecameramodelinfo(IEnumerable<IDataAreaInfoContent> content, CancellationToken ct)
		{
			var root_path = AppSettings.Default.ImageFileDir;

			var reader = new ImageUtils.ExifReader();
			var sb = new StringBuilder();

			var line_format = "UPDATE tbl_pictures_information SET col_camera_model = '{0}' WHERE id = {1};" + Environment.NewLine;

			foreach (var data in content) {
				if (ct.IsCancellationRequested) break;

				// Only the file name of the stored thumbnail path is kept and joined to the
				// configured image folder.
				var thumb_path = Path.Combine(root_path, Path.GetFileName(data.ThumbnailPath));
				var model = reader.ReadModel(thumb_path);
				if (model == null) continue;

				data.CameraModel = model;

				// Single quotes are doubled, so a model O'X is written as 'O''X'.
				sb.AppendFormat(line_format, model.Replace("'", "''"), data.Id);
			}

			if (sb.Length == 0) return;

			var writer = new SimpleDBAccess.SimpleDBWriter();
			var command = writer.NewCommand();
			command.kind = SimpleDBAccess.SimpleDBWriter.CommandKind.UPDATE_SEVERAL;
			// For the UPDATE_SEVERAL kind, the whole statement batch is passed through the
			// tablename field.
			command.tablename = sb.ToString();
			writer.CommandList.Add(command);
			writer.DoWrite();
		}

		#region ipc

		/// <summary>
		/// The server and the client both derive the same channel name from the entry assembly, so
		/// the two sides meet only within the same program.
		/// </summary>
		private static string ipcchannelname { get {
			return Assembly.GetEntryAssembly().GetName().Name;
		} }

		private static string ipcclassname { get {
			return typeof(ipcclass).FullName;
		} }

		/// <summary>
		/// Exposes an ipcclass instance under the class's full name. Arguments received from other
		/// launches use the always mode, then are checked for the notify switch; any exception is
		/// discarded.
		/// </summary>
		private void RegisterIpc()
		{
			var o = new ipcclass();
			o.context = SynchronizationContext.Current;
			o.cb = (s => {
				try {
					OpenTabsByCommandLineArgs(s as string[], IpcOpenTabMode.always);
					NotifyPatientInfoFolderRegistByCommandLineArgs(s as string[]);
				}
				catch {}
			});

			ChannelServices.RegisterChannel(new IpcServerChannel(ipcchannelname), true);
			RemotingServices.Marshal(o, ipcclassname, typeof(ipcclass));
		}

		/// <summary>
		/// Client side: forwards this launch's arguments to the already running instance. If no
		/// server is listening, the exception is swallowed.
		/// </summary>
		public static void InvokeIpc(string[] args)
		{
			try {
				ChannelServices.RegisterChannel(new IpcClientChannel(), true);
				var o = Activator.GetObject(typeof(ipcclass), "ipc://" + ipcchannelname + "/" + ipcclassname) as ipcclass;
				o?.proc(args);
			}
			catch {}
		}

		#endregion

		private List<IpcTabInfoClass> ExtractIpcTabInfosFromCommandLineArgs(string[] args)
		{
			var retval = new List<IpcTabInfoClass>();
			var values = Enum.GetValues(typeof(IpcTabInfoKind)) as IpcTabInfoKind[];

			// The first element is skipped as the program path. Each argument is tested against
			// every kind, so "/date=" with an empty value is still accepted.
			foreach (var s in args.Skip(1)) {
				foreach (var v in values) {
					var prefix = "/" + v.ToString() + "=";
					if (s.StartsWith(prefix)) {
						retval.Add(new IpcTabInfoClass() { kind = v, value = s.Substring(prefix.Length) });
					}
				}
			}

			return retval;
		}

		/// <summary>
		/// Example: given [patientid=A, date=X] and a new patientid=A, the list becomes [date=X,
		/// patientid=A] and the text block's Tag becomes "patientid".
		/// </summary>
		private void RegisterIpcTabInfos(IEnumerable<IpcTabInfoClass> infos)
		{
			foreach (var info in infos) {
				ipctabinfolist.RemoveAll(o => o.kind == info.kind && o.value == info.value);
				ipctabinfolist.Add(info);
			}

			var info_last = ipctabinfolist.LastOrDefault();
			TextBlockIpcInfo.Tag = info_last?.kind.ToString();
		}

		private void OpenIpcTabs()
		{
			// The list is copied and then cleared, so each request opens only once.
			var infos = new List<IpcTabInfoClass>(ipctabinfolist);
			ClearIpcTabInfos();

			foreach (var info in infos) {
				switch (info.kind) {
					case IpcTabInfoKind.patientid:
						var patientid = info.value;

						var accessor = new LinqDBAccess();
						accessor.cbfunc = ((LinqDBAccess.CustomDataContext ctx) => {
							// An empty id looks for the patient whose code is null.
							if (patientid.Length > 0) return ctx.GetTable<VPatientsPictureStatus>().SingleOrDefault(t => t.Code == patientid && !t.DeletFlag);
							else return ctx.GetTable<VPatientsPictureStatus>().SingleOrDefault(t => null == t.Code && !t.DeletFlag);
						});

						var data = accessor.DoAccess() as VPatientsPictureStatus;
						if (data != null) ListAreaUser_DoOpenTabProc(data, true);

						break;
					case IpcTabInfoKind.date:
						var datestring = info.value;
						if (datestring.Length > 0) {
							// Values that are not eight digits in yyyyMMdd form are skipped
							// without notice. An empty value opens the no-date tab.
							if (DateTime.TryParseExact(datestring, "yyyyMMdd", DateTimeFormatInfo.InvariantInfo, DateTimeStyles.None, out var date)) ListAreaCarender_DoOpenTabProc(date);
						}
						else ListAreaCarender_DoOpenTabProc(null);

						break;
				}
			}
		}

		private void ClearIpcTabInfos()
		{
			ipctabinfolist.Clear();
			TextBlockIpcInfo.Tag = null;
		}

		private void ButtonOpenIpcTabs_Click(object sender, RoutedEventArgs e)
		{
			OpenIpcTabs();
		}

		private void ButtonClearIpcTabInfos_Click(object sender, RoutedEventArgs e)
		{
			ClearIpcTabInfos();
		}

		private void OpenTabsByCommandLineArgs(string[] args, IpcOpenTabMode minimum_mode_to_open_tab)
		{
			// Closing runs before new requests are registered, so a single call can replace every
			// tab.
			if (args.Skip(1).Contains("/closealltabs")) {
				CloseAllTabs();
				ClearIpcTabInfos();
			}

			var info_list = ExtractIpcTabInfosFromCommandLineArgs(args);
			RegisterIpcTabInfos(info_list);

			var open = ExtractOpenTabModeFromCommandLineArgs(args);
			if (open >= minimum_mode_to_open_tab) OpenIpcTabs();
		}

		private IpcOpenTabMode ExtractOpenTabModeFromCommandLineArgs(string[] args)
		{
			var prefix = "/opentab=";
			// The last /opentab argument wins. When it is missing or unparsable, TryParse fails
			// and startup is returned.
			var s = args.Skip(1).LastOrDefault(o => o.StartsWith(prefix))?.Substring(prefix.Length);
			if (Enum.TryParse<IpcOpenTabMode>(s, out var v)) return v;

			return IpcOpenTabMode.startup;
		}

		private void InitializeExternalServices()
		{
			NormalizeExternalServiceMenu();
		}

		private void NormalizeExternalServiceMenu()
		{
			// Each lookup step may yield null before the template is applied; in that case nothing
			// changes.
			var host = DataAreaTab.Template.FindName("PART_SelectedContentHost", DataAreaTab) as ContentPresenter;
			var mi = host?.ContentTemplate?.FindName("MenuItem_ExternalServices_DataAreaTab", host) as MenuItem;
			if (mi != null) NormalizeExternalServiceMenu(mi);
		}

		/// <summary>
		/// Shows only the child items whose Tag is an enabled service and hides the parent when
		/// none remain. It returns whether any child is visible. Children that are not menu items
		/// are left as they are.
		/// </summary>
		private bool NormalizeExternalServiceMenu(MenuItem mi)
		{
			var retval = false;
			var services = ExternalServices.ExternalServicesSettings.EnabledServices;

			foreach (var o in mi.Items.OfType<MenuItem>()) {
				if (services.Contains(o.Tag as string)) {
					o.Visibility = Visibility.Visible;
					retval = true;
				}
				else {
					o.Visibility = Visibility.Collapsed;
				}
			}

			mi.Visibility = retval ? Visibility.Visible : Visibility.Collapsed;

			return retval;
		}

		private void InvokeOmnidoc(string code)
		{
			var accessor1 = new LinqDBAccess();
			accessor1.cbfunc = ((LinqDBAccess.CustomDataContext ctx) => ctx.GetTable<PatientsInformation>().SingleOrDefault(t => t.Code == code && !t.DeletFlag));
			// A missing patient becomes an empty object, so the address is built with no patient
			// fields. The second query then uses that empty object's default Id.
			var info = (accessor1.DoAccess() as PatientsInformation) ?? new PatientsInformation();

			var accessor2 = new LinqDBAccess();
			accessor2.cbfunc = ((LinqDBAccess.CustomDataContext ctx) => ctx.GetTable<OmnidocPatientsInformation>().SingleOrDefault(t => t.PatientId == info.Id && !t.DeletFlag));
			var more = (accessor2.DoAccess() as OmnidocPatientsInformation) ?? new OmnidocPatientsInformation();

			var href = (ExternalServices.ExternalServicesSettings.IsDebug) ? "https://playground.omnidoc.fr/interop/drafts/new#" : "https://app.omnidoc.fr/interop/drafts/new#";

			var list = new List<string>();

			if (!string.IsNullOrEmpty(info.FamilyName)) list.Add("patient_birth_name=" + Uri.EscapeDataString(info.FamilyName));
			if (!string.IsNullOrEmpty(info.FirstName)) list.Add("patient_first_name=" + Uri.EscapeDataString(info.FirstName));

			// Gender values other than 0 and 1 add no parameter.
			if (info.GenderFlag == 0) list.Add("patient_gender=M");
			if (info.GenderFlag == 1) list.Add("patient_gender=F");

			if (info.BirthDate != null) list.Add("patient_birth_date=" + info.BirthDate.Value.ToString("yyyy-MM-dd"));

			if (more.Nir != null) {
				list.Add("patient_nir=" + more.Nir);
				list.Add("patient_regime=" + (more.Regime ?? "01"));
			}

			// Parameters are joined with & after the # fragment marker and opened through the
			// shell.
			href += string.Join("&", list);

			var psi = new ProcessStartInfo { FileName = href, UseShellExecute = true };
			Process.Start(psi);
		}

		private void DoPicturePrint(IEnumerable<int> ids)
		{
			// Collects the file paths to print. An id with no undeleted row makes Rows[0] throw,
			// so that id is skipped.
			var v = (WIA.Vector)Activator.CreateInstance(Marshal.GetTypeFromCLSID(new Guid("4DD1D1C3-B36A-4EB4-AAEF-815891A58A30")));

			foreach (var id in ids) {
				try {
					var reader = new SimpleDBAccess.SimpleDBReader();
					reader.tablename = "tbl_pictures_information";
					reader.fields.Add("col_file_physical_name");
					reader.@where.format = "id = @id AND col_delete_flag = 0";
					reader.@where.args.Add("@id", id);

					var path = Path.Combine(AppSettings.Default.ImageFileDir, reader.DoRead().Rows[0][0].ToString());
					v.Add(path);
				}
				catch {}
			}

			var o = (WIA.CommonDialog)Activator.CreateInstance(Marshal.GetTypeFromCLSID(new Guid("850D1D11-70F3-4BE5-9A11-77AA6B2BB201")));
			o.ShowPhotoPrintingWizard(v);
		}

		#region Patient info folder Regist

		/// <summary>
		/// The timer callback reports whether something exists. The result is posted to the UI
		/// thread, where it either shows the notice or re-arms the timer. While the notice is
		/// pending, the timer is not re-armed.
		/// </summary>
		private void InitializePatientInfoFolderRegist()
		{
			var config = AppSettings.Default.PatientInfoFolderRegistConfig;
			if (config == null) return;

			var context = SynchronizationContext.Current;
			_pifrc = new PatientInfoFolderRegistClass() {
				config = config,
				cb = (exists) => context.Post((_) => {
					if (exists) NotifyPatientInfoFolderRegist();
					else if (StackPanelPatientInfoFolderRegist.Tag == null) _pifrc?.ContinueTimer();
				}, null),
			};

			_pifrc.StartTimer(0.1);
		}

		private void DeinitializePatientInfoFolderRegist()
		{
			_pifrc?.DisposeTimer();
			_pifrc = null;
		}

		private void ButtonPatientInfoFolderRegist_Click(object sender, RoutedEventArgs e)
		{
			var sp = StackPanelPatientInfoFolderRegist;
			sp.Visibility = Visibility.Collapsed;

			// The config is passed as the sender so that the bulk registration handler accepts it.
			MenuItem_PatientInfoBulkRegist_Click(_pifrc?.config, null);

			// Clearing the Tag and restarting the timer resumes checking after the user acts.
			sp.Tag = null;
			_pifrc?.StartTimer(0.1);
		}

		private void NotifyPatientInfoFolderRegistByCommandLineArgs(string[] args)
		{
			if (args.Skip(1).Contains("/notifypatientcsv")) {
				NotifyPatientInfoFolderRegist();
				_pifrc?.StopTimer();
			}
		}

		private void NotifyPatientInfoFolderRegist()
		{
			var sp = StackPanelPatientInfoFolderRegist;
			if (sp.Tag != null) return;

			// Removes the local Collapsed value so the panel's XAML or default visibility applies
			// again. The Tag marks the notice as shown, so repeated notifications are ignored.
			sp.ClearValue(VisibilityProperty);
			sp.Tag = new object();
		}

		#endregion
	}
}
