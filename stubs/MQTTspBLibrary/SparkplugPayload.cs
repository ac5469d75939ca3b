// Replacement for MQTTspBLibrary's Sparkplug B payload classes (the maker's library is not served):
// protobuf-net contracts with Sparkplug B's field numbers, holding only the fields the simulator uses.
using System.Collections.Generic;
using ProtoBuf;

namespace MQTTspBLibrary.Com.Cirruslink.Sparkplug.Protobuf
{
    [ProtoContract]
    public class Payload
    {
        [ProtoMember(1, Name = "timestamp")]
        public ulong Timestamp { get; set; }

        [ProtoMember(2, Name = "metrics")]
        public List<Metric> Metric { get; set; } = new List<Metric>();

        /// <summary>
        /// Nullable so that a seq of 0 (NBIRTH) is still written.
        /// </summary>
        [ProtoMember(3, Name = "seq")]
        public ulong? Seq { get; set; }
    }

    /// <summary>
    /// The value fields are nullable: only the one that the datatype calls for is written, even
    /// when it holds 0 or false.
    /// </summary>
    [ProtoContract]
    public class Metric
    {
        [ProtoMember(1, Name = "name")]
        public string Name { get; set; }

        [ProtoMember(3, Name = "timestamp")]
        public ulong Timestamp { get; set; }

        [ProtoMember(4, Name = "datatype")]
        public uint Datatype { get; set; }

        [ProtoMember(7, Name = "is_null")]
        public bool IsNull { get; set; }

        [ProtoMember(10, Name = "int_value")]
        public uint? IntValue { get; set; }

        [ProtoMember(11, Name = "long_value")]
        public ulong? LongValue { get; set; }

        [ProtoMember(12, Name = "float_value")]
        public float? FloatValue { get; set; }

        [ProtoMember(13, Name = "double_value")]
        public double? DoubleValue { get; set; }

        [ProtoMember(14, Name = "boolean_value")]
        public bool? BooleanValue { get; set; }

        [ProtoMember(15, Name = "string_value")]
        public string StringValue { get; set; }
    }
}
