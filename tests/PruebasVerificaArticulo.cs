/*
 * Checks VerificaArticulo's JSON answers against a MariaDB database that the tests fill
 * themselves. The constructor clears five tables and inserts one company, the article A1 with two
 * units, and the extra code X1. xUnit builds a new instance for each test, so every test starts
 * from these same rows. Ejecuta writes rows through positional parameters, and Consulta parses the
 * text that ConsultaArticulo returns.
 */
using System;
using System.Configuration;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using MySql.Data.MySqlClient;
using Newtonsoft.Json.Linq;
using Xunit;

// Pruebas de VerificaArticulo sobre la MariaDB de db/iniciar.sh, con filas que escriben ellas mismas.
public class PruebasVerificaArticulo
{
    public PruebasVerificaArticulo()
    {
        // Only rows are deleted, so the tables must already exist in the database.
        foreach (string tabla in new[] { "tblEmpresa", "tblCatArticulos", "tblUndCosPreArt", "tblCodArticuloExtra", "tblOfertas" })
        {
            Ejecuta("DELETE FROM " + tabla);
        }
        Ejecuta("INSERT INTO tblEmpresa VALUES (1, @p0, @p1)", "Abarrotes La Esperanza", "RU1QUkVTQQ==");
        Ejecuta("INSERT INTO tblCatArticulos VALUES (@p0, @p1, 25, NULL, NULL, 16)", "A1", "Arroz 1 kg");
        // Article A1 gets a piece with price 10 and a box of 12 with price 100, each under its own
        // barcode.
        Ejecuta("INSERT INTO tblUndCosPreArt VALUES (@p0, @p1, @p2, 1, 10), (@p0, @p3, @p4, 12, 100)", "A1", "PZA", "7501000000011", "CJA", "7501000000028");
        Ejecuta("INSERT INTO tblCodArticuloExtra VALUES (@p0, @p1)", "X1", "A1");
    }

    private static void Ejecuta(string sentencia, params object[] valores)
    {
        using (MySqlConnection cxn = new MySqlConnection(ConfigurationManager.AppSettings["connStringMySQL"]))
        {
            cxn.Open();
            MySqlCommand cObj = new MySqlCommand(sentencia, cxn);
            for (int i = 0; i < valores.Length; i++)
            {
                cObj.Parameters.AddWithValue("@p" + i, valores[i]);
            }
            cObj.ExecuteNonQuery();
        }
    }

    private static JObject Consulta(string codigo)
    {
        return JObject.Parse(new VerificaArticulo().ConsultaArticulo(codigo));
    }

    [Fact]
    public void TestConexionDevuelveLaEmpresaOElError()
    {
        JObject respuesta = JObject.Parse(new VerificaArticulo().TestConexion());
        Assert.Equal(0, (int)respuesta["Estatus"]);
        Assert.Equal("Abarrotes La Esperanza", (string)respuesta["Mensaje"]);

        // Without a company row, the expected answer changes from Estatus 0 with the company name
        // to Estatus 1 with a fixed message.
        Ejecuta("DELETE FROM tblEmpresa");
        respuesta = JObject.Parse(new VerificaArticulo().TestConexion());
        Assert.Equal(1, (int)respuesta["Estatus"]);
        Assert.Equal("No se pudo obtener la información.", (string)respuesta["Mensaje"]);
    }

    [Fact]
    public void ConsultaArticuloPorCodigoDeBarrasCodigoYCodigoExtra()
    {
        JObject respuesta = Consulta("7501000000028");
        Assert.Equal(0, (int)respuesta["Estatus"]);
        Assert.Equal("A1", (string)respuesta["Articulo"]["cod_art"]);
        Assert.Equal("CJA", (string)respuesta["Articulo"]["unidad"]);
        // The box price is 100 and the tax is 16, so 100 × 1.16 gives 116.00, formatted with two
        // decimals.
        Assert.Equal("116.00", (string)respuesta["Articulo"]["pn"]);
        Assert.Equal(0, (int)respuesta["Articulo"]["sts_oferta"]);

        // Looking up the article code A1 and the extra code X1 gives the same answer, in the piece
        // unit: 10 × 1.16 = 11.60.
        foreach (string codigo in new[] { "A1", "X1" })
        {
            respuesta = Consulta(codigo);
            Assert.Equal("Arroz 1 kg", (string)respuesta["Articulo"]["desc"]);
            Assert.Equal("25.00", (string)respuesta["Articulo"]["cantidad"]);
            Assert.Equal("PZA", (string)respuesta["Articulo"]["unidad"]);
            Assert.Equal("11.60", (string)respuesta["Articulo"]["pn"]);
        }

        // In C#, "CAJA\\01" is a code containing a backslash, so the lookup must match it as
        // written.
        Ejecuta("INSERT INTO tblCatArticulos VALUES (@p0, @p1, 3, NULL, NULL, 0), (@p2, @p3, 4, NULL, NULL, 0)", "CAJA\\01", "Caja", "B1", "Sin unidad base");
        // B1 has a price only in the box unit, and it must still be found with Estatus 0.
        Ejecuta("INSERT INTO tblUndCosPreArt VALUES (@p0, @p1, @p2, 12, 50)", "B1", "CJA", "7501000000035");
        Assert.Equal("Caja", (string)Consulta("CAJA\\01")["Articulo"]["desc"]);
        respuesta = Consulta("B1");
        Assert.Equal(0, (int)respuesta["Estatus"]);
        Assert.Equal("Sin unidad base", (string)respuesta["Articulo"]["desc"]);

        respuesta = Consulta("NO-EXISTE");
        Assert.Equal(2, (int)respuesta["Estatus"]);
        Assert.Equal("Artículo no encontrado.", (string)respuesta["Mensaje"]);
    }

    [Fact]
    public void ConsultaArticuloConOfertaVigente()
    {
        // The offer runs from yesterday to tomorrow, so it is current whatever day the test runs.
        // Its 10 percent discount on 11.60 gives 10.44, which the test expects in po, while pn
        // keeps 11.60.
        Ejecuta("INSERT INTO tblOfertas VALUES (@p0, @p1, @p2, @p3, @p4, 10)", "OF1", "Arroz de temporada", DateTime.Today.AddDays(-1), DateTime.Today.AddDays(1), "A1");
        JObject respuesta = Consulta("A1");
        Assert.Equal(1, (int)respuesta["Articulo"]["sts_oferta"]);
        Assert.Equal("10.44", (string)respuesta["Articulo"]["po"]);
        Assert.Equal("11.60", (string)respuesta["Articulo"]["pn"]);
    }

    [Fact]
    public void ConsultaArticuloBuscaLaImagen()
    {
        string archivo = Path.Combine(Path.GetTempPath(), "articulo-a1.png");
        using (Bitmap imagen = new Bitmap(2, 3))
        {
            imagen.Save(archivo, ImageFormat.Png);
        }
        // There is no WHERE clause, so every catalog row is updated. Only A1 exists in this test.
        Ejecuta("UPDATE tblCatArticulos SET ARCHIVO = @p0", archivo);
        // Decoding the returned Base64 and checking the 2×3 size shows that the content of the
        // file itself was returned.
        using (Image imagen = Image.FromStream(new MemoryStream(Convert.FromBase64String((string)Consulta("A1")["Articulo"]["imagen"]))))
        {
            Assert.Equal(new Size(2, 3), imagen.Size);
        }

        Ejecuta("UPDATE tblCatArticulos SET ARCHIVO = @p0", "/no/existe.png");
        // A path that does not exist should give VerificaArticulo.imgDefault.
        Assert.Equal(VerificaArticulo.imgDefault, (string)Consulta("A1")["Articulo"]["imagen"]);

        Ejecuta("UPDATE tblCatArticulos SET ARCHIVO = NULL, IMGBIT_ART = @p0", "QVJUSUNVTE8=");
        Assert.Equal("QVJUSUNVTE8=", (string)Consulta("A1")["Articulo"]["imagen"]);

        // The stored text "System.Byte[]" is expected to fall back to the value in the company
        // row's third column.
        Ejecuta("UPDATE tblCatArticulos SET IMGBIT_ART = @p0", "System.Byte[]");
        Assert.Equal("RU1QUkVTQQ==", (string)Consulta("A1")["Articulo"]["imagen"]);
    }
}
