/*
 * Defines the abstract browser host, a WPF Grid whose navigation methods each concrete browser
 * implements, and the events it raises through protected On methods. The event argument types keep
 * their data internal. Navigating args carry a Cancel flag that subscribers set and the raiser
 * reads back, Navigated args say whether the sign-in page seemed to load, and PasswordRegistered
 * carries the password from the page. Each On method does nothing when no handler is attached.
 */
using System;
using Intuit.Spc.Authorization.UX;

namespace Intuit.Spc.Authorization.Internal.UX.Web
{
  public class NetworkProblemEventArgs : EventArgs
  {
    public NetworkProblemEventArgs()
    {
    }
  }

  public class PasswordRegisteredEventArgs : EventArgs
  {
    internal PasswordRegisteredEventArgs(String password)
    {
      Password = password;
    }

    internal String Password { get; private set; }
  }

  internal abstract class WebBrowserBase : System.Windows.Controls.Grid
  {
    internal abstract void Navigate(Uri source);

    internal abstract bool CanGoBack();
    internal abstract void GoBack();

    internal event EventHandler<WebBrowserNavigatingEventArgs> Navigating;
    protected void OnNavigating(WebBrowserNavigatingEventArgs eventArgs)
    {
      Navigating?.Invoke(this, eventArgs);
    }

    internal event EventHandler<WebBrowserNavigatedEventArgs> Navigated;
    protected void OnNavigated(WebBrowserNavigatedEventArgs eventArgs)
    {
      Navigated?.Invoke(this, eventArgs);
    }

    internal event EventHandler<PasswordRegisteredEventArgs> PasswordRegistered;
    protected void OnPasswordRegistered(PasswordRegisteredEventArgs eventArgs)
    {
      PasswordRegistered?.Invoke(this, eventArgs);
    }

    internal event EventHandler<NetworkProblemEventArgs> NetworkProblemOccurred;
    protected void OnNetworkProblemOccurred(NetworkProblemEventArgs eventArgs)
    {
      NetworkProblemOccurred?.Invoke(this, eventArgs);
    }

    internal event EventHandler<LearnMoreRequestedEventArgs> LearnMoreRequested;
    protected void OnLearnMoreRequested(LearnMoreRequestedEventArgs eventArgs)
    {
      LearnMoreRequested?.Invoke(this, eventArgs);
    }
  }

  public class WebBrowserNavigatedEventArgs : EventArgs
  {
    internal Uri Uri { get; set; }

    internal bool IntuitWebPageLoadedCorrectly { get; set; }
  }

  public class WebBrowserNavigatingEventArgs : EventArgs
  {
    internal Uri Uri { get; set; }
    /// <summary>
    /// Subscribers set this to true to stop the navigation; StandardWebBrowser copies it to the WPF
    /// event after all handlers have run.
    /// </summary>
    internal Boolean Cancel { get; set; }
  }
}
