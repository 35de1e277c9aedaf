using System;
using System.Collections.Generic;
using System.Linq;
using GameHost;
using MonsterDisguise;
using Photon.Pun;
using UnityEngine;
using Xunit;

// The plug-in and the game keep their state for the whole process, so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace MonsterDisguise.Tests
{
    /// <summary>
    /// Boots the host once (the loader starts Plugin, the game loads its items); each test leaves its
    /// level and room behind it.
    /// </summary>
    public abstract class HostTest : IDisposable
    {
        private readonly int logStart;

        protected HostTest()
        {
            Host.Boot(typeof(Plugin).Assembly);
            PhotonNetwork.Sent.Clear();
            logStart = Host.Log.Count;
        }

        // What the plug-in logged during this test.
        protected IEnumerable<string> NewLog => Host.Log.Skip(logStart);

        protected static DisguiseBehavior Disguise => DisguiseBehavior.Instance;

        protected static Transform PuppetUnder(Component body)
        {
            return body.GetComponentsInChildren<Transform>(true).FirstOrDefault(t => t.name == "DisguisePuppet");
        }

        // Takes that disguise item and switches it on for a frame.
        protected static ItemAttributes SwitchOn(string kind)
        {
            ItemAttributes item = Host.GiveItem("Item Disguise " + kind);
            Host.Toggle(item, true);
            Host.Frame();
            return item;
        }

        public void Dispose()
        {
            Host.LeaveLevel();
            PhotonNetwork.LeaveRoom();
            Host.Frame();
        }
    }
}
