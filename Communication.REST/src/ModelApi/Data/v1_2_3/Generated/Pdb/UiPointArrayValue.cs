/*
 * Describes a set of UI points with axis limits, increments, step widths and the data minimum and
 * maximum on each axis. Through UiValue it also inherits Editable, FullName and Type.
 */
using Newtonsoft.Json;
using System;
using int32_t = global::System.Int32;
using int8_t = global::System.SByte;
using int16_t = global::System.Int16;
using int64_t = global::System.Int64;
using Int32 = global::System.Int32;

#pragma warning disable 1591

namespace Communication.REST.ModelApi.Data.v1_2_3.Generated.Pdb
{
    /// <summary>
    /// All thirteen own members are Required.Always, so any missing one, or a null Value, makes
    /// deserialization throw.
    /// </summary>
    [JsonConverter(typeof(BaseModelJsonConverter))]
    internal class UiPointArrayValue : UiValue
    {
        /// <summary>
        /// Must be a JSON object with "_Type" "UiPointValues", whose own Points array is also
        /// required.
        /// </summary>
        [JsonProperty("Value", Required = Required.Always)]
        public UiPointValues Value { get; set; }
        /// <summary>
        /// No relation between minimum, maximum, increment and step is checked here, so XAxisMin
        /// above XAxisMax is read as given.
        /// </summary>
        [JsonProperty("XAxisMin", Required = Required.Always)]
        public double XAxisMin { get; set; }
        [JsonProperty("XAxisMax", Required = Required.Always)]
        public double XAxisMax { get; set; }
        [JsonProperty("YAxisMin", Required = Required.Always)]
        public double YAxisMin { get; set; }
        [JsonProperty("YAxisMax", Required = Required.Always)]
        public double YAxisMax { get; set; }
        [JsonProperty("XAxisIncrement", Required = Required.Always)]
        public double XAxisIncrement { get; set; }
        [JsonProperty("YAxisIncrement", Required = Required.Always)]
        public double YAxisIncrement { get; set; }
        [JsonProperty("YAxisStepWidth", Required = Required.Always)]
        public double YAxisStepWidth { get; set; }
        [JsonProperty("XAxisStepWidth", Required = Required.Always)]
        public double XAxisStepWidth { get; set; }
        [JsonProperty("XMinValue", Required = Required.Always)]
        public double XMinValue { get; set; }
        [JsonProperty("XMaxValue", Required = Required.Always)]
        public double XMaxValue { get; set; }
        [JsonProperty("YMinValue", Required = Required.Always)]
        public double YMinValue { get; set; }
        [JsonProperty("YMaxValue", Required = Required.Always)]
        public double YMaxValue { get; set; }
    }
}
