/*
 * Opens connections from the "ImageViewer" connection string, using the provider factory it names,
 * and runs a caller-supplied function against a LINQ to SQL context over one such connection.
 */
using System;
using System.Configuration;
using System.Data.Common;
using System.Data.Linq;

namespace DORDARIO.DzIMAGE.DzImageViewer
{
	public class LinqDBAccess
	{
		public class CustomDataContext : DataContext
		{
			public CustomDataContext(DbConnection connection) : base(connection) {}
		}

		public Func<CustomDataContext, object> cbfunc;

		public static DbConnection OpenConnection()
		{
			var setting = ConfigurationManager.ConnectionStrings["ImageViewer"];
			var connection = DbProviderFactories.GetFactory(setting.ProviderName).CreateConnection();
			connection.ConnectionString = setting.ConnectionString;
			connection.Open();
			return connection;
		}

		public object DoAccess()
		{
			// The connection and the context are disposed as soon as cbfunc returns, so cbfunc
			// must materialise its result, for example with ToList, because deferred enumeration
			// afterwards would fail.
			using (var connection = OpenConnection())
			using (var ctx = new CustomDataContext(connection)) return cbfunc(ctx);
		}
	}
}
