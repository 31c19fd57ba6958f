// Stand-in de PS_ControlPrecios, la biblioteca externa de precios que no se puede obtener:
// solo los miembros que llama VerificaArticulo, con el trabajo real sobre la base MySQL/MariaDB que recibe.
using System;
using MySql.Data.MySqlClient;

namespace PS_ControlPrecios
{
    public class DevuelvePrecios
    {
        public bool ArticuloEstaOfertado { get; set; }
        public decimal PrecioConImpuestos { get; set; }
        public decimal PrecioAntesDeOferta { get; set; }
        public string OfertaAplicada { get; set; }
        public string UnidadActual { get; set; }

        /// <summary>
        /// Precio con impuestos del artículo en la unidad dada, y la oferta vigente hoy si la hay.
        /// </summary>
        public void DevuelvePrecio(string conexion, ref string mensaje, string codigoArticulo, int empresa, string codigoUnidad, decimal cantidad, int opcion, bool opcion1, bool opcion2)
        {
            ArticuloEstaOfertado = false;
            PrecioConImpuestos = 0;
            PrecioAntesDeOferta = 0;
            OfertaAplicada = "";
            UnidadActual = codigoUnidad;

            using (MySqlConnection cxn = new MySqlConnection(conexion))
            {
                cxn.Open();
                MySqlCommand cObj = new MySqlCommand("SELECT u.PRE_VTA, a.POR_IMP FROM tblUndCosPreArt u JOIN tblCatArticulos a ON a.COD1_ART = u.COD1_ART WHERE u.COD1_ART = @art AND u.COD_UND = @und;", cxn);
                cObj.Parameters.AddWithValue("@art", codigoArticulo);
                cObj.Parameters.AddWithValue("@und", codigoUnidad);
                using (MySqlDataReader precio = cObj.ExecuteReader())
                {
                    if (!precio.Read())
                    {
                        mensaje = "El artículo " + codigoArticulo + " no tiene precio en la unidad " + codigoUnidad + ".";
                        return;
                    }
                    PrecioConImpuestos = Math.Round(Convert.ToDecimal(precio["PRE_VTA"]) * (1 + Convert.ToDecimal(precio["POR_IMP"]) / 100), 2);
                }

                cObj = new MySqlCommand("SELECT CVE_OFR, POR_DES FROM tblOfertas WHERE COD1_ART = @art AND CURDATE() BETWEEN FEC_INI AND FEC_FIN;", cxn);
                cObj.Parameters.AddWithValue("@art", codigoArticulo);
                using (MySqlDataReader oferta = cObj.ExecuteReader())
                {
                    if (oferta.Read())
                    {
                        ArticuloEstaOfertado = true;
                        OfertaAplicada = oferta["CVE_OFR"].ToString();
                        PrecioAntesDeOferta = PrecioConImpuestos;
                        PrecioConImpuestos = Math.Round(PrecioAntesDeOferta * (1 - Convert.ToDecimal(oferta["POR_DES"]) / 100), 2);
                    }
                }
            }
        }
    }
}
