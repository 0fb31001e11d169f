/*
 * Holds a header record: file name, a date kept as text, and two integer fields.
 */
namespace OBTETIX.CoreSIE
{
    public class IF_SIE_TEMP_HD
    {
        public string FILENAME { get; set; }
        public string IFDATE { get; set; }
        public int TOTAL_VIN { get; set; }
        public int STOCKIN_COMPLETE { get; set; }
    }
}
