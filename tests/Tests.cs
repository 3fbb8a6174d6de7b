/*
 * Tests the SQL helpers, the LINQ access, the CSV patient import, the folder polling, the image
 * property reading and the IPC forwarding with xUnit. Before each test, the constructor deletes
 * test.db and replays data/schema.sql. Execute runs raw SQL through UPDATE_SEVERAL, and All loads
 * a whole table through LINQ, ordered by a key.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

using DORDARIO.DzIMAGE.DzImageViewer.ImageUtils;
using DORDARIO.DzIMAGE.DzImageViewer.Models;
using DORDARIO.DzIMAGE.DzImageViewer.SimpleDBAccess;
using Xunit;

namespace DORDARIO.DzIMAGE.DzImageViewer.Tests
{
	public class Tests
	{
		public Tests()
		{
			File.Delete("test.db");
			Execute(File.ReadAllText("data/schema.sql"));
		}

		private static void Execute(string sql)
		{
			var writer = new SimpleDBWriter();
			var command = writer.NewCommand();
			command.kind = SimpleDBWriter.CommandKind.UPDATE_SEVERAL;
			command.tablename = sql;
			writer.CommandList.Add(command);
			writer.DoWrite();
		}

		private static List<T> All<T>(Func<T, int> key) where T : class
		{
			// ToList runs the query before DoAccess disposes the context, so the ordering happens
			// in memory.
			return (List<T>)new LinqDBAccess() { cbfunc = ctx => ctx.GetTable<T>().ToList().OrderBy(key).ToList() }.DoAccess();
		}

		private static string NewFolder()
		{
			// Each call makes a new folder under the temp path, which keeps tests from seeing each
			// other's CSV files.
			return Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString())).FullName;
		}

		[Fact]
		public void ReaderBindsArgumentsAndSkipsDeletedPicture()
		{
			Execute("INSERT INTO tbl_pictures_information (id, col_file_physical_name, col_delete_flag) VALUES (1, 'a.jpg', 0), (2, 'b.jpg', 1);");
			Func<int, DataTable> read = id => {
				var reader = new SimpleDBReader();
				reader.tablename = "tbl_pictures_information";
				reader.fields.Add("col_file_physical_name");
				reader.@where.format = "id = @id AND col_delete_flag = 0";
				reader.@where.args.Add("@id", id);
				return reader.DoRead();
			};
			Assert.Equal("a.jpg", read(1).Rows[0][0]);
			// Row 2 exists, but its delete flag is 1, so the filter returns zero rows and does not
			// throw.
			Assert.Equal(0, read(2).Rows.Count);
		}

		[Fact]
		public void UpdateSeveralWritesEveryRowItNames()
		{
			Execute("INSERT INTO tbl_pictures_information (id) VALUES (1), (2), (3);");
			// Both statements run as one command, and the doubled quote stores O'Brien; row 3 is
			// left alone and its model stays NULL.
			Execute("UPDATE tbl_pictures_information SET col_camera_model = 'O''Brien' WHERE id = 1;\nUPDATE tbl_pictures_information SET col_camera_model = 'B' WHERE id = 2;\n");
			Assert.Equal(new[] { "O'Brien", "B", null }, All<PicturesInformation>(o => o.Id).Select(o => o.CameraModel));
		}

		[Fact]
		public void LinqFindsPatientByCodeOrNullCodeButNotDeleted()
		{
			Execute("INSERT INTO tbl_patients_information (id, col_code, col_delete_flag) VALUES (1, 'P1', 0), (2, NULL, 0), (3, 'P3', 1);");
			Func<string, VPatientsPictureStatus> find = code => (VPatientsPictureStatus)new LinqDBAccess() { cbfunc = ctx => {
				// An empty code searches for a NULL code instead, because row 2 holds NULL and not
				// an empty string.
				if (code.Length > 0) return ctx.GetTable<VPatientsPictureStatus>().SingleOrDefault(t => t.Code == code && !t.DeletFlag);
				else return ctx.GetTable<VPatientsPictureStatus>().SingleOrDefault(t => null == t.Code && !t.DeletFlag);
			} }.DoAccess();
			Assert.Equal(1, find("P1").Id);
			Assert.Equal(2, find("").Id);
			// P3 exists only with its delete flag set, so SingleOrDefault returns null.
			Assert.Null(find("P3"));
		}

		[Fact]
		public void RegistInsertsUpdatesSkipsEmptyCodeAndRemovesFile()
		{
			Execute("INSERT INTO tbl_patients_information (id, col_code, col_family_name) VALUES (1, 'P1', 'Old');");
			var file = Path.Combine(NewFolder(), "p.csv");
			// P1 updates the existing row, and P2 is inserted with its dashed date rejected, so
			// its birth date formats as empty and leaves a trailing space; the line with an empty
			// code is skipped.
			File.WriteAllLines(file, new[] { "P1,Dupont,Jean,0,19800102", "P2,O'Brien,Anne,1,1980-01-02", ",Nobody,,," });
			PatientInfoFolderRegistClass.Regist(new PatientInfoFolderRegistConfig() { folder = Path.GetDirectoryName(file) });
			Assert.Equal(new[] { "P1 Dupont Jean 0 1980-01-02", "P2 O'Brien Anne 1 " }, All<PatientsInformation>(o => o.Id).Select(o => $"{o.Code} {o.FamilyName} {o.FirstName} {o.GenderFlag} {o.BirthDate:yyyy-MM-dd}"));
			Assert.False(File.Exists(file));
		}

		[Fact]
		public void CheckReportsWhetherCsvFileWaits()
		{
			var results = new BlockingCollection<bool>();
			var o = new PatientInfoFolderRegistClass() { config = new PatientInfoFolderRegistConfig() { folder = NewFolder() }, cb = results.Add };
			// A zero delay runs the check at once, and the new empty folder reports false.
			o.StartTimer(0);
			Assert.True(results.TryTake(out var found, 5000) && !found);
			File.WriteAllText(Path.Combine(o.config.folder, "p.csv"), "");
			// Once a CSV file exists, the rearmed timer reports true; config.interval is left at
			// 0, so the check runs at once.
			o.ContinueTimer();
			Assert.True(results.TryTake(out found, 5000) && found);
			o.DisposeTimer();
		}

		[Fact]
		public void ExifReaderReadsModelOrNull()
		{
			var reader = new ExifReader();
			Assert.Equal("Model X-1", reader.ReadModel("data/model.jpg"));
			Assert.Null(reader.ReadModel("data/nomodel.jpg"));
			// The missing file makes Image.FromFile throw, and ReadModel turns that into null.
			Assert.Null(reader.ReadModel("data/missing.jpg"));
		}

		private class CountingContext : SynchronizationContext
		{
			/// <summary>
			/// Counts Send calls; the base Send then runs the callback synchronously on the calling
			/// thread.
			/// </summary>
			public int sends;

			public override void Send(SendOrPostCallback d, object state)
			{
				sends++;
				base.Send(d, state);
			}
		}

		[Fact]
		public async Task ProcHandsArgumentsToCallbackThroughContext()
		{
			object got = null;
			var context = new CountingContext();
			var o = new ipcclass() { context = context, cb = s => got = s };
			var args = new[] { "ImageViewer.exe", "/patientid=P1" };
			// proc is called from a pool thread, and the callback has to receive the same array
			// instance through exactly one Send.
			await Task.Run(() => o.proc(args));
			Assert.Same(args, got);
			Assert.Equal(1, context.sends);
		}
	}
}
