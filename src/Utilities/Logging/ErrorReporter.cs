/*
 * Sends error, assert and exception log messages, with device model and operating system, to a
 * remote endpoint after encoding the text with BaseNumEncoding. Upload posts a form and, after two
 * seconds, starts a new attempt when the post fails. Each failed attempt is logged as an error,
 * while a flag keeps that error from being uploaded too.
 */
using System.Collections;
using Assets.Utilities.Data;
using UnityEngine;

namespace Assets.Utilities.Logging
{
    public class ErrorReporter : MonoBehaviour
    {
        [SerializeField]
        private bool _enableInEditor;

        private bool _loggingUploadFailure;     // the reporter's own failure is not reported again

        private void Awake()
        {
            // Receives every log message of the application from Awake on.
            Application.logMessageReceived += ApplicationOnLogMessageReceived;
        }

        private void ApplicationOnLogMessageReceived(string condition, string stackTrace, LogType type)
        {
            if (type == LogType.Log || type == LogType.Warning || _loggingUploadFailure)
                return;
            string text = SystemInfo.deviceModel + "\r\n" + SystemInfo.operatingSystem + "\r\n" + condition +
                          "\r\n" + stackTrace;
            StartCoroutine(Upload(type.ToString(), BaseNumEncoding.Encode(text)));
        }

        private IEnumerator Upload(string type, string data, int tryCounter = 0)
        {
            var form = new WWWForm();
            // The id joins the log type and device id, e.g. "Error__" followed by the device
            // identifier.
            form.AddField("id", type + "__" + SystemInfo.deviceUniqueIdentifier);
            form.AddField("data", data);

            WWW www = null;
            try
            {
                www = new WWW("http://www.errorlog.example/logging/errorUpload.php", form);
            }
            catch (System.Exception exception)
            {
                // If the request cannot be created, the coroutine ends with nothing sent and no
                // retry.
                Debug.LogException(exception);
            }

            if (www != null)
            {
                // Resumes once an error is reported or the request has finished.
                yield return
                    new WaitUntil(
                        () => !string.IsNullOrEmpty(www.error) || (www.uploadProgress >= 1f && www.isDone));

                // Only a response body of exactly "ok" counts as success.
                if (!string.IsNullOrEmpty(www.error) || www.text != "ok")
                {
                    // The first call has tryCounter 0 and retries carry 1 to 5, so there are at
                    // most six attempts. The retry is started before this attempt's failure is
                    // logged.
                    if (tryCounter < 5)
                    {
                        yield return new WaitForSeconds(2f);
                        StartCoroutine(Upload(type, data, tryCounter + 1));
                    }

                    // The flag is up only around this LogError, which reaches the log handler
                    // while the flag is set.
                    _loggingUploadFailure = true;
                    Debug.LogError(string.IsNullOrEmpty(www.text)
                        ? "unity: " + (string.IsNullOrEmpty(www.error) ? "unknown error" : www.error)
                        : "server: " + www.text);
                    _loggingUploadFailure = false;
                }
            }
        }
    }
}
