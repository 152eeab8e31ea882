/*
 * Runs the compiled wsWellaNia program as a child process against a freshly rebuilt MySQL database
 * and the ServidorWeb substitute listening on a free local port. Each test seeds the local tables
 * with BaseLocal and the server data with Datos, then calls Ejecutar, once or twice. Ejecutar
 * writes the data to a temporary file, starts the substitute and waits until it answers, runs the
 * program to the end, and returns its console output with the file as the substitute left it.
 * Results are then checked in that output, that JSON, and single-value SQL queries through
 * Consulta.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using MySql.Data.MySqlClient;
using Xunit;

namespace wsWellaNia.Tests
{
    // Cada prueba recrea ventawellania desde el esquema del proyecto, arranca el sustituto del servidor
    // con sus propios datos y ejecuta el programa compilado completo, con las dos variables apuntando a ambos.
    public class SincronizacionTests
    {
        #region Entorno de prueba
        /// <summary>
        /// Walks up the parent directories of the test binaries until one contains
        /// src/wsWellaNia.csproj.
        /// </summary>
        static readonly string Raiz = BuscarRaiz(AppContext.BaseDirectory);
        /// <summary>
        /// Build output path below the test project, for example bin/Debug plus the framework
        /// folder; it is reused under src and stubs/ServidorWeb so the other two dlls come from the
        /// same configuration.
        /// </summary>
        static readonly string Compilacion = Path.GetRelativePath(Path.Combine(Raiz, "tests", "wsWellaNia.Tests"), AppContext.BaseDirectory);
        /// <summary>
        /// Same connection string is handed to the program through the environment, so tests and
        /// program see one database.
        /// </summary>
        static readonly string Conexion = Environment.GetEnvironmentVariable("WELLANIA_CONEXION")
            ?? "datasource=127.0.0.1;port=3306;username=wellania;password=wellania;database=ventawellania;charset=utf8mb4;";
        /// <summary>
        /// The only local branch, id 7 named Centro, which server rows are matched against by name.
        /// </summary>
        const string Sucursal = "INSERT INTO sucursales VALUES (7, 'Centro', 'Av. Juárez 10');";
        /// <summary>
        /// Date relative to today in the format the seeded rows use; with today as the 10th,
        /// Dia(-1) gives the 9th, written yyyy-MM-dd.
        /// </summary>
        static string Dia(int dias) => DateTime.Today.AddDays(dias).ToString("yyyy-MM-dd");

        static string BuscarRaiz(string dir) =>
            File.Exists(Path.Combine(dir, "src", "wsWellaNia.csproj")) ? dir : BuscarRaiz(Path.GetDirectoryName(dir.TrimEnd('/'))!);

        static void BaseLocal(string sql)
        {
            // Database is cleared because ventawellania is dropped and recreated by the batch
            // below.
            var sinBase = new MySqlConnectionStringBuilder(Conexion) { Database = "" };
            using var connection = new MySqlConnection(sinBase.ConnectionString);
            connection.Open();
            string esquema = File.ReadAllText(Path.Combine(Raiz, "src", "ventawellania.sql"));
            // Drop, the project schema and the test's extra rows run as a single command text.
            new MySqlCommand("DROP DATABASE IF EXISTS ventawellania;" + esquema + sql, connection).ExecuteNonQuery();
        }

        static string Consulta(string sql)
        {
            using var connection = new MySqlConnection(Conexion);
            connection.Open();
            // Only the first column of the first row is returned, so queries fold whole tables
            // into one string with CONCAT_WS and GROUP_CONCAT.
            return Convert.ToString(new MySqlCommand(sql, connection).ExecuteScalar())!;
        }

        /// <summary>
        /// With $$ single braces stay literal JSON and only {{...}} interpolates; sucursales and
        /// tickets are raw JSON array text.
        /// </summary>
        static JsonObject Datos(string sucursales = "[]", string tickets = "[]") => JsonNode.Parse($$"""
            { "articulos": [{ "id_articulo": 5, "articulo": "Tinte", "preciopublico": 450.5, "preciomatutino": 430, "preciovespertino": 450.5, "precionocturno": 470, "codigo": "TI01", "seccion": 2, "comando": 1 }],
              "secciones": [{ "id_seccionArticulos": 2, "seccionarticulos": "Color" }],
              "paquetes": [{ "id_paquete": 8, "id_articulo": 5, "cantidad": 2 }],
              "horarios": [{ "horario": "Matutino", "inicial": 8, "final": 13 }],
              "sucursales": {{sucursales}}, "tickets": {{tickets}} }
            """)!.AsObject();

        static Process Iniciar(string dll, string argumentos, int puerto)
        {
            // The dll runs with its own folder as working directory; redirecting standard input
            // leaves the child without a console to read keys from.
            var info = new ProcessStartInfo("dotnet", "\"" + dll + "\" " + argumentos)
            {
                RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true,
                WorkingDirectory = Path.GetDirectoryName(dll)!
            };
            // Both children get the substitute's port and the test database; the substitute
            // ignores these variables.
            info.Environment["WELLANIA_SERVIDOR"] = "http://127.0.0.1:" + puerto;
            info.Environment["WELLANIA_CONEXION"] = Conexion;
            var proceso = Process.Start(info)!;
            // Standard error is drained in the background so a full pipe cannot stall the child.
            proceso.StandardError.ReadToEndAsync();
            return proceso;
        }

        // Una ejecución completa de Main; termina en Console.ReadKey, que sin terminal falla: se juzga por lo impreso.
        static (string Salida, JsonObject Servidor) Ejecutar(JsonObject datos)
        {
            string archivo = Path.GetTempFileName();
            File.WriteAllText(archivo, datos.ToJsonString());
            // Port 0 lets the operating system pick a free port; the listener is stopped right
            // away to release it for the substitute.
            var libre = new TcpListener(IPAddress.Loopback, 0);
            libre.Start();
            int puerto = ((IPEndPoint)libre.LocalEndpoint).Port;
            libre.Stop();
            using var sustituto = Iniciar(Path.Combine(Raiz, "stubs", "ServidorWeb", Compilacion, "ServidorWeb.dll"), $"--urls http://127.0.0.1:{puerto} --datos \"{archivo}\"", puerto);
            try
            {
                using var http = new HttpClient();
                // Polls GET / every 100 ms; the filter swallows failures only while i < 100, so
                // after about ten seconds the error propagates.
                for (int i = 0; ; i++)
                {
                    try { http.GetStringAsync("http://127.0.0.1:" + puerto + "/").Wait(); break; }
                    catch when (i < 100) { Thread.Sleep(100); }
                }
                using var programa = Iniciar(Path.Combine(Raiz, "src", Compilacion, "wsWellaNia.dll"), "", puerto);
                // Output is read asynchronously before waiting, otherwise a full stdout buffer
                // could block the program and the wait would time out.
                var salida = programa.StandardOutput.ReadToEndAsync();
                // After two minutes the whole process tree is killed, and the assertion below then
                // fails on incomplete output.
                if (!programa.WaitForExit(120000))
                    programa.Kill(true);
                Assert.Contains("Presiona cualquier tecla para salir...", salida.Result);
                // The file is read before the substitute is killed; it already holds every change
                // because the substitute rewrites it on each one.
                return (salida.Result, JsonNode.Parse(File.ReadAllText(archivo))!.AsObject());
            }
            finally
            {
                // Runs even when an assertion fails, so no substitute or temporary file is left
                // behind.
                sustituto.Kill(true);
                sustituto.WaitForExit();
                File.Delete(archivo);
            }
        }

        /// <summary>
        /// Single throws unless exactly one server row is named Centro, so callers also check that
        /// no duplicate branch was added.
        /// </summary>
        static JsonObject SucursalRemota(JsonObject servidor) =>
            servidor["sucursales"]!.AsArray().Single(s => (string?)s!["sucursal"] == "Centro")!.AsObject();
        #endregion

        [Fact]
        public void Catalogo_ReemplazaLasTablasLocalesPorLasDelServidor()
        {
            // Stale rows with id 99 and horario (1, 2) must all disappear; only the server's rows
            // may remain.
            BaseLocal(Sucursal + "INSERT INTO articulos (id_articulo, articulo) VALUES (99, 'Viejo');"
                + "INSERT INTO seccionarticulos VALUES (99, 'Vieja'); INSERT INTO paquetes VALUES (99, 99, 9); INSERT INTO horarios VALUES (1, 2);");

            Ejecutar(Datos());

            // Expected text shows prices stored with two decimals (450.5 becomes 450.50) and
            // horarios keeping only inicial and final, 8 and 13.
            Assert.Equal("5,Tinte,450.50,430.00,450.50,470.00,TI01,2,1 / 2,Color / 8,5,2 / 8,13", Consulta(
                "SELECT CONCAT_WS(' / ', (SELECT GROUP_CONCAT(CONCAT_WS(',', id_articulo, articulo, preciopublico, preciomatutino, preciovespertino, precionocturno, codigo, seccion, comando)) FROM articulos),"
                + " (SELECT GROUP_CONCAT(CONCAT_WS(',', id_seccionArticulos, seccionarticulos)) FROM seccionarticulos),"
                + " (SELECT GROUP_CONCAT(CONCAT_WS(',', id_paquete, id_articulo, cantidad)) FROM paquetes),"
                + " (SELECT GROUP_CONCAT(CONCAT_WS(',', inicial, final)) FROM horarios))"));
        }

        [Fact]
        public void Sucursal_SeLeeDeLaBaseLocalYSeAgregaEnElServidor()
        {
            BaseLocal(Sucursal);

            // The server starts with no branches, so the row found here was created from the local
            // id and address.
            var sucursal = SucursalRemota(Ejecutar(Datos()).Servidor);

            Assert.Equal("7|Av. Juárez 10", sucursal["id_sucursal"] + "|" + sucursal["domicilio"]);
        }

        [Fact]
        public void Estructura_AgregaSoloLasColumnasQueFaltanYFijaElCharset()
        {
            // footer_dinamico already exists, so no message for it is expected while the remaining
            // columns are appended after it.
            BaseLocal(Sucursal + "ALTER TABLE sucursales ADD COLUMN footer_dinamico TEXT;");

            string salida = Ejecutar(Datos()).Salida;

            Assert.DoesNotContain("Columna 'footer_dinamico' agregada", salida);
            Assert.Contains("Estructura y charset de tabla sucursales verificados correctamente", salida);
            Assert.Equal("id_sucursal,sucursal,domicilio,footer_dinamico,wifi_ssid,wifi_password,footer_actualizado", Consulta(
                "SELECT GROUP_CONCAT(COLUMN_NAME ORDER BY ORDINAL_POSITION) FROM INFORMATION_SCHEMA.COLUMNS WHERE TABLE_SCHEMA='ventawellania' AND TABLE_NAME='sucursales'"));
            // Both the database default collation and the sucursales table must end up
            // utf8mb4_unicode_ci.
            Assert.Equal("utf8mb4_unicode_ci utf8mb4_unicode_ci", Consulta(
                "SELECT CONCAT((SELECT DEFAULT_COLLATION_NAME FROM INFORMATION_SCHEMA.SCHEMATA WHERE SCHEMA_NAME='ventawellania'), ' ',"
                + " (SELECT TABLE_COLLATION FROM INFORMATION_SCHEMA.TABLES WHERE TABLE_SCHEMA='ventawellania' AND TABLE_NAME='sucursales'))"));
        }

        [Fact]
        public void FooterYWifi_SeCopianSoloSiLaSucursalSeActualizoHoy()
        {
            const string FooterLocal = "SELECT CONCAT_WS('|', footer_dinamico, wifi_ssid, wifi_password, footer_actualizado) FROM sucursales";
            BaseLocal(Sucursal);
            // The server name " centro " differs in spaces and case from the local Centro and is
            // still expected to match.
            Ejecutar(Datos($$"""[{ "sucursal": " centro ", "footer_dinamico": "Gracias", "wifi_ssid": "WN", "wifi_password": "clave", "footer_actualizado": "{{Dia(0)}}" }]"""));
            Assert.Equal("Gracias|WN|clave|" + Dia(0), Consulta(FooterLocal));

            BaseLocal(Sucursal);
            string salida = Ejecutar(Datos($$"""
                [{ "sucursal": "Norte", "footer_dinamico": "Otro", "wifi_ssid": "N", "wifi_password": "n", "footer_actualizado": "{{Dia(0)}}" },
                 { "sucursal": "Centro", "footer_dinamico": "Viejo", "wifi_ssid": "V", "wifi_password": "v", "footer_actualizado": "{{Dia(-1)}}" }]
                """)).Salida;
            // CONCAT_WS skips NULLs, so an empty string means all four columns stayed empty: Norte
            // is updated today but is another branch, and Centro's date is yesterday.
            Assert.Equal("", Consulta(FooterLocal));
            Assert.Contains("Footer no actualizado hoy, fecha footer: " + Dia(-1), salida);
        }

        [Fact]
        public void DiasPendientes_SubenPagosYVentasDeLosDiasQueFaltanYHoy()
        {
            // Ticket 2 has three detail rows, but ARTICULOS is not a payment; ticket 4 is forty
            // days old.
            BaseLocal(Sucursal + $"""
                INSERT INTO ticket VALUES (1, '{Dia(-2)} 10:00', 1, 5), (2, '{Dia(-1)} 11:00', 1, 5), (3, '{Dia(0)} 09:00', 2, 5), (4, '{Dia(-40)} 09:00', 2, 5);
                INSERT INTO ticket_detalle VALUES (1, '{Dia(-2)} 10:00', 'EFECTIVO', 100), (2, '{Dia(-1)} 11:00', 'ARTICULOS', 600),
                    (2, '{Dia(-1)} 11:00', 'EFECTIVO', 400), (2, '{Dia(-1)} 11:00', 'TARJETA', 200), (3, '{Dia(0)} 09:00', 'EFECTIVO', 150), (4, '{Dia(-40)} 09:00', 'EFECTIVO', 50);
                INSERT INTO venta VALUES (10, 2, 5, '{Dia(-1)} 11:00', 450.5, 1), (11, 2, 5, '{Dia(0)} 08:00', 150, 1), (12, 1, 5, '{Dia(-2)} 10:00', 100, 1);
                """);
            // The server already lists tickets dated two days ago and today, plus one unparseable
            // date.
            var (salida, servidor) = Ejecutar(Datos(tickets: $$"""
                [{ "id_ticket": "1", "fecha_ticket": "{{Dia(-2)}} 10:00:00", "sucursal_ticket": "Centro" },
                 { "id_ticket": "3", "fecha_ticket": "{{Dia(0)}} 09:00:00", "sucursal_ticket": "Centro" },
                 { "id_ticket": "0", "fecha_ticket": "sin fecha", "sucursal_ticket": "Centro" }]
                """));

            Assert.Contains("[AVISO] Fecha no reconocida del servidor: 'sin fecha'", salida);
            // Skip(3) drops the preset rows; ticket 2 is sent once per payment, as 400 cash and
            // 200 card; today's ticket 3 is resent; tickets 1 and 4 are not sent. Order() makes
            // the check independent of sending order.
            Assert.Equal(new[] { "2:0:200.00", "2:400.00:0", "3:150.00:0" },
                servidor["tickets"]!.AsArray().Skip(3).Select(t => $"{t!["id_ticket"]}:{t["efectivo"]}:{t["tarjeta"]}").Order());
            // Sale 12, from the day already on the server, is not sent; 10 (yesterday) and 11
            // (today) are.
            Assert.Equal(new[] { "10:" + Dia(-1), "11:" + Dia(0) },
                servidor["ventas"]!.AsArray().Select(v => $"{v!["id_venta_local"]}:{((string)v["fecha_venta"]!)[..10]}").Order());

            // Second run on the data the first one left, to exercise the substitute's duplicate
            // answers.
            var segunda = Ejecutar(servidor);

            Assert.Contains("Ticket duplicado omitido: 3", segunda.Salida);
            Assert.Contains("Venta duplicada omitida: ticket 2, art 5, venta_local 11", segunda.Salida);
            // Three preset plus three uploaded tickets: nothing new was stored.
            Assert.Equal(6, segunda.Servidor["tickets"]!.AsArray().Count);
        }

        [Fact]
        public void ReporteDeSincronizacion_ActualizaLaSucursalEnElServidor()
        {
            BaseLocal(Sucursal);

            // Starts from an old actualizada value so a refresh is detectable.
            var sucursal = SucursalRemota(Ejecutar(Datos("""[{ "sucursal": "Centro", "actualizada": "2020-01-01 00:00:00" }]""")).Servidor);

            // Five minutes of slack covers the run time between the program's update and this
            // check.
            Assert.InRange(DateTime.Parse((string)sucursal["actualizada"]!), DateTime.Now.AddMinutes(-5), DateTime.Now);
            // duracion must be hours, minutes, seconds and milliseconds.
            Assert.Matches(@"^\d\d:\d\d:\d\d\.\d{3}$", (string)sucursal["duracion"]!);
            // Both processes run locally, so the address the substitute's GET / echoes is
            // 127.0.0.1.
            Assert.Equal("127.0.0.1", (string?)sucursal["ip_sucursal"]);
        }

        [Fact]
        public void Log_EnviaLaSalidaDeLaEjecucionConSusHoras()
        {
            BaseLocal(Sucursal);

            // Single checks that exactly one log was posted.
            var log = Ejecutar(Datos()).Servidor["logs"]!.AsArray().Single()!;

            Assert.Equal("Centro|127.0.0.1", log["sucursal"] + "|" + log["ip"]);
            // Multiline lets ^ match at each line start and Singleline lets .* cross lines, so the
            // log must begin with the timestamped start line and later hold a timestamped Time
            // elapsed line.
            Assert.Matches(new Regex(@"^\[\d\d:\d\d:\d\d\] Iniciando sincronización.*^\[\d\d:\d\d:\d\d\] Time elapsed: ", RegexOptions.Multiline | RegexOptions.Singleline), (string)log["log"]!);
        }
    }
}
