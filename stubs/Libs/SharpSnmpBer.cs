// Stand-in for Lextm.SharpSnmpLib (not served by any registry here): BER encoding and decoding of
// SNMP v1/v2c messages (RFC 1157, RFC 3416) for the stand-in's Messenger and Discoverer.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Lextm.SharpSnmpLib.Messaging;

namespace Lextm.SharpSnmpLib
{
    /// <summary>
    /// Builds and parses the BER bytes of v1/v2c messages. EncodeMessage nests tag-length-value
    /// blocks as SEQUENCE {version, community, PDU}. DecodeMessage walks the same layout with
    /// Reader, which bounds each nested block by its stated length. Integer32 content is
    /// sign-extended, the unsigned types are read as big-endian numbers, and an unknown data tag
    /// throws InvalidDataException.
    /// </summary>
    internal static class Ber
    {
        private static byte[] Tlv(byte tag, byte[] content)
        {
            var s = new MemoryStream();
            s.WriteByte(tag);
            int n = content.Length;
            if (n < 0x80) s.WriteByte((byte)n);
            else
            {
                var len = BitConverter.GetBytes(n).Reverse().SkipWhile(b => b == 0).ToArray();
                s.WriteByte((byte)(0x80 | len.Length));
                s.Write(len, 0, len.Length);
            }
            s.Write(content, 0, n);
            return s.ToArray();
        }

        private static byte[] Seq(byte tag, params byte[][] parts) => Tlv(tag, parts.SelectMany(p => p).ToArray());

        private static byte[] Signed(long v)
        {
            var b = BitConverter.GetBytes(v).Reverse().ToList();
            while (b.Count > 1 && ((b[0] == 0 && b[1] < 0x80) || (b[0] == 0xFF && b[1] >= 0x80))) b.RemoveAt(0);
            return b.ToArray();
        }

        private static byte[] Unsigned(ulong v)
        {
            var b = BitConverter.GetBytes(v).Reverse().SkipWhile(x => x == 0).ToList();
            if (b.Count == 0 || b[0] >= 0x80) b.Insert(0, 0);
            return b.ToArray();
        }

        private static byte[] Oid(uint[] ids)
        {
            var s = new List<byte>();
            var parts = new[] { ids[0] * 40 + ids[1] }.Concat(ids.Skip(2));
            foreach (uint id in parts)
            {
                var chunk = new List<byte> { (byte)(id & 0x7F) };
                for (uint r = id >> 7; r > 0; r >>= 7) chunk.Insert(0, (byte)(0x80 | (r & 0x7F)));
                s.AddRange(chunk);
            }
            return s.ToArray();
        }

        internal static byte[] Encode(ISnmpData d)
        {
            byte tag = (byte)d.TypeCode;
            switch (d)
            {
                case Integer32 i: return Tlv(tag, Signed(i.ToInt32()));
                case OctetString o: return Tlv(tag, o.GetRaw());
                case ObjectIdentifier oid: return Tlv(tag, Oid(oid.ToNumerical()));
                case UnsignedData u: return Tlv(tag, Unsigned(u.Value));
                case IP ip: return Tlv(tag, ip.GetRaw());
                case Opaque op: return Tlv(tag, op.GetRaw());
                default: return Tlv(tag, new byte[0]); // Null and the exception values
            }
        }

        /// <summary>Message = SEQUENCE { version, community, PDU { request-id, error-status (non-repeaters), error-index (max-repetitions), varbinds } }.</summary>
        internal static byte[] EncodeMessage(SnmpMessage m)
        {
            var binds = Seq(0x30, m.Vars.Select(v => Seq(0x30, Encode(v.Id), Encode(v.Data))).ToArray());
            var pdu = Seq((byte)m.PduType, Encode(new Integer32(m.RequestIdValue)), Encode(new Integer32(m.Status)), Encode(new Integer32(m.Index)), binds);
            return Seq(0x30, Encode(new Integer32((int)m.Version)), Encode(m.Community), pdu);
        }

        private sealed class Reader
        {
            private readonly byte[] _b;
            private int _pos;
            private readonly int _end;
            public Reader(byte[] b, int pos, int end) { _b = b; _pos = pos; _end = end; }
            public bool More => _pos < _end;

            /// <summary>Reads one TLV header and returns its tag and a reader over its content.</summary>
            public byte Next(out Reader content, out byte[] raw)
            {
                if (_pos + 2 > _end) throw new InvalidDataException("Truncated SNMP message.");
                byte tag = _b[_pos++];
                int len = _b[_pos++];
                if (len >= 0x80)
                {
                    int n = len & 0x7F;
                    len = 0;
                    for (int i = 0; i < n; i++) len = (len << 8) | _b[_pos++];
                }
                if (len < 0 || _pos + len > _end) throw new InvalidDataException("Bad length in SNMP message.");
                content = new Reader(_b, _pos, _pos + len);
                raw = new byte[len];
                Array.Copy(_b, _pos, raw, 0, len);
                _pos += len;
                return tag;
            }
        }

        private static ISnmpData Decode(byte tag, byte[] c)
        {
            switch ((SnmpType)tag)
            {
                case SnmpType.Integer32: return new Integer32((int)c.Aggregate(c.Length > 0 && c[0] >= 0x80 ? -1L : 0L, (a, x) => (a << 8) | x));
                case SnmpType.OctetString: return new OctetString(c);
                case SnmpType.Null: return new Null();
                case SnmpType.ObjectIdentifier:
                    var ids = new List<uint>();
                    uint acc = 0;
                    foreach (byte x in c)
                    {
                        acc = (acc << 7) | (uint)(x & 0x7F);
                        if (x >= 0x80) continue;
                        if (ids.Count == 0) { ids.Add(acc < 80 ? acc / 40 : 2); ids.Add(acc < 80 ? acc % 40 : acc - 80); }
                        else ids.Add(acc);
                        acc = 0;
                    }
                    return new ObjectIdentifier(ids.ToArray());
                case SnmpType.IPAddress: return new IP(c);
                case SnmpType.Counter32: return new Counter32((uint)ToUnsigned(c));
                case SnmpType.Gauge32: return new Gauge32((uint)ToUnsigned(c));
                case SnmpType.TimeTicks: return new TimeTicks((uint)ToUnsigned(c));
                case SnmpType.Counter64: return new Counter64(ToUnsigned(c));
                case SnmpType.Opaque: return new Opaque(c);
                case SnmpType.NoSuchObject: return new NoSuchObject();
                case SnmpType.NoSuchInstance: return new NoSuchInstance();
                case SnmpType.EndOfMibView: return new EndOfMibView();
                default: throw new InvalidDataException("Unknown SNMP data type 0x" + tag.ToString("X2"));
            }
        }

        private static ulong ToUnsigned(byte[] c) => c.Aggregate(0UL, (a, x) => (a << 8) | x);

        private static int ReadInt(Reader r)
        {
            byte tag = r.Next(out _, out byte[] raw);
            return ((Integer32)Decode(tag, raw)).ToInt32();
        }

        internal static SnmpMessage DecodeMessage(byte[] buffer, int count)
        {
            new Reader(buffer, 0, count).Next(out Reader msg, out _);
            var version = (VersionCode)ReadInt(msg);
            msg.Next(out _, out byte[] community);
            byte pduType = msg.Next(out Reader pdu, out _);
            int requestId = ReadInt(pdu), status = ReadInt(pdu), index = ReadInt(pdu);
            pdu.Next(out Reader binds, out _);
            var vars = new List<Variable>();
            while (binds.More)
            {
                binds.Next(out Reader bind, out _);
                byte idTag = bind.Next(out _, out byte[] id);
                byte dataTag = bind.Next(out _, out byte[] data);
                vars.Add(new Variable((ObjectIdentifier)Decode(idTag, id), Decode(dataTag, data)));
            }
            return new SnmpMessage(version, new OctetString(community), (SnmpType)pduType, requestId, status, index, vars);
        }
    }
}
