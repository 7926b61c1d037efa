/*
 * Shows the updater's modal window and keeps it in step with an update manager. Create builds a
 * persistent host, loads the window prefab and wires its confirm and cancel buttons to the
 * manager. Update then polls the manager's view each frame, opening the window when the state
 * leaves Idle and Checking and closing it when the state returns. While the window is open, it
 * copies text, button visibility and progress into it. Button labels change only on state
 * transitions, and closing hides the canvas after a short real-time delay.
 */
using System.Collections;
using Michsky.UI.Heat;
using UnityEngine;

namespace Innovation.Updater
{
    /// <summary>
    /// 更新面板：基于项目自带的 Heat UI，实例化更新窗口预制体
    /// </summary>
    public sealed class UpdateUI : MonoBehaviour
    {
        // 放在模组 Resources 里的界面预制体路径
        public const string PrefabPath = "updater/INUpdateWindow";

        private Canvas m_canvas;
        private ModalWindowManager m_modal;
        private ProgressBar m_progressBar;

        private UpdateManager m_manager;
        private bool m_open;
        private UpdateState m_lastState;
        private Coroutine m_closeRoutine;

        private void OnConfirm()
        {
            if (m_manager == null)
            {
                return;
            }

            // 弹窗留在原地等结果，进度条照常走
            m_manager.BeginInstall(delegate (bool ok)
            {
                // A failed install is only logged here; the window's content keeps following the
                // manager's view.
                if (!ok && m_manager != null)
                {
                    Debug.LogWarning("[更新] 安装未完成，已保留当前版本");
                }
            });
        }

        private void OnCancel()
        {
            if (m_manager == null)
            {
                return;
            }

            m_manager.Cancel();
        }

        // 实例化预制体，只摘取画布、弹窗与进度条
        private void BuildControls()
        {
            GameObject prefab = Resources.Load<GameObject>(PrefabPath);
            // If the prefab or its modal manager is missing, setup stops early with m_modal still
            // null. Update then returns at once, so the window never shows.
            if (prefab == null)
            {
                Debug.LogError("[更新] 缺少界面预制体 Resources/" + PrefabPath + "，更新面板无法显示");
                return;
            }

            GameObject instance = Object.Instantiate(prefab, transform, false);
            instance.name = "INUpdateWindow";

            m_canvas = instance.GetComponent<Canvas>();
            m_modal = instance.GetComponentInChildren<ModalWindowManager>(true);
            m_progressBar = instance.GetComponentInChildren<ProgressBar>(true);

            if (m_modal == null)
            {
                Debug.LogError("[更新] 界面预制体里找不到 ModalWindowManager");
                return;
            }

            // 文案由我们控制，不走本地化表
            m_modal.useLocalization = false;
            m_modal.useCustomContent = true;
            // Automatic closing is off for both buttons, so the window's visibility follows only
            // the manager state through Update.
            m_modal.closeOnConfirm = false;
            m_modal.closeOnCancel = false;
            m_modal.onConfirm.AddListener(OnConfirm);
            m_modal.onCancel.AddListener(OnCancel);

            if (m_progressBar != null)
            {
                m_progressBar.gameObject.SetActive(false);
            }

            // Everything starts hidden; Open reactivates the canvas and the modal.
            if (m_canvas != null)
            {
                m_canvas.gameObject.SetActive(false);
            }
            m_modal.gameObject.SetActive(false);
        }

        /// <summary>
        /// The host survives scene loads. Create is the intended entry point, because AddComponent
        /// alone leaves the manager unset and the controls unbuilt.
        /// </summary>
        public static UpdateUI Create(UpdateManager manager)
        {
            GameObject host = new GameObject("INUpdateUI");
            Object.DontDestroyOnLoad(host);

            UpdateUI ui = host.AddComponent<UpdateUI>();
            ui.m_manager = manager;
            ui.BuildControls();
            return ui;
        }

        // 每帧按管理器状态同步 UI，管理器是唯一数据源
        private void Update()
        {
            if (m_manager == null || m_modal == null)
            {
                return;
            }

            UpdateView view = m_manager.View;
            // Idle and Checking keep the window closed; every other state opens it.
            bool shouldOpen = view.State != UpdateState.Idle && view.State != UpdateState.Checking;

            if (shouldOpen && !m_open)
            {
                Open();
            }
            else if (!shouldOpen && m_open)
            {
                Close();
            }

            if (m_open)
            {
                Apply(view);
            }
        }

        private void Open()
        {
            m_open = true;
            // 强制刷新一次按钮文字
            m_lastState = UpdateState.Idle;

            if (m_canvas != null)
            {
                m_canvas.gameObject.SetActive(true);
            }

            m_modal.gameObject.SetActive(true);
            m_modal.OpenWindow();
        }

        private void Close()
        {
            m_open = false;
            m_lastState = UpdateState.Idle;

            m_modal.CloseWindow();
            // Any pending hide from an earlier close is stopped, so only the latest close's delay
            // applies.
            if (m_closeRoutine != null)
            {
                StopCoroutine(m_closeRoutine);
            }
            m_closeRoutine = StartCoroutine(DisableCanvasAfterClose());
        }

        // 等收起动画放完再藏画布
        private IEnumerator DisableCanvasAfterClose()
        {
            yield return new WaitForSecondsRealtime(0.3f);
            m_closeRoutine = null;
            // If the window reopened during the 0.3-second wait, m_open is true and the canvas
            // stays visible.
            if (!m_open && m_canvas != null)
            {
                m_canvas.gameObject.SetActive(false);
            }
        }

        // 文案写进窗口自带的 TMP 组件，尺寸与布局按原样保留
        private void Apply(UpdateView view)
        {
            if (m_modal.windowTitle != null)
            {
                m_modal.windowTitle.text = view.Title;
            }
            if (m_modal.windowDescription != null)
            {
                m_modal.windowDescription.text = view.Message;
            }

            bool confirm = view.CanConfirm;
            bool cancel = view.CanCancel;
            // Button visibility is pushed to the modal, and its layout refreshed, only when either
            // flag changes rather than every frame.
            if (m_modal.showConfirmButton != confirm || m_modal.showCancelButton != cancel)
            {
                m_modal.showConfirmButton = confirm;
                m_modal.showCancelButton = cancel;
                m_modal.UpdateUI();
            }

            // The bar shows during Downloading, Ready and Verifying. Progress is read as a 0 to 1
            // fraction and scaled to a percentage, so 0.42 becomes 42, and values outside that
            // range clamp to 0 or 100.
            bool showBar = view.State == UpdateState.Downloading || view.State == UpdateState.Ready || view.State == UpdateState.Verifying;
            if (m_progressBar != null)
            {
                GameObject barObject = m_progressBar.gameObject;
                if (barObject.activeSelf != showBar)
                {
                    barObject.SetActive(showBar);
                }

                if (showBar)
                {
                    m_progressBar.SetValue(Mathf.Clamp01(view.Progress) * 100f);
                }
            }

            if (m_lastState != view.State)
            {
                m_lastState = view.State;
                ApplyButtonLabels(view.State);
            }
        }

        // 按钮只在状态切换时改文字
        private void ApplyButtonLabels(UpdateState state)
        {
            // The Failed state offers retry and close; every other state shows the
            // download-and-update and later labels.
            SetButtonText(m_modal.confirmButton, state == UpdateState.Failed ? "重试" : "下载并更新");
            SetButtonText(m_modal.cancelButton, state == UpdateState.Failed ? "关闭" : "以后再说");
        }

        private static void SetButtonText(ButtonManager button, string text)
        {
            // Skips a missing button, or one that already shows the text, to avoid a needless
            // UpdateUI call.
            if (button == null || button.buttonText == text)
            {
                return;
            }

            button.buttonText = text;
            button.UpdateUI();
        }
    }
}
