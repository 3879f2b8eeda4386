/*
 * Declares the CmJokkoo SDK calls: setup and teardown, logging, device listing, property reads,
 * event callbacks and feature commands. Every method returns a bool and hands back a CmErr2
 * through an out parameter.
 */
using System;
using Zalrerel;

namespace ElmeZa.UI.Driver.CmJokkoo
{
    public interface ICmJokkooSDK
    {
        bool Initialize(int vid, out Zalrerel.CmJokkoo.CmErr2 cmErr);
        bool Deinitialize(out Zalrerel.CmJokkoo.CmErr2 cmErr);

        bool EnableLog(Zalrerel.CmJokkoo.CmLogType logType, string logPath, Zalrerel.CmJokkoo.CmLogCallback logCallback, IntPtr usrDat, out Zalrerel.CmJokkoo.CmErr2 cmErr);
        bool DisableLog(out Zalrerel.CmJokkoo.CmErr2 cmErr);

        /// <summary>
        /// The Guids returned here are the devUid values that GetProperty and SendFeature take to
        /// address one device.
        /// </summary>
        bool GetDevice(out Guid[] devUid, out Zalrerel.CmJokkoo.CmErr2 cmErr);
        bool GetProperty(Guid devUid, string prop, out int[] dat, out Zalrerel.CmJokkoo.CmErr2 cmErr);
        bool GetProperty(Guid devUid, string prop, out string[] dat, out Zalrerel.CmJokkoo.CmErr2 cmErr);
        bool RegisterEvent(Zalrerel.CmJokkoo.CmEventCallback evtCallback, IntPtr usrDat, out Zalrerel.CmJokkoo.CmErr2 cmErr);
        bool DeregisterEvent(out Zalrerel.CmJokkoo.CmErr2 cmErr);
        bool SendFeature(Guid devUid, int featId, int paramId, int data, string utf8Str, out Zalrerel.CmJokkoo.CmErr2 cmErr);
        bool ToCsWrapArray(Zalrerel.CmJokkoo.CmDataType2 cmDatType, int arrLen, IntPtr arrDat, out object csArrDat, out Zalrerel.CmJokkoo.CmErr2 cmErr);
    }
}
