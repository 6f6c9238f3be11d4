/*
 * Keeps a text overlay, built on first need, that shows the local player's healing cap as a
 * percentage. Tick fades it in or out. Show updates the text only while the cap is held, and Clear
 * hides the overlay at once.
 */
using UnityEngine;

namespace WorldEventAnimControl
{
    // 낙하 부상 표시: 로컬 플레이어의 체력 회복 한도가 걸려 있는 동안 화면 아래에 한도를 글자로 띄운다.
    // BridgeCollapse 가 0.2초마다 Show, 매 프레임 Tick 을 부른다.
    internal static class InjuryHud
    {
        private static GameObject s_root;
        private static TMPro.TextMeshProUGUI s_text;
        private static bool s_held;
        private static float s_alpha;

        public static void Show(bool held, float cap)
        {
            // A false value only starts the fade-out; the text keeps its last value while it
            // fades.
            s_held = held;
            if (!held) return;
            Ensure();
            // cap is a fraction, so 0.6 shows as 60%.
            s_text.text = $"부상 - 체력 회복 한도 {cap * 100f:F0}%";
        }

        // 나타나고 사라질 때 0.5초에 걸쳐 흐려진다.
        public static void Tick()
        {
            if (s_root == null) return;
            s_alpha = Mathf.MoveTowards(s_alpha, s_held ? 1f : 0f, Time.deltaTime * 2f);
            s_text.alpha = s_alpha;
            // The root is switched off once alpha reaches 0 and back on as soon as it rises above
            // 0.
            if (s_root.activeSelf != s_alpha > 0f) s_root.SetActive(s_alpha > 0f);
        }

        public static void Clear()
        {
            s_held = false;
            s_alpha = 0f;
            if (s_root != null) s_root.SetActive(false);
        }

        private static void Ensure()
        {
            if (s_root != null) return;
            s_root = new GameObject("Bridetia_InjuryHud");
            // Kept across scene loads, so Ensure builds the overlay only once while the object
            // lives.
            UnityEngine.Object.DontDestroyOnLoad(s_root);
            var canvas = s_root.AddComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            // A high sorting order draws this canvas over overlay canvases with a lower order.
            canvas.sortingOrder = 31000;
            var go = new GameObject("Text");
            go.transform.SetParent(s_root.transform, false);
            s_text = go.AddComponent<TMPro.TextMeshProUGUI>();
            s_text.alignment = TMPro.TextAlignmentOptions.Bottom;
            s_text.fontSize = 24f;
            s_text.color = new Color(1f, 0.35f, 0.3f, 1f);
            s_text.raycastTarget = false;
            var rt = go.GetComponent<RectTransform>();
            // The text fills a full-width band from 8% to 14% of screen height, because the
            // offsets are zero.
            rt.anchorMin = new Vector2(0f, 0.08f); rt.anchorMax = new Vector2(1f, 0.14f);
            rt.offsetMin = Vector2.zero; rt.offsetMax = Vector2.zero;
            s_alpha = 0f;
            s_text.alpha = 0f;
        }
    }
}
