// Stand-in for Lextm.SharpSnmpLib (not served by any registry here): the SNMP data types, object
// identifiers and variables that the service reads from agent answers. Written from the callers.
using System;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Text;

namespace Lextm.SharpSnmpLib
{
    /// <summary>SNMP version; the value is the number sent in the message's version field.</summary>
    public enum VersionCode { V1 = 0, V2 = 1, V3 = 3 }

    /// <summary>BER tags of the SNMP data types and PDUs.</summary>
    public enum SnmpType : byte
    {
        /// <summary>
        /// Each SNMP value reports its BER tag through TypeCode. The four unsigned types share
        /// UnsignedData, and Null is the base of the three exception values. ObjectIdentifier keeps
        /// at least two numeric parts and copies its arrays in and out. It compares and hashes by
        /// those parts.
        /// </summary>
        Integer32 = 0x02, OctetString = 0x04, Null = 0x05, ObjectIdentifier = 0x06, Sequence = 0x30,
        IPAddress = 0x40, Counter32 = 0x41, Gauge32 = 0x42, TimeTicks = 0x43, Opaque = 0x44, Counter64 = 0x46,
        NoSuchObject = 0x80, NoSuchInstance = 0x81, EndOfMibView = 0x82,
        GetRequestPdu = 0xA0, GetNextRequestPdu = 0xA1, ResponsePdu = 0xA2, GetBulkRequestPdu = 0xA5
    }

    /// <summary>Error status values of a response PDU (RFC 3416).</summary>
    public enum ErrorCode
    {
        NoError, TooBig, NoSuchName, BadValue, ReadOnly, GenError, NoAccess, WrongType, WrongLength, WrongEncoding,
        WrongValue, NoCreation, InconsistentValue, ResourceUnavailable, CommitFailed, UndoFailed, AuthorizationError,
        NotWritable, InconsistentName
    }

    public interface ISnmpData
    {
        SnmpType TypeCode { get; }
    }

    public sealed class Integer32 : ISnmpData
    {
        private readonly int _value;
        public Integer32(int value) { _value = value; }
        public SnmpType TypeCode => SnmpType.Integer32;
        public int ToInt32() => _value;
        public override string ToString() => _value.ToString(CultureInfo.InvariantCulture);
    }

    public sealed class OctetString : ISnmpData
    {
        private readonly byte[] _raw;
        public OctetString(string text) { _raw = Encoding.UTF8.GetBytes(text ?? ""); }
        public OctetString(byte[] raw) { _raw = raw; }
        public SnmpType TypeCode => SnmpType.OctetString;
        internal byte[] GetRaw() => _raw;
        public override string ToString() => ToString(Encoding.UTF8);
        public string ToString(Encoding encoding) => encoding.GetString(_raw);
        public PhysicalAddress ToPhysicalAddress() => new PhysicalAddress(_raw);
    }

    /// <summary>Base of the unsigned types (Counter32, Gauge32, TimeTicks, Counter64); ToString gives the number.</summary>
    public abstract class UnsignedData : ISnmpData
    {
        internal readonly ulong Value;
        protected UnsignedData(ulong value) { Value = value; }
        public abstract SnmpType TypeCode { get; }
        public override string ToString() => Value.ToString(CultureInfo.InvariantCulture);
    }

    public sealed class Counter32 : UnsignedData
    {
        public Counter32(uint value) : base(value) { }
        public override SnmpType TypeCode => SnmpType.Counter32;
    }

    public sealed class Gauge32 : UnsignedData
    {
        public Gauge32(uint value) : base(value) { }
        public override SnmpType TypeCode => SnmpType.Gauge32;
    }

    public sealed class TimeTicks : UnsignedData
    {
        public TimeTicks(uint value) : base(value) { }
        public override SnmpType TypeCode => SnmpType.TimeTicks;
    }

    public sealed class Counter64 : UnsignedData
    {
        public Counter64(ulong value) : base(value) { }
        public override SnmpType TypeCode => SnmpType.Counter64;
    }

    public sealed class IP : ISnmpData
    {
        private readonly IPAddress _address;
        public IP(byte[] raw) { _address = new IPAddress(raw); }
        public SnmpType TypeCode => SnmpType.IPAddress;
        internal byte[] GetRaw() => _address.GetAddressBytes();
        public override string ToString() => _address.ToString();
    }

    /// <summary>Opaque values (net-snmp sends floats this way); ToString gives the bytes in hex.</summary>
    public sealed class Opaque : ISnmpData
    {
        private readonly byte[] _raw;
        public Opaque(byte[] raw) { _raw = raw; }
        public SnmpType TypeCode => SnmpType.Opaque;
        internal byte[] GetRaw() => _raw;
        public override string ToString() => BitConverter.ToString(_raw).Replace("-", " ");
    }

    /// <summary>Null and the v2 exception values: no content, ToString gives the type name.</summary>
    public class Null : ISnmpData
    {
        public virtual SnmpType TypeCode => SnmpType.Null;
        public override string ToString() => TypeCode.ToString();
    }

    public sealed class NoSuchObject : Null { public override SnmpType TypeCode => SnmpType.NoSuchObject; }
    public sealed class NoSuchInstance : Null { public override SnmpType TypeCode => SnmpType.NoSuchInstance; }
    public sealed class EndOfMibView : Null { public override SnmpType TypeCode => SnmpType.EndOfMibView; }

    /// <summary>Dotted OID ("1.3.6.1.2.1.1.1.0"); serialized to JSON as that text through its TypeConverter.</summary>
    [TypeConverter(typeof(ObjectIdentifierConverter))]
    public sealed class ObjectIdentifier : ISnmpData, IEquatable<ObjectIdentifier>
    {
        private readonly uint[] _ids;

        public ObjectIdentifier(string text)
        {
            _ids = text.Trim().TrimStart('.').Split('.').Select(s => uint.Parse(s, CultureInfo.InvariantCulture)).ToArray();
            if (_ids.Length < 2) throw new ArgumentException("An OID needs at least two parts: " + text);
        }

        public ObjectIdentifier(uint[] ids)
        {
            if (ids == null || ids.Length < 2) throw new ArgumentException("An OID needs at least two parts.");
            _ids = (uint[])ids.Clone();
        }

        public SnmpType TypeCode => SnmpType.ObjectIdentifier;
        public uint[] ToNumerical() => (uint[])_ids.Clone();
        public override string ToString() => string.Join(".", _ids);

        /// <summary>True when this OID lies strictly below root.</summary>
        internal bool IsBelow(ObjectIdentifier root) => _ids.Length > root._ids.Length && !root._ids.Where((id, i) => _ids[i] != id).Any();

        /// <summary>Lexicographic order of OIDs, used to see that a walk moves forward.</summary>
        internal int CompareTo(ObjectIdentifier other)
        {
            for (int i = 0; i < Math.Min(_ids.Length, other._ids.Length); i++)
                if (_ids[i] != other._ids[i]) return _ids[i].CompareTo(other._ids[i]);
            return _ids.Length.CompareTo(other._ids.Length);
        }

        public bool Equals(ObjectIdentifier other) => other != null && _ids.SequenceEqual(other._ids);
        public override bool Equals(object obj) => Equals(obj as ObjectIdentifier);
        public override int GetHashCode() => ToString().GetHashCode();
    }

    public sealed class ObjectIdentifierConverter : TypeConverter
    {
        public override bool CanConvertFrom(ITypeDescriptorContext context, Type sourceType) => sourceType == typeof(string);
        public override bool CanConvertTo(ITypeDescriptorContext context, Type destinationType) => destinationType == typeof(string);
        public override object ConvertFrom(ITypeDescriptorContext context, CultureInfo culture, object value) => new ObjectIdentifier((string)value);
        public override object ConvertTo(ITypeDescriptorContext context, CultureInfo culture, object value, Type destinationType) => value?.ToString();
    }

    /// <summary>One variable binding: an OID and its value (Null in a request).</summary>
    public sealed class Variable
    {
        public Variable(ObjectIdentifier id) : this(id, new Null()) { }
        public Variable(ObjectIdentifier id, ISnmpData data) { Id = id; Data = data; }
        public ObjectIdentifier Id { get; }
        public ISnmpData Data { get; }
        public override string ToString() => "Variable: Id: " + Id + "; Data: " + Data;
    }

    public class OperationException : Exception
    {
        public OperationException(string message) : base(message) { }
        public IPAddress Agent { get; protected set; }

        public static OperationException Create(string message, IPAddress agent)
        {
            return new OperationException(message) { Agent = agent };
        }

        public override string ToString() => base.ToString() + Environment.NewLine + "Agent: " + Agent;
    }
}
