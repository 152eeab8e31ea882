// Sustituto (stand-in) del servidor web de la empresa (pos.example): no es el servidor real.
// Sirve sólo lo que wsWellaNia llama, con los datos de su archivo JSON (--datos RUTA, por defecto datos.json),
// y guarda en ese mismo archivo, y muestra en consola, lo que recibe: tickets, ventas, sincronizaciones y logs.
using System.Text.Json;
using System.Text.Json.Nodes;

// Loads the JSON file named by the datos setting into memory and serves its arrays on GET routes.
// PUT and POST form fields are merged or appended into those arrays, and the whole file is
// rewritten under one lock. GET / returns the caller's IPv4 address.
var builder = WebApplication.CreateBuilder(args);
builder.Logging.ClearProviders();
var app = builder.Build();
string rutaDatos = app.Configuration["datos"] ?? "datos.json";
var datos = JsonNode.Parse(File.ReadAllText(rutaDatos)).AsObject();
var candado = new object();

JsonArray Tabla(string nombre)
{
    if (datos[nombre] is not JsonArray tabla)
        datos[nombre] = tabla = new JsonArray();
    return tabla;
}

void Escribir() => File.WriteAllText(rutaDatos, datos.ToJsonString(new JsonSerializerOptions { WriteIndented = true }));

bool MismaSucursal(JsonNode fila, string campo, string sucursal) =>
    string.Equals(((string)fila[campo])?.Trim(), sucursal?.Trim(), StringComparison.OrdinalIgnoreCase);

async Task<JsonObject> LeerFormulario(HttpRequest request)
{
    var fila = new JsonObject();
    foreach (var campo in await request.ReadFormAsync())
        fila[campo.Key] = campo.Value.ToString();
    return fila;
}

IResult Guardar(string tabla, JsonObject fila, Func<JsonNode, bool> duplicado)
{
    lock (candado)
    {
        if (Tabla(tabla).Any(duplicado))
        {
            Console.WriteLine(tabla + " duplicado: " + fila.ToJsonString());
            return Results.Text("duplicate");
        }
        Tabla(tabla).Add(fila);
        Escribir();
        Console.WriteLine(tabla + " recibido: " + fila.ToJsonString());
        return Results.Text("ok");
    }
}

// Filas de una tabla como arreglo JSON: todas, o las que pasan el filtro, con todos sus campos o los que se elijan
IResult Listar(string tabla, Func<JsonNode, bool> filtro = null, Func<JsonNode, JsonNode> campos = null)
{
    lock (candado)
        return Results.Text(new JsonArray(Tabla(tabla).Where(filtro ?? (_ => true))
            .Select(campos ?? (f => f.DeepClone())).ToArray()).ToJsonString(), "application/json");
}

IResult Sucursales(string sucursal) =>
    Listar("sucursales", s => sucursal == null || MismaSucursal(s, "sucursal", sucursal));

app.MapGet("/", (HttpContext ctx) => Results.Text(ctx.Connection.RemoteIpAddress.MapToIPv4().ToString()));
app.MapGet("/articulos/index.php", () => Listar("articulos"));
app.MapGet("/seccion/index.php", () => Listar("secciones"));
app.MapGet("/paquetes/index.php", () => Listar("paquetes"));
app.MapGet("/horarios/index.php", () => Listar("horarios"));
app.MapGet("/sucursales/", (string sucursal) => Sucursales(sucursal));
app.MapGet("/sucursales/index.php", (string sucursal) => Sucursales(sucursal));

app.MapPut("/sucursales/index.php", async (HttpRequest request) =>
{
    var recibida = await LeerFormulario(request);
    lock (candado)
    {
        var fila = Tabla("sucursales").FirstOrDefault(s => MismaSucursal(s, "sucursal", (string)recibida["sucursal"]))?.AsObject();
        if (fila == null)
            Tabla("sucursales").Add(fila = new JsonObject());
        foreach (var campo in recibida)
            fila[campo.Key] = campo.Value.DeepClone();
        Escribir();
        Console.WriteLine("sucursal sincronizada: " + fila.ToJsonString());
    }
    return Results.Text("ok");
});

app.MapGet("/tickets/index.php", (string sucursal) =>
    Listar("tickets", t => MismaSucursal(t, "sucursal_ticket", sucursal), t => new JsonObject { ["fecha"] = (string)t["fecha_ticket"] }));

app.MapPost("/tickets/index.php", async (HttpRequest request) =>
{
    var ticket = await LeerFormulario(request);
    return Guardar("tickets", ticket, t => JsonNode.DeepEquals(t, ticket));
});

app.MapPost("/ventas/index.php", async (HttpRequest request) =>
{
    var venta = await LeerFormulario(request);
    return Guardar("ventas", venta, v => (string)v["id_venta_local"] == (string)venta["id_venta_local"]
                                         && MismaSucursal(v, "sucursal_venta", (string)venta["sucursal_venta"]));
});

app.MapPost("/logs/index.php", async (HttpRequest request) => Guardar("logs", await LeerFormulario(request), _ => false));

app.Run();
