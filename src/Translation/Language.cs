/*
 * Holds the two-letter language alias that picks a string resource.
 */
namespace MovieMaker.Translation
{
    public class Language
    {
        public string Alias { get; set; }
    }
}
