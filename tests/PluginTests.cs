// The plug-in's jobs, loaded once as the loader does and reached through the game's and Photon's
// stand-ins, with the engine's frame step moving time on.
using System;
using System.IO;
using System.Linq;
using HarmonyLib;
using KickBecomeBones;
using Peak.Afflictions;
using Photon.Pun;
using UnityEngine;
using Xunit;

// The plug-in's state is static, so one test runs at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class PluginTests
{
    /// <summary>
    /// Everything the plug-in printed while loading, kept for the test that counts the patch lines.
    /// </summary>
    private static readonly string loadLog;

    // The loader loads the plug-in once, before any test.
    static PluginTests()
    {
        loadLog = Capture(Program.LoadPlugin);
    }

    /// <summary>
    /// Swaps the console writer for a StringWriter and restores it in finally, even if the action
    /// throws, so the Photon sends and log lines printed inside come back as one string.
    /// </summary>
    private static string Capture(Action action)
    {
        var console = Console.Out;
        var output = new StringWriter();
        Console.SetOut(output);
        try { action(); }
        finally { Console.SetOut(console); }
        return output.ToString();
    }

    private static void Run(float seconds)
    {
        // Steps in 0.1-second frames, and Math.Round keeps float error from dropping a frame: 2.1f
        // * 10 can land just under 21, and rounding still gives 21 frames.
        for (int i = 0; i < Math.Round(seconds * 10); i++)
            Engine.Frame(0.1f);
    }

    // A new room of Kicker, Bob, Carol and Dave on the x axis, once any earlier shield window,
    // UnFall and notice are over.
    private static Character[] Room(bool master, int local, params float[] xs)
    {
        // Seven seconds outlasts the longest timer the tests use: the victim's notices are gone
        // 6.1 seconds after the impact.
        Run(7f);
        Character.AllCharacters.Clear();
        PhotonNetwork.IsMasterClient = master;
        var names = new[] { "Kicker", "Bob", "Carol", "Dave" };
        // Players take their names in order, one per x, so a room holds at most four.
        var room = xs.Select((x, i) => Program.AddPlayer(names[i], new Vector3(x, 0f, 0f))).ToArray();
        Program.SetLocal(room[local]);
        return room;
    }

    private static void Impact(Character kicker)
    {
        // The kicker's impact lands at its own centre and arrives as sent by the kicker's client.
        kicker.gameObject.GetComponent<CharacterGrabbing>().RPCA_KickImpact(kicker.Center, Program.From(kicker));
    }

    private static float[] Milk(Character c)
    {
        // Returns the totalTime of each invincibility affliction; an empty array means no milk was
        // given.
        return c.refs.afflictions.afflictions.OfType<Affliction_Invincibility>().Select(a => a.totalTime).ToArray();
    }

    private static string[] Shown()
    {
        // A zero-length frame runs OnGUI without moving time, so the labels are redrawn but
        // nothing fades.
        Engine.Frame(0f);
        return GUI.labels.Select(l => l.text).ToArray();
    }

    [Fact]
    public void LoadAttachesAllEightPatchClasses()
    {
        // Counts the log lines that both start with the patched prefix and end with " OK.", one
        // for each patch class.
        Assert.Equal(8, loadLog.Split('\n').Count(l => l.StartsWith("[Info:KickBecomeBonesFix] Patched ") && l.EndsWith(" OK.")));
        Assert.DoesNotContain("[Error", loadLog);
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public void OnlyTheMasterKillsTheKickerOnKick(bool master)
    {
        var room = Room(master, 1, 0f, 2f);
        room[0].gameObject.GetComponent<CharacterGrabbing>().RPCA_Kick(Program.From(room[0]));
        // Bob is the local player, so the kicker dies only when this client is the master.
        Assert.Equal(master, room[0].data.dead);
    }

    [Fact]
    public void ImpactShieldsOthersWithinTenUnitsForTwoSeconds()
    {
        // The kicker is local; Bob at 2 and Carol at 5 fall inside the shield, while Dave at
        // exactly 10 is outside it.
        var room = Room(false, 0, 0f, 2f, 5f, 10f);
        var kicker = room[0];
        Impact(kicker);
        var push = new Vector3(1f, 0f, 0f);
        var sent = Capture(() =>
        {
            foreach (var c in room)
            {
                c.Fall(2f, 1f);
                c.AddForceAtPosition(push, kicker.Center, 10f);
            }
        });
        foreach (var c in room.Skip(1).Take(2))
        {
            // Each shielded player gets the fall and the push both with and without the kicker as
            // sender, and none of them lands.
            c.RPCA_Fall(2f, 1f, Program.From(kicker));
            c.RPCA_Fall(2f, 1f);
            c.RPCA_AddForceAtPosition(push, kicker.Center, 10f, Program.From(kicker));
            c.RPCA_AddForceAtPosition(push, kicker.Center, 10f);
        }
        // The shielded send nothing and take nothing; the kicker and Dave at 10 units are hit.
        Assert.DoesNotContain("Bob:", sent);
        Assert.DoesNotContain("Carol:", sent);
        Assert.Equal(new[] { true, false, false, true }, room.Select(c => c.down));
        Assert.Equal(new[] { 1, 0, 0, 1 }, room.Select(c => c.pushes.Count));

        // Once 2.1 seconds have passed the window is closed, so Bob falls and takes the push
        // again.
        Run(2.1f);
        room[1].Fall(2f, 1f);
        room[1].RPCA_AddForceAtPosition(push, kicker.Center, 10f, Program.From(kicker));
        Assert.True(room[1].down);
        Assert.Single(room[1].pushes);
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public void MilkProtectsVictimsAndAVictimsOwnClientKillsTheKicker(bool master)
    {
        // Bob is local, Carol at 5 is remote and Dave at 30 is out of range; only the master also
        // protects the remote Carol.
        var room = Room(master, 1, 0f, 2f, 5f, 30f);
        Impact(room[0]);
        Assert.Equal(new[] { 20f }, Milk(room[1]));
        Assert.Equal(master ? new[] { 20f } : new float[0], Milk(room[2]));
        Assert.Empty(Milk(room[0]));
        Assert.Empty(Milk(room[3]));
        // On the master the kick itself kills the kicker, not the impact.
        Assert.Equal(!master, room[0].data.dead);
    }

    [Fact]
    public void LocalVictimSendsUnFallTwiceAndStandsAgain()
    {
        var room = Room(true, 1, 0f, 2f);
        room[1].RPCA_Fall(2f, 1f, Program.From(room[0]));
        Impact(room[0]);
        // Two tenths of a second after the impact Bob is still down; one second later he is
        // standing.
        var sent = Capture(() => Run(0.2f));
        Assert.True(room[1].down);
        sent += Capture(() => Run(1f));
        Assert.False(room[1].down);
        Assert.Equal(2, sent.Split('\n').Count(l => l == "[Photon] Bob: RPCA_UnFall() to All"));
    }

    [Fact]
    public void KickerAndVictimSeeTheirNoticesStackedAndFading()
    {
        var room = Room(false, 0, 0f, 2f, 5f);
        Impact(room[0]);
        // The kicker's own notice names every player it hit, in room order.
        Assert.Equal(new[] { "你踢了 Bob、Carol！惩罚：变成骷髅" }, Shown());

        room = Room(false, 1, 0f, 2f, 5f);
        Impact(room[0]);
        Assert.Equal(new[] { "检测到 Kicker 的踢击！", "已施加强化牛奶保护（20 秒无敌），对方已变成骷髅" }, Shown());
        // The first notice sits at 0.74 of the screen height and the second one 36 units above it.
        Assert.Equal(new[] { Screen.height * 0.74f, Screen.height * 0.74f - 36f }, GUI.labels.Select(l => l.position.y));
        Assert.All(GUI.labels, l => Assert.Equal(1f, l.color.a));
        // After 5.5 seconds the notices are at about half alpha, and 0.6 seconds later they are
        // gone.
        Run(5.5f);
        Shown();
        Assert.All(GUI.labels, l => Assert.InRange(l.color.a, 0.45f, 0.55f));
        Run(0.6f);
        Assert.Empty(Shown());
    }

    [Fact]
    public void KickThatHitsNobodyNamesAPlayerAndLeavesTheRunningShield()
    {
        // Carol is local; the first impact from the kicker reaches Bob, and Carol's own kick hits
        // nobody within ten units.
        var room = Room(false, 2, 0f, 2f, 30f);
        Impact(room[0]);
        Impact(room[2]);
        Assert.Equal(new[] { "你踢了 玩家！惩罚：变成骷髅" }, Shown());
        room[1].Fall(2f, 1f);
        // Bob is still inside the shield window opened by the first impact, so the later kick does
        // not end it.
        Assert.False(room[1].down);
    }

    [Fact]
    public void KickerWithoutACharacterNameIsNamedByNickname()
    {
        var room = Room(false, 1, 0f, 2f);
        // With no character name, the notice falls back to the player's nickname.
        room[0].characterName = null;
        Impact(room[0]);
        Assert.Equal("检测到 Kicker 的踢击！", Shown()[0]);
    }

    [Fact]
    public void OwningClientSendsOneCounterForcePerWindow()
    {
        var room = Room(false, 1, 0f, 2f, 5f);
        // Bob is hit twice and Carol once, all from the kicker.
        string Push() => Capture(() =>
        {
            foreach (var c in new[] { room[1], room[2], room[1] })
                c.RPCA_AddForceAtPosition(new Vector3(1f, 0f, 0f), room[0].Center, 10f, Program.From(room[0]));
        });
        Impact(room[0]);
        // Only Bob, the local player, sends a counter-force, the negated push, and he sends it
        // once although he was hit twice.
        Assert.Equal("[Photon] Bob: RPCA_AddForceAtPosition((-1, -0, -0), (0, 0, 0), 10) to All" + Environment.NewLine, Push());
        Run(2.1f);
        Impact(room[0]);
        // A new window after an impact again allows one counter-force.
        Assert.Equal(1, Push().Split('\n').Count(l => l.StartsWith("[Photon] Bob: RPCA_AddForceAtPosition")));
        // The pushes were blocked by the shield, so Bob took none of them.
        Assert.Empty(room[1].pushes);
    }

    /// <summary>
    /// The target method does not exist, so this patch class cannot attach.
    /// </summary>
    [HarmonyPatch(typeof(Character), "NoSuchMethod")]
    internal static class MissingTargetPatch
    {
        internal static void Prefix() { }
    }

    [Fact]
    public void PatchClassWithAMissingTargetFailsAloneAndTheNextStillAttaches()
    {
        var harmony = new Harmony("tests");
        var log = Capture(() =>
        {
            Plugin.TryPatch(harmony, typeof(MissingTargetPatch));
            Plugin.TryPatch(harmony, typeof(ShieldFallSenderPatch));
        });
        // Removes only the patches made under this id, so ShieldFallSenderPatch is not left
        // attached twice for later tests.
        harmony.UnpatchAll("tests");
        Assert.Contains("[Error:KickBecomeBonesFix] Failed to patch MissingTargetPatch", log);
        Assert.Contains("Patched ShieldFallSenderPatch OK.", log);
    }
}
