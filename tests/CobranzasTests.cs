/*
 * Checks each Cobranzas call by reading the database afterwards through Sql, which opens a
 * connection per query and binds its arguments as @p0, @p1 and so on. All tests share one
 * database, so each one uses its own codes (cobranzas 200, 201 and 210, users 55 to 58), or first
 * reads the current maximum code and then expects that plus one. MensajesCerrados lets the tests
 * of failing calls count the message boxes shown instead of blocking on them.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace ZalroRex.Tests
{
	/// <summary>
	/// The four calls of Cobranzas against the SQL Server stand-in, started by run.sh on a fresh
	/// database with the rows of tests/datos.sql.
	/// </summary>
	public class CobranzasTests
	{
		/// <summary>
		/// Tables whose rows for a voided cobranza must all be gone; the void test adds
		/// FACTURAAFECTADARRHH to the same summed count.
		/// </summary>
		private static readonly string[] tablasVinculadas = { "CHEQUERECIBIDO", "TARJETA", "NOTACREDITO", "DEFINIDOS",
			"FACTURAAFECTADA", "FACTURAAFECTADA2", "CAJAFACTURASCREDITO", "DESGLOSEBILLETE", "COBRANZAS" };

		private static object Sql(string sql, params object[] valores)
		{
			SqlConnection cnn = new BD.ABD().Abrir();
			try
			{
				SqlCommand cmd = new SqlCommand(sql, cnn);
				for (int i = 0; i < valores.Length; i++)
					cmd.Parameters.AddWithValue("@p" + i, valores[i]);
				return cmd.ExecuteScalar();
			}
			finally { cnn.Close(); }
		}

		/// <summary>
		/// The driver returns numbers in varying types, so converting to decimal lets assertions
		/// compare with decimal literals.
		/// </summary>
		private static decimal Numero(string sql, params object[] valores)
		{
			return Convert.ToDecimal(Sql(sql, valores));
		}

		/// <summary>Runs the call and closes each message box it shows; returns how many it closed.</summary>
		private static int MensajesCerrados(Action llamada)
		{
			int cerrados = 0;
			// A Windows Forms timer ticks only while this thread pumps messages, as a modal dialog
			// does, so the ticks close what the call opens.
			using (Timer reloj = new Timer { Interval = 200 })
			{
				reloj.Tick += (s, e) =>
				{
					// ToList copies the open forms first, because closing a form removes it from
					// Application.OpenForms during the loop.
					foreach (Form f in Application.OpenForms.Cast<Form>().ToList())
					{
						f.Close();
						cerrados++;
					}
				};
				reloj.Start();
				llamada();
			}
			return cerrados;
		}

		/// <summary>
		/// Same layout as the lines of the example, but with 00009 as the first field.
		/// </summary>
		private static string Linea(string boleta, string fecha, string monto)
		{
			return "00009" + boleta + "REF0000000000001" + monto + "002000000000" + fecha + "000000000001" + "0701ECN" + "CAJERO01    ";
		}

		[Fact]
		public void DsRecorrerBilletes_DesglosaDelBilleteMayorAlMenorSinLasFilasDeLaLlamadaAnterior()
		{
			Cobranzas cobranzas = new Cobranzas();
			// The call for 101 runs first, so the assertions below show rows for 100 with none
			// left over from 101.
			cobranzas.DsRecorrerBilletes(101, 1, 1);

			DataRow[] filas = cobranzas.DsRecorrerBilletes(100, 1, 1).Rows.Cast<DataRow>().ToArray();

			// Rows are expected from the larger note to the smaller, with IMPORTE as count times
			// value: 200000, then 150000.
			Assert.Equal(new[] { "CIEN MIL", "CINCUENTA MIL" }, filas.Select(f => f["BILLETE"]));
			Assert.Equal(new[] { 200000m, 150000m }, filas.Select(f => Convert.ToDecimal(f["IMPORTE"])));
		}

		[Fact]
		public void Anular_DevuelveLosImportesBorraLoVinculadoYRegistraElCodigoSiguiente()
		{
			// A machine whose culture writes a dot as the decimal mark.
			CultureInfo.CurrentCulture = new CultureInfo("en-US");
			decimal anterior = Numero("SELECT ISNULL(MAX(CODANULADO), 0) FROM COMPROBANTEANULADO");
			DataTable detalle = new DataTable();
			detalle.Columns.Add("Importe", typeof(decimal));
			detalle.Columns.Add("CodPagare", typeof(long));
			detalle.Columns.Add("Cuota", typeof(long));
			detalle.Columns.Add("Codventa", typeof(long));
			detalle.Rows.Add(150.5m, 0L, 1L, 500L);
			detalle.Rows.Add(99.25m, 600L, 2L, 0L);

			// The code has a trailing space and the total is the text 249.75; the checks below
			// look for cobranza 200.
			Assert.True(new Cobranzas().Anular("200 ", detalle, 5, 6, 7, 1, 8, 1, "A-200", "1", "1", "249.75", 1, "13/12/2026"));

			// Each expected balance is the balance in the test data plus the row's amount: 150.5
			// for venta 500, and 99.25 for note 600 and its installment 2.
			Assert.Equal(1150.5m, Numero("SELECT SALDOCUOTA FROM FACTURACOBRAR WHERE CODVENTA = 500"));
			Assert.Equal(599.25m, Numero("SELECT SALDO FROM PAGARECUOTAS WHERE CODPAGARE = 600"));
			Assert.Equal(2099.25m, Numero("SELECT SALDOPAGARE FROM PAGARE WHERE CODPAGARE = 600"));
			Assert.Equal(0m, Numero("SELECT " + string.Join(" + ", tablasVinculadas.Concat(new[] { "FACTURAAFECTADARRHH" })
				.Select(t => "(SELECT COUNT(*) FROM " + t + " WHERE CODCOBRANZA = 200)"))));
			Assert.Equal(0m, Numero("SELECT (SELECT COUNT(*) FROM DESGLOSEBILLETEDET WHERE CODDESGLOSE = 200) " +
				"+ (SELECT COUNT(*) FROM DESGLOSEBILLETEDETALLE WHERE CODDESGLOSE = 200)"));
			// HAVING COUNT(*) = 1 returns no row, and so fails, unless movement 70 keeps exactly
			// one line, that of employee 4.
			Assert.Equal(4m, Numero("SELECT MAX(CODEMPLEADO) FROM MOVISUELDODETALLE WHERE CODMOVI = 70 HAVING COUNT(*) = 1"));
			Assert.Equal(1m, Numero("SELECT COUNT(*) FROM MOVISUELDO WHERE CODMOVI = 70"));
			Assert.Equal(anterior + 1, Numero("SELECT CODANULADO FROM COMPROBANTEANULADO WHERE NUMCOMPROBANTE = 'A-200'"));

			// The movement goes with its last line.
			Assert.True(new Cobranzas().Anular("201", detalle.Clone(), 5, 6, 7, 1, 8, 1, "A-201", "1", "1", "0", 1, "13/12/2026"));
			// detalle.Clone() copies the columns but no rows, so this void gives nothing back; a
			// count of 0 means movement 71 was deleted.
			Assert.Equal(0m, Numero("SELECT COUNT(*) FROM MOVISUELDO WHERE CODMOVI = 71"));
			// Void codes rise by one per call, so the second void gets anterior + 2.
			Assert.Equal(anterior + 2, Numero("SELECT CODANULADO FROM COMPROBANTEANULADO WHERE NUMCOMPROBANTE = 'A-201'"));
		}

		[Fact]
		public void Anular_QueFallaDeshaceTodoYAvisa()
		{
			DataTable detalle = new DataTable();
			// Columns added without a type hold strings, so the second row's Importe text cannot
			// be read as an amount.
			detalle.Columns.Add("Importe");
			detalle.Columns.Add("CodPagare");
			detalle.Columns.Add("Cuota");
			detalle.Columns.Add("Codventa");
			detalle.Rows.Add("150", "0", "1", "510");
			detalle.Rows.Add("no es importe", "0", "1", "510");
			bool anulado = true;

			// Expects exactly one message box, and the call's result is captured through the
			// closure.
			Assert.Equal(1, MensajesCerrados(() => anulado = new Cobranzas().Anular("210", detalle, 5, 6, 7, 1, 8, 1, "A-210", "1", "1", "150", 1, "13/12/2026")));

			Assert.False(anulado);
			// The balance of 1000 and the COBRANZAS row still present show that none of the first
			// row's 150 was kept.
			Assert.Equal(1000m, Numero("SELECT SALDOCUOTA FROM FACTURACOBRAR WHERE CODVENTA = 510"));
			Assert.Equal(1m, Numero("SELECT COUNT(*) FROM COBRANZAS WHERE CODCOBRANZA = 210"));
		}

		[Fact]
		public void CierreCobranzasPOS_RegistraElCierreConElCodigoSiguienteYSinAvisoSiFalla()
		{
			// ISNULL turns an empty table's null maximum into 0, so the first close ever made
			// expects code 1.
			decimal anterior = Numero("SELECT ISNULL(MAX(CODCIERREPOS), 0) FROM CIERRECOBRANZASPOS");

			Assert.True(new Cobranzas().CierreCobranzasPOS(2, 57, "12/12/2026 19:45", 3));

			Assert.Equal(3m, Numero("SELECT CODEQUIPO FROM CIERRECOBRANZASPOS WHERE CODCIERREPOS = @p0 AND CODUSUARIO = 57", anterior + 1));
			// This call runs without MensajesCerrados, so a message box would block the test; the
			// bad date must return false silently.
			Assert.False(new Cobranzas().CierreCobranzasPOS(2, 57, "no es fecha", 3));
		}

		[Fact]
		public void ActualizarCobranzas_ImportaElDiaDelUltimoCierreConLosCodigosYBorraLasTablasDeTrabajo()
		{
			string archivo = Path.GetTempFileName();
			File.WriteAllLines(archivo, new[] { Linea("00001000001", "20261214 10:15:00", "000000150.50"),
				Linea("00001000002", "20261214 17:00:00", "000000020.00"), Linea("00001000003", "20261213 09:00:00", "000000300.00") });
			Cobranzas cobranzas = new Cobranzas();
			// User 55's later close is on 14/12, so only that day's lines count: 150.50 + 20.00 =
			// 170.5 below.
			cobranzas.CierreCobranzasPOS(1, 55, "13/12/2026 18:00", 9);
			cobranzas.CierreCobranzasPOS(1, 55, "14/12/2026 18:30", 9);

			Assert.True(cobranzas.ActualizarCobranzas(archivo, 1, 55, "14/12/2026", 9));
			// A terminal with no close takes the day given.
			Assert.True(cobranzas.ActualizarCobranzas(archivo, 1, 56, "13/12/2026", 8));

			// Besides company 1, given as the first argument, the imported rows must carry emisor
			// 31, facturador 41 and equipo 51.
			Assert.Equal(170.5m, Numero("SELECT SUM(MONTO) FROM POSCOBRANZAS WHERE CODUSUARIO = 55 " +
				"AND CODEMISOR = 31 AND CODFACTURADOR = 41 AND CODEQUIPO = 51 AND CODEMPRESA = 1"));
			// User 56 has no close, so the given day 13/12 applies and only the 300.00 line is
			// imported.
			Assert.Equal(300m, Numero("SELECT SUM(MONTO) FROM POSCOBRANZAS WHERE CODUSUARIO = 56"));
			// A query on a work table named with user code 55 must fail, which shows the import
			// dropped it.
			Assert.Throws<SqlException>(() => Sql("SELECT COUNT(*) FROM TABLA_LOCO_55"));
			Assert.Throws<SqlException>(() => Sql("SELECT COUNT(*) FROM COBRANZASPOS_55"));
		}

		[Fact]
		public void ActualizarCobranzas_SinArchivoAvisaYNoImportaNada()
		{
			// All rows are counted beforehand, because a failed import must leave POSCOBRANZAS
			// unchanged.
			decimal antes = Numero("SELECT COUNT(*) FROM POSCOBRANZAS");
			bool importado = true;

			// The path does not exist, so exactly one message box is expected.
			Assert.Equal(1, MensajesCerrados(() => importado = new Cobranzas().ActualizarCobranzas("/no/existe.txt", 1, 58, "14/12/2026", 9)));

			Assert.False(importado);
			Assert.Equal(antes, Numero("SELECT COUNT(*) FROM POSCOBRANZAS"));
		}
	}
}
