/*
 * Exposes the static Zalrerel.CmJokkoo API through the ICmJokkooSDK interface so that callers
 * depend on the interface rather than the static class. Every member except ToCsWrapArray forwards
 * its arguments and out values unchanged.
 */
using System;
using static Zalrerel.CmJokkoo;

namespace ElmeZa.UI.Driver.CmJokkoo
{
    public class CmJokkooSDK : ICmJokkooSDK
    {
        public bool Initialize(int vid, out CmErr2 cmErr) => Zalrerel.CmJokkoo.Initialize(vid, out cmErr);
        public bool Deinitialize(out CmErr2 cmErr) => Zalrerel.CmJokkoo.Deinitialize(out cmErr);
        public bool EnableLog(CmLogType logType, string logPath, CmLogCallback logCallback, IntPtr usrDat, out CmErr2 cmErr) => Zalrerel.CmJokkoo.EnableLog(logType, logPath, logCallback, usrDat, out cmErr);
        public bool DisableLog(out CmErr2 cmErr) => Zalrerel.CmJokkoo.DisableLog(out cmErr);
        public bool GetDevice(out Guid[] devUid, out CmErr2 cmErr) => Zalrerel.CmJokkoo.GetDevice(out devUid, out cmErr);
        public bool GetProperty(Guid devUid, string prop, out int[] dat, out CmErr2 cmErr) => Zalrerel.CmJokkoo.GetProperty(devUid, prop, out dat, out cmErr);
        public bool GetProperty(Guid devUid, string prop, out string[] dat, out CmErr2 cmErr) => Zalrerel.CmJokkoo.GetProperty(devUid, prop, out dat, out cmErr);
        public bool RegisterEvent(CmEventCallback evtCallback, IntPtr usrDat, out CmErr2 cmErr) => Zalrerel.CmJokkoo.RegisterEvent(evtCallback, usrDat, out cmErr);
        public bool DeregisterEvent(out CmErr2 cmErr) => Zalrerel.CmJokkoo.DeregisterEvent(out cmErr);
        public bool SendFeature(Guid devUid, int featId, int paramId, int data, string utf8Str, out CmErr2 cmErr) => Zalrerel.CmJokkoo.SendFeature(devUid, featId, paramId, data, utf8Str, out cmErr);
        /// <summary>
        /// The static conversion reports success only as a bool and has no error-code output, so
        /// this method creates the CmErr2 itself. A true result maps to Ok, and a false result maps
        /// to UnknownError. This keeps the same out-parameter shape as the other interface methods.
        /// </summary>
        public bool ToCsWrapArray(CmDataType2 cmDatType, int arrLen, IntPtr arrDat, out object csArrDat, out CmErr2 cmErr)
        {
            // csArrDat is an out parameter, so it must be definitely assigned. The static call
            // below assigns it again.
            csArrDat = null;
            bool b = Zalrerel.CmJokkoo.ToCsWrapArray(cmDatType, arrLen, arrDat, out csArrDat);
            cmErr = b ? CmErr2.Ok : CmErr2.UnknownError;
            return b;
        }
    }
}
