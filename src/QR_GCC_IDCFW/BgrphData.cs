namespace QR_GCC_IDCFW
{
    /// <summary>
    /// this class is a data transfer class, all the data is retrived from the card is stored here
    /// to be passed to the presentation layer   
    /// </summary>
    public class BgrphData
    {
        /// <summary>
        /// Public fields filled once by the constructor. Any of them may be null when the tag was
        /// not found on the card.
        /// </summary>
        public string QID_En;
        public string CSN;
        public string Name_Ar;
        public string Name_En;
        public string Nationality_Ar;        
        public string Nationality_En;        
        public string DateOfExpiry;        
        public string DateOfBirth;        
        public string PlaceOfBirth_Ar;        
        public string PlaceOfBirth_En;        
        /// <summary>
        /// Holds the UTF-8 text decoded from tag 26. The value is not checked against any set of
        /// allowed codes.
        /// </summary>
        public string Sex;
        public BgrphData(string QID_En, string CSN, string Name_Ar, string Name_En, string Nationality_Ar, string Nationality_En, string DateOfExpiry, string DateOfBirth, string PlaceOfBirth_Ar, string PlaceOfBirth_En, string Sex)
        {
            this.QID_En = QID_En;
            this.CSN = CSN;
            this.Name_Ar = Name_Ar;
            this.Name_En = Name_En;
            this.Nationality_Ar = Nationality_Ar;
            this.Nationality_En = Nationality_En;
            this.DateOfExpiry = DateOfExpiry;
            this.DateOfBirth = DateOfBirth;
            this.PlaceOfBirth_Ar = PlaceOfBirth_Ar;
            this.PlaceOfBirth_En = PlaceOfBirth_En;
            this.Sex = Sex;
        }
    }
}
