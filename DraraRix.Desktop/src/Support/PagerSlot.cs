namespace DraraRix.Desktop.Support
{
    /// <summary>One pager button: a page number, or Gap for an elision (no backing data).</summary>
    public sealed record PagerSlot(int? Number, bool Current)
    {
        public bool Gap => Number is null;
        /// <summary>
        /// Example: 1234 shows as "1,234" in every locale; a gap shows an ellipsis.
        /// </summary>
        public string Text => Number is int n ? n.ToString("#,0", System.Globalization.CultureInfo.InvariantCulture) : "…";
    }
}
