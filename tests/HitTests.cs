/*
 * Checks damage, stun, death and orb placement on a bonus vase spawned at a known floor position.
 * Host.Spawned restarts the world and places the body, then Hurt, Stun and HurtByObject drive its
 * health. The assertions read the log, played sounds, particle counts and health.orb, the position
 * where the dropped orb appears.
 */
using System.Linq;
using UnityEngine;
using Xunit;

namespace Faussaire.Tests;

public class HitTests
{
    /// <summary>
    /// The player is placed 7 m from the usual body at (12, 0.155, 12), within the 8 m reveal
    /// range.
    /// </summary>
    private static readonly Vector3 Player = new Vector3(10f, 0f, 19f);

    [Fact]
    public void J11_HurtRevealsStunRecoversDeathShattersAndDespawns()
    {
        Host.Spawned(new Vector3(12f, 0.155f, 12f), Player);
        StandInHost.Hurt(Host.Enemy, 10);
        Assert.Contains("Disguised -> Reveal (target: Player)", Host.Log);
        // A 10 point hit takes health from 80 to 70 and also reveals the monster.
        Assert.Equal(70, Host.Enemy.Health.health);
        StandInHost.Wait(12f);
        StandInHost.Stun(Host.Enemy, 2f);
        StandInHost.Wait(4f);
        Assert.Contains("Disguised -> Stunned", Host.Log);
        Assert.Contains("Stunned -> Recover", Host.Log);
        // After 12 s it is disguised again. A 2 s stun then passes through Stunned and Recover and
        // must end the log back in Disguised.
        Assert.EndsWith("Recover -> Disguised (target: Player)", Host.Log.Trim());

        Enemy enemy = Host.Enemy;
        StandInHost.Hurt(enemy, 100);
        Assert.Contains(Sound.Played, p => p.clip == Sounds.Death.Sounds[0]);
        // Death plays both the death sound and the vase's shatter sound, since
        // DisguiseLayout.All[0] is the vase layout used here.
        Assert.Contains(Sound.Played, p => p.clip == DisguiseLayout.All[0].Shatter.Sounds[0]);
        Assert.All(enemy.EnemyParent.transform.Find("Other/Death Effect").GetComponentsInChildren<ParticleSystem>(true), p => Assert.Equal(1, p.timesPlayed));
        Assert.False(enemy.EnemyParent.Spawned);
        Assert.False(enemy.gameObject.activeInHierarchy);
        // Killed on plain floor, the orb appears exactly where the body was.
        Assert.True(new Vector3(12f, 0.155f, 12f) == enemy.Health.orb.Value);
    }

    [Fact]
    public void AStrayHitRevealsOnTheNearestPlayerWithin8m()
    {
        Host.Spawned(new Vector3(12f, 0.155f, 12f), new Vector3(12f, 0f, 19f));
        // A hit with no source still reveals, targeting the nearest player, here 7 m away along z.
        Host.Enemy.Health.HurtByObject(5, null);
        Assert.Contains("Disguised -> Reveal (target: Player)", Host.Log);
    }

    /// <summary>
    /// Moves the body through each point, waiting 0.3 s at each so the AI's updates see every
    /// position, then kills it. The enemy is returned because Host.Enemy no longer finds it after
    /// the despawn.
    /// </summary>
    private static Enemy KilledAfter(params Vector3[] path)
    {
        Host.Spawned(path[0], Player);
        foreach (Vector3 p in path)
        {
            StandInHost.MoveBody(Host.Enemy, p);
            StandInHost.Wait(0.3f);
        }
        Enemy enemy = Host.Enemy;
        StandInHost.Hurt(enemy, 100);
        return enemy;
    }

    [Fact]
    public void J12_KilledOverAPitItsOrbAppearsOnTheEdge()
    {
        // The body starts on floor at x 19.5 and is killed over a pit at x 21. The orb then goes
        // to the edge point (18.8, 0.6, 10) rather than into the pit.
        Enemy enemy = KilledAfter(new Vector3(19.5f, 0f, 10f), new Vector3(21f, -0.5f, 10f));
        Assert.Contains("Killed over a pit: its orb appears on the edge, at (18.8, 0.6, 10.0)", Host.Log);
        Assert.True(new Vector3(18.8f, 0.6f, 10f) == enemy.Health.orb.Value);
    }

    [Fact]
    public void OverFloorAndAwayFromEdgeFallBackToTheBodyOrTheFloor()
    {
        // Too high above the pit: no floor within reach, but not falling into the void either.
        Assert.True(new Vector3(21f, 3f, 10f) == KilledAfter(new Vector3(19.5f, 0f, 10f), new Vector3(21f, 3f, 10f)).Health.orb.Value);
        // Last safe floor more than 1.2 m from the edge: the floor point itself.
        Assert.True(new Vector3(17f, 0.6f, 10f) == KilledAfter(new Vector3(17f, 0f, 10f), new Vector3(21f, -0.5f, 10f)).Health.orb.Value);
    }

    [Fact]
    public void AnOrbSpotHeldByAnotherComponentIsLeftAlone()
    {
        Host.Spawned(new Vector3(12f, 0.155f, 12f), Player);
        Transform other = new GameObject("Other spot").transform;
        other.position = new Vector3(3f, 1f, 3f);
        Enemy enemy = Host.Enemy;
        // A spawn spot assigned by another component before the AI checks must be kept, and the
        // orb must appear there.
        enemy.CustomValuableSpawnTransform = other;
        StandInHost.Wait(0.2f);
        Assert.Contains("Orb spot already set by something else: left alone.", Host.Log);
        StandInHost.Hurt(enemy, 100);
        Assert.True(other.position == enemy.Health.orb.Value);
    }
}
