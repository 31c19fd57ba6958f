using System;
using System.ServiceModel;

/// <summary>
/// Hace la parte del IIS: sirve VerificaArticulo según App.config hasta que se pulsa Enter.
/// </summary>
public class Programa
{
    public static void Main()
    {
        ServiceHost host = new ServiceHost(typeof(VerificaArticulo));
        host.Open();
        Console.WriteLine("Servicio en " + host.BaseAddresses[0] + " (Enter para terminar)");
        Console.ReadLine();
        host.Close();
    }
}
