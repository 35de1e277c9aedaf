/*
 * Checks disguise networking with this player as master beside a second avatar. State events with
 * code 81 build or clear a puppet on the sender's avatar, while the master answers drain-rate
 * events with code 82 only in a level. State builds the four-number payload, LastSent reads back
 * the last outgoing event with a given code, and the entry helper sets up room, level and second
 * avatar before each test.
 */
using System.Collections.Generic;
using System.Linq;
using GameHost;
using Photon.Pun;
using UnityEngine;
using Xunit;

namespace MonsterDisguise.Tests
{
    public class NetworkTests : HostTest
    {
        private static int[] State(int actor, string kind, bool on)
        {
            // The payload is the event code, the actor number, the setup's index from
            // DisguiseItems.IndexOfSetup, and 1 or 0 for on or off.
            return new[] { 81, actor, DisguiseItems.IndexOfSetup("Enemy - " + kind), on ? 1 : 0 };
        }

        private static int[] LastSent(byte code) => (int[])PhotonNetwork.Sent.Last(e => e.Code == code).CustomData;

        // This client is the master (actor 1); actor 2 stands at (3, 1, 0), turned by 10 degrees.
        private static PlayerAvatar EnterAsMasterWithAnotherPlayer(params string[] liveKinds)
        {
            PhotonNetwork.JoinRoom(1, 1);
            Host.EnterLevel(liveKinds);
            PlayerAvatar other = Host.AddAvatar(2, new Vector3(3f, 1f, 0f));
            other.transform.rotation = Quaternion.Euler(0f, 10f, 0f);
            Host.Frame();
            return other;
        }

        [Fact]
        public void AnotherPlayersDisguiseIsBuiltOnTheirAvatarAndCleared()
        {
            PlayerAvatar other = EnterAsMasterWithAnotherPlayer("Duck");
            GameObject duck = Object.FindObjectsOfType<EnemyDuck>().Single().EnemyParent.gameObject;
            Host.Receive(2, 81, State(2, "Duck", true));
            Host.Frame();
            Transform puppet = PuppetUnder(other);
            Assert.Same(other.transform, puppet.parent);
            // The avatar stands at height 1, but the puppet is set down on the floor at 0.
            Assert.Equal(0f, puppet.position.y, 3);
            // Yaw 100 is the avatar's 10-degree turn plus the 90 degrees of the Duck's model.
            Assert.Equal(100f, puppet.eulerAngles.y, 2);
            Assert.False(duck.activeSelf);
            Assert.False(other.playerAvatarVisuals.gameObject.activeSelf);
            Assert.Contains(other.steamID, EnemyDirector.instance.debugNoVision);

            Host.Receive(2, 81, State(2, "Duck", false));
            // An off state removes the puppet at once, with no frame in between.
            Assert.True(puppet == null);
            Assert.True(duck.activeSelf);
            Assert.True(other.playerAvatarVisuals.gameObject.activeSelf);
            Assert.Empty(EnemyDirector.instance.debugNoVision);
        }

        [Fact]
        public void StateEventsSkipOwnEchoesRepeatsAndMonstersNotAround()
        {
            PlayerAvatar other = EnterAsMasterWithAnotherPlayer("Duck", "Spider");
            ItemAttributes item = SwitchOn("Duck");
            Assert.Equal(State(1, "Duck", true), LastSent(81));
            // The local puppet hangs under Host.Body, so none is found under the avatar.
            Assert.True(PuppetUnder(Host.Avatar) == null);

            // The only Duck serves this player's disguise, so none is around for the other one.
            Host.Receive(2, 81, State(2, "Duck", true));
            Assert.True(PuppetUnder(other) == null);
            Assert.Equal("[Info   :MonsterDisguise] Remote disguise: no live Duck around", NewLog.Last());
            Assert.True(Host.Body.gameObject.activeSelf);

            Host.Receive(2, 81, State(2, "Spider", true));
            Host.Receive(2, 81, State(2, "Spider", true));
            // A repeated on state for the same monster builds no second puppet.
            Assert.Single(other.GetComponentsInChildren<Transform>(true), t => t.name == "DisguisePuppet");

            Host.Toggle(item, false);
            Host.Frame();
            Assert.Equal(State(1, "Duck", false), LastSent(81));
        }

        [Fact]
        public void TheMasterListensOnlyInALevelAndResendsTheDrainRateEveryTenSeconds()
        {
            EnterAsMasterWithAnotherPlayer();
            // Receive returns 1 when the event was handled; after the level ends the same event
            // gives 0.
            Assert.Equal(1, Host.Receive(2, 82, new[] { 0 }));
            List<float> sentAt = new List<float>();
            for (int frame = 0; frame < 1500; frame++)
            {
                int before = PhotonNetwork.Sent.Count;
                Host.Frame();
                if (PhotonNetwork.Sent.Count > before)
                {
                    sentAt.Add(Time.time);
                }
            }
            Assert.InRange(sentAt.Count, 2, 3);
            // Pairing each send time with the one before gives the gaps, each within a few
            // hundredths of ten seconds.
            Assert.All(sentAt.Skip(1).Zip(sentAt, (later, earlier) => later - earlier), gap => Assert.InRange(gap, 9.99f, 10.03f));
            // Every send is code 82 carrying 133, which is the default drain of 1.33 per second
            // times 100.
            Assert.All(PhotonNetwork.Sent, e => Assert.Equal("82: 133", e.Code + ": " + string.Join(",", (int[])e.CustomData)));

            Host.EndLevel();
            Host.Frame();
            Assert.Equal(0, Host.Receive(2, 82, new[] { 0 }));
        }
    }
}
