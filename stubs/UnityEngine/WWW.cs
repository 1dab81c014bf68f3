// Part of the engine stand-in (UnityEngine): the engine's web request, WWW and WWWForm. It does
// real HTTP: `new WWW(url, form)` POSTs the form's fields (application/x-www-form-urlencoded)
// with HttpClient on a task, without blocking the caller. When the environment variable
// LORNETIA_SERVER is set (e.g. http://127.0.0.1:8080), it replaces each request's scheme, host
// and port; the path and query are kept. Only the members that the game's scripts call.
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Threading.Tasks;

namespace UnityEngine
{
    public class WWWForm
    {
        private readonly List<KeyValuePair<string, string>> _fields = new List<KeyValuePair<string, string>>();

        public void AddField(string fieldName, string value)
        {
            _fields.Add(new KeyValuePair<string, string>(fieldName, value ?? string.Empty));
        }

        internal List<KeyValuePair<string, string>> Fields
        {
            get { return _fields; }
        }
    }

    public class WWW
    {
        public const string ServerVariable = "LORNETIA_SERVER";

        private static readonly HttpClient Client = new HttpClient();

        // Written by the request's task, read by the game thread. Volatile writes keep their
        // order: text and error are set before uploadProgress and isDone.
        private volatile string _text = string.Empty;
        private volatile string _error;
        private volatile float _uploadProgress;
        private volatile bool _isDone;

        // As in the engine, a request shows its outcome from the next frame on, never within the
        // frame (or the call) that started it.
        private readonly int _startFrame = Time.frameCount;

        public WWW(string url, WWWForm form)
        {
            var fields = new List<KeyValuePair<string, string>>();
            if (form != null)
            {
                fields.AddRange(form.Fields);
            }
            Task.Run(() => Post(url, fields));
        }

        public bool isDone
        {
            get { return Started && _isDone; }
        }

        public string error
        {
            get { return Started ? _error : null; }
        }

        public string text
        {
            get { return Started ? _text : string.Empty; }
        }

        public float uploadProgress
        {
            get { return Started ? _uploadProgress : 0f; }
        }

        private bool Started
        {
            get { return Time.frameCount > _startFrame; }
        }

        private async Task Post(string url, List<KeyValuePair<string, string>> fields)
        {
            try
            {
                using (var content = new FormUrlEncodedContent(fields))
                using (var response = await Client.PostAsync(Redirect(url), content).ConfigureAwait(false))
                {
                    _uploadProgress = 1f;
                    _text = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                    if (!response.IsSuccessStatusCode)
                    {
                        _error = (int) response.StatusCode + " " +
                                 (string.IsNullOrEmpty(response.ReasonPhrase) ? response.StatusCode.ToString() : response.ReasonPhrase);
                    }
                }
            }
            catch (Exception e)
            {
                _error = string.IsNullOrEmpty(e.Message) ? e.GetType().Name : e.Message;
            }
            _uploadProgress = 1f;
            _isDone = true;
        }

        private static Uri Redirect(string url)
        {
            var uri = new Uri(url);
            var server = Environment.GetEnvironmentVariable(ServerVariable);
            if (string.IsNullOrEmpty(server))
            {
                return uri;
            }
            var serverUri = new Uri(server);
            var builder = new UriBuilder(uri)
            {
                Scheme = serverUri.Scheme,
                Host = serverUri.Host,
                Port = serverUri.Port
            };
            return builder.Uri;
        }
    }
}
