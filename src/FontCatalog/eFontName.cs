/*
 * Lists eight font names as int values 0 through 7, in declaration order.
 */
namespace FontCatalog
{
    public enum eFontName : int
    {
        Tssdeng,
        HanziText,
        Txt,
        China,
        GbBig5,
        Tssdeng2,
        ChineseAlt,
        Complex
    }
}
