/*
 * Declares a WCF service contract with two operations, each returning a string; one takes cod_art.
 */
using System.ServiceModel;

using MySql.Data.MySqlClient;

using Newtonsoft.Json;


[ServiceContract]
public interface IVerificaArticulo
{
    [OperationContract]
    string TestConexion();

    [OperationContract]
    string ConsultaArticulo(string cod_art);
}
