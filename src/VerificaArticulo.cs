/*
 * Looks up a product by a scanned or typed code, prices it, and returns the result as a JSON
 * string, alongside a simple database connectivity probe. Both public methods create a
 * clsBaseDatos helper, run parameterized queries through datatableBD or stringValor, and build
 * their JSON in a finally block, so a response is serialized even when a query throws.
 * ConsultaArticulo resolves the code to an article and asks PS_ControlPrecios.DevuelvePrecios for
 * the price and any offer. It then attaches a base64 image taken from a file path, a stored
 * string, the company image or imgDefault, in that order.
 */
using System;
using System.Web;
using System.Security.Principal;
using System.Security.Cryptography;
using System.Security.AccessControl; 
using System.Data;
using MySql.Data.MySqlClient;
using static clsClases;
using System.ServiceModel;
using Newtonsoft.Json;
using PS_ControlPrecios;
using System.Drawing;

public partial class VerificaArticulo : IVerificaArticulo
{
    // Imagen por defecto: un PNG en blanco de 1x1 en base64.
    public const string imgDefault = "iVBORw0KGgoAAAANSUhEUgAAAAEAAAABCAAAAAA6fptVAAAACklEQVR4nGP4DwABAQEAsTj2FAAAAABJRU5ErkJggg==";

    /// <summary>
    /// Returns Estatus 0 with the company's trade name when the row with COD_EMPRESA = 1 can be
    /// read, and otherwise Estatus 1 with a fixed message; a thrown query and an empty result give
    /// the same answer.
    /// </summary>
    public string TestConexion()
    {
        clsBaseDatos clsBase = new clsBaseDatos();
        DataTable dtValida = new DataTable();
        string json = "";
        string Mensaje = "";
        int Valida = 0;

        try
        {
            dtValida = clsBase.datatableBD("SELECT NOM_COM FROM tblEmpresa WHERE COD_EMPRESA = 1;");
            if (dtValida.Rows.Count > 0)
            {
                Mensaje = dtValida.Rows[0]["NOM_COM"].ToString();
            }
            else
            {
                Valida = 1;
                Mensaje = "No se pudo obtener la información.";
            }
        }
        catch (Exception)
        {
            Valida = 1;
            Mensaje = "No se pudo obtener la información.";
        }
        finally
        {
            // Runs after both the success path and the catch path, so the caller receives
            // serialized JSON rather than an exception.
            clsClases.clsLista clsResult = new clsLista();
            clsResult.Estatus = Valida;
            clsResult.Mensaje = Mensaje;
            json = JsonConvert.SerializeObject(clsResult);
        }
        return json;
    }

    /// <summary>
    /// Estatus ends as 0 when an article row is found and 2 otherwise. Every query in the try
    /// assigns its table only on success, so an exception leaves dtArticulo empty and is reported
    /// as 2 with the not-found message.
    /// </summary>
    public string ConsultaArticulo(string cod_art)
    {

        clsBaseDatos clsBase = new clsBaseDatos();
        string json = "";
        string Art = cod_art;
        string Msj = "";
        string Mensaje = "";
        Image img;
        Byte[] imageBytes;
        int Valida = 0;
        DataTable dtArticulo = new DataTable();
        DataTable dtCodBarras = new DataTable();

        try
        {
            // The code is first treated as a barcode; a match gives both the article key
            // (COD1_ART) and the unit (COD_UND) that the barcode belongs to, and that unit is used
            // later for pricing.
            dtCodBarras = clsBase.datatableBD("SELECT * FROM tblUndCosPreArt WHERE COD_BARRAS = @valor", cod_art);
            if (dtCodBarras.Rows.Count > 0)
            {
                Art = dtCodBarras.Rows[0]["COD1_ART"].ToString();
                dtArticulo = clsBase.datatableBD("SELECT * FROM tblCatArticulos WHERE COD1_ART = @valor", Art);
            }
            else
            {
                // Without a barcode match, the code is tried as the article key itself and then as
                // an alternate code in tblCodArticuloExtra. For example, input "X1" with no
                // barcode row and no article row, but an extra-code row mapping to "A100", ends
                // with dtArticulo holding article A100; an empty mapping result leaves dtArticulo
                // empty.
                dtArticulo = clsBase.datatableBD("SELECT * FROM tblCatArticulos WHERE COD1_ART = @valor", cod_art);
                if (dtArticulo.Rows.Count == 0)
                {
                    Art = clsBase.stringValor("SELECT COD_ART FROM tblCodArticuloExtra WHERe CODART_EXTRA = @valor;", cod_art);
                    if (Art.Length > 0)
                    {
                        dtArticulo = clsBase.datatableBD("SELECT * FROM tblCatArticulos WHERE COD1_ART = @valor", Art);
                    }
                }
            }
        }
        catch (Exception)
        {
            Valida = 1;
            Msj = "No se pudo obtener la información.";
        }
        finally
        {
            clsClases.clsVerifica clsResults = new clsVerifica();
            clsResults.Estatus = Valida;
            clsResults.Mensaje = Msj;
            clsClases.clsArticulo clsArt = new clsArticulo();
            PS_ControlPrecios.DevuelvePrecios dpP = new PS_ControlPrecios.DevuelvePrecios();

            // clsArt and dpP are created once outside the loop, so if several article rows come
            // back, each one overwrites the same fields and the JSON carries the last row's
            // values.
            if (dtArticulo.Rows.Count > 0)
            {

                foreach (DataRow dtRow in dtArticulo.Rows)
                {

                    if (dtCodBarras.Rows.Count > 0)
                    {

                        // Prices the article in the barcode's own unit; dpP reports its results
                        // through its properties, and Mensaje receives whatever text it returns by
                        // reference.
                        dpP.DevuelvePrecio(clsBaseDatos.cxnBD, ref Mensaje, dtRow["COD1_ART"].ToString(), 1, dtCodBarras.Rows[0]["COD_UND"].ToString(), 1, 0, false, true);

                        // For an offer, po carries the current price with taxes and pn the
                        // pre-offer price. Without an offer, po is "0.00" and pn is the regular
                        // price, so sts_oferta tells the client which field applies.
                        if (dpP.ArticuloEstaOfertado)
                        {
                            clsArt.sts_oferta = 1;
                            clsArt.po = dpP.PrecioConImpuestos.ToString();
                            clsArt.pn = dpP.PrecioAntesDeOferta.ToString();
                            clsArt.mes_ofr = dpP.OfertaAplicada;
                            // OfertaAplicada serves as the message only until the offer row is
                            // read. The dates are formatted with SQL Server style 103
                            // (dd/mm/yyyy), and a missing offer row blanks the message.
                            DataTable dtOfertas = clsBase.datatableBD("SELECT DES_OFR, CONVERT(VARCHAR(10), FEC_INI, 103) as inicio, CONVERT(VARCHAR(10), FEC_FIN, 103) as fin FROM tblOfertas WHERE CVE_OFR = @valor;", dpP.OfertaAplicada);
                            if (dtOfertas.Rows.Count > 0)
                            {
                                clsArt.mes_ofr = "Oferta: " + dtOfertas.Rows[0]["DES_OFR"].ToString() + Environment.NewLine + "Vigencia: del " + dtOfertas.Rows[0]["inicio"].ToString() + "  al " + dtOfertas.Rows[0]["fin"].ToString();
                            }
                            else
                            {
                                clsArt.mes_ofr = "";
                            }
                        }
                        else
                        {
                            clsArt.sts_oferta = 0;
                            clsArt.po = "0.00";
                            clsArt.pn = dpP.PrecioConImpuestos.ToString();
                            clsArt.mes_ofr = "";
                        }
                        clsArt.unidad = dpP.UnidadActual;
                    }
                    else
                    {
                        // When the article was not reached through a barcode, its base unit
                        // (EQV_UND = 1) is looked up instead; if none exists, an empty unit string
                        // is passed to the pricing call.
                        dtCodBarras = clsBase.datatableBD("SELECT * FROM tblUndCosPreArt WHERE COD1_ART = @valor AND EQV_UND=1;", dtRow["COD1_ART"].ToString());
                        dpP.DevuelvePrecio(clsBaseDatos.cxnBD, ref Mensaje, dtRow["COD1_ART"].ToString(), 1, dtCodBarras.Rows.Count > 0 ? dtCodBarras.Rows[0]["COD_UND"].ToString() : "", 1, 0, false, true);
                        if (dpP.ArticuloEstaOfertado)
                        {
                            clsArt.sts_oferta = 1;
                            clsArt.po = dpP.PrecioConImpuestos.ToString();
                            clsArt.pn = dpP.PrecioAntesDeOferta.ToString();
                            clsArt.mes_ofr = dpP.OfertaAplicada;
                            DataTable dtOfertas = clsBase.datatableBD("SELECT DES_OFR, CONVERT(VARCHAR(10), FEC_INI, 103) as inicio, CONVERT(VARCHAR(10), FEC_FIN, 103) as fin FROM tblOfertas WHERE CVE_OFR = @valor;", dpP.OfertaAplicada);
                            if (dtOfertas.Rows.Count > 0)
                            {
                                clsArt.mes_ofr = "Oferta: " + dtOfertas.Rows[0]["DES_OFR"].ToString() + Environment.NewLine + "Vigencia: del " + dtOfertas.Rows[0]["inicio"].ToString() + "  al " + dtOfertas.Rows[0]["fin"].ToString();
                            }
                            else
                            {
                                clsArt.mes_ofr = "";
                            }
                        }
                        else
                        {
                            clsArt.sts_oferta = 0;
                            clsArt.po = "0.00";
                            clsArt.pn = dpP.PrecioConImpuestos.ToString();
                            clsArt.mes_ofr = "";
                        }
                        clsBase.datatableBD("SELECT * FROM tblUndCosPreArt WHERE COD1_ART = @valor AND EQV_UND=1;", dtRow["COD1_ART"].ToString());
                        clsArt.unidad = dpP.UnidadActual;
                    }
                    // Stock, key and description are read from the article row whichever pricing
                    // branch ran.
                    clsArt.cantidad = dtRow["EXI_ACT"].ToString();
                    clsArt.cod_art = dtRow["COD1_ART"].ToString();
                    clsArt.desc = dtRow["DES1_ART"].ToString();

                    #region Buscando Imagen
                    // Any failure while loading or converting the image, such as a missing file,
                    // falls back to imgDefault without affecting the price data.
                    try
                    {
                        if (dtRow["ARCHIVO"].ToString().Length > 0)
                        {
                            // The image is read from the path in ARCHIVO and converted to bytes,
                            // then disposed before the base64 conversion so the file handle is
                            // released.
                            img = System.Drawing.Image.FromFile(dtRow["ARCHIVO"].ToString());
                            imageBytes = ImagenABytes(img);
                            img.Dispose();
                            clsArt.imagen = Convert.ToBase64String(imageBytes);
                        }
                        else
                        {
                            if (dtRow["IMGBIT_ART"].ToString().Length > 0)
                            {
                                // A binary column value turns into the text "System.Byte[]"
                                // through ToString. This test therefore separates an image already
                                // stored as a string, which is passed through unchanged, from raw
                                // bytes, which are replaced by the company image or imgDefault.
                                if (dtRow["IMGBIT_ART"].ToString() != "System.Byte[]")
                                {
                                    clsArt.imagen = dtRow["IMGBIT_ART"].ToString();

                                }
                                else
                                {
                                    string ImgBit = clsBase.stringValor("SELECT IMGBIT_EMPRESA FROM tblempresa WHERE COD_EMPRESA=1;");
                                    if (ImgBit.Length > 0)
                                    {
                                        clsArt.imagen = ImgBit;
                                    }
                                    else
                                    {
                                        clsArt.imagen = imgDefault;
                                    }                                    
                                }
                            }
                            else
                            {
                                clsArt.imagen = imgDefault;
                            }
                        }
                    }
                    catch (Exception)
                    {
                        clsArt.imagen = imgDefault;
                    }
                    #endregion
                }
            }
            else
            {
                // Overwrites any Estatus 1 set in the catch, and clsArt is still attached with its
                // default fields.
                clsResults.Estatus = 2;
                clsResults.Mensaje = "Artículo no encontrado.";
            }
            clsResults.Articulo = clsArt;
            json = JsonConvert.SerializeObject(clsResults);
        }
        return json;
    }

    /// <summary>
    /// Uses ImageConverter to serialize the image into a byte array for ConsultaArticulo's base64
    /// image field.
    /// </summary>
    private byte[] ImagenABytes(Image imagen)
    {
        ImageConverter converter = new ImageConverter();
        return (byte[])converter.ConvertTo(imagen, typeof(byte[]));
    }
}
