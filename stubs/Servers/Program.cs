// Replacement for the two servers the game's code names: the error-log server
// (POST /logging/errorUpload.php) and the ad-removal key server (POST /services/adremoval.php).
// The key check is a licence check, and this replacement always refuses: every key is answered
// with the code 501 (invalid key). Error reports are appended to a file, one line each.
// Usage: Servers PORT [ERROR_LOG_FILE]   (listens on http://127.0.0.1:PORT/, runs until killed;
// the error log file defaults to errors.log in the working directory)
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;

namespace Servers
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            int port;
            if (args.Length < 1 || !int.TryParse(args[0], out port) || port < 1 || port > 65535)
            {
                Console.Error.WriteLine("usage: Servers PORT [ERROR_LOG_FILE]");
                return 2;
            }
            var errorLog = args.Length > 1 ? args[1] : "errors.log";

            var listener = new HttpListener();
            listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
            listener.Start();
            Console.WriteLine("listening on http://127.0.0.1:" + port + "/, error log: " + Path.GetFullPath(errorLog));
            Console.Out.Flush();

            while (true)
            {
                var context = listener.GetContext();
                try
                {
                    Serve(context, errorLog);
                }
                catch (Exception e)
                {
                    Console.WriteLine(context.Request.HttpMethod + " " + context.Request.Url.AbsolutePath + " failed: " + e.Message);
                    Console.Out.Flush();
                }
            }
        }

        private static void Serve(HttpListenerContext context, string errorLog)
        {
            var request = context.Request;
            var path = request.Url.AbsolutePath;
            var status = 200;
            string answer;

            if (request.HttpMethod == "POST" && path == "/logging/errorUpload.php")
            {
                var fields = ReadForm(request);
                File.AppendAllText(errorLog, OneLine(Field(fields, "id")) + "\t" + OneLine(Field(fields, "data")) + "\n");
                answer = "ok";
            }
            else if (request.HttpMethod == "POST" && path == "/services/adremoval.php")
            {
                ReadForm(request);
                answer = "501"; // invalid key: this replacement refuses every key
            }
            else
            {
                status = 404;
                answer = "not found";
            }

            var body = Encoding.UTF8.GetBytes(answer);
            context.Response.StatusCode = status;
            context.Response.ContentType = "text/plain; charset=utf-8";
            context.Response.ContentLength64 = body.Length;
            context.Response.OutputStream.Write(body, 0, body.Length);
            context.Response.Close();

            Console.WriteLine(request.HttpMethod + " " + path + " " + status + " " + answer);
            Console.Out.Flush();
        }

        private static Dictionary<string, string> ReadForm(HttpListenerRequest request)
        {
            string body;
            using (var reader = new StreamReader(request.InputStream, Encoding.UTF8))
            {
                body = reader.ReadToEnd();
            }
            var fields = new Dictionary<string, string>();
            foreach (var pair in body.Split('&', StringSplitOptions.RemoveEmptyEntries))
            {
                var parts = pair.Split('=', 2);
                fields[WebUtility.UrlDecode(parts[0])] = parts.Length > 1 ? WebUtility.UrlDecode(parts[1]) : string.Empty;
            }
            return fields;
        }

        private static string Field(Dictionary<string, string> fields, string name)
        {
            string value;
            return fields.TryGetValue(name, out value) ? value : string.Empty;
        }

        private static string OneLine(string text)
        {
            return text.Replace("\r", " ").Replace("\n", " ").Replace("\t", " ");
        }
    }
}
