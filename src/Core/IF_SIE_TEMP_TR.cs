/*
 * Holds one item record under a FILENAME and integer ITEM_NO; every other field, including prices
 * and dates, is kept as a string, so callers must parse them.
 */
namespace OBTETIX.CoreSIE
{
    public class IF_SIE_TEMP_TR
    {
        public string FILENAME { get; set; }
        public int ITEM_NO { get; set; }
        public string DEALER_ID { get; set; }
        public string DELIVERY_NO { get; set; }
        public string DELIVERY_DATE { get; set; }
        public string VIN { get; set; }
        public string MODEL_CODE { get; set; }
        public string COLOR_CODE { get; set; }
        public string ENGINE_NO { get; set; }
        public string KEY_NO { get; set; }
        public string DUEDATE { get; set; }
        public string NETPRICE { get; set; }
        public string VATPRICE { get; set; }
        public string TOTPRICE { get; set; }
        public string PRICELIST { get; set; }
        public string TAX_NO { get; set; }
        public string TAX_DATE { get; set; }
        public string TAX_RECV_DATE { get; set; }
        /// <summary>
        /// Unlike STOCKIN_COMPLETE in IF_SIE_TEMP_HD, this one is a string.
        /// </summary>
        public string STOCKIN_COMPLETE { get; set; }
    }
}
