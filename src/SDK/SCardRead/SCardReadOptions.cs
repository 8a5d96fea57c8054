/*
 * Mutable settings: switches for data groups and silent reading, a reader index and name, an
 * output format and a validation switch.
 */
using System.ComponentModel;

namespace GALBENO.GOV.SELRODEX.Smartcard.SDK.SCardRead
{
    public sealed class SCardReadOptions
    {
        /// <summary>
        /// DefaultValue is metadata only and sets nothing, so these flags start false from the bool
        /// default.
        /// </summary>
        [DefaultValue(false)]
        public bool ReadCardInfo { get; set; }
        
        [DefaultValue(false)]
        public bool ReadPersonalInfo { get; set; }

        [DefaultValue(false)]
        public bool ReadAddressDetails { get; set; }

        [DefaultValue(false)]
        public bool ReadBiometrics { get; set; }

        [DefaultValue(false)]
        public bool ReadEmploymentInfo { get; set; }

        [DefaultValue(false)]
        public bool ReadImmigrationDetails { get; set; }

        [DefaultValue(false)]
        public bool ReadTrafficDetails { get; set; }

        [DefaultValue(false)]
        public bool SilentReading { get; set; }

        /// <summary>
        /// Without an attribute or initialiser this starts at 0 on a new instance.
        /// </summary>
        public short ReaderIndex { get; set; }

        /// <summary>
        /// No initializer, so this is null on a new instance.
        /// </summary>
        public string ReaderName { get; set; }

        /// <summary>
        /// The initializer, not the attribute, sets "JSON".
        /// </summary>
        [DefaultValue("JSON")]
        public string OutputFormat { get; set; } = "JSON";

        [DefaultValue("false")]
        public bool ValidateCard { get; set; }
    }
}
