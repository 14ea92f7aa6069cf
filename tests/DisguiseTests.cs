/*
 * Drives a disguised monster through a full encounter and checks what players see and how it
 * reacts. Each test first restarts the plugin with edited config lines through Host.Start or
 * Host.Spawned, then generates a level and advances simulated time with Wait or Step. While it
 * advances, the test moves the body and player, grabs and releases, and afterwards reads AI state,
 * log text, played sounds and UI values. Every restart resets the world, so each scenario within a
 * test begins from scratch.
 */
using System.Linq;
using Photon.Pun;
using UnityEngine;
using Xunit;

namespace Faussaire.Tests;

public class DisguiseTests
{
    /// <summary>
    /// Body position used by most scenarios; players are placed about 2 m from it so a grab or a
    /// hunt can reach them.
    /// </summary>
    private static readonly Vector3 West = new Vector3(8f, 0.155f, 10f);

    [Fact]
    public void J7_HeldDisguisedItShowsAFakePriceAndNoName()
    {
        // Vase, clock and pig weights are zero, so only the chest disguise remains and the fixed
        // 5000 roll gives one known price.
        Host.Start("DifficultyTier = 3", "FakeValueMin = 5000", "FakeValueMax = 5000", "VaseWeight = 0", "ClockWeight = 0", "PiggyBankWeight = 0");
        StandInHost.GenerateLevel();
        StandInHost.Wait(1.5f);
        StandInHost.MoveBody(Host.Enemy, West);
        StandInHost.MovePlayer(new Vector3(7f, 0f, 12f));
        StandInHost.Wait(0.3f);
        // While disguised, the monster has no checklist entry, so it cannot be listed before it is
        // revealed.
        Assert.Null(Host.Enemy.EnemyParent.GetComponent<EnemyChecklist>());
        StandInHost.Grab(Host.Enemy);
        StandInHost.Wait(0.1f);
        Assert.Equal(6500, WorldSpaceUIValue.instance.ShownNow);
        Assert.Null(ItemInfoUI.instance.ShownNow);
        // The map icon and discover corner colour are copied from a real valuable, so the map and
        // the discover effect cannot tell it apart from loot.
        Assert.Same(Map.Instance.ValuableObject.GetComponent<MapValuable>().spriteSmall, Host.Enemy.Rigidbody.GetComponent<MapCustom>().sprite);
        Assert.Equal(ValuableDiscover.instance.graphicPrefab.GetComponent<ValuableDiscoverGraphic>().colorDiscoverCorner,
            Host.Enemy.Rigidbody.GetComponent<ValuableDiscoverCustom>().colorCorner);
        // After the reveal and hunt, 10.5 s later the AI is in Recover, and only then does
        // grabbing show its real name and add the checklist entry.
        StandInHost.Wait(10.5f);
        Assert.Equal(FaussaireAI.State.Recover, Host.Ai.state);
        StandInHost.Grab(Host.Enemy);
        StandInHost.Wait(0.1f);
        Assert.Equal("Forger", ItemInfoUI.instance.ShownNow);
        Assert.NotNull(Host.Enemy.EnemyParent.GetComponent<EnemyChecklist>());
    }

    [Fact]
    public void PriceIsTheRollTimesTheFactorInStepsOf50()
    {
        // Only the pig disguise remains here, so the 1234 roll maps to 750 through that disguise's
        // factor and 50-step rounding.
        Host.Start("DifficultyTier = 3", "FakeValueMin = 1234", "FakeValueMax = 1234", "VaseWeight = 0", "ChestWeight = 0", "ClockWeight = 0");
        StandInHost.GenerateLevel();
        StandInHost.Wait(1.5f);
        StandInHost.Grab(Host.Enemy);
        StandInHost.Wait(0.1f);
        Assert.Equal(750, WorldSpaceUIValue.instance.ShownNow);
    }

    [Fact]
    public void J8_HeldLongEnoughItPullsBitesAndHunts()
    {
        Host.Spawned(West, new Vector3(7f, 0f, 12f));
        StandInHost.Grab(Host.Enemy);
        // Bite sounds played before the loop are counted, so firedAt marks the first frame a new
        // bite sound appears.
        int bites = Sound.Played.Count(p => p.clip == Sounds.Bite.Sounds[0]);
        float firedAt = -1f, firstLive = -1f, lastLive = -1f;
        for (int i = 0; i < 72; i++)
        {
            StandInEngine.Step();
            if (firedAt < 0f && Sound.Played.Count(p => p.clip == Sounds.Bite.Sounds[0]) > bites) firedAt = Time.time;
            // firstLive and lastLive bracket the frames in which the Hurt Collider object is
            // active, which gives the bite window.
            if (Host.Bite) { if (firstLive < 0f) firstLive = Time.time; lastLive = Time.time; }
        }
        Assert.Contains("Disguised -> Reveal (target: Player)", Host.Log);
        Assert.Contains("Reveal -> Hunt", Host.Log);
        Vector3 pull = PlayerAvatar.instance.lastImpulse;
        // The direction is checked only in x to one decimal place, while the horizontal length of
        // 7 and the lift of 1.4 are checked exactly to three places.
        Assert.Equal(new Vector3(0.5f, 0.2f, -1f).normalized.x, (pull / pull.magnitude).x, 1);
        Assert.Equal(7f, new Vector2(pull.x, pull.z).magnitude, 3);
        Assert.Equal(1.4f, pull.y, 3);
        // The bite also frees the body from every grabbing player.
        Assert.Empty(Host.Enemy.Rigidbody.GetComponent<PhysGrabObject>().playerGrabbing);
        // The hurt collider must switch on 0.05 to 0.1 s after the sound and stay on until 0.27 to
        // 0.31 s after it.
        Assert.InRange(firstLive - firedAt, 0.05f, 0.1f);
        Assert.InRange(lastLive - firedAt, 0.27f, 0.31f);
        Assert.Equal(Plugin.CfgBiteDamage.Value, Host.Model.GetComponentInChildren<HurtCollider>(true).playerDamage);
    }

    [Fact]
    public void GrabTimeDrainsTwiceAsFastWhenReleased()
    {
        Host.Spawned(West, new Vector3(7f, 0f, 12f), "PoolWeight = 0", "BonusChance = 100", "RevealGrabTime = 1");
        StandInHost.Grab(Host.Enemy);
        // With RevealGrabTime 1, a 0.8 s hold followed by 0.2 s released at double drain leaves
        // 0.4 s. A further 0.6 s is then needed, so the state is still Disguised at 0.55 s and
        // Reveal by 0.65 s.
        StandInHost.Wait(0.8f);
        StandInHost.Release();
        StandInHost.Wait(0.2f);
        StandInHost.Grab(Host.Enemy);
        StandInHost.Wait(0.55f);
        Assert.Equal(FaussaireAI.State.Disguised, Host.Ai.state);
        StandInHost.Wait(0.1f);
        Assert.Equal(FaussaireAI.State.Reveal, Host.Ai.state);
    }

    /// <summary>
    /// Spawns a fresh bonus vase, grabs it and waits 1.2 s so it has revealed and started hunting.
    /// Because it calls Host.Spawned, each call wipes the world first.
    /// </summary>
    private static void Hunting(Vector3 body, Vector3 player, params string[] settings)
    {
        Host.Spawned(body, player, settings);
        StandInHost.Grab(Host.Enemy);
        StandInHost.Wait(1.2f);
        Assert.Equal(FaussaireAI.State.Hunt, Host.Ai.state);
    }

    [Fact]
    public void J9_HuntEndsOutOfSightFarAwayOrInTime()
    {
        Hunting(West, new Vector3(7f, 0f, 12f));
        // Moves the player out of sight. The hunt survives 2.5 s, the loss is logged by 3.5 s, and
        // the monster is disguised again by 5 s.
        StandInHost.MovePlayer(new Vector3(11.5f, 0f, 10f));
        StandInHost.Wait(2.5f);
        Assert.Equal(FaussaireAI.State.Hunt, Host.Ai.state);
        StandInHost.Wait(1f);
        Assert.Contains("Lost Player (hidden): pretends to be loot again.", Host.Log);
        StandInHost.Wait(1.5f);
        Assert.Equal(FaussaireAI.State.Disguised, Host.Ai.state);

        Hunting(West, new Vector3(7f, 0f, 12f));
        // A player 14 m away ends the hunt at once, sending the monster straight to Recover rather
        // than back to the disguise.
        StandInHost.MovePlayer(new Vector3(7f, 0f, 26f));
        StandInHost.Wait(0.3f);
        Assert.Equal(FaussaireAI.State.Recover, Host.Ai.state);

        Hunting(West, new Vector3(7f, 0f, 12f), "PoolWeight = 0", "BonusChance = 100", "HuntDuration = 2");
        // While hunting, the nav agent heads for the player's position at the configured hunt
        // speed, and after HuntDuration 2 plus a margin it recovers.
        Assert.Equal(new Vector3(7f, 0f, 12f), Host.Enemy.NavMeshAgent.GetDestination());
        Assert.Equal(Plugin.CfgHuntSpeed.Value, Host.Enemy.NavMeshAgent.overrideSpeed);
        StandInHost.Wait(2.1f);
        Assert.Equal(FaussaireAI.State.Recover, Host.Ai.state);
    }

    [Fact]
    public void J9_APlayerInReachIsBitten()
    {
        Hunting(West, new Vector3(7f, 0f, 12f));
        StandInHost.Wait(1.2f);
        // This puts the player 1 m from the body, inside bite reach, so exactly one new bite sound
        // must play within 0.3 s.
        StandInHost.MovePlayer(new Vector3(9f, 0f, 10f));
        int bites = Sound.Played.Count(p => p.clip == Sounds.Bite.Sounds[0]);
        StandInHost.Wait(0.3f);
        Assert.Equal(bites + 1, Sound.Played.Count(p => p.clip == Sounds.Bite.Sounds[0]));
    }

    [Fact]
    public void SightIsBlockedByWallsButNotWithin2mUnlessCrawling()
    {
        Hunting(new Vector3(8.3f, 0.155f, 10f), new Vector3(8f, 0f, 11f));
        // The player stands 1.9 m from the body in x. Under 2 m the player stays seen, until
        // crawling makes sight depend on walls.
        StandInHost.MovePlayer(new Vector3(10.2f, 0f, 10f));
        StandInHost.Wait(4f);
        Assert.Equal(FaussaireAI.State.Hunt, Host.Ai.state);
        PlayerAvatar.instance.isCrawling = true;
        StandInHost.Wait(3.5f);
        Assert.Contains("Lost Player (hidden)", Host.Log);
    }

    [Fact]
    public void J10_LeapsOverWhatItCanClearAndTowardATargetPastItsPath()
    {
        Hunting(new Vector3(6.5f, 0.155f, 18f), new Vector3(7f, 0f, 17f));
        StandInHost.MoveBody(Host.Enemy, new Vector3(4.6f, 0.155f, 18f));
        StandInHost.MovePlayer(new Vector3(8.5f, 0f, 18f));
        StandInHost.Wait(1f);
        // Obstacle height is logged to two decimals, so the wall between the body and the player
        // must measure exactly 0.58 m.
        Assert.Contains("leap: obstacle 0.58 m", Host.Log);

        Hunting(new Vector3(19.2f, 0.155f, 10f), new Vector3(18f, 0f, 11f));
        StandInHost.MovePlayer(new Vector3(21f, 0f, 10f));
        StandInHost.Wait(1f);
        // On open ground the target lies past the path's end. The regex accepts "-0.00" because a
        // tiny negative landing height still rounds that way.
        Assert.Matches(@"leap: obstacle 0\.00 m, land -?0\.00 m, reach 1\.20 m", Host.Log);
    }

    [Fact]
    public void ATooTallWallIsNotLeapt()
    {
        Hunting(new Vector3(10.7f, 0.155f, 10f), new Vector3(11f, 0f, 9f));
        StandInHost.MoveBody(Host.Enemy, new Vector3(8.6f, 0.155f, 10f));
        StandInHost.MovePlayer(new Vector3(8f, 0f, 12.5f));
        StandInHost.Wait(1.5f);
        // The body and player sit either side of a wall too tall to clear, so no leap line may
        // appear in the log.
        Assert.DoesNotContain("leap:", Host.Log);
    }

    [Fact]
    public void J14_MasterStateReachesClientsOnlyFromTheMaster()
    {
        Host.Start("DifficultyTier = 3", "VaseWeight = 0", "ClockWeight = 0", "PiggyBankWeight = 0");
        // Multiplayer is switched on before generation, so the AI sends its changes as RPCs
        // through its PhotonView.
        GameManager.multiplayer = true;
        StandInHost.GenerateLevel();
        FaussaireAI master = Host.Ai;
        StandInHost.Wait(19f);
        StandInHost.MoveBody(Host.Enemy, new Vector3(6.5f, 0.155f, 18f));
        StandInHost.MovePlayer(new Vector3(7f, 0f, 17f));
        StandInHost.Wait(0.5f);
        StandInHost.Grab(Host.Enemy);
        StandInHost.Wait(1.2f);
        StandInHost.MoveBody(Host.Enemy, new Vector3(4.6f, 0.155f, 18f));
        StandInHost.MovePlayer(new Vector3(8.5f, 0f, 18f));
        StandInHost.Wait(1f);
        // Only RPCs from the master's own view are kept, so the client replay below sees exactly
        // what the master sent.
        SentRpc[] sent = PhotonView.Sent.Where(s => s.View.gameObject == master.gameObject).ToArray();
        foreach (string rpc in new[] { "FaussaireStateRPC", "FaussaireDisguiseRPC", "FaussaireBiteRPC", "FaussaireTwitchRPC", "FaussaireLeapRPC" })
            Assert.Contains(sent, s => s.Method == rpc);

        // Turning masterClient off makes the next spawned prefab act as a client copy that takes
        // its state only from received RPCs.
        GameManager.masterClient = false;
        FaussaireAI client = StandInHost.SpawnPrefab(Plugin.Prefab, new Vector3(2f, 0f, 2f), Quaternion.identity).GetComponentInChildren<FaussaireAI>();
        PhotonView view = client.GetComponent<PhotonView>();
        int plays = Sound.Played.Count;
        // Replaying every recorded RPC must bring the client to the master's state and chest
        // model, and play at least three sounds at the client's body.
        foreach (SentRpc s in sent) view.Receive(s.Method, s.Args, true);
        Assert.Equal(master.state, client.state);
        Assert.True(client.transform.parent.Find("[VISUALS]/FaussaireModels/FaussaireModel_chest").gameObject.activeSelf);
        Assert.True(Sound.Played.Skip(plays).Count(p => p.position == client.GetComponent<Enemy>().Rigidbody.transform.position) >= 3);
        // The same state RPC sent with the last argument false must leave the client's state
        // matching the master's.
        view.Receive("FaussaireStateRPC", new object[] { (int)FaussaireAI.State.Stunned, -1 }, false);
        Assert.Equal(master.state, client.state);
    }

    [Fact]
    public void J15_EyeShowsWhenRevealedAndAHurtFlashesRed()
    {
        Host.Spawned(West, new Vector3(7f, 0f, 12f));
        Assert.False(Host.EyeDrawn);
        StandInHost.Grab(Host.Enemy);
        StandInHost.Wait(0.6f);
        Assert.True(Host.EyeDrawn);
        Assert.True(Host.Model.Find("TeethLower").GetComponent<Renderer>().enabled);
        Rigidbody rb = Host.Enemy.Rigidbody.rb;
        // Tilting the body 30° about x must give a negative x angular velocity within 0.05 s,
        // turning it back upright.
        rb.transform.rotation = Quaternion.Euler(30f, 0f, 0f);
        StandInHost.Wait(0.05f);
        Assert.True(rb.angularVelocity.x < 0f);
        StandInHost.Hurt(Host.Enemy, 1);
        StandInHost.Wait(0.05f);
        MaterialPropertyBlock block = new MaterialPropertyBlock();
        Host.Model.Find("Lower").GetComponent<Renderer>().GetPropertyBlock(block);
        // Right after a hurt, the Lower renderer's _Color has its green channel between 0.25 and
        // 0.9, a red-leaning tint. After 0.3 s the property block color is back to default.
        Assert.InRange(block.GetColor(Shader.PropertyToID("_Color")).g, 0.25f, 0.9f);
        StandInHost.Wait(0.3f);
        Host.Model.Find("Lower").GetComponent<Renderer>().GetPropertyBlock(block);
        Assert.Equal(default, block.GetColor(Shader.PropertyToID("_Color")));
    }
}
