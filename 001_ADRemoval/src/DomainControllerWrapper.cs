/*
 * Describes a domain controller connection for display. A null or empty Message means success and
 * gives a default text and the ok image; otherwise the message and the warn image are shown.
 */
using System;
using System.Windows;

namespace ADRemoval {
  public class DomainControllerWrapper : DependencyObject {
    public string Hostname { get; set; }
    public string Message { get; set; }

    public string DisplayMessage {
      get {
        if (string.IsNullOrEmpty(Message)) {
          return "Successfully connected.";
        }

        return Message;
      }
    }

    public System.Windows.Media.ImageSource Status {
      get {
        if (string.IsNullOrEmpty(Message)) {
          // A new image is created on every read.
          return new System.Windows.Media.Imaging.BitmapImage(new Uri("pack://application:,,,/ADRemoval;component/Images/ok.png"));
        }

        return new System.Windows.Media.Imaging.BitmapImage(new Uri("pack://application:,,,/ADRemoval;component/Images/warn.png"));
      }
    }
  }
}
