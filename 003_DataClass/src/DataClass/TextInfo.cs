/*
 * Holds a piece of text and the color to show it in.
 */
namespace DataClass
{
    public class TextInfo
    {
        public string text { get; set; }
        public string color { get; set; }
    }
}
