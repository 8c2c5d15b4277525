// Stand-in for the collector service, which cannot be had here: prints each record it accepts.
using System;
using System.Linq;
using System.Net;
using System.Text.Json;

var listener = new HttpListener();
listener.Prefixes.Add(args.Length > 0 ? args[0] : "http://127.0.0.1:5080/");
listener.Start();
while (true)
{
    var context = listener.GetContext();
    context.Response.StatusCode = 401;
    if (context.Request.Headers["Authorization"]?.StartsWith("Basic ") == true)
    {
        var records = JsonDocument.Parse(context.Request.InputStream).RootElement.GetProperty("Records").EnumerateArray().ToList();
        context.Response.StatusCode = records.Any(r => string.IsNullOrEmpty(r.GetProperty("TenantToken").GetString())) ? 400 : 200;
        if (context.Response.StatusCode == 200)
        {
            records.ForEach(r => Console.WriteLine(r.GetProperty("TenantToken") + " " + r.GetProperty("EventType") + " " + r.GetProperty("Properties")));
        }
    }

    context.Response.Close();
}
