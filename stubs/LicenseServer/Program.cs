// Stand-in for the maker's licence server, which is not part of this project. It lets the app's
// licence client run against a local address and refuses every request: no trial, key, refresh or
// unbind is ever granted here. Usage: dotnet run --project stubs/LicenseServer [prefix], then set
// RADIALY_SERVER_URL to the same address.
using System.Net;
using System.Text;

var prefix = args.Length > 0 ? args[0] : "http://127.0.0.1:5080/";
using var listener = new HttpListener();
listener.Prefixes.Add(prefix.EndsWith('/') ? prefix : prefix + "/");
listener.Start();
Console.WriteLine($"Licence server stand-in listening on {prefix}; every request is refused.");

// The client reads a JSON body on failure too, so the refusal carries one.
var body = Encoding.UTF8.GetBytes("{\"ok\":false}");
while (true)
{
    var context = await listener.GetContextAsync();
    Console.WriteLine($"{context.Request.HttpMethod} {context.Request.Url?.AbsolutePath} -> 403");
    context.Response.StatusCode = (int)HttpStatusCode.Forbidden;
    context.Response.ContentType = "application/json";
    context.Response.ContentLength64 = body.Length;
    await context.Response.OutputStream.WriteAsync(body);
    context.Response.Close();
}
