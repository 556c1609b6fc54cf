/*
 * Asks the user at the console for a name, address, email and phone number, gets this computer's
 * identifier from MachineIdentity, and inserts one row into the reginic table of a MySQL database
 * together with the local request time. The console's text values go into the INSERT as
 * parameters; Estado is always an empty string. Any connection or SQL failure is not caught, so it
 * ends the program before the final key prompt.
 */
using MySql.Data.MySqlClient;
using RegistroInicial;
using System;

class Program
{
    static void Main(string[] args)
    {
        Console.WriteLine("Ingrese Nombre:");
        // ReadLine returns null when input has ended, and that null is passed on to the INSERT
        // unchanged, like every other answer.
        string Nombre = Console.ReadLine();
        Console.WriteLine("Ingrese Direccion:");
        string Direccion = Console.ReadLine();
        string Estado = "";
        Console.WriteLine("Ingrese Email:");
        String Email = Console.ReadLine();
        Console.WriteLine("Ingrese Telefono:");
        String Telefono = Console.ReadLine();

        // Obtenemos el id de maquina generado
        string maquinaId = RegistroInicial.MachineIdentity.GetOrCreateMachineId();
        // DateTime.Now is local time with no offset, so the stored time depends on this computer's
        // clock and time zone.
        DateTime FechaSolicitudAlta = DateTime.Now;
        // The server falls back to a fixed host when REGISTRO_SERVER is unset. An unset
        // REGISTRO_USER or REGISTRO_PASSWORD is concatenated as an empty value.
        string connectionString = "server="+(Environment.GetEnvironmentVariable("REGISTRO_SERVER") ?? "registro.example")+
            "; port="+"3306"+
            "; database="+"poc_registroinicial"+
            "; user="+Environment.GetEnvironmentVariable("REGISTRO_USER")+
            "; password="+Environment.GetEnvironmentVariable("REGISTRO_PASSWORD")+
            "; ";

        using (MySqlConnection conn = new MySqlConnection(connectionString))
        {
            conn.Open();

            string query = @"INSERT INTO reginic
                           (Nombre, Direccion, Estado, Fecha, MaquinaId, Email, Telefono, FechaSolicitudAlta)
                           VALUES
                           (@Nombre, @Direccion, @Estado, @Fecha, @MaquinaId, @Email, @Telefono, @FechaSolicitudAlta)";

            using (MySqlCommand cmd = new MySqlCommand(query, conn))
            {
                // Usamos parámetros para evitar inyección SQL
                cmd.Parameters.AddWithValue("@Nombre", Nombre);
                cmd.Parameters.AddWithValue("@Direccion", Direccion);
                cmd.Parameters.AddWithValue("@Estado", Estado);
                cmd.Parameters.AddWithValue("@Fecha", null); // Columna Fecha queda nula
                cmd.Parameters.AddWithValue("@MaquinaId", maquinaId);
                cmd.Parameters.AddWithValue("@Email", Email);
                cmd.Parameters.AddWithValue("@Telefono", Telefono);
                cmd.Parameters.AddWithValue("@FechaSolicitudAlta", FechaSolicitudAlta);

                // ExecuteNonQuery returns the number of affected rows, so this single-row INSERT
                // normally prints 1.
                int filasInsertadas = cmd.ExecuteNonQuery();
                Console.WriteLine($"{filasInsertadas} registro(s) insertado(s) correctamente.");
            }
        }

        Console.WriteLine("Presione cualquier tecla para salir...");
        // Waiting for a key keeps a console window open long enough to read the result.
        Console.ReadKey();
    }
}
