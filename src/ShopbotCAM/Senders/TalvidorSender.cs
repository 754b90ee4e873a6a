/*
 * Hands a JSON string to a web page by serving it from a short-lived local HTTP server and opening
 * the page in the default browser. Send starts at port 8002, and OpenTalvidor moves to the next
 * port whenever the listener cannot start, giving up with an error dialog past 8005. RunServer
 * answers requests with the JSON for 15 seconds, gated by an Origin check against the page's host,
 * then shuts the listener down.
 */
using Rhino;
using Rhino.UI;
using System;
using System.Diagnostics;
using System.Net;
using System.Reflection;
using System.Text;
using System.Threading.Tasks;
using System.Web;

namespace cyrolor.ShopbotCAM.Senders
{
    public class TalvidorSender : ISender
    {
        private bool isDevMode;

        public TalvidorSender(bool _isDevMode = false)
        {
            isDevMode = _isDevMode;
        }

        public void Send(string pathJson)
        {
            OpenTalvidor(pathJson, 8002);
        }

        public void OpenTalvidor(string json, int port)
        {
            // Ports 8002 through 8005 are tried, four in all; for example, if 8002 and 8003 are
            // taken, the third call listens on 8004, and a call that reaches 8006 stops here and
            // shows the JSON in the dialog.
            if (port > 8005)
            {
                Dialogs.ShowTextDialog("すべてのポートが使われていてEmarfにデータが送れませんでした。\n" + json, "エラー");
                return;
            }

            try
            {
                // The listener starts before the browser is opened, so it is already running when
                // the page loads and requests the data.
                RunServer(json, port, 15000);
                RhinoApp.WriteLine("Emarfにデータを送信しています..");

                var title = Assembly.GetExecutingAssembly().GetCustomAttribute<AssemblyTitleAttribute>().Title;
                string baseUrl = GetBaseUrl();

                // Opens the URL through the shell on a background task, so the default browser
                // handles it without blocking Rhino.
                Task.Run(() => Process.Start(new ProcessStartInfo { FileName = $"{baseUrl}", UseShellExecute = true }));
            }
            catch (System.Exception ex)
            {
                // Any exception other than HttpListenerException ends the attempt with a dialog
                // showing the message, the exception text and the JSON; exceptions raised inside
                // the background tasks never reach this catch.
                if (ex.GetType() == typeof(HttpListenerException)) OpenTalvidor(json, port + 1);
                else Dialogs.ShowTextDialog($"{ex.Message}\n{ex}\nEmarfにデータが送れませんでした。\n" + json, "エラー");
            }
        }

        private string GetBaseUrl()
        {
            // isDevMode from the constructor chooses between the two page addresses, and RunServer
            // derives the allowed origin from the same choice.
            return isDevMode ? "https://dev-my.talvidor.co/talvidor-plugin/" : "https://my.talvidor.co/talvidor-plugin/";
        }

        public void RunServer(string json, int port, int timeout)
        {
            // GetLeftPart(UriPartial.Authority) keeps only the scheme, host and port, which is the
            // form browsers send in the Origin header.
            string allowedOrigin = new Uri(GetBaseUrl()).GetLeftPart(UriPartial.Authority);
            var listener = new HttpListener();
            listener.Prefixes.Add($"http://localhost:{port}/");
            // Start throws HttpListenerException when the prefix is taken, which drives the port
            // retry in OpenTalvidor.
            listener.Start();

            bool stopped = false;
            Task.Run(async () =>
            {
                while (!stopped)
                {
                    var context = await listener.GetContextAsync();
                    var req = context.Request;
                    HttpListenerResponse res = context.Response;

                    string origin = req.Headers["Origin"];
                    // Requests without an Origin header are served; when one is present, it must
                    // match the page origin ignoring case, or the response is 403 with an empty
                    // body.
                    bool originAllowed = origin == null || string.Equals(origin, allowedOrigin, StringComparison.OrdinalIgnoreCase);

                    res.StatusCode = originAllowed ? 200 : 403;
                    // The allow-origin header always names the page origin, even on a 403, and
                    // Vary: Origin keeps caches from reusing a response across origins.
                    res.AddHeader("Access-Control-Allow-Origin", allowedOrigin);
                    res.AddHeader("Vary", "Origin");
                    // Preflight OPTIONS requests get an empty 200 body; any other method from an
                    // allowed origin gets the full JSON, encoded as UTF-8.
                    string message = (req.HttpMethod == "OPTIONS" || !originAllowed) ? "" : json;

                    byte[] buffer = Encoding.UTF8.GetBytes(message);
                    await res.OutputStream.WriteAsync(buffer, 0, buffer.Length);
                    res.OutputStream.Close();
                    res.Close();
                }
            });

            // Stops the server after timeout milliseconds, 15000 from OpenTalvidor, whether or not
            // the page has fetched the data.
            Task.Run(async () =>
            {
                await Task.Delay(timeout);
                // The serving loop checks stopped only at the start of each pass, while Stop and
                // Close end the listener itself and free the port for later sends.
                stopped = true;
                listener.Stop();
                listener.Close();
            });
        }
    }
}
