/*
 * Records the horizontal and vertical input axes every frame, shows the current values in three
 * text meshes, and writes the whole recording as a tab-separated file when the object is
 * destroyed. Each frame appends one value to each of six parallel lists, so row idx of the file
 * joins entry idx of every list.
 */
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using UnityEngine;

namespace Assets.Lornetia.Scripts.Logic
{
    public class InputLog : MonoBehaviour
    {
        /// <summary>
        /// Needs at least three entries, because Update writes x, y and z into the first three.
        /// </summary>
        [SerializeField]
        private TextMesh[] _text = null;

        private List<float>[] _log;
        private int _count;

        private float _timeStamp;

        private void Awake()
        {
            // Columns are x, y, z (always 0), their sum, the squared length and the seconds since
            // the first recorded frame.
            _log = new List<float>[6];
            _log[0] = new List<float>();
            _log[1] = new List<float>();
            _log[2] = new List<float>();
            _log[3] = new List<float>();
            _log[4] = new List<float>();
            _log[5] = new List<float>();
        }

        private void Update()
        {
            var input = new Vector3(Input.GetAxis("Horizontal"), Input.GetAxis("Vertical"), 0.0f);

            _text[0].text = input.x.ToString(CultureInfo.InvariantCulture);
            _text[1].text = input.y.ToString(CultureInfo.InvariantCulture);
            _text[2].text = input.z.ToString(CultureInfo.InvariantCulture);

            _log[0].Add(input.x);
            _log[1].Add(input.y);
            _log[2].Add(input.z);
            _log[3].Add(input.x + input.y + input.z);
            _log[4].Add(input.sqrMagnitude);
            // The first frame fixes the time origin, so the last column starts at 0.
            if (_count == 0)
            {
                _timeStamp = Time.time;
            }
            _log[5].Add(Time.time - _timeStamp);

            _count++;
        }

        /// <summary>
        /// Writes one CR LF terminated line per frame to log.txt, a path relative to the working
        /// directory, replacing any existing file.
        /// </summary>
        private void OnDestroy()
        {
            var fileContent = string.Empty;
        
            for (var idx = 0; idx < _count; idx++)
            {
                fileContent += _log[0][idx].ToString(CultureInfo.InvariantCulture) + "\t" +
                               _log[1][idx].ToString(CultureInfo.InvariantCulture) + "\t" +
                               _log[2][idx].ToString(CultureInfo.InvariantCulture) + "\t" +
                               _log[3][idx].ToString(CultureInfo.InvariantCulture) + "\t" +
                               _log[4][idx].ToString(CultureInfo.InvariantCulture) + "\t" +
                               _log[5][idx].ToString(CultureInfo.InvariantCulture) + "\r\n";
            }

            File.WriteAllText("log.txt", fileContent);
        }
    }
}
