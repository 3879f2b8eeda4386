/*
 * Exercises JokkooSdkService against the native CmJokkoo library. It covers device listing, typed
 * property reads, features sent with SendFeature and echoed to a registered callback, Reset,
 * Dispose, and the VID string the service reads from its first constructor argument. The optional
 * second argument builds the CmJokkooSDK, so counting its calls shows when the service initializes
 * the library.
 */
using System;
using System.Collections.Generic;
using ElmeZa.UI.Driver;
using ElmeZa.UI.Driver.CmJokkoo;
using Xunit;
using static Zalrerel.CmJokkoo;

namespace TordaVan.Tests
{
    /// <summary>
    /// JokkooSdkService over the real CmJokkooSDK and the cmjokkoo stand-in (stubs/cmjokkoo.c:
    /// by default two devices of VID 0C76 and one of VID 1234).
    /// </summary>
    public class JokkooTests
    {
        [Fact]
        public void GetDevice_ListsTheDevicesOfTheVidWithTheirProperties()
        {
            using (var svc = new JokkooSdkService(() => "0x0C76"))
            {
                Assert.True(svc.GetDevice(out Guid[] uids));
                Assert.Equal(2, uids.Length);
                // uids[1] checks that the second device also carries the VID, as a one-element int
                // array.
                Assert.True(svc.GetProperty(uids[1], "usbVendorID", out int[] vid));
                Assert.Equal(new[] { 0x0C76 }, vid);
                Assert.True(svc.GetProperty(uids[1], "usbDeviceInstanceID", out string[] inst));
                Assert.StartsWith("USB\\VID_0C76&PID_", inst[0]);
                // A string property read as int and an unknown property fail with an empty array.
                Assert.False(svc.GetProperty(uids[1], "usbDeviceInstanceID", out int[] wrong));
                Assert.Empty(wrong);
                Assert.False(svc.GetProperty(uids[1], "NoSuchProperty", out string[] none));
                Assert.Empty(none);
            }
        }

        [Fact]
        public void SendFeature_ReachesTheEventCallbackAndIsKept()
        {
            var events = new List<(CmDeviceEvent evt, Guid uid, int feat, int param, int data, string text)>();
            // The text arrives as a pointer and becomes a string through Utf8PtrToString, and the
            // asserts below check that the non-ASCII text comes through unchanged.
            CmEventCallback cb = (e, uid, feat, param, data, str, usr) => events.Add((e, uid, feat, param, data, Utf8PtrToString(str)));
            using (var svc = new JokkooSdkService(() => "0x0c76"))
            {
                Assert.True(svc.GetDevice(out Guid[] uids));
                Assert.True(svc.RegisterEvent(cb, IntPtr.Zero));
                // Feature and parameter ids come back in the event as plain numbers:
                // PlaybackEqMode with Name gives 0x02 and 0x02, and DynamicBass with Level gives
                // 0x12 and 0x01.
                Assert.True(svc.SendFeature(uids[0], (int)JokkooFeatId.PlaybackEqMode, (int)EqModeParam.Name, 3, "Rock 搖滾 ♪"));
                Assert.True(svc.SendFeature(uids[0], (int)JokkooFeatId.DynamicBass, (int)DynamicBassParam.Level, 7, ""));
                Assert.Equal((CmDeviceEvent.Notified, uids[0], 0x02, 0x02, 3, "Rock 搖滾 ♪"), events[0]);
                Assert.Equal((CmDeviceEvent.Notified, uids[0], 0x12, 0x01, 7, ""), events[1]);
                // The last value sent is kept as a property named from both ids in two-digit hex.
                // For example, 0x02 and 0x02 give Feature_02_02, which is read back as a string
                // because text was sent.
                Assert.True(svc.GetProperty(uids[0], "Feature_02_02", out string[] name));
                Assert.Equal("Rock 搖滾 ♪", name[0]);
                Assert.True(svc.GetProperty(uids[0], "Feature_12_01", out int[] level));
                Assert.Equal(new[] { 7 }, level);

                Assert.True(svc.DeregisterEvent());
                // After DeregisterEvent the send still succeeds but adds no event, so the count
                // stays at two. This call uses the overload without text.
                Assert.True(svc.SendFeature(uids[0], (int)JokkooFeatId.DynamicBass, (int)DynamicBassParam.Level, 8));
                Assert.Equal(2, events.Count);
            }
            // The delegate was handed to native code, and KeepAlive stops the collector from
            // reclaiming it before the service is disposed.
            GC.KeepAlive(cb);
        }

        [Fact]
        public void Reset_ThenTheServiceInitializesAgain()
        {
            int created = 0;
            using (var svc = new JokkooSdkService(() => "0C76", () => { created++; return new CmJokkooSDK(); }))
            {
                // Reset before any use succeeds without creating an SDK, so created stays 0.
                Assert.True(svc.Reset());
                Assert.Equal(0, created);
                Assert.True(svc.GetDevice(out Guid[] uids));
                Assert.True(svc.SendFeature(uids[0], (int)JokkooFeatId.Led, (int)LedParam.Speed, 30, ""));
                // After this Reset, the next call creates a second SDK, so created reaches 2. The
                // speed of 30 set earlier is still read back, so feature values outlive the reset.
                Assert.True(svc.Reset());
                Assert.True(svc.GetProperty(uids[0], "Feature_C0_03", out int[] speed));
                Assert.Equal(new[] { 30 }, speed);
                Assert.Equal(2, created);
            }
        }

        [Fact]
        public void Dispose_DeinitializesAndRefusesLaterCalls()
        {
            var svc = new JokkooSdkService(() => "0C76");
            Assert.True(svc.GetDevice(out Guid[] uids));
            svc.Dispose();
            // The native library was deinitialized: it lists no device any more.
            Assert.False(Zalrerel.CmJokkoo.GetDevice(out _, out CmErr2 err));
            Assert.Equal(CmErr2.DeviceError, err);
            Assert.False(svc.GetDevice(out Guid[] after));
            Assert.Empty(after);
            Assert.False(svc.Reset());
            // A second Dispose must not throw.
            svc.Dispose();
        }

        [Theory]
        [InlineData("")]
        [InlineData("0xZZ")]
        public void BadVid_FailsWithoutTouchingTheSdkAndIsAskedAgain(string badVid)
        {
            int created = 0;
            var vids = new Queue<string>(new[] { badVid, "0x0C76" });
            // The provider is called again on each attempt: the first call gets the bad string and
            // the second gets a valid VID.
            using (var svc = new JokkooSdkService(() => vids.Dequeue(), () => { created++; return new CmJokkooSDK(); }))
            {
                Assert.False(svc.GetDevice(out Guid[] none));
                Assert.Empty(none);
                // created stays 0 because a VID that fails to parse stops the call before the SDK
                // factory runs.
                Assert.Equal(0, created);
                Assert.True(svc.GetDevice(out Guid[] uids));
                Assert.Equal(2, uids.Length);
            }
        }
    }
}
