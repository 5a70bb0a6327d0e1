// Stand-in for the IE HTML document interop (mshtml.IHTMLDocument2): only the member the library calls.
namespace mshtml
{
    /// <summary>
    /// An HTML document shown by the browser control.
    /// </summary>
    public interface IHTMLDocument2
    {
        /// <summary>
        /// The document's address.
        /// </summary>
        string url { get; }
    }
}
