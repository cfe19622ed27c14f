using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Globalization;

namespace garbeLix.Clases
{
    /// <summary>
    /// Ejecuta un procedimiento almacenado con los valores agregados en su orden
    /// </summary>
    class clsStoredProcedure
    {
        private SqlConnection conexion;
        public clsParametros parametros = new clsParametros();
        /// <summary>
        /// texto de la llamada, para el trace
        /// </summary>
        public String sql = String.Empty;

        public clsStoredProcedure(SqlConnection pConexion)
        {
            conexion = pConexion;
        }

        public void reset()
        {
            parametros.Clear();
            sql = String.Empty;
        }

        /// <summary>
        /// abre la conexion, ejecuta "exec nombre @p0, @p1, ..." y devuelve todos los conjuntos de resultados
        /// </summary>
        public DataSet exec(String pNombre)
        {
            SqlCommand cmd = new SqlCommand(String.Empty, conexion);
            List<String> nombres = new List<String>();
            List<String> valores = new List<String>();
            for (int i = 0; i < parametros.Count; i++)
            {
                cmd.Parameters.AddWithValue("@p" + i, parametros[i]);
                nombres.Add("@p" + i);
                valores.Add(Texto(parametros[i]));
            }
            cmd.CommandText = ("exec " + pNombre.Trim() + " " + String.Join(", ", nombres)).Trim();
            sql = ("exec " + pNombre.Trim() + " " + String.Join(", ", valores)).Trim();

            DataSet ds = new DataSet();
            if (conexion.State != ConnectionState.Open)
            {
                conexion.Open();
            }
            new SqlDataAdapter(cmd).Fill(ds);
            return ds;
        }

        private static String Texto(object pValor)
        {
            if (pValor == DBNull.Value) return "NULL";
            if (pValor is String) return "'" + ((String)pValor).Replace("'", "''") + "'";
            if (pValor is Boolean) return (Boolean)pValor ? "1" : "0";
            return Convert.ToString(pValor, CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// valores de la llamada; add() sin valor deja un lugar vacio que se envia como NULL
        /// </summary>
        public class clsParametros : List<object>
        {
            public void add(object pValor = null)
            {
                Add(pValor ?? DBNull.Value);
            }
        }
    }
}
