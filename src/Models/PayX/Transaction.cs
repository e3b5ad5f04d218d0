/*
 * Holds one card transaction's details as plain get/set properties with no logic. Members prefixed
 * f are typed inconsistently: some are strings (fCanVoid, fAuthorized, fRefunded) and others ints
 * (fVoided, fClosed, fBatchError), so each must be read in its own type. Money-like members such
 * as lAmount, lTipAmount and lCashOut are ints, and no unit is stated here.
 */
namespace WelraRix.Eftpos.PayXCloudLink.Models.PayX
{
    public class Transaction
    {
        public   string fCanGoOffline    { get; set; } 
        public   string szMaskedCardNumber    { get; set; } 
        public   string lszApprovalCode    { get; set; } 
        public   string fCardHolderStatesCVVnotOnCard    { get; set; } 
        public   string fCanVoid    { get; set; } 
        public   int IdShift    { get; set; } 
        /// <summary>
        /// Success is a string, so any check on it is a text comparison, not a bool test.
        /// </summary>
        public   string Success    { get; set; } 
        public   string szCardHolderName    { get; set; } 
        public   int iReversalReason    { get; set; } 
        public   int iCardType    { get; set; } 
        public   string lszSTAN    { get; set; } 
        public   string lszCardLogo    { get; set; } 
        public   string TxnType    { get; set; } 
        /// <summary>
        /// As an int, lAmount is limited to about 2.1 billion of whatever unit is used.
        /// </summary>
        public   int lAmount    { get; set; } 
        public   int IdShiftName    { get; set; } 
        public   string fCardNotPresentMail    { get; set; } 
        public   string fCanPreAuthComplete    { get; set; } 
        public   int byCDCVM    { get; set; } 
        public   string fCanAdjust    { get; set; } 
        public   int lCashOutFee    { get; set; } 
        public   int fsModify    { get; set; } 
        public   int iNoCVVOption    { get; set; } 
        public   int iEntryMode    { get; set; } 
        public   int iAccountType    { get; set; } 
        public   string fSignature    { get; set; } 
        public   string lszEndCardNumber    { get; set; } 
        public   int iPaymentType    { get; set; } 
        public   int lCashOut    { get; set; } 
        public   int fClosed    { get; set; } 
        public   string szAuthorizationResponseCode    { get; set; } 
        /// <summary>
        /// Time and Date are kept as separate unparsed strings, and no format is enforced here.
        /// </summary>
        public   string Time    { get; set; } 
        public   int iCurrencyCode    { get; set; } 
        public   string szReferenceNumber    { get; set; } 
        public   int lDiscount    { get; set; } 
        public   string fCardNotPresentPhone    { get; set; } 
        public   string lszCustomerReference    { get; set; } 
        public   int ReceiptType    { get; set; } 
        public   string Merchant    { get; set; } 
        public   int lDonationAmount    { get; set; } 
        public   int iReward    { get; set; } 
        public   string fAuthorized    { get; set; } 
        public   int lTipAmount    { get; set; } 
        public   string fCanVoidPreAuthComplete    { get; set; } 
        public   int PID    { get; set; } 
        public   int lAuthorizedTotal    { get; set; } 
        public   string Date    { get; set; } 
        public   string szQRCode    { get; set; } 
        public   int byPinType    { get; set; } 
        public   int lSurChargeTax    { get; set; } 
        /// <summary>
        /// fVoided is an int while fRefunded on the next line is a string, despite the shared
        /// prefix.
        /// </summary>
        public   int fVoided    { get; set; } 
        public   string fRefunded    { get; set; } 
        public   int byPinStatus    { get; set; } 
        public   int fBatchError    { get; set; } 
        public   int iCustomerLanguage    { get; set; } 
        public   string ReceiptData    { get; set; } 
        public   string ResponseText    { get; set; } 
        public   string fCardNotPresent    { get; set; } 
        /// <summary>
        /// As an int, lDiscountPercent holds whole numbers only, so a value like 12.5 cannot be
        /// stored.
        /// </summary>
        public   int lDiscountPercent    { get; set; } 
    }
}
