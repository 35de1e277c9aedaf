/*
 * Drives the plug-in inside the game host to check the local disguise life cycle. Switching a
 * disguise item on builds an inert copy of the monster, the puppet, under the player's body. It
 * also hides the source monster, the player's visuals, the item and the grab beam. Switching the
 * item off, destroying it, ending the level or dying undoes all of it. Each test takes items
 * through the shared SwitchOn helper, steps time with Host.Frame or Host.Run, and reads the log
 * through NewLog, so log asserts only see lines written during that test.
 */
using System.Linq;
using GameHost;
using Photon.Pun;
using UnityEngine;
using UnityEngine.AI;
using Xunit;

namespace MonsterDisguise.Tests
{
    public class DisguiseTests : HostTest
    {
        [Fact]
        public void HoldingTheItemSwitchedOnTurnsThePlayerIntoThatMonsterUntilSwitchedOff()
        {
            // EnterLevel returns the enemies it placed for the listed kinds; the single Duck here
            // is the source the puppet is copied from.
            EnemyParent duck = Host.EnterLevel("Duck")[0];
            ItemAttributes item = SwitchOn("Duck");
            PlayerAvatar avatar = Host.Avatar;
            Transform puppet = PuppetUnder(Host.Body);
            Assert.Equal("Enemy - Duck", Disguise.ActiveMonster);
            Assert.Same(Host.Body.transform, puppet.parent);
            // The puppet's uniform scale comes straight from the PuppetScale setting, so the copy
            // keeps the monster's size unless that setting changes it.
            Assert.Equal(Vector3.one * ConfigSettings.PuppetScale.Value, puppet.localScale);
            // Animator derives from Behaviour but not MonoBehaviour, so animators may stay enabled
            // on the puppet while scripts and navigation agents must be off; the walk check
            // further down relies on that.
            Assert.All(puppet.GetComponentsInChildren<Behaviour>(true), b => Assert.False(b.enabled && (b is MonoBehaviour || b is NavMeshAgent)));
            Assert.All(puppet.GetComponentsInChildren<Collider>(true), c => Assert.False(c.enabled));
            // No PhotonView, EnemyParent or EnemyRigidbody may remain on the copy, so it takes no
            // part in networking or enemy logic.
            Assert.Empty(puppet.GetComponentsInChildren<PhotonView>(true));
            Assert.Empty(puppet.GetComponentsInChildren<EnemyParent>(true));
            Assert.Empty(puppet.GetComponentsInChildren<EnemyRigidbody>(true));
            Assert.False(duck.gameObject.activeSelf);
            Assert.False(avatar.playerAvatarVisuals.gameObject.activeSelf);
            Assert.All(item.GetComponentsInChildren<Renderer>(true), r => Assert.False(r.enabled));
            Assert.False(avatar.physGrabber.physGrabBeam.activeSelf);
            // Listing the player's steamID in debugNoVision keeps the disguised player out of
            // enemy sight.
            Assert.Contains(avatar.steamID, EnemyDirector.instance.debugNoVision);
            Assert.Contains("[Info   :MonsterDisguise] Disguise started: Duck", NewLog);

            Host.Toggle(item, false);
            Host.Frame();
            Assert.False(Disguise.IsDisguised);
            // Unity's overloaded equality makes a destroyed object compare equal to null, which
            // Assert.Null would not detect, so the check is written this way.
            Assert.True(puppet == null);
            Assert.True(duck.gameObject.activeSelf && duck.Spawned);
            Assert.True(avatar.playerAvatarVisuals.gameObject.activeSelf);
            Assert.All(item.GetComponentsInChildren<Renderer>(true), r => Assert.True(r.enabled));
            Assert.True(avatar.physGrabber.physGrabBeam.activeSelf);
            Assert.DoesNotContain(avatar.steamID, EnemyDirector.instance.debugNoVision);
            Assert.Equal("[Info   :MonsterDisguise] Disguise ended", NewLog.Last());
        }

        [Fact]
        public void ALiveSourceIsShownAgainWhileASpawnedOneIsDespawned()
        {
            EnemyParent duck = Host.EnterLevel("Duck")[0];
            ItemAttributes duckItem = SwitchOn("Duck");
            Host.Toggle(duckItem, false);
            Host.Frame();
            // A Duck already in the level is only hidden during the disguise and is shown again,
            // still spawned, once it ends.
            Assert.True(duck.gameObject.activeSelf && duck.Spawned);

            ItemAttributes spiderItem = SwitchOn("Spider");
            // No Spider was placed, so the host spawns one at the scene root and keeps it inactive
            // as the hidden source.
            EnemyParent spawned = Object.FindObjectsOfType<EnemyParent>(true).Single(p => p.transform.parent == null && p.name.Contains("Spider"));
            Assert.False(spawned.gameObject.activeSelf);
            Assert.Equal(new[] { "[Info   :MonsterDisguise] Disguise: spawned Spider (host)" }, NewLog.Where(l => l.Contains("spawned")));
            Host.Toggle(spiderItem, false);
            Host.Frame();
            // A source that the disguise spawned itself is despawned when the disguise ends
            // instead of being shown again.
            Assert.False(spawned.Spawned);
        }

        [Fact]
        public void ThePuppetFacesWhereThePlayerLooksTurnedByTheOverrideOrItsModel()
        {
            Host.EnterLevel("Duck", "Spider");
            // Sets the overrides, starts a disguise, turns the look to 30 degrees and returns the
            // puppet's yaw, ending the disguise so each call starts fresh.
            float Facing(string kind, string overrides)
            {
                ConfigSettings.ModelYawOverrides.Value = overrides;
                ItemAttributes item = SwitchOn(kind);
                Host.Look(30f);
                Host.Frame();
                float yaw = PuppetUnder(Host.Body).eulerAngles.y;
                Host.Toggle(item, false);
                Host.Frame();
                return yaw;
            }
            try
            {
                // Keys match without regard to case; entries that do not parse are skipped.
                Assert.Equal(75f, Facing("Duck", "Spider=10; duck = 45"), 2);
                // Both Duck entries are skipped, so the Duck's own model turn applies: 120 - 30
                // leaves 90 degrees for that model.
                Assert.Equal(120f, Facing("Duck", "Duck=x;Duck"), 2);
                // The Duck's model stands off to its right; the Spider's is centred.
                Assert.Equal(30f, Facing("Spider", ""), 2);
            }
            finally
            {
                // Resetting in finally keeps the changed setting from leaking into later tests,
                // which share one process.
                ConfigSettings.ModelYawOverrides.Value = "";
            }
        }

        [Fact]
        public void ThePuppetStandsOnTheFloorBelowAndStaysAtTheBodyInTheAir()
        {
            Host.EnterLevel("Duck");
            SwitchOn("Duck");
            Host.Frame();
            Transform puppet = PuppetUnder(Host.Body);
            // The floor's top is at 0; the player's collider, from its feet up to its origin, is skipped.
            Assert.Equal(0f, puppet.position.y, 3);
            Host.MoveBody(new Vector3(0f, 4f, 0f));
            Host.Frame();
            // At 4 units up the puppet stays at the body's height rather than dropping to the
            // floor.
            Assert.Equal(4f, puppet.position.y, 3);
            Host.MoveBody(Vector3.up);
            Host.Frame();
            // From 1 unit up the floor below is within reach again, so the puppet is set back to
            // height 0.
            Assert.Equal(0f, puppet.position.y, 3);

            // Bones moved past 5 cm snap back; the walk animation follows the body's speed.
            Transform bone = puppet.GetComponentsInChildren<Transform>(true).Single(t => t.name == "Bone");
            Vector3 rest = bone.localPosition;
            // 0.2 units is past the 5 cm limit, so after one frame the bone is back at rest.
            bone.localPosition = rest + new Vector3(0.2f, 0f, 0f);
            Host.Frame();
            Assert.Equal(rest, bone.localPosition);
            Animator animator = puppet.GetComponentInChildren<Animator>();
            // Walking at 2 units per second for 0.1 s sets Moving, and a single frame without
            // movement clears it.
            Host.Walk(new Vector3(0f, 0f, 2f), 0.1f);
            Assert.True(animator.GetBool("Moving"));
            Host.Frame();
            Assert.False(animator.GetBool("Moving"));
        }

        [Fact]
        public void TheDisguiseEndsWhenTheItemIsDestroyedTheLevelEndsOrThePlayerDies()
        {
            Host.EnterLevel("Duck");
            // Destroying the switched-on item ends the disguise and removes the puppet by the next
            // frame.
            Object.Destroy(SwitchOn("Duck").gameObject);
            Host.Frame();
            Assert.False(Disguise.IsDisguised);
            Assert.True(PuppetUnder(Host.Body) == null);

            SwitchOn("Duck");
            Host.EndLevel();
            Host.Frame();
            Assert.False(Disguise.IsDisguised);
            Assert.True(Host.Avatar.playerAvatarVisuals.gameObject.activeSelf);
            // Ending the level restores the visuals and leaves debugNoVision with no entries.
            Assert.Empty(EnemyDirector.instance.debugNoVision);
            Host.LeaveLevel();

            Host.EnterLevel("Duck");
            SwitchOn("Duck");
            Host.Kill();
            Host.Run(0.1f);
            Assert.False(Disguise.IsDisguised);
            // The three starts in this test are each matched by one logged end, so no ending is
            // logged twice.
            Assert.Equal(3, NewLog.Count(l => l.EndsWith("Disguise started: Duck")));
            Assert.Equal(3, NewLog.Count(l => l.EndsWith("Disguise ended")));
        }

        [Fact]
        public void AFailedStartSwitchesTheItemOffAndIsLoggedOnce()
        {
            // A client, with no Spider around, and an item of no known setup.
            PhotonNetwork.JoinRoom(2, 1);
            Host.EnterLevel();
            ItemAttributes ghost = Host.GiveItem("Item Disguise Duck");
            // Renaming the copy leaves a disguise item whose name maps to no enemy setup.
            ghost.gameObject.name = "Item Disguise Ghost";
            ItemAttributes spider = Host.GiveItem("Item Disguise Spider");
            // Each item is tried twice and every attempt must switch it back off, yet the log
            // holds one line per item, so a repeated failure is not logged again.
            foreach (ItemAttributes item in new[] { ghost, ghost, spider, spider })
            {
                Host.Toggle(item, true);
                Host.Run(0.1f);
                Assert.False(item.GetComponent<ItemToggle>().toggleState);
            }
            Assert.False(Disguise.IsDisguised);
            Assert.Equal(new[]
            {
                "[Info   :MonsterDisguise] Disguise: no enemy setup for Item Disguise Ghost",
                "[Info   :MonsterDisguise] Disguise: no live Spider in level (host spawns one, clients need one around)"
            }, NewLog);
        }
    }
}
