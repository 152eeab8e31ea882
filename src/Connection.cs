/*
 * Supplies the database connection string, fixed endpoint URLs and blocking HTTP helpers that all
 * share one HttpClient. Every helper first passes its URL through Servidor, so setting
 * WELLANIA_SERVIDOR sends every call to another host while keeping each path and query. The
 * helpers return the status name and body text without checking the status, so callers must
 * inspect Status themselves. SendLog combines these pieces by posting a form to the log endpoint
 * and catching any failure.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using MySql.Data.MySqlClient;
using Newtonsoft.Json;

namespace wsWellaNia
{
    public static class Connection
    {
        /// <summary>
        /// One instance for the whole process, reused by every helper instead of building a client
        /// per call.
        /// </summary>
        private static readonly HttpClient httpClient = new HttpClient();
        public static HttpClient HttpClient { get { return httpClient; } }
        // WELLANIA_SERVIDOR: dirección base que reemplaza a la de cada URL externa (ruta y consulta se conservan)
        private static string Servidor(string url)
        {
            string servidor = Environment.GetEnvironmentVariable("WELLANIA_SERVIDOR");
            return string.IsNullOrEmpty(servidor) ? url : servidor.TrimEnd('/') + new Uri(url).PathAndQuery;
        }
        public static (string Status, string Body) Get(string url)
        {
            url = Servidor(url);
            // Blocks the calling thread until the response arrives. A non-success status does not
            // throw and shows up only as the enum name in Status, such as OK or NotFound.
            var resp = HttpClient.GetAsync(url).GetAwaiter().GetResult();
            var body = resp.Content.ReadAsStringAsync().GetAwaiter().GetResult();
            return (resp.StatusCode.ToString(), body);
        }

        public static (string Status, string Body) PostForm(string url, IEnumerable<KeyValuePair<string, string>> data)
        {
            url = Servidor(url);
            // The pairs are sent URL-encoded as an application/x-www-form-urlencoded body.
            var content = new FormUrlEncodedContent(data);
            var resp = HttpClient.PostAsync(url, content).GetAwaiter().GetResult();
            var body = resp.Content.ReadAsStringAsync().GetAwaiter().GetResult();
            return (resp.StatusCode.ToString(), body);
        }
        
        public static (string Status, string Body) PutForm(string url, IEnumerable<KeyValuePair<string, string>> data)
        {
            url = Servidor(url);
            var content = new FormUrlEncodedContent(data);
            var resp = HttpClient.PutAsync(url, content).GetAwaiter().GetResult();
            var body = resp.Content.ReadAsStringAsync().GetAwaiter().GetResult();
            return (resp.StatusCode.ToString(), body);
        }

        public static (string Status, string Body) DeleteWithBody(string url, string body, string mediaType = "text/plain")
        {
            url = Servidor(url);
            // HttpClient.DeleteAsync takes no content, so the request message is built by hand to
            // carry a body.
            var req = new HttpRequestMessage(HttpMethod.Delete, url)
            {
                Content = new StringContent(body, System.Text.Encoding.UTF8, mediaType)
            };
            var resp = HttpClient.SendAsync(req).GetAwaiter().GetResult();
            var respBody = resp.Content.ReadAsStringAsync().GetAwaiter().GetResult();
            return (resp.StatusCode.ToString(), respBody);
        }
        /// <summary>
        /// Set only by GetPublicIP, so it stays null until that method has run.
        /// </summary>
        public static string PublicIp { get; private set; }

        public static string GetConnection()
        {
            // WELLANIA_CONEXION overrides the built-in local MySQL string. Only null triggers the
            // fallback, so an empty variable is returned as is.
            return Environment.GetEnvironmentVariable("WELLANIA_CONEXION") ?? "datasource=127.0.0.1;port=3306;username=root;password=<password>;database=ventawellania;charset=utf8mb4;";
        }

        public static string GetArticulos()
        {
            return "http://pos.example/articulos/index.php";
        }

        public static string GetSeccionArticulos()
        {
            return "http://pos.example/seccion/index.php";
        }

        public static string PutSucursales()
        {
            return "http://pos.example/sucursales/index.php";
        }

        /// <summary>
        /// Returns the same URL as PutSucursales.
        /// </summary>
        public static string GetDateSucursal()
        {
            return "http://pos.example/sucursales/index.php";
        }

        public static string PostVenta() {
            return "https://pos.example/ventas/index.php";
        }

        public static string PostTicket()
        {
            return "https://pos.example/tickets/index.php";
        }

        public static string GetTicketsFechas()
        {
            return "https://pos.example/tickets/index.php";
        }

        public static string DeleteTicket()
        {
            return "http://pos.example/tickets/index.php";
        }

        public static string GetHorarios()
        {
            return "http://pos.example/horarios/index.php";
        }

        public static string GetPaquetes()
        {
            return "http://pos.example/paquetes/index.php";
        }

        public static string GetSucursales()
        {
            // Unlike the other endpoints, this points at a directory path with a trailing slash
            // instead of index.php.
            return "https://pos.example/sucursales/";
        }

        public static string GetPublicIP()
        {
            try
            {
                // This lookup also goes through Servidor, so an override host receives this
                // request too.
                PublicIp = HttpClient.GetStringAsync(Servidor("https://api.ipify.org")).GetAwaiter().GetResult();
                return PublicIp;
            }
            catch (Exception)
            {
                // Any exception, including an unreachable override host, falls back to
                // "localhost", so callers always get a non-null value.
                PublicIp = "localhost";
                return PublicIp;
            }
        }

        public static string PostLog() {
            return "https://pos.example/logs/index.php";
        }

        public static void SendLog(string sucursal, string ip, string duracion, string log) {
            try
            {
                var payload = new Dictionary<string, string>
                {
                    { "sucursal", sucursal },
                    { "ip", ip },
                    { "duracion", duracion },
                    { "fecha", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") },
                    { "log", log }
                };
                
                // Exceptions from the post are caught below so logging cannot break the caller. A
                // non-success status is only printed, not treated as a failure.
                var resp = PostForm(PostLog(), payload);
                Console.WriteLine("Log enviado a la nube: " + resp.Status);
            }
            catch (Exception ex)
            {
                Console.WriteLine("Error enviando log a la nube: " + ex.Message);
            }
        }       
    }
}
