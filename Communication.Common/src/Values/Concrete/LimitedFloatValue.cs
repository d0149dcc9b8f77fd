/*
 * A double-precision FloatValue that carries optional minimum and maximum reference values. The
 * constructor stores the bounds as given and does not check or clamp the value against them.
 */
namespace Communication.Common.Values.Concrete;

using System;
using System.Text.Json.Serialization;
using Common.Values.Descriptor;

[Serializable]
public class LimitedFloatValue : FloatValue
{
  [JsonConstructor]
  public LimitedFloatValue(string id, DateTime timeStamp, double value, bool isEditable, double? minRefValue,
    double? maxRefValue)
    : base(id, timeStamp, value, isEditable, FloatType.Double)
  {
    this.MinRefValue = minRefValue;
    this.MaxRefValue = maxRefValue;
  }

  public double? MinRefValue { get; }

  public double? MaxRefValue { get; }
}
