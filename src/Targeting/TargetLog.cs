using System;
using System.Collections.Generic;
using Doppler.GeoConversion;

namespace SolmeRix.Targeting {
  /// <summary>
  /// One target position waiting for the target log: the target's name and its position
  /// estimate. Records are queued on TargetQueue, which is also the lock the TargetLogger takes.
  /// </summary>
  public class TargetLog {
    public static Queue<TargetLog> TargetQueue = new Queue<TargetLog>();

    public TargetLog(string name, PositionEstimate estimate) {
      Name = name;
      Estimate = estimate;
    }

    public string Name { get; private set; }

    public PositionEstimate Estimate { get; private set; }
  }

  /// <summary>
  /// Estimated position of a target at a time, with its circular error probable in metres.
  /// </summary>
  public class PositionEstimate {
    public PositionEstimate(DateTime timeStamp, GeographicalLocation estimatedLocation, double cep) {
      TimeStamp = timeStamp;
      EstimatedLocation = estimatedLocation;
      CEP = cep;
    }

    public DateTime TimeStamp { get; private set; }

    public GeographicalLocation EstimatedLocation { get; private set; }

    /// <summary>
    /// Circular error probable, metres.
    /// </summary>
    public double CEP { get; private set; }
  }
}
