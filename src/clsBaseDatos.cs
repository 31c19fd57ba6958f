/*
 * Wraps database access for a backend chosen in configuration. The constructor reads DataBaseType
 * and a connection string from AppSettings and loads the string into one of three connection
 * objects, and each later call branches on the same settings. When the native MySQL connection has
 * a string, ejecuta, datatableBD and stringValor hand off to private methods that open a new
 * MySqlConnection for each call. Otherwise they share the ODBC or SQL Server connection field,
 * which abreConexion and cerrarConexion open and close around each call. The mensaje field keeps
 * the last statement or the last error text.
 */
using System;
using System.Web;
using System.Net.Security;
using System.Data;
using System.Data.Common;
using System.Configuration;
using System.Data.Sql;
using System.Data.Odbc;
using System.Data.SqlClient;
using MySql.Data;
using MySql.Data.MySqlClient;

public class clsBaseDatos
{
    /// <summary>
    /// Typed as DbConnection so that ConexionBD can put a factory-made ODBC connection here; for
    /// MySQL it is used only when the configured string starts with DSN.
    /// </summary>
    private DbConnection conexionMySQL = new OdbcConnection();
    private MySqlConnection cxnMySQL = new MySqlConnection();
    private SqlConnection conexionMSSQL = new SqlConnection();

     /// <summary>
     /// Static, so the connection string from the most recently constructed instance is what every
     /// instance and caller sees.
     /// </summary>
     public static string cxnBD="";
        
    /// <summary>
    /// Holds the last statement passed to ejecuta, datatableBD or stringValor. After a failed
    /// ejecuta on the shared-connection path, it holds the error message, the inner exception and
    /// the statement, joined by ' --- '.
    /// </summary>
    internal string mensaje; 
    /// <summary>
    /// Set only by ConexionBD, to the database name that the opened connection reports.
    /// </summary>
    private string sNombreBD;
    
    public clsBaseDatos()
    {
        // A DataBaseType value that matches neither case leaves all three connections without a
        // string.
        switch (ConfigurationSettings.AppSettings["DataBaseType"].ToString())
        {
            case "MySQL":
                cxnBD = ConfigurationSettings.AppSettings["connStringMySQL"].ToString();
                // The first three characters are compared case-insensitively, so 'dsn=x' goes to
                // the ODBC connection and 'Server=x' to the native MySQL one; a string shorter
                // than three characters makes Substring throw.
                if (cxnBD.Substring(0,3).ToUpper() =="DSN")
                    conexionMySQL.ConnectionString = ConfigurationSettings.AppSettings["connStringMySQL"].ToString();
                else
                    cxnMySQL.ConnectionString = ConfigurationSettings.AppSettings["connStringMySQL"].ToString();
                break;
            case "MSSQL":
                conexionMSSQL.ConnectionString = ConfigurationSettings.AppSettings["connStringMSSQL"].ToString();
                cxnBD = conexionMSSQL.ConnectionString;
                break;
        }
    }

    public void ConexionBD(string conexion)
    {
        // Replaces the ODBC connection field, so later MySQL calls on the shared path use this
        // string instead of the configured one. cxnMySQL is left as it is, so the native path
        // still takes priority if it has a string.
        conexionMySQL = null;
        DbProviderFactory factory = null;
        factory = DbProviderFactories.GetFactory("System.Data.Odbc");

        conexionMySQL = factory.CreateConnection();
        conexionMySQL.ConnectionString=conexion;
        
        // The connection is opened only to read the database name; any failure is swallowed and
        // sNombreBD keeps its previous value.
        try
        {
            conexionMySQL.Open();
            sNombreBD = conexionMySQL.Database.ToString();
            conexionMySQL.Close();

        }
        catch (Exception) 
        {
            conexionMySQL.Close();
        }
    }


    /// <summary>
    /// Returns 'S' when the configured shared connection opens and closes without throwing, and 'N'
    /// otherwise; it does not test the native MySQL connection.
    /// </summary>
    public string TestConexion()
    {
        try
        {
            abreConexion();
            cerrarConexion();
           
        }
        catch (Exception)
        {
            return "N";
        }
        return "S";
    }
    
    private void abreConexion()
    {
        switch (ConfigurationSettings.AppSettings["DataBaseType"].ToString())
        {
            case "MySQL":
                conexionMySQL.Open();
                // Polls every 500 ms until the state reports Open, with no upper limit on the
                // wait.
                while (conexionMySQL.State != ConnectionState.Open)
                {
                    System.Threading.Thread.Sleep(500);
                }
                break;
            case "MSSQL":
                conexionMSSQL.Open();
                while (conexionMSSQL.State != ConnectionState.Open)
                {
                    System.Threading.Thread.Sleep(500);
                }
                break;
        }
    }


    private void cerrarConexion()
    {
        switch (ConfigurationSettings.AppSettings["DataBaseType"].ToString())
        {
            case "MySQL":
                conexionMySQL.Close();
                // Polls the same way as abreConexion, this time waiting for Closed.
                while (conexionMySQL.State != ConnectionState.Closed)
                {
                    
                    System.Threading.Thread.Sleep(500);
                }
                break;
            case "MSSQL":
                conexionMSSQL.Close();
                while (conexionMSSQL.State != ConnectionState.Closed)
                {
                    System.Threading.Thread.Sleep(500);
                }
                break;
        }
    }


    /// <summary>
    /// Runs a statement that returns no rows and reports whether it succeeded; an empty string
    /// returns false without touching the database.
    /// </summary>
    public bool ejecuta(string cadena)
    {
        mensaje = cadena;
        DbCommand cObj = null;
        Boolean reg;


        reg = false;
        
        if (cadena.Length>0)
        {

            // A non-empty native MySQL string takes priority over DataBaseType; in that case
            // Guarda runs the statement and mensaje keeps the statement even if it fails.
            if (cxnMySQL.ConnectionString.Length > 0)
            {
                reg=Guarda(cadena);
            }
            else
            {
                switch (ConfigurationSettings.AppSettings["DataBaseType"].ToString())
                {
                    case "MySQL":
                        cObj = conexionMySQL.CreateCommand();
                        break;
                    case "MSSQL":
                        cObj = conexionMSSQL.CreateCommand();
                        break;
                }
                cObj.CommandText = cadena;
                try
                {
                    abreConexion();
                    cObj.ExecuteNonQuery();
                    reg = true;
                }
                catch (Exception ex)
                {
                    mensaje = ex.Message + " --- " + ex.InnerException + " --- " + cadena;
                    reg = false;
                }
                finally
                {

                    // Runs after both success and failure, so the shared connection is closed
                    // before the next call opens it again.
                    cerrarConexion();
    
                }
            }

        }

        return reg;

    }


    public DataTable datatableBD (string sentencia, string valor = null)
    {

        DataTable regs;

        if (cxnMySQL.ConnectionString.Length > 0)
        {
           regs = DatosDataTableMysql(sentencia, valor);
        }
        else
        {

            mensaje = sentencia;
            DbDataAdapter datosObj;
            DbProviderFactory factory = null;
            // Builds the provider name 'System.Data.Odbc' for MySQL or 'System.Data.SqlClient' for
            // MSSQL, so the command and the adapter come from the same provider as the connection
            // field.
            string proveedor = "System.Data.";
            switch (ConfigurationSettings.AppSettings["DataBaseType"].ToString())
            {
                case "MySQL":
                    proveedor += "Odbc";
                    break;
                case "MSSQL":
                    proveedor += "SqlClient";
                    break;
            }
            factory = DbProviderFactories.GetFactory(proveedor);

            DbCommand cObj=null;
            cObj = factory.CreateCommand();
            cObj.CommandText = sentencia;
            agregaValor(cObj, valor);

            switch (ConfigurationSettings.AppSettings["DataBaseType"].ToString())
            {
                case "MySQL":
                    cObj.Connection = conexionMySQL;
                    break;
                case "MSSQL":
                    cObj.Connection = conexionMSSQL;
                    break;
            }
			
            datosObj = factory.CreateDataAdapter();
            datosObj.SelectCommand = cObj;

            regs = new DataTable();
            // Fill opens the connection if it is closed and closes it again afterwards, which is
            // why abreConexion is not called here.
            datosObj.Fill(regs);

		}
 
        return regs;
    }


    /// <summary>
    /// Returns the first column of the last row read as text, or an empty string when there are no
    /// rows or any error occurs.
    /// </summary>
    public string stringValor(string sentencia, string valor = null)
    {
        string regs="";
 
        if (cxnMySQL.ConnectionString.Length > 0)
        {
             regs = stringMy(sentencia, valor);
        }
        else
        {

            mensaje = sentencia;

            DbCommand cObj = null;
            switch (ConfigurationSettings.AppSettings["DataBaseType"].ToString())
            {
                case "MySQL":
                    cObj = conexionMySQL.CreateCommand();
                    break;
                case "MSSQL":
                    cObj = conexionMSSQL.CreateCommand();
                    break;
            }
            cObj.CommandText = sentencia;
            agregaValor(cObj, valor);

            try
            {
                abreConexion();
                DbDataReader datosObj = cObj.ExecuteReader();

                // Each row overwrites regs, so with rows 'A' then 'B' the result is 'B'.
                while (datosObj.Read())
                {

                    regs = datosObj.GetValue(0).ToString();

                }
            }
            catch (Exception)
            {

                regs = "";
            }
            finally
            {

                cerrarConexion();
            }
		}
        return regs;
    }



    private DataTable DatosDataTableMysql(string sentencia, string valor)
    {

        DataTable regs = new DataTable();
        try
        {
            // Creates a new connection from the stored string for each call, so this path shares
            // no state with the connection fields.
            using (MySqlConnection dConexion = new MySqlConnection(cxnMySQL.ConnectionString))
            {

               if (dConexion.State == ConnectionState.Closed)
               {
                  dConexion.Open();
                  while (dConexion.State != ConnectionState.Open)
                  {
                      System.Threading.Thread.Sleep(500);
                  }
               }

               MySqlCommand cObj = new MySqlCommand(sentencia, dConexion);
               agregaValor(cObj, valor);

               cObj.CommandType = CommandType.Text;
               // A timeout of zero removes the command time limit, so long queries wait without
               // end.
               cObj.CommandTimeout = 0;

               MySqlDataReader datosObj = cObj.ExecuteReader();

               regs.Load(datosObj);
              
               if (dConexion.State == ConnectionState.Open)
               {
                   dConexion.Close();

                   while (dConexion.State != ConnectionState.Closed)
                   {

                       System.Threading.Thread.Sleep(500);
                   }

                }

               dConexion.Dispose();

            }
        }
        catch (Exception)
        {
        }

            // Any exception is discarded, so the caller cannot tell a failed query from an empty
            // result.
            return regs;

    }

    /// <summary>
    /// Native MySQL counterpart of the shared path in stringValor: it returns the first column of
    /// the last row, and an empty string on any error.
    /// </summary>
    private string stringMy(string sentencia, string valor)
    {

        string regs = "";
        try
        {
            using (MySqlConnection dConexion = new MySqlConnection(cxnMySQL.ConnectionString))
            {

                if (dConexion.State == ConnectionState.Closed)
                {
                    dConexion.Open();
                    while (dConexion.State != ConnectionState.Open)
                    {
                        System.Threading.Thread.Sleep(500);
                    }
                }

                MySqlCommand cObj = new MySqlCommand(sentencia, dConexion);
                agregaValor(cObj, valor);

                cObj.CommandType = CommandType.Text;
                cObj.CommandTimeout = 0;

                MySqlDataReader datosObj = cObj.ExecuteReader();

                while (datosObj.Read())
                {
                    regs = datosObj.GetValue(0).ToString();
                }

                if (dConexion.State == ConnectionState.Open)
                {
                    dConexion.Close();

                    while (dConexion.State != ConnectionState.Closed)
                    {

                        System.Threading.Thread.Sleep(500);
                    }

                }

                dConexion.Dispose();

            }
        }
        catch (Exception)
        {
        }

            return regs;
       

    }


    // Pasa el valor de la sentencia como parámetro @valor (? en ODBC, que no admite nombres).
    private static void agregaValor(DbCommand cObj, string valor)
    {
        // A null valor adds no parameter, so the statement is then run exactly as written.
        if (valor != null)
        {
            if (cObj is OdbcCommand)
            {
                // ODBC binds parameters by position, not by name: 'WHERE id=@valor' becomes 'WHERE
                // id=?'.
                cObj.CommandText = cObj.CommandText.Replace("@valor", "?");
            }
            DbParameter pObj = cObj.CreateParameter();
            pObj.ParameterName = "@valor";
            pObj.Value = valor;
            cObj.Parameters.Add(pObj);
        }
    }


    /// <summary>
    /// Runs a statement without parameters on a new native MySQL connection and returns true if
    /// nothing threw; on failure ejecuta gets false but no error text.
    /// </summary>
    private Boolean Guarda(string sentencia)
    {

        Boolean reg = false;
        try
        {
            using (MySqlConnection dConexion = new MySqlConnection(cxnMySQL.ConnectionString))
            {
                if (dConexion.State == ConnectionState.Closed)
                {
                    dConexion.Open();
                    while (dConexion.State != ConnectionState.Open)
                    {
                        System.Threading.Thread.Sleep(500);
                    }
                }

                MySqlCommand cObj = new MySqlCommand(sentencia, dConexion);
                
                cObj.CommandType = CommandType.Text;

                // ExecuteReader runs the statement; the reader it returns is not read, and closing
                // the connection ends it.
                cObj.ExecuteReader();

                if (dConexion.State == ConnectionState.Open)
                    {
                        dConexion.Close();

                        while (dConexion.State != ConnectionState.Closed)
                        {

                            System.Threading.Thread.Sleep(500);
                        }
                    }

                    // ClearPool discards the pooled connections for this connection string, so the
                    // next call opens a new physical connection.
                    MySqlConnection.ClearPool(dConexion);
            }

            reg = true;

        }
        catch (Exception)
        {
            reg = false;
        }

         return reg;

    }

    
}
