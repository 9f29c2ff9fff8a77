/*
 * Request data: device number, test item and measure time.
 */
namespace BKScope
{
    public class ParamRequest
    {
        public string DevNumber { get; set; }
        public string TestItem { get; set; }
        public int MeasureTime { get; set; }
    }
}
