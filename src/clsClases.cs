/*
 * Plain data holders nested in one class: a status-and-message result, a result that also carries
 * an article, and the article record itself.
 */
using System;
using System.Web;

/// <summary>
/// Clases del proyecto
/// </summary>
public class clsClases
{

     public class clsLista
    {

        public Int32 Estatus { get; set; }
        public string Mensaje { get; set; }
    }

     public class clsVerifica
     {

         public Int32 Estatus { get; set; }
         public string Mensaje { get; set; }
         public clsArticulo Articulo { get; set; }
     }

     public class clsArticulo
     {

         public string cod_art { get; set; }
         public string desc { get; set; }
         public string pn { get; set; }
         public string po { get; set; }
         public string unidad { get; set; }
         public string cantidad { get; set; }
         public string imagen { get; set; }
         /// <summary>
         /// Of the article fields, only this offer status is an integer; quantity and all the
         /// others are kept as text.
         /// </summary>
         public Int32 sts_oferta { get; set; }
         public string mes_ofr { get; set; }
     }

}
