/*
 * Lets code post log text in red, blue or black by invoking the PostMessage delegate with a
 * matching brush; if no handler is assigned, messages are silently dropped.
 */
using System;
using System.Windows;
using System.Windows.Media;

namespace Shared
{
  public class ColoredLogViewModel
  {
    public Action<string, SolidColorBrush> PostMessage;

    private void Post(string message, SolidColorBrush color)
    {
      if (PostMessage != null)
          PostMessage(message, color);
    }

    public void PostInRed(string message)
    {
      Post(message, Brushes.Red);
    }

    public void PostInBlue(string message)
    {
      Post(message, Brushes.Blue);
    }

    public void PostInBlack(string message)
    {
      Post(message, Brushes.Black);
    }
  }
}
