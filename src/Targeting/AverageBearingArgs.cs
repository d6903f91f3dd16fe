/*
 * Event data that hands a list of averaged bearings to handlers.
 */
using System;
using System.Collections.Generic;
using SolmeRix.Data;

namespace SolmeRix.Targeting {
  public class AverageBearingArgs : EventArgs {
    public List<Bearing> AverageBearings { get; set;}
  }
}
