// Stand-in for the Heat UI kit that the game bundles (Michsky.UI.Heat): the modal window, its
// buttons and the progress bar, with only what the mod calls. No animation: a window opens and
// closes at once. A prefab description holds no field values, so the modal finds its parts among
// its children by name (Title, Description, Confirm, Cancel) when its fields are empty.
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;

namespace Michsky.UI.Heat
{
    public class ModalWindowManager : MonoBehaviour
    {
        public TextMeshProUGUI windowTitle;
        public TextMeshProUGUI windowDescription;
        public ButtonManager confirmButton;
        public ButtonManager cancelButton;

        public bool useLocalization = true;
        public bool useCustomContent;
        public bool closeOnConfirm = true;
        public bool closeOnCancel = true;
        public bool showConfirmButton = true;
        public bool showCancelButton = true;

        public UnityEvent onConfirm = new UnityEvent();
        public UnityEvent onCancel = new UnityEvent();

        public bool isOn;

        private void Awake()
        {
            if (windowTitle == null) windowTitle = Child<TextMeshProUGUI>("Title");
            if (windowDescription == null) windowDescription = Child<TextMeshProUGUI>("Description");
            if (confirmButton == null) confirmButton = Child<ButtonManager>("Confirm");
            if (cancelButton == null) cancelButton = Child<ButtonManager>("Cancel");
            if (confirmButton != null) confirmButton.onClick.AddListener(Confirm);
            if (cancelButton != null) cancelButton.onClick.AddListener(Cancel);
            UpdateUI();
        }

        private T Child<T>(string childName) where T : Component
        {
            Transform child = transform.Find(childName);
            return child == null ? null : child.GetComponent<T>();
        }

        private void Confirm()
        {
            onConfirm.Invoke();
            if (closeOnConfirm) CloseWindow();
        }

        private void Cancel()
        {
            onCancel.Invoke();
            if (closeOnCancel) CloseWindow();
        }

        public void OpenWindow()
        {
            isOn = true;
            gameObject.SetActive(true);
        }

        public void CloseWindow()
        {
            isOn = false;
            gameObject.SetActive(false);
        }

        /// <summary>Shows or hides the buttons as the flags say.</summary>
        public void UpdateUI()
        {
            if (confirmButton != null) confirmButton.gameObject.SetActive(showConfirmButton);
            if (cancelButton != null) cancelButton.gameObject.SetActive(showCancelButton);
        }
    }

    /// <summary>A button: a click raises onClick; its labels (text children) show buttonText.</summary>
    public class ButtonManager : MonoBehaviour, IPointerClickHandler
    {
        public string buttonText = "Button";
        public UnityEvent onClick = new UnityEvent();

        private void Awake()
        {
            UpdateUI();
        }

        public void UpdateUI()
        {
            foreach (TMP_Text label in GetComponentsInChildren<TMP_Text>(true)) label.text = buttonText;
        }

        public void OnPointerClick(PointerEventData eventData)
        {
            onClick.Invoke();
        }
    }

    /// <summary>A bar from minValue to maxValue; its labels (text children) show the value as a percentage.</summary>
    public class ProgressBar : MonoBehaviour
    {
        public float currentValue;
        public float minValue;
        public float maxValue = 100f;

        public void SetValue(float value)
        {
            currentValue = Mathf.Clamp(value, minValue, maxValue);
            string percent = Mathf.RoundToInt((currentValue - minValue) / (maxValue - minValue) * 100f) + "%";
            foreach (TMP_Text label in GetComponentsInChildren<TMP_Text>(true)) label.text = percent;
        }
    }
}
