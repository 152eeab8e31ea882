/*
 * Synchronizes a branch's local MySQL database with a remote HTTP service in one console run. Main
 * first pulls the catalog tables (articles, article sections, packages, schedules) from the
 * service, empties each local table and refills it row by row. It then reads the branch row from
 * the local sucursales table into static properties, makes sure that table has the footer and WiFi
 * columns, and copies today's footer and WiFi values down. Next it uploads tickets and sales for
 * each recent local day the server lacks, always including today, and finally reports the run's
 * duration and captured console log to the server. Most network steps repeat until Connection
 * returns the status "OK", so the run blocks for as long as the service is unreachable; per-record
 * uploads give up after five tries.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using MySql.Data.MySqlClient;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;

namespace wsWellaNia
{
    /// <summary>
    /// Holds every sync step as a static method. The static properties below carry values from one
    /// step to the next, and the ones filled from catalog rows keep only the last row processed.
    /// </summary>
    class Program
    {

        /// <summary>
        /// Matched exactly, case included, against ticket_detalle.cuenta to decide whether a
        /// payment row's abono is sent as cash or as card. Any other account value sends zero for
        /// both.
        /// </summary>
        private const string CuentaEfectivo = "EFECTIVO";
        private const string CuentaTarjeta  = "TARJETA";
        #region Variables
        /// <summary>
        /// Each catalog loop assigns these from the current JSON row before passing them to the
        /// insert, so after a sync they hold only the last row's values.
        /// </summary>
        public static int IDArticuloWeb { get; private set; }
        public static string ArticuloWeb { get; private set; }
        public static float PrecioPublicoWeb { get; private set; }
        public static float PrecioMatutinoWeb { get; private set; }
        public static float PrecioVespertinoWeb { get; private set; }
        public static float PrecioNocturnoWeb { get; private set; }
        public static string CodigoWeb { get; private set; }
        public static int SeccionWeb { get; private set; }
        public static int IDSeccionArticulosWeb { get; private set; }
        public static string SeccionArticulosWeb { get; private set; }
        /// <summary>
        /// SucursalActual is the branch name used as the key for every upload and remote query. It
        /// stays null if the local sucursales table has no rows.
        /// </summary>
        public static string SucursalActual { get; private set; }
        public static string Domicilio { get; private set; }
        /// <summary>
        /// Filled from Connection.GetPublicIP() while the branch row is read, not from the
        /// database.
        /// </summary>
        public static string IP_Sucursal { get; private set; }
        public static int ID_Sucursal { get; private set; }
        public static string Sucursal { get; private set; }
        public static int HorarioInicial { get; private set; }
        public static int HorarioFinal { get; private set; }
        public static int IDPaquete { get; private set; }
        public static int IDArticulo { get; private set; }
        public static int Cantidad { get; private set; }
        public static int Comando { get; private set; }
        /// <summary>
        /// Keeps only the first 10 characters of the server's last actualizada value. It is logged
        /// and plays no part in choosing which days to upload.
        /// </summary>
        public static string FechaActualizacion { get; private set; }
        /// <summary>
        /// Set as a side effect: Hoy and Ayer write HoyDate and EsHoy writes EshoyDate, each time
        /// to today at midnight.
        /// </summary>
        public static DateTime HoyDate { get; private set; }
        public static DateTime EshoyDate { get; private set; }
        #endregion

        static void Main()
        {
            // Every Console.WriteLine after SetOut goes through loggingWriter, so the text of the
            // whole run is what GetLog() hands to Connection.SendLog at the end.
            LoggingWriter loggingWriter = new LoggingWriter(Console.Out);
            Console.SetOut(loggingWriter);
            Stopwatch stopWatch = Stopwatch.StartNew();
            Console.WriteLine("Iniciando sincronización Web Sevice WEBVentaUtil...!");
            // The catalog tables come first, and each of these calls blocks until the service
            // answers OK.
            GetAll_Articulos();
            GetAll_SeccionArticulos();
            GetAll_Paquetes();
            GetAll_Horarios();
            // Must run before ActualizarFooterYWifi and GetOne_Ticket_Remoto, which read
            // SucursalActual (calling Trim on it) and ID_Sucursal as set here.
            GetOne_Sucursal();
            // Adds the footer and WiFi columns before ActualizarFooterYWifi writes into them.
            VerificarEstructuraSucursales();
            ActualizarFooterYWifi();
            // Runs after the branch row is loaded because both the local and remote day lookups
            // filter by SucursalActual.
            GetOne_Ticket_Remoto();
            var date = DateTime.Now;
            // Stopped before the remote update and the log upload, so the reported duration leaves
            // out those two calls. The format gives values such as 00:03:12.457.
            stopWatch.Stop();
            string duration = stopWatch.Elapsed.ToString(@"hh\:mm\:ss\.fff");
            // Retries until the server accepts the update, so the log upload below only starts
            // after the branch row has been updated remotely.
            UpdateSucursal_Remoto(ID_Sucursal, Sucursal, Domicilio, IP_Sucursal, date.ToString(), duration);
            Console.WriteLine("Time elapsed: {0}", duration);
            // Falls back to "desconocida" for name and IP when no branch row was loaded.
            Connection.SendLog(SucursalActual ?? "desconocida", IP_Sucursal ?? "desconocida", duration, loggingWriter.GetLog());
            Console.WriteLine("\nPresiona cualquier tecla para salir...");
            // Keeps the console window open until a key is pressed.
            Console.ReadKey();
        }
        #region Fecha Anterior. Ayer
        /// <summary>
        /// Takes midnight today, subtracts one day and then 1 ms. That lands at 23:59:59.999 two
        /// calendar days back, which is printed as that day's 23:59:59 because the format drops
        /// milliseconds. Also overwrites HoyDate with today at midnight.
        /// </summary>
        public static string Ayer()
        {
            var dt = DateTime.Now;
            HoyDate = new DateTime(dt.Year, dt.Month, dt.Day);
            return HoyDate.AddDays(-1).AddMilliseconds(-1).ToString("yyyy-MM-dd HH:mm:ss");
        }
        #endregion
        #region Fecha Actual, Hoy.
        /// <summary>
        /// Returns today at 00:00:00 in yyyy-MM-dd HH:mm:ss form and stores that midnight in
        /// HoyDate.
        /// </summary>
        public static string Hoy()
        {
            var dt = DateTime.Now;
            HoyDate = new DateTime(dt.Year, dt.Month, dt.Day);
            return HoyDate.ToString("yyyy-MM-dd HH:mm:ss");
        }
        #endregion
        #region Fecha Actual, Hoy.
        /// <summary>
        /// Works like Hoy but stores into EshoyDate and returns day-first dd/MM/yyyy with no time
        /// part.
        /// </summary>
        public static string EsHoy()
        {
            var dt = DateTime.Now;
            EshoyDate = new DateTime(dt.Year, dt.Month, dt.Day);
            return EshoyDate.ToString("dd/MM/yyyy");
        }
        #endregion
        #region Inicio del dia dado
        /// <summary>
        /// Builds the lower bound of a one-day window, passed as a text parameter to the ticket and
        /// sale queries. Any time part of dia is dropped.
        /// </summary>
        public static string InicioDelDia(DateTime dia) =>
            new DateTime(dia.Year, dia.Month, dia.Day, 0, 0, 0).ToString("yyyy-MM-dd HH:mm:ss");
        #endregion
        #region Fin del dia dado
        /// <summary>
        /// Builds the upper bound paired with InicioDelDia. The queries compare with &lt;=, so a
        /// row stamped exactly 23:59:59 is included.
        /// </summary>
        public static string FinDelDia(DateTime dia) =>
            new DateTime(dia.Year, dia.Month, dia.Day, 23, 59, 59).ToString("yyyy-MM-dd HH:mm:ss");
        #endregion
        #region Obtener días que YA existen en el servidor de manera masiva
        /// <summary>
        /// Builds the set of calendar days the server already holds for this branch.
        /// GetOne_Ticket_Remoto uses it to decide which local days to skip.
        /// </summary>
        public static HashSet<DateTime> ObtenerDiasEnRemoto(string sucursal)
        {
            var dias = new HashSet<DateTime>();
            string status;
            string ticketsFechasResponse;
            // Repeats every 15 seconds, with no limit, until the service answers OK. The branch
            // name is URL-escaped into the query string.
            do
            {
                (status, ticketsFechasResponse) = Connection.Get(Connection.GetTicketsFechas() + "?sucursal=" + Uri.EscapeDataString(sucursal));
                if (!status.Equals("OK"))
                {
                    Console.WriteLine("Sin internet al consultar días remotos, reintentando en 15 segundos...");
                    Task.Delay(15000).Wait();
                }
            } while (!status.Equals("OK"));

            // If the body is not a JSON array, the catch only logs it. The returned set then holds
            // whatever was added before the failure, possibly nothing, which makes every local day
            // look missing to the caller.
            try
            {
                JArray ticketsFechas = JArray.Parse(ticketsFechasResponse);
                int n = 0;
                foreach (var row in ticketsFechas.Children())
                {
                    // An element without a fecha field yields null, which TryParse rejects, so it
                    // is counted in n.
                    string fechaRaw = (string)row["fecha"];
                    // Parsed with the invariant culture and reduced to .Date. A value with a time
                    // part maps to its calendar day, and repeated days collapse into one entry in
                    // the HashSet.
                    if (DateTime.TryParse(fechaRaw, System.Globalization.CultureInfo.InvariantCulture,
                                          System.Globalization.DateTimeStyles.None, out DateTime parsed))
                    {
                        dias.Add(parsed.Date);
                    }
                    else
                    {
                        Console.WriteLine("  [AVISO] Fecha no reconocida del servidor: '" + fechaRaw + "'");
                        n++;
                    }
                }
                Console.WriteLine("Días ya sincronizados en remoto: " + dias.Count + (n > 0 ? " (" + n + " fechas no parseadas)" : ""));
            }
            catch (Exception ex)
            {
                Console.WriteLine("Error parseando días remotos: " + ex.Message);
            }

            return dias;
        }
        #endregion
        #region Obtener días locales con datos de forma masiva
        /// <summary>
        /// Returns the distinct calendar days, in ascending order, on which the local database has
        /// a ticket with a user or any sale. The range runs from diasAtras days ago through today
        /// inclusive, so the default of 30 covers up to 31 days.
        /// </summary>
        public static List<DateTime> ObtenerDiasLocales(int diasAtras = 30)
        {
            var dias = new List<DateTime>();
            // UNION merges both sources before DATE() is applied, so a day with only tickets or
            // only sales still appears once. Ticket rows with a null id_usuario are left out.
            string sql = @"
                SELECT DISTINCT DATE(fecha) as dia
                FROM (
                    SELECT fecha FROM ticket WHERE id_usuario IS NOT NULL
                    UNION
                    SELECT fecha FROM venta
                ) datos
                WHERE DATE(fecha) >= @inicio
                  AND DATE(fecha) <= @hoy
                ORDER BY dia";

            var connection = new MySqlConnection(Connection.GetConnection());
            var cmd = new MySqlCommand(sql, connection);
            // Both bounds are date-only strings compared against DATE(fecha), which makes both
            // ends inclusive.
            cmd.Parameters.AddWithValue("@inicio", DateTime.Now.AddDays(-diasAtras).ToString("yyyy-MM-dd"));
            cmd.Parameters.AddWithValue("@hoy", DateTime.Now.ToString("yyyy-MM-dd"));

            // On a database error, the days read so far are returned and the error is only logged.
            // The caller then sees fewer days rather than an exception.
            try
            {
                connection.Open();
                var reader = cmd.ExecuteReader();
                while (reader.Read())
                    dias.Add(reader.GetDateTime(0));
            }
            catch (Exception ex)
            {
                Console.WriteLine("Error obteniendo días locales: " + ex.Message);
            }
            finally
            {
                // Closed in finally so the connection is released whether or not the query failed.
                connection.Close();
            }

            return dias;
        }
        #endregion
        #region TRUNCATE Articulos LOCAL
        /// <summary>
        /// Empties the local articulos table before a refill. A failure is only logged and the
        /// caller still inserts, so new rows would be added to the existing contents.
        /// </summary>
        private static void TruncateArticulosLocal()
        {
            string Sentencia = "TRUNCATE TABLE articulos";
            var connection = new MySqlConnection(Connection.GetConnection());
            var cmd = new MySqlCommand(Sentencia, connection) { CommandTimeout = 60 };
            try
            {
                connection.Open();
                cmd.ExecuteReader();
                Console.WriteLine("Se borro la tabla local");
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message);
            }
            connection.Close();
        }
        #endregion
        #region GET Tabla Articulos
        /// <summary>
        /// Replaces the local article catalog with the server's copy.
        /// </summary>
        private static void GetAll_Articulos()
        {
            Console.WriteLine("Esperando respuesta del servidor....");
            string status;
            do
            {
                string articulosResponse;
                (status, articulosResponse) = Connection.Get(Connection.GetArticulos());
                // Only an OK answer truncates the table, so while the service is unreachable the
                // local catalog stays as it was. The loop ends after the first OK.
                if (status.Equals("OK"))
                {
                    TruncateArticulosLocal();
                    Console.WriteLine("Procesando Articulo, el status es: " + status);
                    // Rows are dynamic JTokens converted implicitly to the property types on
                    // assignment. A value that cannot convert throws out of this method, since
                    // nothing here catches it.
                    foreach (dynamic row in JArray.Parse(articulosResponse).Children())
                    {
                        Console.WriteLine(row["id_articulo"]);
                        IDArticuloWeb = row["id_articulo"];
                        ArticuloWeb = row["articulo"];
                        PrecioPublicoWeb = row["preciopublico"];
                        PrecioMatutinoWeb = row["preciomatutino"];
                        PrecioVespertinoWeb = row["preciovespertino"];
                        PrecioNocturnoWeb = row["precionocturno"];
                        CodigoWeb = row["codigo"];
                        SeccionWeb = row["seccion"];
                        Comando = row["comando"];
                        InsertArticulo_Local(
                            IDArticuloWeb,
                            ArticuloWeb,
                            PrecioPublicoWeb,
                            PrecioMatutinoWeb,
                            PrecioVespertinoWeb,
                            PrecioNocturnoWeb,
                            CodigoWeb,
                            SeccionWeb,
                            Comando);
                    }
                }
                else
                {
                    // Waits 15 s and then 2 s more, so attempts are about 17 seconds apart with no
                    // retry limit.
                    Console.WriteLine("Sin internet, el status es: " + status);
                    Console.WriteLine("Intentando nuevamente en 15 segundos...");
                    Task.Delay(15000).Wait();
                    Console.WriteLine("Esperando respuesta del servidor....");
                    Task.Delay(2000).Wait();
                }
            } while (!status.Equals("OK"));
        }
        #endregion
        #region INSERT INTO Articulos
        /// <summary>
        /// Inserts one article row on its own connection. A failure is logged and the row is
        /// skipped, and the caller continues with the next row.
        /// </summary>
        private static void InsertArticulo_Local(
            int IDArticulo,
            string Articulo,
            float PrecioPublico,
            float PrecioMatutino,
            float PrecioVespertino,
            float PrecioNocturno,
            string Codigo,
            int Seccion,
            int Comando)
        {
            // Parameterized, so names and codes from the server are sent as values rather than
            // spliced into the SQL text.
            string Sentencia = "INSERT INTO articulos(`id_articulo`,`articulo`, `preciopublico`, `preciomatutino`, `preciovespertino`, `precionocturno`, `codigo`, `seccion`, `comando`) VALUES (@id_articulo, @articulo, @preciopublico, @preciomatutino, @preciovespertino, @precionocturno, @codigo, @seccion, @comando)";
            var connection = new MySqlConnection(Connection.GetConnection());
            var cmd = new MySqlCommand(Sentencia, connection) { CommandTimeout = 60 };
            cmd.Parameters.AddWithValue("@id_articulo", IDArticulo);
            cmd.Parameters.AddWithValue("@articulo", Articulo);
            cmd.Parameters.AddWithValue("@preciopublico", PrecioPublico);
            cmd.Parameters.AddWithValue("@preciomatutino", PrecioMatutino);
            cmd.Parameters.AddWithValue("@preciovespertino", PrecioVespertino);
            cmd.Parameters.AddWithValue("@precionocturno", PrecioNocturno);
            cmd.Parameters.AddWithValue("@codigo", Codigo);
            cmd.Parameters.AddWithValue("@seccion", Seccion);
            cmd.Parameters.AddWithValue("@comando", Comando);
            try
            {
                connection.Open();
                cmd.ExecuteReader();
                Console.WriteLine("Articulo insertado satisfactoriamente");
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message);
            }
            connection.Close();
        }
        #endregion
        #region Obtener Secciones de Articulos
        /// <summary>
        /// Uses the same replace-all pattern as GetAll_Articulos for article sections: on the first
        /// OK response the local table is emptied and each id and name pair is inserted.
        /// </summary>
        private static void GetAll_SeccionArticulos()
        {
            Console.WriteLine("Esperando respuesta del servidor....");
            string status;
            do
            {
                string seccionArticulosResponse;
                (status, seccionArticulosResponse) = Connection.Get(Connection.GetSeccionArticulos());
                if (status.Equals("OK"))
                {
                    TruncateSeccionArticulosLocal();
                    Console.WriteLine("Procesando Seccion, el status es: " + status);
                    foreach (dynamic row in JArray.Parse(seccionArticulosResponse).Children())
                    {
                        Console.WriteLine(row["id_seccionArticulos"]);
                        IDSeccionArticulosWeb = row["id_seccionArticulos"];
                        SeccionArticulosWeb = row["seccionarticulos"];
                        InsertSeccionArticulo_Local(
                            IDSeccionArticulosWeb,
                            SeccionArticulosWeb);
                    }
                }
                else
                {
                    Console.WriteLine("Sin internet, el status es: " + status);
                    Console.WriteLine("Intentando nuevamente en 15 segundos...");
                    Task.Delay(15000).Wait();
                    Console.WriteLine("Esperando respuesta del servidor....");
                    Task.Delay(2000).Wait();
                }
            } while (!status.Equals("OK"));
        }
        #endregion
        #region TRUNCATE Seccion Articulos LOCAL
        /// <summary>
        /// Empties seccionarticulos before the refill; errors are only logged.
        /// </summary>
        private static void TruncateSeccionArticulosLocal()
        {
            string Sentencia = "TRUNCATE TABLE seccionarticulos";
            var connection = new MySqlConnection(Connection.GetConnection());
            var cmd = new MySqlCommand(Sentencia, connection) { CommandTimeout = 60 };
            try
            {
                connection.Open();
                cmd.ExecuteReader();
                Console.WriteLine("Se borro la tabla local");
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message);
            }
            connection.Close();
        }
        #endregion
        #region INSERT INTO Sección Articulos
        /// <summary>
        /// Uses one connection per row; an insert error is logged and that row is skipped.
        /// </summary>
        private static void InsertSeccionArticulo_Local(int IDSeccionArticulos, string SeccionArticulos)
        {
            string Sentencia = "INSERT INTO seccionarticulos(`id_seccionArticulos`,`seccionarticulos`) VALUES (@id_seccion, @seccion)";
            var connection = new MySqlConnection(Connection.GetConnection());
            var cmd = new MySqlCommand(Sentencia, connection) { CommandTimeout = 60 };
            cmd.Parameters.AddWithValue("@id_seccion", IDSeccionArticulos);
            cmd.Parameters.AddWithValue("@seccion", SeccionArticulos);
            try
            {
                connection.Open();
                cmd.ExecuteReader();
                Console.WriteLine("Sección del Articulo insertado satisfactoriamente");
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message);
            }
            connection.Close();
        }
        #endregion
        #region GET Información de la Sucursal
        /// <summary>
        /// Loads the branch identity from the local sucursales table into the static properties
        /// that later steps read.
        /// </summary>
        private static void GetOne_Sucursal()
        {
            string Sentencia = "SELECT * FROM `sucursales`";
            var connection = new MySqlConnection(Connection.GetConnection());
            var cmd = new MySqlCommand(Sentencia, connection) { CommandTimeout = 60 };
            try
            {
                connection.Open();
                var reader = cmd.ExecuteReader();
                if (reader.HasRows)
                {
                    // Every row overwrites the same properties, so with several rows the last one
                    // read wins. The public IP is fetched once per row.
                    while (reader.Read())
                    {
                        // Column 0 is read as text and parsed. A non-numeric value throws into the
                        // catch, leaving the remaining fields unset.
                        ID_Sucursal = int.Parse(reader.GetString(0));
                        Sucursal = reader.GetString(1);
                        SucursalActual = Sucursal;
                        Domicilio = reader.GetString(2);
                        IP_Sucursal = Connection.GetPublicIP();
                    }
                }
                else
                {
                    // With no rows, the properties keep their defaults: null names and ID 0.
                    Console.WriteLine("No se encontraron datos.");
                }

            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message);
            }
            connection.Close();
        }
        #endregion
        #region Verificar estructura de tabla sucursales
        /// <summary>
        /// Ensures the sucursales table has the four columns used for footer and WiFi data, then
        /// sets the database and the table to utf8mb4.
        /// </summary>
        private static void VerificarEstructuraSucursales()
        {
            Console.WriteLine("Verificando estructura de tabla sucursales...");
            // Name and type pairs, each checked and added on its own, so a table that already has
            // some of them only gets the ones it lacks.
            var columnas = new[,] {
                { "footer_dinamico", "TEXT" },
                { "wifi_ssid", "VARCHAR(100)" },
                { "wifi_password", "VARCHAR(100)" },
                { "footer_actualizado", "DATE" }
            };
            var connection = new MySqlConnection(Connection.GetConnection());
            try
            {
                connection.Open();
                // All checks and alters share one open connection. The first exception skips the
                // remaining columns and both charset steps.
                for (int i = 0; i < columnas.GetLength(0); i++)
                {
                    string nombre = columnas[i,0];
                    string tipo = columnas[i,1];
                    // Looks up the column in schema ventawellania; a count of 0 means it has to be
                    // added.
                    string checkSql = "SELECT COUNT(*) FROM INFORMATION_SCHEMA.COLUMNS WHERE TABLE_SCHEMA='ventawellania' AND TABLE_NAME='sucursales' AND COLUMN_NAME='" + nombre + "'";
                    var checkCmd = new MySqlCommand(checkSql, connection);
                    if (Convert.ToInt32(checkCmd.ExecuteScalar()) == 0)
                    {
                        string alterCmd = "ALTER TABLE sucursales ADD COLUMN " + nombre + " " + tipo;
                        var cmd = new MySqlCommand(alterCmd, connection);
                        cmd.ExecuteNonQuery();
                        Console.WriteLine("Columna '" + nombre + "' agregada a sucursales");
                    }
                }
                // Both charset conversions run on every call, not only when a column was added.
                var cmdDbCharset = new MySqlCommand("ALTER DATABASE ventawellania CHARACTER SET = utf8mb4 COLLATE = utf8mb4_unicode_ci", connection);
                cmdDbCharset.ExecuteNonQuery();
                var cmdCharset = new MySqlCommand("ALTER TABLE sucursales CONVERT TO CHARACTER SET utf8mb4 COLLATE utf8mb4_unicode_ci", connection);
                cmdCharset.ExecuteNonQuery();
                Console.WriteLine("Estructura y charset de tabla sucursales verificados correctamente");
            }
            catch (Exception ex)
            {
                Console.WriteLine("Error verificando estructura: " + ex.Message);
            }
            connection.Close();
        }
        #endregion
        #region UPDATE Sucursal en el servidor
        /// <summary>
        /// Reports this run to the server: branch id, name and address, public IP, finish time and
        /// duration.
        /// </summary>
        private static void UpdateSucursal_Remoto(int ID, string Sucursal, string Domicilio, string IpSucursal, string Fecha, string Duracion)
        {
            try
            {
                string status;
                var content = new Dictionary<string, string>
                {
                    { "id_sucursal", ID.ToString() },
                    { "sucursal", Sucursal },
                    { "domicilio", Domicilio },
                    { "ip_sucursal", IpSucursal },
                    { "actualizada", Fecha },
                    { "duracion", Duracion },
                };
                // Retries without limit, about every 17 seconds, until the PUT returns OK. The
                // catch only handles an exception thrown out of the loop.
                do
                {
                    (status, _) = Connection.PutForm(Connection.PutSucursales(), content);
                    if (status.Equals("OK"))
                    {
                        Console.WriteLine("Sucursal actualizada, el status es: " + status);
                    }
                    else
                    {
                        Console.WriteLine("No se actualizo la sucursal, el status es: " + status);
                        Console.WriteLine("Intentando nuevamente en 15 segundos...");
                        Task.Delay(15000).Wait();
                        Console.WriteLine("Esperando respuesta del servidor....");
                        Task.Delay(2000).Wait();
                    }
                } while (!status.Equals("OK"));
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message);
            }
        }
        #endregion
        #region Actualizar Footer Dinámico y WiFi
        /// <summary>
        /// Copies today's footer text and WiFi credentials for this branch from the server into the
        /// local sucursales row.
        /// </summary>
        private static void ActualizarFooterYWifi()
        {
            Console.WriteLine("Verificando actualización de footer y WiFi...");
            string status;
            string sucursalesResponse;
            do
            {
                (status, sucursalesResponse) = Connection.Get(Connection.GetSucursales());
                if (status.Equals("OK"))
                {
                    foreach (var row in JArray.Parse(sucursalesResponse).Children())
                    {
                        // Names are compared after trimming and upper-casing, so "norte " and
                        // "NORTE" match.
                        string nombreRemoto = ((string)row["sucursal"]).Trim().ToUpper();
                        string nombreLocal = SucursalActual.Trim().ToUpper();
                        if (nombreRemoto == nombreLocal)
                        {
                            // footer_actualizado is compared as a string with today's yyyy-MM-dd.
                            // A value with a time part, or a null, does not match, and nothing is
                            // copied.
                            string footerActualizado = (string)row["footer_actualizado"];
                            string fechaHoy = DateTime.Now.ToString("yyyy-MM-dd");
                            if (footerActualizado == fechaHoy)
                            {
                                string footerDin = (string)row["footer_dinamico"];
                                string wifiSsid = (string)row["wifi_ssid"];
                                string wifiPass = (string)row["wifi_password"];
                                UpdateSucursal_FooterWifi(ID_Sucursal, footerDin, wifiSsid, wifiPass, footerActualizado);
                                Console.WriteLine("Footer y WiFi actualizados en BD local para VB6");
                            }
                            else
                            {
                                Console.WriteLine("Footer no actualizado hoy, fecha footer: " + footerActualizado);
                            }
                            // Stops at the first matching branch. If no branch matches, the loop
                            // still ends because the status was OK, and nothing is written.
                            break;
                        }
                    }
                }
                else
                {
                    Console.WriteLine("Sin internet para footer/WiFi, el status es: " + status);
                    Console.WriteLine("Intentando nuevamente en 15 segundos...");
                    Task.Delay(15000).Wait();
                    Console.WriteLine("Esperando respuesta del servidor....");
                    Task.Delay(2000).Wait();
                }
            } while (!status.Equals("OK"));
        }
        #endregion
        #region UPDATE Sucursal FooterWifi en BD LOCAL
        /// <summary>
        /// Writes the footer and WiFi values into the local row whose id_sucursal equals ID.
        /// VerificarEstructuraSucursales must have created these columns first.
        /// </summary>
        private static void UpdateSucursal_FooterWifi(int ID, string FooterDinamico, string WifiSsid, string WifiPassword, string FooterActualizado)
        {
            string Sentencia = "UPDATE sucursales SET footer_dinamico=@footer, wifi_ssid=@ssid, wifi_password=@password, footer_actualizado=@fecha WHERE id_sucursal=@id";
            var connection = new MySqlConnection(Connection.GetConnection());
            var cmd = new MySqlCommand(Sentencia, connection) { CommandTimeout = 60 };
            cmd.Parameters.AddWithValue("@footer", FooterDinamico);
            cmd.Parameters.AddWithValue("@ssid", WifiSsid);
            cmd.Parameters.AddWithValue("@password", WifiPassword);
            cmd.Parameters.AddWithValue("@fecha", FooterActualizado);
            cmd.Parameters.AddWithValue("@id", ID);
            try
            {
                connection.Open();
                cmd.ExecuteNonQuery();
                Console.WriteLine("Sucursal actualizada con footer y WiFi en BD local");
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message);
            }
            connection.Close();
        }
        #endregion
        #region GET Ventas Sucursal
        /// <summary>
        /// Uploads every local sale for one calendar day, one POST per row. GetOne_Ticket_Remoto
        /// calls it only after that day's tickets went through without an exception.
        /// </summary>
        private static void Get_Ventas_Sucursal(DateTime dia)
        {
            string inicio = InicioDelDia(dia);
            string fin    = FinDelDia(dia);
            string Sentencia = @"SELECT id_venta, id_ticket, id_articulo, fecha, precio, cantidad
                              FROM venta
                              WHERE fecha >= @inicio AND fecha <= @fin";
            var connection = new MySqlConnection(Connection.GetConnection());
            connection.Open();
            // Evitar timeout de lectura en conexiones con muchos registros
            new MySqlCommand("set net_write_timeout=99999; set net_read_timeout=99999", connection).ExecuteNonQuery();
            var cmd = new MySqlCommand(Sentencia, connection);
            cmd.Parameters.AddWithValue("@inicio", inicio);
            cmd.Parameters.AddWithValue("@fin", fin);
            try
            {
                // The reader stays open while each row is posted, and each post can wait through
                // retries. That wait is when the raised session timeouts matter.
                var reader = cmd.ExecuteReader();
                int count = 0;
                while (reader.Read())
                {
                    int    ID_Venta    = int.Parse(reader.GetString(0));
                    int    ID_Ticket   = int.Parse(reader.GetString(1));
                    int    ID_Articulo = int.Parse(reader.GetString(2));
                    // The date is reparsed and reformatted to yyyy-MM-dd HH:mm:ss, so the server
                    // always receives one fixed format.
                    string Fecha_Venta = DateTime.Parse(reader.GetString(3)).ToString("yyyy-MM-dd HH:mm:ss");
                    decimal Precio     = decimal.Parse(reader.GetString(4));
                    int    Cantidad    = int.Parse(reader.GetString(5));
                    Ventas_Remoto(ID_Venta, ID_Ticket, ID_Articulo, Fecha_Venta, SucursalActual, Precio, Cantidad);
                    count++;
                }
                // count also includes sales that Ventas_Remoto gave up on, because that method
                // reports nothing back.
                Console.WriteLine($"  -> {count} ventas subidas para {dia:yyyy-MM-dd}");
            }
            catch (Exception ex) { Console.WriteLine("Error ventas: " + ex.Message); }
            finally { connection.Close(); }
        }
        #endregion
        #region POST Ventas
        /// <summary>
        /// Posts one sale, trying at most five times. An OK answer ends the method, and an OK body
        /// containing "duplicate" is logged as already present rather than as an error.
        /// </summary>
        public static void Ventas_Remoto(int ID_Venta, int ID_Ticket, int ID_Articulo, string Fecha_Venta, string Sucursal, decimal Precio, int Cantidad)
        {
            try
            {
                const int MAX_INTENTOS = 5;
                for (int intento = 1; intento <= MAX_INTENTOS; intento++)
                {
                    var content = new Dictionary<string, string>
                    {
                        { "id_venta_local", ID_Venta.ToString() },
                        { "id_ticket",      ID_Ticket.ToString() },
                        { "id_articulo",    ID_Articulo.ToString() },
                        { "fecha_venta",    Fecha_Venta },
                        { "sucursal_venta", Sucursal },
                        { "precio",         Precio.ToString() },
                        { "cantidad",       Cantidad.ToString() },
                    };
                    var (status, responseText) = Connection.PostForm(Connection.PostVenta(), content);
                    if (status.Equals("OK"))
                    {
                        if (responseText.Contains("duplicate"))
                            Console.WriteLine("  Venta duplicada omitida: ticket " + ID_Ticket + ", art " + ID_Articulo + ", venta_local " + ID_Venta);
                        else
                            Console.WriteLine("  Venta subida: ticket " + ID_Ticket + ", art " + ID_Articulo + ", venta_local " + ID_Venta);
                        return;
                    }

                    Console.WriteLine("  Error venta ticket " + ID_Ticket + ", intento " + intento + "/" + MAX_INTENTOS + ": " + status);
                    // The 15 s wait follows every failed attempt, the fifth included. A sale that
                    // never goes through therefore blocks for about 75 seconds plus request time.
                    Task.Delay(15000).Wait();
                }

                // Giving up is only logged; the caller moves on to the next row.
                Console.WriteLine("  Venta ticket " + ID_Ticket + " no se pudo subir después de " + MAX_INTENTOS + " intentos");
            }
            catch (Exception ex)
            {
                Console.WriteLine("Error Ventas_Remoto: " + ex.Message);
            }
        }
        #endregion
        #region GET Tickets Sucursal
        /// <summary>
        /// Uploads the day's payment rows as tickets. Returns true when the query and loop finish,
        /// and false on any exception so that the caller skips that day's sales.
        /// </summary>
        private static bool GetSome_Tickets_Sucursal(DateTime dia)
        {
            string inicio = InicioDelDia(dia);
            string fin    = FinDelDia(dia);
            // JOIN con ticket_detalle filtrando ARTICULOS: solo filas de pago.
            string Sentencia = @"SELECT td.id_ticket, td.fecha, td.cuenta, td.abono,
                                     t.id_turno, t.id_usuario
                              FROM ticket_detalle td
                              INNER JOIN ticket t ON td.id_ticket = t.id_ticket
                              WHERE td.cuenta <> 'ARTICULOS'
                                AND td.fecha >= @inicio AND td.fecha <= @fin
                              ORDER BY td.id_ticket";
            var connection = new MySqlConnection(Connection.GetConnection());
            try
            {
                connection.Open();
                new MySqlCommand("set net_write_timeout=99999; set net_read_timeout=99999", connection).ExecuteNonQuery();
                var cmd = new MySqlCommand(Sentencia, connection);
                cmd.Parameters.AddWithValue("@inicio", inicio);
                cmd.Parameters.AddWithValue("@fin", fin);
                // Ordered by id_ticket. A ticket paid through several accounts produces several
                // rows, and therefore several posts with the same id_ticket.
                var reader = cmd.ExecuteReader();
                int count = 0;
                while (reader.Read())
                {
                    int    ID_Ticket = int.Parse(reader.GetString(0));
                    string FechaStr  = DateTime.Parse(reader.GetString(1)).ToString("yyyy-MM-dd HH:mm:ss");
                    string Cuenta    = reader.GetString(2);
                    // A null abono counts as 0.
                    decimal Abono    = reader.IsDBNull(3) ? 0m : decimal.Parse(reader.GetString(3));
                    // At most one of the two amounts is nonzero. With cuenta TARJETA and abono
                    // 150, Efectivo is 0 and Tarjeta is 150. Any other account sends 0 for both
                    // but is still posted.
                    decimal Efectivo = Cuenta == CuentaEfectivo ? Abono : 0m;
                    decimal Tarjeta  = Cuenta == CuentaTarjeta  ? Abono : 0m;
                    // A null turno or usuario is sent as an empty string.
                    string Turno     = reader.IsDBNull(4) ? "" : reader.GetString(4);
                    string Usuario   = reader.IsDBNull(5) ? "" : reader.GetString(5);
                    Tickets_Remoto(ID_Ticket, FechaStr, SucursalActual, Efectivo, Tarjeta, Turno, Usuario);
                    count++;
                }
                Console.WriteLine($"  -> {count} tickets subidos para {dia:yyyy-MM-dd}");
                return true;
            }
            catch (Exception ex)
            {
                Console.WriteLine($"  [ERROR] tickets {dia:yyyy-MM-dd} — {ex.GetType().Name}: {ex.Message}");
                Console.WriteLine("  Stack: " + ex.StackTrace);
                return false;
            }
            finally { connection.Close(); }
        }
        #endregion
        #region POST Tickets
        /// <summary>
        /// Posts one ticket payment row with the same five-try pattern as Ventas_Remoto, treating
        /// "duplicate" in an OK body as already stored.
        /// </summary>
        public static void Tickets_Remoto(int ID_Ticket, string Fecha_Ticket, string Sucursal, decimal Efectivo, decimal Tarjeta, string Turno, string Usuario)
        {
            try
            {
                const int MAX_INTENTOS = 5;
                for (int intento = 1; intento <= MAX_INTENTOS; intento++)
                {
                    var content = new Dictionary<string, string>
                    {
                        { "id_ticket",       ID_Ticket.ToString() },
                        { "fecha_ticket",    Fecha_Ticket },
                        { "sucursal_ticket", Sucursal },
                        { "efectivo",        Efectivo.ToString() },
                        { "tarjeta",         Tarjeta.ToString() },
                        { "turno",           Turno },
                        { "usuario",         Usuario },
                    };
                    var (status, responseText) = Connection.PostForm(Connection.PostTicket(), content);
                    if (status.Equals("OK"))
                    {
                        if (responseText.Contains("duplicate"))
                            Console.WriteLine("  Ticket duplicado omitido: " + ID_Ticket);
                        else
                            Console.WriteLine("  Ticket subido: " + ID_Ticket + ", status: " + status);
                        return;
                    }

                    Console.WriteLine("  Error ticket " + ID_Ticket + ", intento " + intento + "/" + MAX_INTENTOS + ": " + status);
                    // Waits after every failure, the last one included, so one ticket can take up
                    // to five 15 s waits.
                    Task.Delay(15000).Wait();
                }

                Console.WriteLine("  Ticket " + ID_Ticket + " no se pudo subir después de " + MAX_INTENTOS + " intentos.");
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message);
            }
        }
        #endregion
        #region DELETE Tickets Sucursal
        /// <summary>
        /// Asks the server to delete a branch's tickets within a date range. The body is plain text
        /// with one key=value pair per line.
        /// </summary>
        private static void DeleteTickets_Remoto(string FechaInicial_Ticket, string FechaFinal_Ticket, string Sucursal_Ticket)
        {
            try
            {
                string status;
                string content = "fecha_inicial=" + FechaInicial_Ticket + "\n"
                               + "fecha_final=" + FechaFinal_Ticket + "\n"
                               + "sucursal_ticket=" + Sucursal_Ticket;
                // Repeats about every 17 seconds until the DELETE returns OK.
                do
                {
                    (status, _) = Connection.DeleteWithBody(Connection.DeleteTicket(), content, "text/plain");
                    if (status.Equals("OK"))
                    {
                        Console.WriteLine("Ticket's eliminados, el status es: " + status);
                    }
                    else
                    {
                        Console.WriteLine("No se eliminó el ticket, el status es: " + status);
                        Console.WriteLine("Intentando nuevamente en 15 segundos...");
                        Task.Delay(15000).Wait();
                        Console.WriteLine("Esperando respuesta del servidor....");
                        Task.Delay(2000).Wait();
                    }
                } while (!status.Equals("OK"));
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message);
            }
        }
        #endregion
        #region GET Tickets Remoto hasta Fecha Actual
        /// <summary>
        /// Finds which recent local days the server lacks and uploads their tickets and sales, one
        /// day at a time.
        /// </summary>
        private static void GetOne_Ticket_Remoto()
        {
            Console.WriteLine("Verificando días pendientes de sincronización (últimos 30 días)...");

            string status;
            string dateSucursalResponse;
            // Waits for the branch's last-update record, retrying every 15 seconds without limit.
            do
            {
                (status, dateSucursalResponse) = Connection.Get(Connection.GetDateSucursal() + "?sucursal=" + SucursalActual);
                if (!status.Equals("OK"))
                {
                    Console.WriteLine("Sin internet, reintentando en 15 segundos...");
                    Task.Delay(15000).Wait();
                }
            } while (!status.Equals("OK"));

            // Each row overwrites FechaActualizacion, so the last row's actualizada is kept. With
            // an empty array the value stays as it was before.
            foreach (dynamic row in JArray.Parse(dateSucursalResponse).Children())
                FechaActualizacion = row["actualizada"];
            // Keeps the first 10 characters, which is the date when the value starts in yyyy-MM-dd
            // form.
            if (!string.IsNullOrEmpty(FechaActualizacion) && FechaActualizacion.Length >= 10)
                FechaActualizacion = FechaActualizacion.Substring(0, 10);
            Console.WriteLine("Última actualización en Hostinger: " + FechaActualizacion);

            // 1) Saber qué días tiene la sucursal localmente (últimos 30 días)
            var diasLocales = ObtenerDiasLocales(30);
            Console.WriteLine("Días con datos locales encontrados: " + diasLocales.Count);
            Console.WriteLine("  Locales:  " + (diasLocales.Count > 0 ? string.Join(", ", diasLocales.Select(d => d.ToString("yyyy-MM-dd"))) : "(ninguno)"));

            // 2) Obtener días ya subidos al servidor (todo de una)
            var diasEnRemoto = ObtenerDiasEnRemoto(SucursalActual);
            Console.WriteLine("  Remoto:   " + (diasEnRemoto.Count > 0 ? string.Join(", ", diasEnRemoto.OrderBy(d => d).Select(d => d.ToString("yyyy-MM-dd"))) : "(ninguno)"));

            // 3) Días faltantes = locales que no están en remoto (hoy siempre se vuelve a enviar)
            var hoy = DateTime.Today;
            // Keeps the local days up to today that are either today or absent on the server. For
            // example, local days D-2, D-1 and D with remote day D-2 give D-1 and D. Today's rows
            // are posted again on every run.
            var diasFaltantes = diasLocales.FindAll(d => d.Date <= hoy.Date && (d.Date == hoy.Date || !diasEnRemoto.Contains(d.Date)));

            if (diasFaltantes.Count == 0)
            {
                Console.WriteLine("No hay días pendientes de sincronización.");
                return;
            }

            Console.WriteLine("Días a sincronizar: " + diasFaltantes.Count + " — " + string.Join(", ", diasFaltantes.Select(d => d.ToString("yyyy-MM-dd"))));

            // 4) Sincronizar solo los días faltantes
            foreach (var dia in diasFaltantes)
            {
                Console.WriteLine($"\nSincronizando {dia:yyyy-MM-dd}...");
                // A day's sales are sent only if its tickets uploaded without an exception.
                if (GetSome_Tickets_Sucursal(dia))
                    Get_Ventas_Sucursal(dia);
                else
                    Console.WriteLine($"  -> Ventas omitidas por error en tickets del día {dia:yyyy-MM-dd}");
            }

            Console.WriteLine("\nSincronización de 30 días completada.");
        }
        #endregion
        #region GET Horarios
        /// <summary>
        /// Replaces the local horarios table with the server's schedule ranges. The horario field
        /// is printed, but only inicial and final are stored.
        /// </summary>
        private static void GetAll_Horarios()
        {
            Console.WriteLine("Esperando respuesta del servidor....");
            string status;
            do
            {
                string horariosResponse;
                (status, horariosResponse) = Connection.Get(Connection.GetHorarios());
                // Follows the same truncate-only-on-OK pattern, so while offline the old schedules
                // remain.
                if (status.Equals("OK"))
                {
                    TruncateHorariosLocal();
                    Console.WriteLine("Procesando Seccion, el status es: " + status);
                    foreach (dynamic row in JArray.Parse(horariosResponse).Children())
                    {
                        Console.WriteLine(row["horario"]);
                        HorarioInicial = row["inicial"];
                        HorarioFinal = row["final"];
                        InsertHorarios_Local(
                            HorarioInicial,
                            HorarioFinal);
                    }
                }
                else
                {
                    Console.WriteLine("Sin internet, el status es: " + status);
                    Console.WriteLine("Intentando nuevamente en 15 segundos...");
                    Task.Delay(15000).Wait();
                    Console.WriteLine("Esperando respuesta del servidor....");
                    Task.Delay(2000).Wait();
                }
            } while (!status.Equals("OK"));
        }
        #endregion
        #region TRUNCATE Horarios Locales
        /// <summary>
        /// Empties horarios before the refill; errors are only logged.
        /// </summary>
        private static void TruncateHorariosLocal()
        {
            string Sentencia = "TRUNCATE TABLE horarios";
            var connection = new MySqlConnection(Connection.GetConnection());
            var cmd = new MySqlCommand(Sentencia, connection) { CommandTimeout = 60 };
            try
            {
                connection.Open();
                cmd.ExecuteReader();
                Console.WriteLine("Se borro la tabla local");
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message);
            }
            connection.Close();
        }
        #endregion
        #region INSERT INTO Horarios Locales
        /// <summary>
        /// Inserts one inicial and final pair on its own connection; failures are logged and the
        /// row is skipped.
        /// </summary>
        private static void InsertHorarios_Local(int HorarioInicial, int HorarioFinal)
        {
            string Sentencia = "INSERT INTO horarios(`inicial`,`final`) VALUES (@inicial, @final)";
            var connection = new MySqlConnection(Connection.GetConnection());
            var cmd = new MySqlCommand(Sentencia, connection) { CommandTimeout = 60 };
            cmd.Parameters.AddWithValue("@inicial", HorarioInicial);
            cmd.Parameters.AddWithValue("@final", HorarioFinal);
            try
            {
                connection.Open();
                cmd.ExecuteReader();
                Console.WriteLine("Horarios insertados satisfactoriamente");
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message);
            }
            connection.Close();
        }
        #endregion
        #region GET Paquetes
        /// <summary>
        /// Replaces the local paquetes rows (package id, article id, quantity) with the server's
        /// list. IDPaquete, IDArticulo and Cantidad end up holding the last row.
        /// </summary>
        private static void GetAll_Paquetes()
        {
            Console.WriteLine("Esperando respuesta del servidor....");
            string status;
            do
            {
                string paquetesResponse;
                (status, paquetesResponse) = Connection.Get(Connection.GetPaquetes());
                if (status.Equals("OK"))
                {
                    TruncatePaquetesLocal();
                    Console.WriteLine("Procesando Paquetes, el status es: " + status);
                    foreach (dynamic row in JArray.Parse(paquetesResponse).Children())
                    {
                        Console.WriteLine(row["id_paquete"]);
                        IDPaquete = row["id_paquete"];
                        IDArticulo = row["id_articulo"];
                        Cantidad = row["cantidad"];
                        InsertPaquetes_Local(
                            IDPaquete,
                            IDArticulo,
                            Cantidad);
                    }
                }
                else
                {
                    Console.WriteLine("Sin internet, el status es: " + status);
                    Console.WriteLine("Intentando nuevamente en 15 segundos...");
                    Task.Delay(15000).Wait();
                    Console.WriteLine("Esperando respuesta del servidor....");
                    Task.Delay(2000).Wait();
                }
            } while (!status.Equals("OK"));
        }
        #endregion
        #region TRUNCATE Paquetes Local
        /// <summary>
        /// Empties paquetes before the refill; a failure is logged and the inserts still run.
        /// </summary>
        private static void TruncatePaquetesLocal()
        {
            string Sentencia = "TRUNCATE TABLE paquetes";
            var connection = new MySqlConnection(Connection.GetConnection());
            var cmd = new MySqlCommand(Sentencia, connection) { CommandTimeout = 60 };
            try
            {
                connection.Open();
                cmd.ExecuteReader();
                Console.WriteLine("Se borro la tabla paquetes local");
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message);
            }
            connection.Close();
        }
        #endregion
        #region INSERT Paquetes Local
        /// <summary>
        /// Inserts one package row per call; errors are logged and that row is skipped.
        /// </summary>
        private static void InsertPaquetes_Local(int IDPaquete, int IDArticulo, int Cantidad)
        {
            string Sentencia = "INSERT INTO paquetes(`id_paquete`,`id_articulo`,`cantidad`) VALUES (@id_paquete, @id_articulo, @cantidad)";
            var connection = new MySqlConnection(Connection.GetConnection());
            var cmd = new MySqlCommand(Sentencia, connection) { CommandTimeout = 60 };
            cmd.Parameters.AddWithValue("@id_paquete", IDPaquete);
            cmd.Parameters.AddWithValue("@id_articulo", IDArticulo);
            cmd.Parameters.AddWithValue("@cantidad", Cantidad);
            try
            {
                connection.Open();
                cmd.ExecuteReader();
                Console.WriteLine("Paquete insertado correctamente");
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message);
            }
            connection.Close();
        }
        #endregion
    }
}
