/*
 * Shared string values: two toast identifiers, two package family names, the requesting-component
 * name placed in queued messages, and a registry key path.
 */
namespace SsPromoter
{
    class Constants
    {
        public static readonly string _ToastMessageEnableGuid = "1C2C38A4-DDC3-26BC-7724-CEFB11524156";
        public static readonly string _ToastMessageUpdateGuid = "1D4A56B7-ABC5-173F-DE54-3BD27461FF15";
        /// <summary>
        /// Program compares the family name of each installed package with this exact string.
        /// </summary>
        public static readonly string VantagePfn = "E046963F.LenovoCompanion_k1h2ywk1493x8";
        public static readonly string SettingsEnterprisePfn = "E046963F.LenovoSettingsforEnterprise_k1h2ywk1493x8";
        public static readonly string _requestingComponent = "LenovoSmartStandby";
        public static readonly string MyRegKey = "Software\\Lenovo\\SmartStandby";
    }
}
