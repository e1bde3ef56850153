/*
 * BepInEx entry point and static state shared by the patches. Awake applies each patch class on
 * its own. ArmShield resets the shield window, made of a deadline, a victim list and a one-shot
 * flag, which IsShielded and ShieldForcePrefix then read. Notices queue in a list drawn by an
 * OnGUI renderer created on first use. Helpers resolve a character from a Photon sender, broadcast
 * a death, and grant a 20-second invincibility affliction. Because all state is static, only one
 * shield window exists at a time, and a later kick with victims replaces the earlier list.
 */
using System.Collections.Generic;
using BepInEx;
using BepInEx.Logging;
using HarmonyLib;
using Photon.Pun;
using UnityEngine;
using Peak.Afflictions;

namespace KickBecomeBones
{
    [BepInPlugin(Id, Name, Version)]
    public partial class Plugin : BaseUnityPlugin
    {
        public const string Id = "com.kickbecomebonesfix.plugin";
        public const string Name = "KickBecomeBonesFix";
        public const string Version = "1.0.0";

        /// <summary>
        /// Created in a static initializer, so the static helpers can log even before Awake runs.
        /// </summary>
        internal static readonly ManualLogSource Log = BepInEx.Logging.Logger.CreateLogSource(Name);
        /// <summary>
        /// Set in Awake; ArmShield needs it to start coroutines and skips the UnFall routine while
        /// it is null.
        /// </summary>
        internal static Plugin instance;
        internal static NoticeRenderer renderer;

        /// <summary>
        /// Time.time deadline; at 0 no character passes IsShielded until ArmShield sets a later
        /// time.
        /// </summary>
        internal static float shieldUntil = 0f;
        internal static readonly List<Character> shieldedCharacters = new List<Character>();
        /// <summary>
        /// Cleared by each ArmShield, limiting the opposite-force broadcast to one per shield
        /// window.
        /// </summary>
        internal static bool forceNegationSent = false;

        // ====================================================
        // 屏幕提示：通知系统
        // ====================================================
        internal class Notice
        {
            internal string Text;
            internal float ShownAt;   // Time.time
            internal Color TextColor;
        }
        /// <summary>
        /// ShowNotice appends here, and the renderer prunes entries older than 6 seconds.
        /// </summary>
        internal static readonly List<Notice> notices = new List<Notice>();

        // 通知渲染器：挂载在持久物体上，通过 OnGUI 绘制
        internal class NoticeRenderer : MonoBehaviour
        {
            private Font _font;
            private GUIStyle _style;

            /// <summary>
            /// Called from OnGUI because GUI.skin may only be read there; the built style is
            /// cached, and if font creation fails the style keeps the skin's default font.
            /// </summary>
            private void EnsureStyle()
            {
                if (_style != null) return;
                if (_font == null)
                {
                    try
                    {
                        _font = Font.CreateDynamicFontFromOSFont(
                            new[] { "Microsoft YaHei", "SimHei", "Noto Sans CJK SC", "Arial" }, 20);
                    }
                    catch (System.Exception ex)
                    {
                        Plugin.Log.LogError("Dynamic font creation failed: " + ex.Message);
                        _font = null;
                    }
                }
                _style = new GUIStyle(GUI.skin.label);
                _style.fontSize = 20;
                _style.fontStyle = FontStyle.Bold;
                _style.alignment = TextAnchor.MiddleCenter;
                _style.wordWrap = false;
                if (_font != null)
                    _style.font = _font;
            }

            private void OnGUI()
            {
                var list = Plugin.notices;
                if (list.Count == 0) return;
                float now = Time.time;
                // Iterates backwards so that RemoveAt does not shift and skip entries that are
                // still unvisited.
                for (int i = list.Count - 1; i >= 0; i--)
                {
                    if (now - list[i].ShownAt > 6f)
                        list.RemoveAt(i);
                }
                if (list.Count == 0) return;
                try
                {
                    EnsureStyle();
                }
                catch (System.Exception ex)
                {
                    Plugin.Log.LogError("Notice style setup failed: " + ex.Message);
                    return;
                }
                // The first notice sits at 74% of screen height, and each later one is drawn 36
                // pixels higher; on a 1080-pixel screen that gives rows at 799.2 and 763.2.
                float width = 680f, height = 32f;
                float y = Screen.height * 0.74f;
                foreach (var n in list)
                {
                    float alpha = 1f;
                    float age = now - n.ShownAt;
                    // Fades linearly over the last second: at age 5.5 alpha is 0.5, and the
                    // background alpha is 0.66 × 0.5 = 0.33.
                    if (age > 5.0f)
                        alpha = 1f - (age - 5.0f);
                    Rect r = new Rect((Screen.width - width) / 2f, y, width, height);
                    // The previous GUI.color is restored after drawing, so other OnGUI code is not
                    // tinted.
                    Color prev = GUI.color;
                    GUI.color = new Color(0.02f, 0.02f, 0.05f, 0.66f * alpha);
                    GUI.DrawTexture(r, Texture2D.whiteTexture);
                    GUI.color = new Color(n.TextColor.r, n.TextColor.g, n.TextColor.b, alpha);
                    GUI.Label(r, n.Text, _style);
                    GUI.color = prev;
                    y -= height + 4f;
                }
            }
        }

        private void Awake()
        {
            instance = this;
            Log.LogInfo(Name + " " + Version + " loading.");
            // Patching class by class means a target that can't be resolved logs an error without
            // preventing the other patches.
            var harmony = new Harmony(Id);
            TryPatch(harmony, typeof(KillKickerPatch));
            TryPatch(harmony, typeof(KickImpactPatch));
            TryPatch(harmony, typeof(ShieldFallSenderPatch));
            TryPatch(harmony, typeof(ShieldForceSenderPatch));
            TryPatch(harmony, typeof(ShieldForceReceiverPatch));
            TryPatch(harmony, typeof(ShieldForceReceiverPatchNoInfo));
            TryPatch(harmony, typeof(ShieldFallReceiverPatch));
            TryPatch(harmony, typeof(ShieldFallReceiverPatchNoInfo));
            Log.LogInfo(Name + " " + Version + " ready. Kickers die; kicked players stay in place; kick notices on screen.");
        }

        internal static void TryPatch(Harmony harmony, System.Type type)
        {
            try { harmony.PatchAll(type); Log.LogInfo("Patched " + type.Name + " OK."); }
            catch (System.Exception ex) { Log.LogError("Failed to patch " + type.Name + ": " + ex.Message); }
        }

        internal static void ShowNotice(string text, Color color)
        {
            // The timestamp drives both expiry and fading; the renderer is created on the first
            // notice.
            notices.Add(new Notice { Text = text, ShownAt = Time.time, TextColor = color });
            Log.LogInfo("[踢击提示] " + text);
            EnsureRenderer();
        }

        internal static void EnsureRenderer()
        {
            // Unity's overloaded null check also treats a destroyed renderer as null, so it would
            // be recreated; DontDestroyOnLoad keeps it across scene loads.
            if (renderer != null) return;
            try
            {
                var go = new GameObject("KickBecomeBonesNoticeRenderer");
                UnityEngine.Object.DontDestroyOnLoad(go);
                renderer = go.AddComponent<NoticeRenderer>();
                Log.LogInfo("Notice renderer created.");
            }
            catch (System.Exception ex)
            {
                Log.LogError("Notice renderer creation failed: " + ex.Message);
            }
        }

        // ====================================================
        // 踢击防御查询
        // ====================================================
        internal static bool IsShielded(Character c)
        {
            // After the deadline the list is not cleared but simply ignored, until the next
            // ArmShield replaces it.
            return c != null && Time.time < shieldUntil && shieldedCharacters.Contains(c);
        }

        // ====================================================
        // 工具方法
        // ====================================================
        internal static Character GetCharacterFromInfo(PhotonMessageInfo info)
        {
            // Returns the first character whose PhotonView controller equals the RPC sender, or
            // null when none matches.
            var sender = info.Sender;
            if (sender == null) return null;
            for (int i = 0; i < Character.AllCharacters.Count; i++)
            {
                var c = Character.AllCharacters[i];
                if (c == null || c.refs == null) continue;
                var view = c.refs.view;
                if (view == null) continue;
                var ctrl = view.Controller;
                if (ctrl != null && ctrl.Equals(sender))
                    return c;
            }
            return null;
        }

        internal static float GetCharacterDistance(Character c, Vector3 pos)
        {
            // Measured from the character's center; the impact patch compares the result against
            // 10.
            return (c.Center - pos).magnitude;
        }

        internal static string GetCharacterDisplayName(Character c)
        {
            if (c == null) return "未知玩家";
            // Any exception raised while reading the name is swallowed, and the fallback name is
            // returned.
            try { string name = c.characterName; if (!string.IsNullOrEmpty(name)) return name; } catch { }
            return "未知玩家";
        }

        // 惩罚：RPC 广播 Die
        internal static void KillKicker(Character kicker)
        {
            if (kicker == null || kicker.refs == null || kicker.refs.view == null) return;
            // Characters already flagged dead on this client are not sent another death RPC.
            if (kicker.data.dead) return;
            // RpcTarget.All runs the death on the calling client as well as on every other client.
            kicker.refs.view.RPC("RPCA_Die", RpcTarget.All); // 确保全员看到 Die
        }

        // 保护：强化牛奶（20 秒无敌）
        internal static void ApplyMilk(Character c)
        {
            if (c == null || c.refs == null || c.refs.afflictions == null) return;
            // A new affliction instance is built on each call, lasting 20 seconds.
            var aff = new Affliction_Invincibility();
            aff.totalTime = 20f;
            c.refs.afflictions.AddAffliction(aff, false);
        }

        // 瞬时锁定：多目标武装 2 秒。本地角色若在其中，
        // 由 UnFallRoutine 延时发送 RPCA_UnFall 清除冻结。
        internal static void ArmShield(List<Character> victims)
        {
            // An empty victim list returns early, leaving any earlier shield window untouched.
            if (victims.Count == 0) return;
            // For example, arming at Time.time 100 shields the listed characters until 102.
            shieldUntil = Time.time + 2f;
            shieldedCharacters.Clear();
            shieldedCharacters.AddRange(victims);
            forceNegationSent = false;

            Character local = Character.localCharacter;
            // Only the client that owns a shielded local character sends UnFall, and this requires
            // the plugin instance to run the coroutine.
            if (local != null && shieldedCharacters.Contains(local) && instance != null)
                instance.StartCoroutine(UnFallRoutine(local));
        }

        // 广播 RPCA_UnFall 消除冻结。
        internal static void SendUnFall(Character c)
        {
            if (c == null || c.refs == null || c.refs.view == null) return;
            // RpcTarget.All runs the unfreeze on every client, including this one.
            c.refs.view.RPC("RPCA_UnFall", RpcTarget.All);
        }

        // 力抵消 Prefix：本地受保护角色广播一次反向力，并拦截原始调用
        internal static bool ShieldForcePrefix(Character __instance, Vector3 force, Vector3 point, float radius)
        {
            // Unshielded characters pass through, and the original method runs.
            if (!IsShielded(__instance)) return true;
            // Only the local owner broadcasts, once per window; the flag is set before the RPC so
            // that a failed or repeated call does not send again.
            if (Character.localCharacter == __instance && !forceNegationSent)
            {
                forceNegationSent = true;
                if (__instance.refs != null && __instance.refs.view != null)
                {
                    try
                    {
                        // Sends the negated force with the same point and radius.
                        __instance.refs.view.RPC("RPCA_AddForceAtPosition", RpcTarget.All, -force, point, radius);
                    }
                    catch (System.Exception ex)
                    {
                        Log.LogError("Force negation broadcast failed: " + ex.Message);
                    }
                }
            }
            return false; // 拦截原始调用，防止踢击造成滑动
        }
    }
}
