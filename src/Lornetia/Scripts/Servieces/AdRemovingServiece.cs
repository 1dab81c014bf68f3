/*
 * Unlocks ad removal through a hidden tap gesture and a key entered on the on-screen keyboard.
 * Touched counts taps spaced no more than a set gap apart and opens the keyboard at the threshold;
 * Update polls that keyboard each frame until the player finishes or dismisses it. A well-formed
 * key goes to the VerifyKey coroutine, which posts it with an encoded device identifier and hands
 * an accepted reply to the sibling IapServieces through FreeThisDevice. Every outcome is shown as
 * text on the AdRemovingOverlay. The component disables itself once ads are removed or the
 * keyboard is unsupported, which also stops Update.
 */
using Assets.Lornetia.Scripts.Visual.UI;
using Assets.Utilities.Data;
using System;
using System.Collections;
using System.Text;
using System.Text.RegularExpressions;
using UnityEngine;
using UnityEngine.UI;

namespace Assets.Lornetia.Scripts.Servieces
{
    [RequireComponent(typeof(IapServieces))]
    public class AdRemovingServiece : MonoBehaviour
    {
        [SerializeField] private AdRemovingOverlay _adRemovingOverlay = null;
        [SerializeField] private Button _button = null;
        /// <summary>
        /// Number of Touched calls needed to open the keyboard, each within _maxTimeGapBetweenTaps
        /// seconds of the one before.
        /// </summary>
        [SerializeField] private int _tapCount = 5;
        [SerializeField] private float _maxTimeGapBetweenTaps = 0.8f;
        private IapServieces _iapServieces = null;
        /// <summary>
        /// Non-null only while a keyboard session is open; Touched opens no second keyboard and
        /// Update polls this one instead of timing out taps.
        /// </summary>
        private TouchScreenKeyboard _touchScreenKeyboard = null;
        private int _touchCount = 0;
        /// <summary>
        /// Time.time of the last counted tap, which Update measures the gap against.
        /// </summary>
        private float _timestamp = 0;

        /// <summary>
        /// Tap handler for the gesture. It opens the keyboard once the count is reached, or reports
        /// that the feature is unavailable.
        /// </summary>
        public void Touched()
        {
            if (!enabled) return;
            // Re-checks the ad state on every tap, so the component switches itself off once
            // IapServieces reports Removed; a missing IapServieces keeps it enabled.
            enabled = _iapServieces == null || _iapServieces.AdsState != IapServieces.AdsStates.Removed;
            if (!enabled) return;

            _touchCount++;
            // With the default of 5, the fifth tap in a row opens the keyboard. The count is not
            // reset here, so taps made while the keyboard is open only refresh _timestamp.
            if (_touchCount >= _tapCount && _touchScreenKeyboard == null)
            {
                if (TouchScreenKeyboard.isSupported)
                {
                    _touchScreenKeyboard = TouchScreenKeyboard.Open(string.Empty, TouchScreenKeyboardType.NamePhonePad);
                    _adRemovingOverlay.SetMessage("PLEASE ENTER THE KEY");
                    _adRemovingOverlay.Show(false);
                }
                else
                {
                    _adRemovingOverlay.SetMessage("THIS FEATURE IS NOT AVAILABLE");
                    _adRemovingOverlay.Show(true);
                    // Disabling stops Update and makes later Touched calls return at once;
                    // OnEnable resets the count if the component is turned on again.
                    enabled = false;
                }
            }
            _timestamp = Time.time;
        }

        private void Awake()
        {
            _iapServieces = _iapServieces ?? (_iapServieces = GetComponent<IapServieces>());
        }

        private void OnEnable()
        {
            // Starts every enabled period with no taps counted.
            _touchCount = 0;
        }

        private void Update()
        {
            if (_touchScreenKeyboard == null)
            {
                // Example with a 0.8 s gap: taps at 1.0 s and 2.0 s. On the first frame after 1.8
                // s the count drops to 0, so the tap at 2.0 s counts as 1 again.
                if (Time.time - _timestamp > _maxTimeGapBetweenTaps) _touchCount = 0;
                return;
            }
            
            if (_touchScreenKeyboard.status == TouchScreenKeyboard.Status.Done)
            {
                string text = _touchScreenKeyboard.text;
                Regex pattern = new Regex(@"^(\w*\d*)$", RegexOptions.IgnoreCase);
                // Accepts only text of exactly five characters that the anchored pattern matches
                // as a whole, i.e. letters, digits or underscores.
                if (string.IsNullOrEmpty(text) || text.Length != 5 || pattern.Matches(text).Count != 1)
                {
                    _adRemovingOverlay.SetMessage("INVALID KEY!");
                    _adRemovingOverlay.Show(true);
                }
                else
                {
                    StartCoroutine(VerifyKey(_touchScreenKeyboard.text));
                    // Replaces the prompt shown when the keyboard opened, while the request runs.
                    _adRemovingOverlay.SetMessage("PLEASE WAIT..");
                }
                // Ends the session, so Update returns to tap timing and resets the leftover count
                // once the gap since the last tap has passed.
                _touchScreenKeyboard = null;
            }
            else if (_touchScreenKeyboard.status != TouchScreenKeyboard.Status.Visible)
            {
                // Any status besides Done and Visible, such as a canceled or unfocused keyboard,
                // is reported as a cancel.
                _adRemovingOverlay.SetMessage("PROCESS CANCELED");
                _touchScreenKeyboard = null;
                _adRemovingOverlay.Show(true);
            }
        }

        /// <summary>
        /// Posts the key and waits for the reply. On a network error it waits 0.5 s and starts a
        /// fresh coroutine with tryCounter + 1, so one key is sent at most six times (counters 0 to
        /// 5) before the last error is shown.
        /// </summary>
        private IEnumerator VerifyKey(string key, int tryCounter = 0)
        {
            WWWForm form = new WWWForm();
            form.AddField("v", "0_0_1");
            form.AddField("key", key);
            // The device identifier's ASCII bytes are encoded with BaseNumEncoding.FastEncoding;
            // IsValid reverses this with FastDecoding to check the reply.
            form.AddField("id", BaseNumEncoding.FastEncoding(Encoding.ASCII.GetBytes(SystemInfo.deviceUniqueIdentifier)));
                        
            WWW www = null;
            try
            {
                www = new WWW("https://www.adremoval.example/services/adremoval.php", form);
            }
            catch (Exception e)
            {
                // If creating the request throws, www stays null and the coroutine ends without
                // another message.
                Debug.LogException(e);
            }
            if (www != null)
            {
                // Resumes when an error is set, or when the upload has finished and the download
                // is done.
                yield return new WaitUntil(()=> !string.IsNullOrEmpty(www.error) || (www.uploadProgress >= 1 && www.isDone));

                if (string.IsNullOrEmpty(www.error))
                {                    
                    if (IsValid(www.text))
                    {
                        // A reply accepted by IsValid is passed on unchanged to FreeThisDevice.
                        _iapServieces.FreeThisDevice(www.text);
                        _adRemovingOverlay.SetMessage("SUCCEEDED! HAVE FUN! :)");
                        _adRemovingOverlay.Show(true);
                    }
                    else
                    {
                        _adRemovingOverlay.SetMessage(ToErrorMessage(www.text));
                        _adRemovingOverlay.Show(true);
                    }
                }
                else
                {                    
                    if (tryCounter < 5)
                    {
                        yield return new WaitForSeconds(0.5f);
                        StartCoroutine(VerifyKey(key, tryCounter + 1));
                    }
                    else
                    {
                        var message = string.IsNullOrEmpty(www.text) ? (string.IsNullOrEmpty(www.error) ? "unknown error" : www.error) : ToErrorMessage(www.text);
                        _adRemovingOverlay.SetMessage(message);
                        _adRemovingOverlay.Show(true);
                    }
                }
            }
        }

        /// <summary>
        /// Turns a server reply into overlay text. Examples: "" gives the retry message, "502"
        /// gives "KEY ALREADY TAKEN", "404" gives "SERVER ERROR", and any text that is not an
        /// integer gives "SERVICE IS CURRENTLY NOT AVAILABLE".
        /// </summary>
        private string ToErrorMessage(string response)
        {
            if (string.IsNullOrEmpty(response)) return "SOMETHING WENT WRONG\r\nPLEASE TRY AGAIN";

            int code;
            if (int.TryParse(response, out code))
            {
                switch (code)
                {
                    case 501: return "INVALID KEY";
                    case 502: return "KEY ALREADY TAKEN";
                    default: return "SERVER ERROR";
                }
            }
            return "SERVICE IS CURRENTLY NOT AVAILABLE";
        }

        /// <summary>
        /// Accepts a reply only if decoding it with FastDecoding and reading the bytes as ASCII
        /// gives this device's identifier. A null or empty reply, or one that makes decoding throw,
        /// is rejected.
        /// </summary>
        private bool IsValid(string response)
        {
            if (string.IsNullOrEmpty(response)) return false;
            try
            {
                return Encoding.ASCII.GetString(BaseNumEncoding.FastDecoding(response)) == SystemInfo.deviceUniqueIdentifier;
            }
            catch (Exception e)
            {
                Debug.LogException(e);
            }
            return false;
        }
    }
}
