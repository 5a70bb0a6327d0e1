// Stand-in for the IE HTML document interop (mshtml.HTMLDocument): only the member the library calls.
namespace mshtml
{
    /// <summary>
    /// An HTML document shown by the browser control.
    /// </summary>
    public interface HTMLDocument
    {
        /// <summary>
        /// The document's title.
        /// </summary>
        string title { get; }
    }
}
