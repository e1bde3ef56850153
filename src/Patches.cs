/*
 * Harmony hooks on the game's kick RPCs and on the character fall and force methods. After a kick,
 * the master client kills the sending character. After a kick impact, every non-kicker character
 * within 10 units of the impact is gathered and passed to Plugin.ArmShield, which opens a short
 * shared shield window. On-screen notices go to a local kicker or a local victim. The victims then
 * get invincibility, either from the master or from a non-master client whose own character was
 * hit. The remaining prefixes read that shield state, so falls and forces on listed characters are
 * skipped only after ArmShield has run and until its deadline passes.
 */
using System.Collections.Generic;
using HarmonyLib;
using Photon.Pun;
using UnityEngine;

namespace KickBecomeBones
{
    // 惩罚：踢人者自己变骷髅
    [HarmonyPatch(typeof(CharacterGrabbing), "RPCA_Kick")]
    internal static class KillKickerPatch
    {
        [HarmonyPostfix]
        internal static void RPCA_KickPostfix(CharacterGrabbing __instance, PhotonMessageInfo info)
        {
            // Only the master client issues the kill from this hook; non-master clients reach
            // KillKicker through the local-victim branch of the impact postfix.
            if (!PhotonNetwork.IsMasterClient) return;
            // GetCharacterFromInfo yields null for an unknown sender and KillKicker ignores null,
            // and any exception is logged here rather than escaping into the game's RPC handling.
            try { Plugin.KillKicker(Plugin.GetCharacterFromInfo(info)); }
            catch (System.Exception ex) { Plugin.Log.LogError("KillKickerPatch error: " + ex); }
        }
    }

    // RPCA_KickImpact 后：武装 → 提示 → 变骷髅 + 强化牛奶
    [HarmonyPatch(typeof(CharacterGrabbing), "RPCA_KickImpact")]
    internal static class KickImpactPatch
    {
        [HarmonyPostfix]
        internal static void RPCA_KickImpactPostfix(CharacterGrabbing __instance, Vector3 position, PhotonMessageInfo info)
        {
            // Declared outside the try so the later stages can use them; if detection throws, the
            // method returns before any shield, notice or invincibility is applied.
            Character kicker = null;
            Character local = null;
            List<Character> victims = new List<Character>();
            try
            {
                kicker = Plugin.GetCharacterFromInfo(info);
                local = Character.localCharacter;
                // The comparison is strict, so a character whose center is 9.5 units from the
                // impact is a victim and one at exactly 10 is not; the kicker is left out even
                // when in range.
                for (int i = 0; i < Character.AllCharacters.Count; i++)
                {
                    var c = Character.AllCharacters[i];
                    if (c == null || c == kicker) continue;
                    if (Plugin.GetCharacterDistance(c, position) < 10f)
                        victims.Add(c);
                }
            }
            catch (System.Exception ex) { Plugin.Log.LogError("KickImpactPatch detection error: " + ex); return; }

            // The two flags cannot both be true, because the kicker is never added to victims;
            // with no local character both are false.
            bool localIsVictim = local != null && victims.Contains(local);
            bool localIsKicker = local != null && kicker == local;

            // 1) 本地武装所有受击目标（冻结位置 + 防推滑 + 延时 UnFall）
            try { Plugin.ArmShield(victims); }
            catch (System.Exception ex) { Plugin.Log.LogError("KickImpactPatch shield error: " + ex); }

            // 2) 屏幕提示
            try
            {
                if (localIsKicker)
                {
                    // Names are joined with the separator, so victims A and B give "A、B"; an
                    // impact with no victims falls back to a generic label.
                    string names = "";
                    for (int i = 0; i < victims.Count; i++)
                    {
                        if (i > 0) names += "、";
                        names += Plugin.GetCharacterDisplayName(victims[i]);
                    }
                    if (names.Length == 0) names = "玩家";
                    Plugin.ShowNotice("你踢了 " + names + "！惩罚：变成骷髅", new Color(1f, 0.55f, 0.55f));
                }
                else if (localIsVictim)
                {
                    string kickerName = Plugin.GetCharacterDisplayName(kicker);
                    // When the kicker can't be resolved or has an empty name, the display-name
                    // helper returns its fallback, and the Photon sender's nickname is used
                    // instead.
                    if (kickerName == "未知玩家" && info.Sender != null)
                        kickerName = info.Sender.NickName;
                    Plugin.ShowNotice("检测到 " + kickerName + " 的踢击！", new Color(1f, 0.85f, 0.4f));
                    // Queued after the detection notice, so the renderer draws it one row higher.
                    Plugin.ShowNotice("已施加强化牛奶保护（20 秒无敌），对方已变成骷髅", new Color(0.85f, 1f, 0.85f));
                }
            }
            catch (System.Exception ex) { Plugin.Log.LogError("KickImpactPatch notice error: " + ex); }

            // 3) 主客户端给所有受击目标施加强化牛奶；其他客户端由本地受击者处理
            try
            {
                // The master protects every victim; a non-master client acts only for its own
                // character, punishing the kicker and protecting itself, and leaves other victims
                // alone.
                if (PhotonNetwork.IsMasterClient)
                {
                    for (int i = 0; i < victims.Count; i++)
                        Plugin.ApplyMilk(victims[i]);
                }
                else if (localIsVictim)
                {
                    Plugin.KillKicker(kicker);
                    Plugin.ApplyMilk(local);
                }
            }
            catch (System.Exception ex) { Plugin.Log.LogError("KickImpactPatch milk/kill error: " + ex); }
        }
    }

    // 发送方 Fall Prefix：武装期内跳过受保护角色的 Fall
    [HarmonyPatch(typeof(Character), "Fall", new System.Type[] { typeof(float), typeof(float) })]
    internal static class ShieldFallSenderPatch
    {
        // Returning false makes Harmony skip the original Fall; outside the shield window, or for
        // unlisted characters, it returns true and the call runs.
        [HarmonyPrefix]
        internal static bool Prefix(Character __instance)
        {
            return !Plugin.IsShielded(__instance);
        }
    }

    // 发送方 AddForceAtPosition Prefix：武装期内跳过
    [HarmonyPatch(typeof(Character), "AddForceAtPosition", new System.Type[] { typeof(Vector3), typeof(Vector3), typeof(float) })]
    internal static class ShieldForceSenderPatch
    {
        // Same gate as the Fall prefix, applied to locally issued forces.
        [HarmonyPrefix]
        internal static bool Prefix(Character __instance)
        {
            return !Plugin.IsShielded(__instance);
        }
    }

    // 接收方力抵消 Prefix（带 PhotonMessageInfo 重载）
    [HarmonyPatch(typeof(Character), "RPCA_AddForceAtPosition", new System.Type[] { typeof(Vector3), typeof(Vector3), typeof(float), typeof(PhotonMessageInfo) })]
    internal static class ShieldForceReceiverPatch
    {
        [HarmonyPrefix]
        internal static bool Prefix(Character __instance, Vector3 force, Vector3 point, float radius, PhotonMessageInfo info)
        {
            // The PhotonMessageInfo argument is unused; ShieldForcePrefix may also broadcast one
            // opposite force before blocking.
            return Plugin.ShieldForcePrefix(__instance, force, point, radius);
        }
    }

    /// <summary>
    /// Each overload needs its own patch class, because a HarmonyPatch attribute binds a single
    /// parameter signature.
    /// </summary>
    [HarmonyPatch(typeof(Character), "RPCA_AddForceAtPosition", new System.Type[] { typeof(Vector3), typeof(Vector3), typeof(float) })]
    internal static class ShieldForceReceiverPatchNoInfo
    {
        [HarmonyPrefix]
        internal static bool Prefix(Character __instance, Vector3 force, Vector3 point, float radius)
        {
            return Plugin.ShieldForcePrefix(__instance, force, point, radius);
        }
    }

    // 接收方 RPCA_Fall 拦截
    [HarmonyPatch(typeof(Character), "RPCA_Fall", new System.Type[] { typeof(float), typeof(float), typeof(PhotonMessageInfo) })]
    internal static class ShieldFallReceiverPatch
    {
        [HarmonyPrefix]
        internal static bool Prefix(Character __instance, float seconds, float shake, PhotonMessageInfo info)
        {
            // Receiving-side counterpart of the Fall prefix: incoming fall RPCs for shielded
            // characters are dropped.
            return !Plugin.IsShielded(__instance);
        }
    }

    [HarmonyPatch(typeof(Character), "RPCA_Fall", new System.Type[] { typeof(float), typeof(float) })]
    internal static class ShieldFallReceiverPatchNoInfo
    {
        [HarmonyPrefix]
        internal static bool Prefix(Character __instance, float seconds, float shake)
        {
            return !Plugin.IsShielded(__instance);
        }
    }
}
