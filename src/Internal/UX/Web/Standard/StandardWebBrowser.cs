/*
 * Hosts the WPF WebBrowser control inside the WebBrowserBase grid and maps its navigation events
 * and the page script's callbacks onto the base class events. The constructor wires up the
 * control, the ObjectForScripting and a host UI handler. Navigating lets subscribers cancel a
 * navigation, and Navigated reports whether the sign-in page appears to have loaded. Dispose calls
 * StandardWebBrowserCompatibility to undo what ConfigureAsNeeded set up in the constructor.
 */
using Intuit.Spc.Authorization.Internal.Tracing;
using Intuit.Spc.Authorization.UX;
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Navigation;
using System.Windows.Threading;

namespace Intuit.Spc.Authorization.Internal.UX.Web.Standard
{
  internal class StandardWebBrowser : WebBrowserBase, IDisposable
  {
    private WebBrowser mWebBrowser;
    private WebBrowserHostUIHandler mWebBrowserHostUIHandler;
    private ObjectForScripting mObjectForScripting;
    private bool disposedValue;

    public Uri SignInPageBaseUrl { get; set; }

    internal StandardWebBrowser()
    {
      StandardWebBrowserCompatibility.ConfigureAsNeeded();

      mWebBrowser = new WebBrowser();
      Children.Add(mWebBrowser);
      mWebBrowser.Margin = new Thickness(0);
      // A NaN height together with stretch alignment lets the control fill the grid cell instead
      // of taking a fixed size.
      mWebBrowser.Height = Double.NaN;
      mWebBrowser.VerticalAlignment = VerticalAlignment.Stretch;
      mWebBrowser.HorizontalAlignment = HorizontalAlignment.Stretch;

      mWebBrowser.Loaded += WebBrowser_Loaded;
      mWebBrowser.Navigating += WebBrowser_Navigating;
      mWebBrowser.Navigated += WebBrowser_Navigated;

      mObjectForScripting = new ObjectForScripting();
      mObjectForScripting.PasswordRegistered += ObjectForScripting_PasswordRegistered;
      mObjectForScripting.NetworkProblemOccurred += ObjectForScripting_NetworkProblemOccurred;
      mObjectForScripting.LearnMoreRequested += ObjectForScripting_LearnMoreRequested;
      // Page script reaches this object through window.external, and its calls come back as the
      // events subscribed above.
      mWebBrowser.ObjectForScripting = mObjectForScripting;

      mWebBrowser.PreviewKeyDown += WebBrowser_PreviewKeyDown;

      mWebBrowserHostUIHandler = new WebBrowserHostUIHandler(mWebBrowser);
      // The browser's context menu is available only while a debugger is attached; script error
      // dialogs are always suppressed.
      if (!(System.Diagnostics.Debugger.IsAttached))
      {
        mWebBrowserHostUIHandler.IsWebBrowserContextMenuEnabled = false;
      }
      mWebBrowserHostUIHandler.ScriptErrorsSuppressed = true;
    }

    private void WebBrowser_Loaded(object sender, RoutedEventArgs e)
    {
    }

    private void WebBrowser_PreviewKeyDown(object sender, KeyEventArgs e)
    {
      // Marking the key as handled keeps the browser from acting on Ctrl+N or Ctrl+O; all other
      // keys and combinations pass through.
      if (e.Key == Key.N || e.Key == Key.O)
      {
        if (Keyboard.Modifiers.HasFlag(ModifierKeys.Control))
        {
          // Block use of Control+N and Control+O
          e.Handled = true;
        }
      }
    }

    protected virtual void Dispose(bool disposing)
    {
      // Runs only once, so a second call does nothing; Dispose(false) only sets the flag.
      if (!disposedValue)
      {
        if (disposing)
        {
          StandardWebBrowserCompatibility.RestorePreviousConfiguration();
        }

        disposedValue = true;
      }
    }
    
    public void Dispose()
    {
      Dispose(true);
    }

    private void WebBrowser_Navigating(object sender, NavigatingCancelEventArgs e)
    {
      var eventArgs = new WebBrowserNavigatingEventArgs();
      eventArgs.Uri = e.Uri;
      OnNavigating(eventArgs);
      // Only a true Cancel is copied back, so subscribers can stop a navigation but cannot resume
      // one that was already cancelled.
      if (eventArgs.Cancel)
      {
        e.Cancel = true;
      }
    }

    private void WebBrowser_Navigated(object sender, NavigationEventArgs e)
    {
      WebBrowserNavigatedEventArgs eventArgs = new WebBrowserNavigatedEventArgs();
      eventArgs.Uri = e.Uri;
      eventArgs.IntuitWebPageLoadedCorrectly = DidIntuitPageAppearToLoadCorrectly(e.Uri);
      OnNavigated(eventArgs);
    }

    private void ObjectForScripting_PasswordRegistered(object sender, PasswordRegisteredEventArgs e)
    {
      OnPasswordRegistered(e);
    }

    private void ObjectForScripting_NetworkProblemOccurred(object sender, NetworkProblemEventArgs e)
    {
      OnNetworkProblemOccurred(e);
    }

    private void ObjectForScripting_LearnMoreRequested(object sender, LearnMoreRequestedEventArgs e)
    {
      OnLearnMoreRequested(e);
    }

    internal override bool CanGoBack()
    {
      // CanGoBack, GoBack and Navigate pass straight through to the wrapped control.
      return mWebBrowser.CanGoBack;
    }

    internal override void GoBack()
    {
      mWebBrowser.GoBack();
    }

    internal override void Navigate(Uri source)
    {
      mWebBrowser.Navigate(source);
    }

    private bool DidIntuitPageAppearToLoadCorrectly(Uri uri)
    {
      // If this html document is our Intuit login page...
      mshtml.HTMLDocument document = mWebBrowser.Document as mshtml.HTMLDocument;
      if (document != null && String.Compare(SignInPageBaseUrl.AbsolutePath, uri.AbsolutePath, false) == 0 && document.title.Contains("Intuit"))
      {
        // ...we consider it loaded correctly
        return true;
      }

      // If this is an "unavailable resource" (res://) page loaded by the IE browser control...
      mshtml.IHTMLDocument2 document2 = mWebBrowser.Document as mshtml.IHTMLDocument2;
      if (document2 != null && document2.url != null && (document2.url.StartsWith("res:")))
      {
        // ...we know it didn't load correctly
        return false;
      }

      // Other (hopefully rare) cases: if document is null, or url is null, or the title doesn't contain 'Intuit'...
      return true; // ...we assume it loaded correctly, just to not interfere
    }

  }
}
