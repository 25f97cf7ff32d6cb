using System.Configuration;
using System.Data.SqlClient;

namespace BD
{
	/// <summary>
	/// Opens and closes the connection to the program's SQL Server database. The connection
	/// string is the "BD" entry of connectionStrings in the calling program's App.config.
	/// </summary>
	public class ABD
	{
		public SqlConnection Abrir()
		{
			SqlConnection cnn = new SqlConnection(ConfigurationManager.ConnectionStrings["BD"].ConnectionString);
			cnn.Open();
			return cnn;
		}

		public void Cerrar(ref SqlConnection cnn)
		{
			cnn.Close();
		}
	}
}
