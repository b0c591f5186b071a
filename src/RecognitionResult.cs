/*
 * One recognition update passed to RecognitionReceived: channel, decoded result, finish flag.
 */
namespace TalvoTec
{
    public class RecognitionResult
    {
        public int channel { get; set; }
        public ASRResult result { get; set; }

        public int finish { get; set; }
    }
}
