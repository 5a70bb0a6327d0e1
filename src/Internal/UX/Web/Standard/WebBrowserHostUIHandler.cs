using System.Reflection;
using System.Windows.Controls;
using System.Windows.Navigation;

namespace Intuit.Spc.Authorization.Internal.UX.Web.Standard
{
  /// <summary>
  /// Applies the host settings to the WPF browser control: script error dialogs through the
  /// underlying ActiveX browser's Silent property, and the context menu through each loaded
  /// document's oncontextmenu handler.
  /// </summary>
  internal class WebBrowserHostUIHandler
  {
    private readonly WebBrowser mWebBrowser;

    public WebBrowserHostUIHandler(WebBrowser webBrowser)
    {
      mWebBrowser = webBrowser;
      IsWebBrowserContextMenuEnabled = true;
      mWebBrowser.Navigated += WebBrowser_Navigated;
      mWebBrowser.LoadCompleted += WebBrowser_LoadCompleted;
    }

    public bool IsWebBrowserContextMenuEnabled { get; set; }

    public bool ScriptErrorsSuppressed { get; set; }

    private void WebBrowser_Navigated(object sender, NavigationEventArgs e)
    {
      // The ActiveX browser exists only once the control has navigated.
      FieldInfo field = typeof(WebBrowser).GetField("_axIWebBrowser2", BindingFlags.Instance | BindingFlags.NonPublic);
      object axIWebBrowser2 = field?.GetValue(mWebBrowser);
      axIWebBrowser2?.GetType().InvokeMember("Silent", BindingFlags.SetProperty, null, axIWebBrowser2, new object[] { ScriptErrorsSuppressed });
    }

    private void WebBrowser_LoadCompleted(object sender, NavigationEventArgs e)
    {
      if (!IsWebBrowserContextMenuEnabled)
      {
        mWebBrowser.InvokeScript("eval", "document.oncontextmenu = function () { return false; };");
      }
    }
  }
}
