/*
 * Drives one Cobranzas object through a bank-note breakdown, a terminal close, an import from a
 * file and a void, and prints each result. Between steps it reads counts and balances through
 * Valor, which opens a new connection for each query. The balances are printed before and after
 * Anular, so their difference shows what that call changed.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.IO;
using ZalroRex;

/// <summary>
/// Runs the four calls of Cobranzas on the data of example/datos.sql and prints what they give.
/// </summary>
class Ejemplo
{
	/// <summary>
	/// Returns the first column of the first row, or null when the query gives no row. The finally
	/// block closes the connection even when the command throws.
	/// </summary>
	static object Valor(string sql)
	{
		SqlConnection cnn = new BD.ABD().Abrir();
		try { return new SqlCommand(sql, cnn).ExecuteScalar(); }
		finally { cnn.Close(); }
	}

	/// <summary>
	/// Builds one fixed-width import line: constant fields around the eleven-character boleta, the
	/// twelve-character amount and the date in yyyyMMdd HH:mm:ss form.
	/// </summary>
	static string Linea(string boleta, string fecha, string monto)
	{
		return "00001" + boleta + "REF0000000000001" + monto + "002000000000" + fecha + "000000000001" + "0701ECN" + "CAJERO01    ";
	}

	static void Main()
	{
		Cobranzas cobranzas = new Cobranzas();
		Console.WriteLine("Bank notes of payment 1:");
		foreach (DataRow f in cobranzas.DsRecorrerBilletes(1, 1, 1).Rows)
			Console.WriteLine("  {0,-14} {1} x {2} = {3}", f["BILLETE"], f["CANTIDAD"], f["VALOR"], f["IMPORTE"]);

		Console.WriteLine("Close of terminal 1 on 14/12/2026 18:30: " + cobranzas.CierreCobranzasPOS(1, 1, "14/12/2026 18:30", 1));

		string archivo = Path.Combine(Path.GetTempPath(), "cobranzaspos.txt");
		File.WriteAllLines(archivo, new[] { Linea("00001000001", "20261214 10:15:00", "000000150.50"),
			Linea("00001000002", "20261214 11:40:00", "000000075.00"), Linea("00001000003", "20261213 16:05:00", "000000300.00") });
		// The third line is dated 13/12 while the day passed is 14/12, so the count and sum
		// printed next show how that line was treated.
		Console.WriteLine("Import of 3 lines, 1 of them from 13/12: " + cobranzas.ActualizarCobranzas(archivo, 1, 1, "14/12/2026", 1));
		Console.WriteLine("  POSCOBRANZAS: " + Valor("SELECT COUNT(*) FROM POSCOBRANZAS") + " lines, amount " + Valor("SELECT SUM(MONTO) FROM POSCOBRANZAS"));

		string saldos = "  invoice installment {0}, note installment {1}, note {2}";
		string[] consultas = { "SELECT SALDOCUOTA FROM FACTURACOBRAR", "SELECT SALDO FROM PAGARECUOTAS", "SELECT SALDOPAGARE FROM PAGARE" };
		// Array.ConvertAll runs the three queries in order, and their results fill the three
		// placeholders of saldos.
		Console.WriteLine(saldos, Array.ConvertAll(consultas, Valor));
		DataTable detalle = new DataTable();
		detalle.Columns.Add("Importe", typeof(decimal));
		detalle.Columns.Add("CodPagare", typeof(long));
		detalle.Columns.Add("Cuota", typeof(long));
		detalle.Columns.Add("Codventa", typeof(long));
		// The amounts add up to the 249.75 passed to Anular, since 150.5 + 99.25 = 249.75; a
		// nonzero Codventa or CodPagare picks the row's target.
		detalle.Rows.Add(150.5m, 0L, 1L, 10L);
		detalle.Rows.Add(99.25m, 20L, 1L, 0L);
		Console.WriteLine("Void of payment 1, giving back 150.5 and 99.25: " +
			cobranzas.Anular("1", detalle, 1, 1, 1, 1, 1, 1, "001-001-0000001", "1", "1", "249.75", 1, "14/12/2026"));
		Console.WriteLine(saldos, Array.ConvertAll(consultas, Valor));
		Console.WriteLine("  COMPROBANTEANULADO: code " + Valor("SELECT MAX(CODANULADO) FROM COMPROBANTEANULADO"));
	}
}
