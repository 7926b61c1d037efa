// The host example's hands on the UI (UnityEngine.UI, TextMesh Pro): typing into an input field
// and submitting it, as a player does with the keyboard.
using System;
using TMPro;
using UnityEngine;

namespace Host
{
    public static class UiWidgets
    {
        private static TMP_InputField FieldAt(string path)
        {
            GameObject go = Paths.Find(path);
            TMP_InputField field = go != null ? go.GetComponent<TMP_InputField>() : null;
            if (field == null) Console.WriteLine("no input field at " + path);
            return field;
        }

        /// <summary>type PATH TEXT: the field's text becomes TEXT (raising onValueChanged); a frame runs.</summary>
        public static void Type(string path, string text)
        {
            TMP_InputField field = FieldAt(path);
            if (field == null) return;
            field.text = text;
            Player.Frame();
            Console.WriteLine("typed \"" + text + "\" into " + path);
        }

        /// <summary>submit PATH: Enter in the field (onSubmit); a frame runs.</summary>
        public static void Submit(string path)
        {
            TMP_InputField field = FieldAt(path);
            if (field == null) return;
            field.onSubmit.Invoke(field.text);
            Player.Frame();
            Console.WriteLine("submitted " + path);
        }
    }
}
