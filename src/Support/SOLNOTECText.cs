global using static SOLNOTEC.Support.SOLNOTECText;

namespace SOLNOTEC.Support
{
    /// <summary>
    /// The code's hidden-string lookup. Its table is not part of this source: each index gives a
    /// stable placeholder made from the index alone.
    /// </summary>
    public static class SOLNOTECText
    {
        public static string cs(int index)
            => "cs" + index;
    }
}
