/*
 * Reads and writes collection records in SQL Server for a Windows Forms screen. One method loads
 * the banknote breakdown of a collection. Another reverses a collection inside one transaction: it
 * restores invoice or promissory-note balances, deletes every dependent row and logs the voided
 * document. A third imports a fixed-width POS file through staging tables. The last records a POS
 * closing date, which the import later reads to pick which processing day to keep. Each call opens
 * its own connection into the shared fields cnn, sql and myTrans and closes it in finally. Errors
 * are shown in a message box, and methods that return bool give false on failure.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using BD;
using System.Windows.Forms;
using System.Windows;
using Funcion;
using Microsoft.VisualBasic;

namespace ZalroRex
{
    public partial class Cobranzas
    {

        public DataTable DsRecorrerBilletes(long CodCobranza, long Mon_codMoneda, long codForCobro)
        {
            // Fill appends to whatever the table already holds, so clearing it first keeps rows
            // from earlier calls from piling up. The returned object is the shared field, so a
            // table the caller got earlier is emptied again by the next call.
            dtBilletes.Rows.Clear();
            ABD aBD = new ABD();
            cnn = aBD.Abrir();
            // IMPORTE is the per-note value times the count, so 3 notes of value 50 give 150.
            // Ordering by breakdown and then by value descending lists the largest denominations
            // of each breakdown first.
            sql = " " +
                    " SELECT DD.CODDESGLOSE AS CODDESGLOSE, DD.CODBILLETE AS CODBILLETE, RTRIM(B.DESBILLETE) AS BILLETE, " +
                    " DD.CANTIDAD AS CANTIDAD, DD.IMPORTE AS VALOR, " +
                    " DD.IMPORTE * DD.CANTIDAD AS IMPORTE " +
                    " FROM DESGLOSEBILLETEDET DD " +
                    " INNER JOIN DESGLOSEBILLETEDETALLE DB ON DD.CODDESGLOSE = DB.CODDESGLOSE AND DD.CODMONEDA = DB.CODMONEDA " +
                    " INNER JOIN DESGLOSEBILLETE D ON D.CODDESGLOSE = DB.CODDESGLOSE " +
                    " INNER JOIN BILLETES B ON DD.CODBILLETE = B.CODBILLETE " +
                    " INNER JOIN COBRANZAS CO ON D.CODCOBRANZA = CO.CODCOBRANZA AND D.MON_CODMONEDA " +
                    " = CO.MON_CODMONEDA AND D.CODFORCOBRO = CO.CODFORCOBRO " +
                    " WHERE D.CODCOBRANZA =  " + CodCobranza +
                    " AND D.MON_CODMONEDA = " + Mon_codMoneda +
                    "  AND D.CODFORCOBRO = " + codForCobro +
                    "   ORDER BY DD.CODDESGLOSE, DD.IMPORTE DESC ";

            try
            {
                cmd = new SqlCommand(sql, cnn);
                da = new SqlDataAdapter(cmd);
                da.Fill(dtBilletes);
            }
            catch (Exception ex)
            {
                // On failure the error is only shown, and the cleared or partly filled table is
                // still returned.
                Interaction.MsgBox(ex.ToString(), MsgBoxStyle.OkOnly);
            }
            finally { aBD.Cerrar(ref cnn); }
            return dtBilletes;
        }

        /// <summary>
        /// Everything runs on one connection and one named transaction, so either every balance
        /// restore, delete and log insert is committed, or none is.
        /// </summary>
        public bool Anular(string codCobranza, DataTable DetFactura, long codComprobante,
                   long codCliente, long codCobrador, long codMoneda, long codUsuario,
                   long codEmpresa, string numero, string cotizacion1,
                   string cotizacion2, string importe, byte tipo, string fechaComprobante)
        {
            ABD aBD = new ABD();
            cnn = aBD.Abrir();
            SqlCommand Comando = cnn.CreateCommand();
            // The transaction name given here is the one passed to Rollback in the catch block.
            myTrans = cnn.BeginTransaction(IsolationLevel.ReadCommitted, "CobranzasAnular");
            Comando.Connection = cnn;
            Comando.Transaction = myTrans;

            try
            {
                if (DetFactura.Rows.Count > 0)
                {
                    for (int i = 0; i <= DetFactura.Rows.Count - 1; i++)
                    {
                        decimal decimalImporte = Convert.ToDecimal(DetFactura.Rows[i]["Importe"]);
                        // The amount is built as text and spliced into the UPDATE. For example, if
                        // formatting yields "1.234,50", dropping "." and turning "," into "."
                        // gives "1234.50", which SQL reads as a decimal literal.
                        string strImporte = Convert.ToString(decimalImporte, formato);

                        strImporte = strImporte.Replace(".", "");
                        strImporte = strImporte.Replace(",", ".");

                        // Parameters are cleared on each pass because the command object is reused
                        // and each row binds its own values.
                        Comando.Parameters.Clear();
                        Comando.Parameters.AddWithValue("@CODPAGARE", DetFactura.Rows[i]["CodPagare"]);
                        Comando.Parameters.AddWithValue("@CUOTA", DetFactura.Rows[i]["Cuota"]);

                        // A CodPagare of 0 marks an installment of a credit invoice. Any other
                        // value marks a promissory-note installment, and then both the installment
                        // balance and the note's total balance are raised by the same amount.
                        if (Convert.ToDecimal(DetFactura.Rows[i]["CodPagare"]) == 0)
                        {
                            Comando.Parameters.AddWithValue("@CODVENTA", DetFactura.Rows[i]["Codventa"]);
                            sql = "" + "UPDATE FACTURACOBRAR SET SALDOCUOTA = SALDOCUOTA+ " + strImporte + 
                            " WHERE CODVENTA = @CODVENTA" + 
                            " AND CODNUMEROCUOTA = @CUOTA" + "";
                            Comando.CommandText = sql;
                            Comando.ExecuteNonQuery();
                        }
                        else
                        {

                            sql = "" + "UPDATE PAGARECUOTAS SET SALDO = SALDO+ " + strImporte + " WHERE CODPAGARE = @CODPAGARE" + " AND NUMEROCUOTA = @CUOTA" + "";
                            Comando.CommandText = sql;
                            Comando.ExecuteNonQuery();
                            sql = "" + "UPDATE PAGARE SET SALDOPAGARE = SALDOPAGARE+ " + strImporte + " WHERE CODPAGARE = @CODPAGARE" + "";
                            Comando.CommandText = sql;
                            Comando.ExecuteNonQuery();
                        }
                    }
                }

                // From here on only the collection code is bound. It is trimmed so that padded
                // text from the caller still matches.
                Comando.Parameters.Clear();
                Comando.Parameters.AddWithValue("@CODCOBRANZA", codCobranza.Trim());

                sql = "DELETE FROM CHEQUERECIBIDO WHERE CODCOBRANZA = @CODCOBRANZA";
                Comando.CommandText = sql;
                Comando.ExecuteNonQuery();
                sql = "DELETE FROM TARJETA WHERE CODCOBRANZA = @CODCOBRANZA";
                Comando.CommandText = sql;
                Comando.ExecuteNonQuery();
                sql = "DELETE FROM NOTACREDITO WHERE CODCOBRANZA = @CODCOBRANZA";
                Comando.CommandText = sql;
                Comando.ExecuteNonQuery();
                sql = "DELETE FROM DEFINIDOS WHERE CODCOBRANZA = @CODCOBRANZA";
                Comando.CommandText = sql;
                Comando.ExecuteNonQuery();
                sql = "DELETE FROM FACTURAAFECTADA WHERE CODCOBRANZA = @CODCOBRANZA";
                Comando.CommandText = sql;
                Comando.ExecuteNonQuery();
                sql = "DELETE FROM FACTURAAFECTADA2 WHERE CODCOBRANZA = @CODCOBRANZA";
                Comando.CommandText = sql;
                Comando.ExecuteNonQuery();
                sql = "DELETE FROM CAJAFACTURASCREDITO WHERE CODCOBRANZA = @CODCOBRANZA";
                Comando.CommandText = sql;
                Comando.ExecuteNonQuery();
                // The two detail deletes look up their breakdown codes through DESGLOSEBILLETE.
                // That header is deleted last, because deleting it first would leave the
                // subqueries empty and the detail rows in place.
                sql = " DELETE FROM DESGLOSEBILLETEDET WHERE CODDESGLOSE IN (SELECT DISTINCT CODDESGLOSE FROM DESGLOSEBILLETE WHERE CODCOBRANZA =  @CODCOBRANZA" + 
                                    " ) " + 
                                    " DELETE FROM DESGLOSEBILLETEDETALLE WHERE CODDESGLOSE IN (SELECT DISTINCT CODDESGLOSE FROM DESGLOSEBILLETE WHERE CODCOBRANZA =  @CODCOBRANZA" +
                                    " ) " +
                                    " DELETE FROM DESGLOSEBILLETE WHERE CODCOBRANZA =  @CODCOBRANZA" + " ";
                Comando.CommandText = sql;
                Comando.ExecuteNonQuery();

                // Takes the highest payroll movement linked to this collection and removes that
                // movement's detail for the highest linked employee. The movement header is
                // deleted only when it has no detail rows left. This must run before
                // FACTURAAFECTADARRHH is cleared, since both lookups read from that table.
                sql = " DECLARE @CODMOVI AS NUMERIC " +
                     " SET @CODMOVI = (SELECT MAX(F.CODMOVI) " +
                    " FROM FACTURAAFECTADARRHH F INNER JOIN MOVISUELDO M ON M.CODMOVI = F.CODMOVI " +
                    " WHERE F.CODCOBRANZA = @CODCOBRANZA" + ") " +
                    " DELETE MOVISUELDODETALLE " +
                    " WHERE CODMOVI = @CODMOVI " +
                    " AND CODEMPLEADO = (SELECT MAX(CODEMPLEADO) " +
                    " FROM FACTURAAFECTADARRHH " +
                    " WHERE CODCOBRANZA = @CODCOBRANZA" + ") " +
                    " DELETE MOVISUELDO " +
                    "  WHERE CODMOVI = @CODMOVI" +
                    " AND (SELECT COUNT(*) FROM MOVISUELDODETALLE WHERE CODMOVI = @CODMOVI) = 0 ";


                Comando.CommandText = sql;
                Comando.ExecuteNonQuery();
                sql = "DELETE FROM FACTURAAFECTADARRHH WHERE CODCOBRANZA = @CODCOBRANZA";
                Comando.CommandText = sql;
                Comando.ExecuteNonQuery();
                // The collection row itself is removed only after all rows that refer to its code
                // are gone.
                sql = "DELETE FROM COBRANZAS WHERE CODCOBRANZA = @CODCOBRANZA";
                Comando.CommandText = sql;
                Comando.ExecuteNonQuery();

                // @CODCOBRANZA is still bound here. These values are added next to it, and null
                // strings are sent as empty text.
                Comando.Parameters.AddWithValue("@NUMERO", numero ?? "");
                Comando.Parameters.AddWithValue("@IMPORTE", importe ?? "");
                Comando.Parameters.AddWithValue("@COTIZACION1", cotizacion1 ?? "");
                Comando.Parameters.AddWithValue("@COTIZACION2", cotizacion2 ?? "");
                Comando.Parameters.AddWithValue("@FECHACOMPROBANTE", fechaComprobante ?? "");

                // The next code is the current maximum plus one, with 0 used on an empty table, so
                // the first voided document gets code 1. The numeric codes and tipo are written
                // into the statement text, and both dates are taken from the server clock.
                sql = " DECLARE @CODANULADO AS NUMERIC(18) " +
                    " SET     @CODANULADO = (SELECT ISNULL(MAX(CODANULADO), 0) FROM COMPROBANTEANULADO) + 1 " +
                    " INSERT INTO COMPROBANTEANULADO " +
                    " (CODANULADO, CODCOMPROBANTE, CODCLIENTE, CODCOBRADOR, " +
                    " CODMONEDA, CODUSUARIO, CODEMPRESA, NUMCOMPROBANTE, " +
                    " IMPORTE, COTIZACION1, COTIZACION2, FECHACOMPROBANTE, " +
                    " FECHAANULADO, FECGRA, TIPO) " +
                    " VALUES " +
                    " (@CODANULADO, " + codComprobante + ", " + codCliente + ", " + codCobrador + ", " +
                    " " + codMoneda + ", " + codUsuario + ", " + codEmpresa + ", @NUMERO, " +
                    " @IMPORTE, @COTIZACION1, @COTIZACION2, @FECHACOMPROBANTE, " +
                    " GETDATE(), GETDATE(), " + tipo + ") ";
                Comando.CommandText = sql;
                Comando.ExecuteNonQuery();

                myTrans.Commit();
                return true;

            }
            catch (Exception ex)
            {
                try
                {
                    // If the rollback itself throws a SqlException while the transaction still has
                    // a connection, that error is reported instead of the original one.
                    myTrans.Rollback("CobranzasAnular");
                }
                catch (SqlException sqlEx)
                {
                    if (myTrans.Connection != null)
                    {
                        Interaction.MsgBox("Error\r\n" + sqlEx.Message);
                        return false;
                    }
                }

                Interaction.MsgBox("Error\r\n" + ex.Message);
                return false;
            }
            finally { cnn.Close(); aBD.Cerrar(ref cnn); }
        }
        /// <summary>
        /// The whole import runs as a single T-SQL batch inside one transaction. The staging tables
        /// are created inside that transaction too, so a rollback also removes them.
        /// </summary>
        public bool ActualizarCobranzas(string direccion, long empcodigo, long usucodigo, string fecha, long codequipo)
        {
            ABD aBD = new ABD();
            cnn = aBD.Abrir();
            SqlCommand Comando = cnn.CreateCommand();
            myTrans = cnn.BeginTransaction(IsolationLevel.ReadCommitted, "Insertar");
            Comando.Connection = cnn;
            Comando.Transaction = myTrans;

            try
            {
                Comando.Parameters.AddWithValue("@FECHA", fecha ?? "");
                // The current closing date is the equipment's latest FECHACIERRE. When the
                // equipment has no closing yet, @FECHA cast to a date is used instead.
                sql = " DECLARE @FECHACIERREACTUAL DATETIME" +
                    " DECLARE @FECHAULTIMOCIERRE DATETIME" +
                    " DECLARE @CODEQUIPO NUMERIC(18,0)" +
                    " SET @CODEQUIPO = " + codequipo + "" +
                    " SET @FECHACIERREACTUAL = (SELECT ISNULL(MAX(FECHACIERRE),CAST(@FECHA AS DATETIME))" +
                    " FROM CIERRECOBRANZASPOS WHERE CODEQUIPO = @CODEQUIPO)" +
                    " SET @FECHAULTIMOCIERRE = (SELECT ISNULL(MAX(FECHACIERRE),CAST(CONVERT(VARCHAR(10),@FECHACIERREACTUAL,103) AS DATETIME) - 1) " +
                    " FROM CIERRECOBRANZASPOS WHERE CODEQUIPO = @CODEQUIPO AND FECHACIERRE < @FECHACIERREACTUAL)" +
                    " CREATE TABLE TABLA_LOCO_" + usucodigo + "(" +
                    " CAMPO1 VARCHAR(250))" +
                    " BULK INSERT TABLA_LOCO_" + usucodigo + "" +
                    " FROM '" + (direccion ?? "").Replace("'", "''") + "'" +
                    " CREATE TABLE COBRANZASPOS_" + usucodigo + "(ID_EQUIPO varchar(5)," +
                    " NRO_BOLETA varchar(11), " +
                    " REFERENCIA_PAGO varchar(16)," +
                    " MONTO numeric(12, 2)," +
                    " EMISOR varchar(3), " +
                    " COMISION_REC varchar(9)," +
                    " FECHA_PROCESO datetime," +
                    "	NRO_CHEQUE varchar(8) , " +
                    " COD_BANCO varchar(4)," +
                    " ID_FACTURA varchar(2)," +
                    " ID_SERVICIO varchar(2) , " +
                    " TIPO_PAGO char(1)," +
                    " TIPO_COBRO char(1)," +
                    " MODO char(1), " +
                    " [USER] varchar(12)," +
                    " NRO_BOLETA_ANULADA varchar(20))" +
                    " INSERT INTO COBRANZASPOS_" + usucodigo + "" +
                    " SELECT SUBSTRING(CAMPO1,1,5) AS ID_EQUIPO, " +
                    " SUBSTRING(CAMPO1,6,11) AS NRO_BOLETA, " +
                    " SUBSTRING(CAMPO1,17,16) AS REFERENCIA_PAGO, " +
                    " SUBSTRING(CAMPO1,33,12) AS MONTO, " +
                    " SUBSTRING(CAMPO1,45,3) AS EMISOR, " +
                    " SUBSTRING(CAMPO1,48,9) AS COMISION_REC, " +
                    " CAST(SUBSTRING(CAMPO1,57,17) AS DATETIME) AS FECHA_PROCESO, " +
                    " SUBSTRING(CAMPO1,74,8) AS NRO_CHEQUE, " +
                    " SUBSTRING(CAMPO1,82,4) AS COD_BANCO, " +
                    " SUBSTRING(CAMPO1,86,2) AS ID_FACTURA, " +
                    " SUBSTRING(CAMPO1,88,2) AS ID_SERVICIO, " +
                    " SUBSTRING(CAMPO1,90,1) AS TIPO_PAGO, " +
                    " SUBSTRING(CAMPO1,91,1) AS TIPOCOBRO, " +
                    " SUBSTRING(CAMPO1,92,1) AS MODO, " +
                    " SUBSTRING(CAMPO1,93,12) AS [USER], " +
                    " SUBSTRING(CAMPO1,105,20) AS NRO_BOLETA_ANULADA " +
                    " FROM TABLA_LOCO_" + usucodigo + ""+
                    " INSERT INTO POSCOBRANZAS(LOTE,NUMEROBOLETA,REFERENCIAPAGO,MONTO,COMISIONREC," +
                    " FECHAPROCESO,NUMEROCHEQUE,CODBANCO,TIPOPAGO,TIPOCOBRO,MODO,[USER],NUMEROBOLETAANULADA," +
                    " CODEMISOR,CODFACTURADOR,CODEQUIPO,CODUSUARIO,CODEMPRESA,FECGRA, FECHA)" +
                    " SELECT SUBSTRING(NRO_BOLETA,1,5), SUBSTRING(NRO_BOLETA,6,6),REFERENCIA_PAGO,MONTO,COMISION_REC," +
                    " FECHA_PROCESO,NRO_CHEQUE,COD_BANCO,TIPO_PAGO,TIPO_COBRO,MODO,[USER],NRO_BOLETA_ANULADA," +
                    " dbo.fnCodigoEmisor(EMISOR,"+empcodigo+" )," +
                    " dbo.fnCodigoFacturador(ID_FACTURA, "+ empcodigo+ "),"+
                    " dbo.fnCodigoEquipo(ID_EQUIPO,"+empcodigo+" )," + usucodigo + " ," + empcodigo + " ,GETDATE(),@FECHA " +
                    " FROM COBRANZASPOS_" + usucodigo + "" +
                    " WHERE CONVERT(VARCHAR(10),FECHA_PROCESO,103) = CONVERT(VARCHAR(10),@FECHACIERREACTUAL,103) " +
                    " DROP TABLE TABLA_LOCO_" + usucodigo + "" +
                    " DROP TABLE COBRANZASPOS_" + usucodigo + " ";
                // The timeout is in seconds, which leaves room for large files.
                Comando.CommandTimeout = 150000;
                Comando.CommandText = sql;
            
                Comando.ExecuteNonQuery();
                myTrans.Commit();
                return true;

            }
            catch (Exception ex)
            {
                Interaction.MsgBox(ex.ToString(), MsgBoxStyle.OkOnly);
                // The message is shown before the rollback, so the user sees the error first.
                myTrans.Rollback("Insertar");
                return false;
            }
            finally { cnn.Close(); aBD.Cerrar(ref cnn); }
        }
        public bool CierreCobranzasPOS(long empcodigo, long usucodigo, string fechahora, long codequipo)
        {
            ABD aBD = new ABD();
            cnn = aBD.Abrir();
            SqlCommand Comando = cnn.CreateCommand();
            myTrans = cnn.BeginTransaction(IsolationLevel.ReadCommitted, "Cierre");
            Comando.Connection = cnn;
            Comando.Transaction = myTrans;

            try
            {
                Comando.Parameters.AddWithValue("@FECHAHORA", fechahora ?? "");
                // The closing code is the table maximum plus one, starting at 1 when the table is
                // empty. The closing time comes from the caller, and FECGRA comes from the server
                // clock.
                sql = "DECLARE @CODIGO NUMERIC(18,0) SET @CODIGO = (SELECT ISNULL(MAX(CODCIERREPOS),0) + 1 FROM CIERRECOBRANZASPOS) INSERT INTO CIERRECOBRANZASPOS (CODCIERREPOS,CODEQUIPO,FECHACIERRE,CODUSUARIO,CODEMPRESA,FECGRA) VALUES(@CODIGO," + codequipo + ",@FECHAHORA," + usucodigo + "," + empcodigo + ",GETDATE()) ";
                Comando.CommandTimeout = 15000;
                Comando.CommandText = sql;
                Comando.ExecuteNonQuery();
                myTrans.Commit();
                return true;

            }
            catch (Exception ex)
            {
                // Unlike the other methods, this failure is not shown. The only sign of it is the
                // false return value.
                myTrans.Rollback("Cierre");
                return false;
            }
            finally { cnn.Close(); aBD.Cerrar(ref cnn); }
        }
    }
}
