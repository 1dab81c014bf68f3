/*
 * Fills the Text component on the same object with the string-table entry for its key at Awake,
 * and rewrites it whenever the language changes.
 */
using UnityEngine;
using UnityEngine.UI;

namespace Assets.Utilities.Localisation
{
    [DisallowMultipleComponent]
    [RequireComponent(typeof (Text))]
    public class LocalisedText : MonoBehaviour
    {
        [SerializeField]
        private string _key;

        private Text _text;

        private void Awake()
        {
            _text = GetComponent<Text>();
            _text.text = StringTable.Get(_key);
            StringTable.LanguageChanged += OnLanguageChanged;
        }

        private void OnLanguageChanged()
        {
            // Unity's == reports a destroyed Text as null, so a destroyed component is skipped.
            if (_text == null)
                return;
            _text.text = StringTable.Get(_key);
        }
    }
}
