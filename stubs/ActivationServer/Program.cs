// Stand-in for the activation service that the licence gate posts to. It listens on this machine
// only, on the 127.0.0.1 port given as its argument, and refuses every request: it never approves
// a code, whatever the code, the request or the setting.
using System;
using System.IO;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;

internal static class Program
{
    private static void Main(string[] args)
    {
        HttpListener listener = new HttpListener();
        listener.Prefixes.Add("http://127.0.0.1:" + int.Parse(args[0]) + "/");
        listener.Start();
        Console.WriteLine("Activation stand-in listening on 127.0.0.1:" + args[0] + "; it refuses every code.");

        while (true)
        {
            HttpListenerContext context = listener.GetContext();
            string request;
            using (StreamReader reader = new StreamReader(context.Request.InputStream, Encoding.UTF8))
            {
                request = reader.ReadToEnd();
            }

            // The code as the gate sent it, still JSON-escaped, so it goes back into JSON unchanged.
            Match code = Regex.Match(request, "\"activationCode\"\\s*:\\s*\"((?:\\\\.|[^\"])*)\"");
            byte[] body = Encoding.UTF8.GetBytes("{\"ok\":false,\"message\":\"Activation code " + code.Groups[1].Value + " was not recognised.\"}");

            context.Response.StatusCode = 403;
            context.Response.ContentType = "application/json";
            context.Response.ContentLength64 = body.Length;
            context.Response.OutputStream.Write(body, 0, body.Length);
            context.Response.Close();
        }
    }
}
