/*
 * Coroutine that ArmShield starts for a shielded local character, so its second UnFall lands about
 * 1.1 seconds after arming, still inside the 2-second shield window.
 */
using System.Collections;
using UnityEngine;

namespace KickBecomeBones {
    public partial class Plugin {
        // 本地武装时启动：0.3 秒后及其后 0.8 秒各发送一次 RPCA_UnFall 消除冻结。
        internal static IEnumerator UnFallRoutine(Character local) {
            yield return new WaitForSeconds(0.3f);
            SendUnFall(local);
            yield return new WaitForSeconds(0.8f);
            SendUnFall(local);
        }
    }
}
