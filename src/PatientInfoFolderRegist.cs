/*
 * Polls a folder for CSV files of patient data and imports their lines into
 * tbl_patients_information. The one-shot timer reports through cb whether any .csv file is
 * waiting. The caller then rearms it with ContinueTimer, or ends polling with StopTimer or
 * DisposeTimer. Regist updates the live patient with each line's code, or inserts a new patient
 * when none exists, and commits each line on its own.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;

using DORDARIO.DzIMAGE.DzImageViewer.SimpleDBAccess;

namespace DORDARIO.DzIMAGE.DzImageViewer
{
	public class PatientInfoFolderRegistConfig
	{
		public string folder;
		public double interval;
	}

	public class PatientInfoFolderRegistClass
	{
		public PatientInfoFolderRegistConfig config;
		public Action<bool> cb;
		private Timer timer;

		// One check runs after the delay; the callback decides whether ContinueTimer schedules another.
		public void StartTimer(double seconds)
		{
			// The timer is created once and reused, and its callback runs on a thread-pool thread;
			// a missing folder reports false and does not throw.
			if (timer == null) timer = new Timer(_ => cb(Directory.Exists(config.folder) && Directory.EnumerateFiles(config.folder, "*.csv").Any()));
			timer.Change(TimeSpan.FromSeconds(seconds), Timeout.InfiniteTimeSpan);
		}

		public void ContinueTimer()
		{
			StartTimer(config.interval);
		}

		public void StopTimer()
		{
			// This only suspends the timer, and StartTimer or ContinueTimer can arm it again.
			timer?.Change(Timeout.Infinite, Timeout.Infinite);
		}

		public void DisposeTimer()
		{
			timer?.Dispose();
			timer = null;
		}

		// Each line is code,family name,first name,gender,birth date; each file is deleted once registered.
		public static void Regist(PatientInfoFolderRegistConfig config)
		{
			foreach (var file in Directory.GetFiles(config.folder, "*.csv")) {
				foreach (var line in File.ReadAllLines(file, Encoding.UTF8)) {
					// The four padding commas guarantee indexes 0 to 4: "P9,Smith" gives an empty
					// first name, gender and birth date.
					var v = (line + ",,,,").Split(',');
					if (v[0].Length == 0) continue;

					var reader = new SimpleDBReader();
					reader.tablename = "tbl_patients_information";
					reader.fields.Add("id");
					reader.@where.format = "col_code = @code AND col_delete_flag = 0";
					reader.@where.args.Add("@code", v[0]);

					var writer = new SimpleDBWriter();
					var command = writer.NewCommand();
					command.tablename = reader.tablename;
					command.fields["col_family_name"] = v[1];
					command.fields["col_first_name"] = v[2];
					// A gender other than "0" or "1", or a birth date not in yyyyMMdd form such as
					// "1980-01-02", is stored as NULL.
					command.fields["col_gender_flag"] = (v[3] == "0") ? 0 : (v[3] == "1") ? 1 : (int?)null;
					command.fields["col_birth_date"] = DateTime.TryParseExact(v[4], "yyyyMMdd", DateTimeFormatInfo.InvariantInfo, DateTimeStyles.None, out var birth) ? birth : (DateTime?)null;
					if (reader.DoRead().Rows.Count > 0) {
						command.kind = SimpleDBWriter.CommandKind.UPDATE;
						// The update reuses the lookup's where clause and its @code argument, so
						// it touches only non-deleted rows with that code.
						command.@where = reader.@where;
					}
					else {
						command.kind = SimpleDBWriter.CommandKind.INSERT;
						command.fields["col_code"] = v[0];
					}
					writer.CommandList.Add(command);
					writer.DoWrite();
				}
				// The file is deleted only after all of its lines are written; an exception leaves
				// it in place, although its earlier lines are already committed.
				File.Delete(file);
			}
		}
	}
}
