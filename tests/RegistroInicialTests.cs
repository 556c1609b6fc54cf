/*
 * Exercises a console sign-up program and its machine-id helper. Each test instance moves the
 * process's current directory into a fresh temporary folder and restores it on disposal, so
 * machine.id.dat starts absent unless a test writes it. Sign-up tests run the assembly's entry
 * point with scripted console input and credentials from environment variables, then read the
 * inserted row back from a local MySQL database. The other tests call GetOrCreateMachineId
 * directly and compare its result with the Base64 file it keeps.
 */
using System;
using System.IO;
using System.Reflection;
using System.Text;
using MySql.Data.MySqlClient;
using RegistroInicial;
using Xunit;

// machine.id.dat is relative to the working folder, which is the whole process's.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace RegistroInicial.Tests
{
    public class RegistroInicialTests : IDisposable
    {
        /// <summary>
        /// Field initializers run before the constructor body, so this captures the directory
        /// before the constructor changes it.
        /// </summary>
        private readonly string previousFolder = Directory.GetCurrentDirectory();
        private readonly string folder = Directory.CreateTempSubdirectory().FullName;

        public RegistroInicialTests() => Directory.SetCurrentDirectory(folder);

        public void Dispose()
        {
            Directory.SetCurrentDirectory(previousFolder);
            // The recursive delete also removes the machine.id.dat that the code under test wrote
            // there.
            Directory.Delete(folder, true);
        }

        /// <summary>
        /// The file holds Base64 of UTF-8 text, so decoding gives back the id string for
        /// comparison.
        /// </summary>
        private static string StoredFile() =>
            Encoding.UTF8.GetString(Convert.FromBase64String(File.ReadAllText("machine.id.dat")));

        // Runs the program against the local server as user poc with the given password; returns what it threw.
        private static Exception RunProgram(string answers, string password, TextWriter output)
        {
            var consoleOut = Console.Out;
            // Each newline-separated answer feeds one prompt, in the order the program reads them.
            Console.SetIn(new StringReader(answers));
            Console.SetOut(output);
            Environment.SetEnvironmentVariable("REGISTRO_SERVER", "localhost");
            Environment.SetEnvironmentVariable("REGISTRO_USER", "poc");
            Environment.SetEnvironmentVariable("REGISTRO_PASSWORD", password);
            try
            {
                var main = typeof(MachineIdentity).Assembly.EntryPoint;
                // Invoke wraps whatever Main throws in a TargetInvocationException, and
                // Record.Exception returns null when nothing is thrown, so the conditional access
                // yields either the real exception or null.
                var error = Record.Exception(() => main.Invoke(null, new object[] { new string[0] }));
                return ((TargetInvocationException)error)?.InnerException;
            }
            finally
            {
                Console.SetOut(consoleOut);
            }
        }

        [Fact]
        public void SignUpInsertsOneRowWithTheAnswersAndTheMachineId()
        {
            // The Guid makes the name unique, so the query below can expect exactly one row.
            string nombre = "Prueba " + Guid.NewGuid();
            var output = new StringWriter();
            var error = RunProgram($"{nombre}\nCalle 1\nana@example.com\n555-1234\n", "<password>", output);
            // Console.ReadKey at the end refuses a redirected standard input.
            if (error != null)
                Assert.IsType<InvalidOperationException>(error);

            Assert.Contains("1 registro(s) insertado(s) correctamente.", output.ToString());
            using (var conn = new MySqlConnection("server=localhost; database=poc_registroinicial; user=poc; password=<password>"))
            {
                conn.Open();
                var cmd = new MySqlCommand("SELECT Direccion, Estado, Fecha, MaquinaId, Email, Telefono FROM reginic WHERE Nombre = @Nombre", conn);
                cmd.Parameters.AddWithValue("@Nombre", nombre);
                using (var row = cmd.ExecuteReader())
                {
                    Assert.True(row.Read());
                    Assert.Equal("Calle 1", row.GetString(0));
                    Assert.Equal("", row.GetString(1));
                    Assert.True(row.IsDBNull(2));
                    // 43 characters matches 32 bytes in unpadded URL-safe Base64: 256 bits / 6 =
                    // 42.7, rounded up.
                    Assert.Equal(43, row.GetString(3).Length);
                    Assert.Equal(StoredFile(), row.GetString(3));
                    Assert.Equal("ana@example.com", row.GetString(4));
                    Assert.Equal("555-1234", row.GetString(5));
                    Assert.False(row.Read());
                }
            }
        }

        [Fact]
        public void SignUpConnectsWithThePasswordOfTheSetting()
        {
            // The wrong password "otra" must make the connection fail, which shows the password is
            // taken from REGISTRO_PASSWORD.
            var error = RunProgram("Ana\nCalle 1\nana@example.com\n555-1234\n", "otra", new StringWriter());

            Assert.IsType<MySqlException>(error);
        }

        [Fact]
        public void MachineIdIsDerivedOnceAndStoredAsBase64()
        {
            string id = MachineIdentity.GetOrCreateMachineId();

            Assert.Matches("^[A-Za-z0-9_-]{43}$", id);
            Assert.Equal(id, StoredFile());
            // The second call must return the same id, which is read back from the file.
            Assert.Equal(id, MachineIdentity.GetOrCreateMachineId());
        }

        [Fact]
        public void StoredMachineIdWinsOverTheDerivedOne()
        {
            File.WriteAllText("machine.id.dat", Convert.ToBase64String(Encoding.UTF8.GetBytes("guardado")));

            Assert.Equal("guardado", MachineIdentity.GetOrCreateMachineId());
        }

        [Fact]
        public void StoredFileThatIsNotBase64IsReplacedByADerivedId()
        {
            // The spaces and '!' make Convert.FromBase64String reject this content.
            File.WriteAllText("machine.id.dat", "no es base64!");

            string id = MachineIdentity.GetOrCreateMachineId();

            Assert.Equal(43, id.Length);
            Assert.Equal(id, StoredFile());
        }
    }
}
