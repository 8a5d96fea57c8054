/*
 * Holds the result of one card read. The card's text fields are strings, the photo is raw bytes,
 * ErrorDescription carries a failure message, and MiscellaneousTextData holds any further
 * key/value pairs. That list starts empty, not null, and TextDataList's Add(key, value) wraps each
 * pair in a TextData so callers need not build one.
 */
using System.Collections.Generic;

namespace GALBENO.SELRODEX.Smartcard.Data
{
    /// <summary>
    /// What was read from a card. Serialized whole by XmlSerializer and Json.NET.
    /// </summary>
    public class SmartcardData
    {
        public string IdNumber { get; set; }
        public string CardSerialNumber { get; set; }
        public string EnglishFullName { get; set; }
        public string ArabicFullName { get; set; }
        public string NationalityEnglish { get; set; }
        public string NationalityArabic { get; set; }
        public string DateOfBirth { get; set; }
        public string CardExpiryDate { get; set; }
        public string PlaceOfBirthEnglish { get; set; }
        public string PlaceOfBirthArabic { get; set; }
        public string Sex { get; set; }
        public string AddressEnglish { get; set; }
        public byte[] Photo { get; set; }
        public string ErrorDescription { get; set; }
        public TextDataList MiscellaneousTextData { get; set; } = new TextDataList();
    }

    public class TextDataList : List<TextData>
    {
        /// <summary>
        /// Only appends, so a key that is already in the list is added a second time rather than
        /// replaced.
        /// </summary>
        public void Add(string key, string value)
        {
            Add(new TextData { Key = key, Value = value });
        }
    }

    public class TextData
    {
        public string Key { get; set; }
        public string Value { get; set; }
    }
}
