/*
 * Tests the battery of the mod's disguise items inside the game host. The first test drains a worn
 * disguise until it is empty and checks that the disguise ends and the item is switched off. The
 * second checks that a charger speeds up only the mod's items and stops at full. The third checks
 * that a client drains at the rate the master sends but does not charge. All of them advance time
 * with Host.Run and read ItemBattery.batteryLife.
 */
using GameHost;
using Photon.Pun;
using Xunit;

namespace MonsterDisguise.Tests
{
    public class BatteryTests : HostTest
    {
        private static ItemBattery Battery(ItemAttributes item) => item.GetComponent<ItemBattery>();

        [Fact]
        public void TheBatteryDrainsWhileDisguisedAndEndsItWhenEmpty()
        {
            // The rate is a shared setting, so the finally block puts it back to 1.33 for later
            // tests even when an assert fails.
            ConfigSettings.DrainPerSecond.Value = 10f;
            try
            {
                Host.EnterLevel("Duck");
                ItemAttributes item = SwitchOn("Duck");
                Host.Run(5f);
                // Starting full at 100, 5 s at 10 per second leaves 50, checked to one decimal
                // place.
                Assert.Equal(50f, Battery(item).batteryLife, 1);
                Host.Run(5.1f);
                // Another 5.1 s would drain 51 from the 50 left, so the battery must stop at
                // exactly 0 rather than go below it.
                Assert.Equal(0f, Battery(item).batteryLife);
                Assert.False(Disguise.IsDisguised);
                // Switched off, so the item still held does not start it again.
                Assert.False(item.GetComponent<ItemToggle>().toggleState);
                Host.Run(1f);
                // After one more second only the first start is logged, so the disguise did not
                // restart.
                Assert.Single(NewLog, l => l.EndsWith("Disguise started: Duck"));
            }
            finally
            {
                ConfigSettings.DrainPerSecond.Value = 1.33f;
            }
        }

        [Fact]
        public void OnlyTheModsItemsChargeFasterInAChargerUpToFull()
        {
            Host.EnterLevel();
            ItemAttributes ours = Host.GiveItem("Item Disguise Duck"), nearlyFull = Host.GiveItem("Item Disguise Spider"), lamp = Host.GiveItem("Item Lamp");
            Battery(ours).batteryLife = 50f;
            Battery(nearlyFull).batteryLife = 95f;
            Battery(lamp).batteryLife = 50f;
            foreach (ItemAttributes item in new[] { ours, nearlyFull, lamp })
            {
                Host.PlaceInCharger(item);
            }
            // 20 per second, in steps of a quarter second.
            Host.Run(2f);
            // From 50, 2 s at 20 per second gives about 90; the range leaves room for the
            // quarter-second steps.
            Assert.InRange(Battery(ours).batteryLife, 85f, 95f);
            Assert.Equal(100f, Battery(nearlyFull).batteryLife);
            Assert.Equal(50f, Battery(lamp).batteryLife);
        }

        [Fact]
        public void AClientDrainsItsDisguiseAtTheMastersRateButDoesNotCharge()
        {
            PhotonNetwork.JoinRoom(2, 1);
            Host.EnterLevel("Duck");
            ItemAttributes worn = SwitchOn("Duck"), charging = Host.GiveItem("Item Disguise Spider");
            Battery(charging).batteryLife = 50f;
            Host.PlaceInCharger(charging);
            // The master sends its drain rate in hundredths: 10 per second.
            Host.Receive(1, 82, new[] { 1000 });
            Host.Run(2f);
            Assert.True(Disguise.IsDisguised);
            // 100 − 10 × 2 = 80 after two seconds at the rate the master sent.
            Assert.Equal(80f, Battery(worn).batteryLife, 1);
            Assert.Equal(50f, Battery(charging).batteryLife);
        }
    }
}
