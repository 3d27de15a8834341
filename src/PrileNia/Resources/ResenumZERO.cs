/*
 * Groups three enums and a struct of three strings, shared as plain values.
 */
namespace PrileNia.Resources
{
    public enum LangsIdx { zh_CN, zh_TW, en_US }
    public struct ChipObj
    {
        public string Manufacturer;
        public string Model;
        public string Description;
    }
    /// <summary>
    /// UNKNOW is 0, so a default OTPLockState reads as UNKNOW.
    /// </summary>
    public enum OTPLockState { UNKNOW, NO, YES }
    public enum EraseModeEnum { Chip, Sector, Block32KB, Block64KB }
}
