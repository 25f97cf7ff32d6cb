/*
 * Holds the state shared by the partial Cobranzas class: SQL command, connection, transaction and
 * data objects, helper instances, an es-PY culture and a table named BILLETES. The constructor
 * creates the helpers, culture and table, while the SQL fields stay null until assigned.
 */
using Funcion;
using SentAuditoria;
using System.Data;
using System.Data.SqlClient;
using System.Globalization;
using System.Management;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;

namespace ZalroRex
{
	public partial class Cobranzas
	{
		private Funcion.Funcion sentfuncion;

		private Funcion.Cadenas sentfuncion2;

		private Auditoria auditoria;

		/// <summary>
		/// A second Funcion.Funcion instance, separate from the one in sentfuncion.
		/// </summary>
		private Funcion.Funcion max;

		private string sql;

		private SqlCommand cmd;

		private DataSet ds;

		private SqlDataReader dr;

		private SqlDataAdapter da;

		private SqlConnection cnn;

		private SqlTransaction myTrans;

		private BD.ABD ser;

		private string strFecha;

		private CultureInfo formato;

		private DataTable dtBilletes;

		public Cobranzas()
		{
			this.sentfuncion = new Funcion.Funcion();
			this.sentfuncion2 = new Funcion.Cadenas();
			this.auditoria = new Auditoria();
			this.max = new Funcion.Funcion();
			this.ser = new BD.ABD();
			// Passing false keeps the es-PY defaults, such as the comma as the decimal mark, whatever
			// the machine's regional settings say.
			this.formato = new CultureInfo("es-PY", false);
			// Created empty, with no columns or rows.
			this.dtBilletes = new DataTable("BILLETES");
		}
	}
}
