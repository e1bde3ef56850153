// Stand-in for the game's own classes that the plug-in patches and calls; the game itself is not
// rebuilt. A character keeps only what a run reads: dead, down from a fall, the pushes it took.
// Each patched method is NoInlining, so that the patches hold in a Release build too.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Peak.Afflictions;
using Photon.Pun;
using UnityEngine;

public class Character : MonoBehaviour
{
    public static readonly List<Character> AllCharacters = new List<Character>();
    public static Character localCharacter;

    public CharacterRefs refs = new CharacterRefs();
    public CharacterData data = new CharacterData();
    public string characterName;
    public Vector3 Center;
    // Down from a fall until RPCA_UnFall.
    public bool down;
    public readonly List<Vector3> pushes = new List<Vector3>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Fall(float seconds, float shake)
    {
        refs.view.RPC("RPCA_Fall", RpcTarget.All, seconds, shake);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void AddForceAtPosition(Vector3 force, Vector3 point, float radius)
    {
        refs.view.RPC("RPCA_AddForceAtPosition", RpcTarget.All, force, point, radius);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPCA_Fall(float seconds, float shake, PhotonMessageInfo info) { down = true; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPCA_Fall(float seconds, float shake) { down = true; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPCA_AddForceAtPosition(Vector3 force, Vector3 point, float radius, PhotonMessageInfo info) { pushes.Add(force); }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPCA_AddForceAtPosition(Vector3 force, Vector3 point, float radius) { pushes.Add(force); }

    public void RPCA_Die() { data.dead = true; }

    public void RPCA_UnFall() { down = false; }
}

public class CharacterRefs
{
    public PhotonView view;
    public CharacterAfflictions afflictions;
}

public class CharacterData
{
    public bool dead;
}

public class CharacterAfflictions
{
    public readonly List<Affliction> afflictions = new List<Affliction>();

    public void AddAffliction(Affliction affliction, bool fromRPC) { afflictions.Add(affliction); }
}

// The kick's own play is the game's; these are the RPCs that the plug-in patches.
public class CharacterGrabbing : MonoBehaviour
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPCA_Kick(PhotonMessageInfo info) { }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPCA_KickImpact(Vector3 position, PhotonMessageInfo info) { }
}

namespace Peak.Afflictions
{
    public abstract class Affliction
    {
        public float totalTime;
    }

    public class Affliction_Invincibility : Affliction { }
}
