/*
 * Holds board settings read from JSON request bodies. Every member is nullable, so a field left
 * out of the JSON stays null.
 */
using Newtonsoft.Json;

namespace BoardService
{
    public class ConfigObj
    {
        public double? PenThickness { get; set; }
        public string PenColor { get; set; }
        public string Background { get; set; }
        public string BackgroundImage { get; set; }
        public bool? UseInkRecognization { get; set; }
        public bool? TopMost { get; set; }
    }
}
