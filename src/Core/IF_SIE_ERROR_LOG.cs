/*
 * Holds one error record tying an error type and description to a VIN, dealer and file name.
 */
namespace OBTETIX.CoreSIE
{
    public class IF_SIE_ERROR_LOG
    {
        public string ERROR_TYPE { get; set; }
        public string VIN { get; set; }
        public string DEALER_ID { get; set; }
        public string FILENAME { get; set; }
        public string ERROR_DESCRIPTION { get; set; }
    }
}
