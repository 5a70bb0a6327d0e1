/*
 * Exposes a COM-visible object that script in the hosted page can call. Each public method wraps
 * its argument in event args and raises the matching internal event, and StandardWebBrowser
 * subscribes to these events and relays them. An event with no handler attached is simply not
 * raised.
 */
using Intuit.Spc.Authorization.Internal.Tracing;
using Intuit.Spc.Authorization.UX;
using System;

namespace Intuit.Spc.Authorization.Internal.UX.Web.Standard
{
  [System.Runtime.InteropServices.ComVisible(true)]
  public class ObjectForScripting
  {
    internal event EventHandler<PasswordRegisteredEventArgs> PasswordRegistered;

    private void OnPasswordRegistered(PasswordRegisteredEventArgs eventArgs)
    {
      PasswordRegistered?.Invoke(this, eventArgs);
    }

    internal event EventHandler<NetworkProblemEventArgs> NetworkProblemOccurred;
    private void OnNetworkProblemOccurred(NetworkProblemEventArgs eventArgs)
    {
      NetworkProblemOccurred?.Invoke(this, eventArgs);
    }
    internal event EventHandler<LearnMoreRequestedEventArgs> LearnMoreRequested;
    private void OnLearnMoreRequested(LearnMoreRequestedEventArgs eventArgs)
    {
      LearnMoreRequested?.Invoke(this, eventArgs);
    }

    public void RegisterPassword(String password)
    {
      // The password is passed through unchanged to subscribers.
      var eventArgs = new PasswordRegisteredEventArgs(password);
      OnPasswordRegistered(eventArgs);
    }

    public void SignalNetworkProblem()
    {
      OnNetworkProblemOccurred(new NetworkProblemEventArgs());
    }

    public void HelpClicked(String context)
    {
      var eventArgs = new LearnMoreRequestedEventArgs(context);
      OnLearnMoreRequested(eventArgs);
    }
  }
}
