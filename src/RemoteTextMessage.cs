/*
 * Holds one text message sent to or received from a GeoSource, stamped with the synchronized clock
 * at construction; source must be set before DisplayText is read.
 */
using System;
using SolmeRix.Collectors;

namespace SolmeRix {
  public class RemoteTextMessage {
    public enum RemoteTextMessageType { Sent, Received }

    private DateTime timeStamp;

    public string message { get; set; }
    public RemoteTextMessageType type { get; set; }
    public GeoSource source { get; set; }

    public RemoteTextMessage() {
      timeStamp = TimeSynchronizer.Now;
    }

    public string DisplayText {
      get {
        return timeStamp.ToString("HH:mm:ss") + " " + source.Name + "->" + message + "\n";
      }
    }
  }
}
