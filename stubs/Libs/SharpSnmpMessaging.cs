// Stand-in for Lextm.SharpSnmpLib (not served by any registry here): SNMP v1/v2c requests over UDP
// (Get, GetNext walk, GetBulk walk, broadcast discovery) as the service calls them. Written from the callers.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Lextm.SharpSnmpLib.Security;

namespace Lextm.SharpSnmpLib.Security
{
    /// <summary>v3 privacy; the service passes null (v1/v2c only).</summary>
    public interface IPrivacyProvider { }
}

namespace Lextm.SharpSnmpLib.Pipeline
{
    // WhatsUpper.cs imports this namespace without using any of its members; this keeps the import valid.
    internal static class PipelineNamespace { }
}

namespace Lextm.SharpSnmpLib.Messaging
{
    /// <summary>
    /// Sends v1/v2c requests over UDP. Each request is a SnmpMessage whose values are cleared to
    /// Null and which carries a new request id. Exchange sends it from a new socket and waits out
    /// the timeout for a response PDU with that id, skipping datagrams that fail to decode. In
    /// Messenger a nonzero error status throws ErrorException, and an expired wait throws
    /// TimeoutException. The walks repeat GETNEXT or GETBULK from the last OID returned. They stop
    /// at endOfMibView, at an OID not beyond the previous one, or, in WithinSubtree mode, outside
    /// the table. Discoverer broadcasts one sysDescr GET.
    /// </summary>
    public enum WalkMode { Default, WithinSubtree }

    public interface ISnmpPdu
    {
        SnmpType TypeCode { get; }
        Integer32 RequestId { get; }
        Integer32 ErrorStatus { get; }
        Integer32 ErrorIndex { get; }
        IList<Variable> Variables { get; }
    }

    public interface ISnmpMessage
    {
        VersionCode Version { get; }
        ISnmpPdu Pdu();
        IList<Variable> Variables();
    }

    /// <summary>A v1/v2c message with its PDU; ToString names the error status as "status: N;".</summary>
    internal sealed class SnmpMessage : ISnmpMessage, ISnmpPdu
    {
        internal readonly OctetString Community;
        internal readonly SnmpType PduType;
        internal readonly int RequestIdValue, Status, Index;
        internal readonly IList<Variable> Vars;

        internal SnmpMessage(VersionCode version, OctetString community, SnmpType pduType, int requestId, int status, int index, IList<Variable> vars)
        {
            Version = version; Community = community; PduType = pduType; RequestIdValue = requestId; Status = status; Index = index; Vars = vars;
        }

        public VersionCode Version { get; }
        public ISnmpPdu Pdu() => this;
        public IList<Variable> Variables() => Vars;
        SnmpType ISnmpPdu.TypeCode => PduType;
        public Integer32 RequestId => new Integer32(RequestIdValue);
        public Integer32 ErrorStatus => new Integer32(Status);
        public Integer32 ErrorIndex => new Integer32(Index);
        IList<Variable> ISnmpPdu.Variables => Vars;

        public override string ToString() =>
            $"{PduType} message: version: {Version}; request id: {RequestIdValue}; error status: {Status}; error index: {Index}; variables: " +
            string.Join(", ", Vars.Select(v => v.Id + " = " + v.Data));

        private static int _lastId = Environment.TickCount & 0xFFFF;
        internal static int NextId() => Interlocked.Increment(ref _lastId) & 0x7FFFFFFF;

        /// <summary>Sends this message and waits for the response with the same request id.</summary>
        internal SnmpMessage Exchange(IPEndPoint receiver, int timeout)
        {
            using (var socket = new Socket(receiver.AddressFamily, SocketType.Dgram, ProtocolType.Udp))
            {
                var bytes = Ber.EncodeMessage(this);
                socket.SendTo(bytes, receiver);
                var buffer = new byte[65535];
                var deadline = DateTime.UtcNow.AddMilliseconds(timeout);
                while (true)
                {
                    int left = (int)(deadline - DateTime.UtcNow).TotalMilliseconds;
                    if (left <= 0 || !socket.Poll(left * 1000, SelectMode.SelectRead))
                        throw TimeoutException.Create("Request timed out after " + timeout + "-ms.", receiver.Address, timeout);
                    EndPoint from = new IPEndPoint(IPAddress.Any, 0);
                    int n = socket.ReceiveFrom(buffer, ref from);
                    SnmpMessage reply;
                    try { reply = Ber.DecodeMessage(buffer, n); }
                    catch (Exception) { continue; }
                    if (reply.PduType == SnmpType.ResponsePdu && reply.RequestIdValue == RequestIdValue) return reply;
                }
            }
        }
    }

    /// <summary>An answer whose error status is not zero; Body is that answer.</summary>
    public sealed class ErrorException : OperationException
    {
        private ErrorException(string message) : base(message) { }
        public ISnmpMessage Body { get; private set; }

        public static ErrorException Create(string message, IPAddress agent, ISnmpMessage body)
        {
            return new ErrorException(message) { Agent = agent, Body = body };
        }

        public override string ToString() =>
            base.ToString() + Environment.NewLine + "Error status: " + (ErrorCode)Body.Pdu().ErrorStatus.ToInt32() + Environment.NewLine + Body;
    }

    public sealed class TimeoutException : OperationException
    {
        private TimeoutException(string message) : base(message) { }
        public int Timeout { get; private set; }

        public static TimeoutException Create(string message, IPAddress agent, int timeout)
        {
            return new TimeoutException(message) { Agent = agent, Timeout = timeout };
        }
    }

    public static class Messenger
    {
        private static SnmpMessage Request(VersionCode version, SnmpType type, OctetString community, IList<Variable> variables, int a = 0, int b = 0)
        {
            // Any v3 request throws NotSupportedException here, and so do GetNextRequestMessage
            // and Discoverer, whereas the library itself handles v3 messages.
            if (version == VersionCode.V3) throw new NotSupportedException("SNMP v3 is not supported by this stand-in.");
            return new SnmpMessage(version, community, type, SnmpMessage.NextId(), a, b, variables.Select(v => new Variable(v.Id)).ToList());
        }

        private static SnmpMessage Checked(SnmpMessage reply, IPEndPoint endpoint)
        {
            if (reply.Status != 0) throw ErrorException.Create("error in response", endpoint.Address, reply);
            return reply;
        }

        public static IList<Variable> Get(VersionCode version, IPEndPoint endpoint, OctetString community, IList<Variable> variables, int timeout)
        {
            return Checked(Request(version, SnmpType.GetRequestPdu, community, variables).Exchange(endpoint, timeout), endpoint).Vars;
        }

        /// <summary>v1-style walk with GETNEXT; adds the rows to list and returns how many were added.</summary>
        public static int Walk(VersionCode version, IPEndPoint endpoint, OctetString community, ObjectIdentifier table, IList<Variable> list, int timeout, WalkMode mode)
        {
            int count = 0;
            var current = table;
            while (true)
            {
                var reply = Request(version, SnmpType.GetNextRequestPdu, community, new[] { new Variable(current) }).Exchange(endpoint, timeout);
                // v1 agents answer noSuchName past the end of their MIB.
                if (reply.Status == (int)ErrorCode.NoSuchName) return count;
                var next = Checked(reply, endpoint).Vars.Single();
                if (!Accept(next, current, table, mode)) return count;
                list.Add(next);
                count++;
                current = next.Id;
            }
        }

        /// <summary>v2 walk with GETBULK (non-repeaters 0); adds the rows to list and returns how many were added.</summary>
        public static int BulkWalk(VersionCode version, IPEndPoint endpoint, OctetString community, ObjectIdentifier table, IList<Variable> list, int timeout, int maxRepetitions, WalkMode mode, IPrivacyProvider privacy, ISnmpMessage report)
        {
            // privacy and report are never read in this stub; in the library they serve v3
            // requests, which this stub refuses.
            if (version == VersionCode.V1) throw new NotSupportedException("GETBULK needs SNMP v2.");
            int count = 0;
            var current = table;
            while (true)
            {
                var reply = Request(version, SnmpType.GetBulkRequestPdu, community, new[] { new Variable(current) }, 0, maxRepetitions).Exchange(endpoint, timeout);
                var rows = Checked(reply, endpoint).Vars;
                if (rows.Count == 0) return count;
                foreach (var next in rows)
                {
                    if (!Accept(next, current, table, mode)) return count;
                    list.Add(next);
                    count++;
                    current = next.Id;
                }
            }
        }

        private static bool Accept(Variable next, ObjectIdentifier current, ObjectIdentifier table, WalkMode mode)
        {
            if (next.Data.TypeCode == SnmpType.EndOfMibView) return false;
            // An agent that does not move forward would loop for ever.
            if (next.Id.CompareTo(current) <= 0) return false;
            return mode != WalkMode.WithinSubtree || next.Id.IsBelow(table);
        }
    }

    public sealed class GetNextRequestMessage : ISnmpMessage
    {
        private readonly SnmpMessage _message;

        public GetNextRequestMessage(int requestId, VersionCode version, OctetString community, IList<Variable> variables)
        {
            if (version == VersionCode.V3) throw new NotSupportedException("SNMP v3 is not supported by this stand-in.");
            _message = new SnmpMessage(version, community, SnmpType.GetNextRequestPdu, requestId, 0, 0, variables.Select(v => new Variable(v.Id)).ToList());
        }

        public VersionCode Version => _message.Version;
        public ISnmpPdu Pdu() => _message;
        public IList<Variable> Variables() => _message.Vars;

        /// <summary>Sends the request and returns the answer, whatever its error status; throws TimeoutException.</summary>
        public ISnmpMessage GetResponse(int timeout, IPEndPoint receiver) => _message.Exchange(receiver, timeout);

        public override string ToString() => _message.ToString();
    }

    public sealed class AgentFoundEventArgs : EventArgs
    {
        public AgentFoundEventArgs(IPEndPoint agent, Variable variable) { Agent = agent; Variable = variable; }
        public IPEndPoint Agent { get; }
        public Variable Variable { get; }
    }

    /// <summary>Finds agents by sending a sysDescr GET to a (broadcast) endpoint and collecting the answers.</summary>
    public sealed class Discoverer
    {
        private static readonly ObjectIdentifier SysDescr = new ObjectIdentifier("1.3.6.1.2.1.1.1.0");

        public event EventHandler<AgentFoundEventArgs> AgentFound;

        /// <summary>Blocks for interval milliseconds, raising AgentFound for each agent that answers.</summary>
        public void Discover(VersionCode version, IPEndPoint broadcastAddress, OctetString community, int interval)
        {
            if (version == VersionCode.V3) throw new NotSupportedException("SNMP v3 is not supported by this stand-in.");
            var request = new SnmpMessage(version, community, SnmpType.GetRequestPdu, SnmpMessage.NextId(), 0, 0, new List<Variable> { new Variable(SysDescr) });
            using (var socket = new Socket(broadcastAddress.AddressFamily, SocketType.Dgram, ProtocolType.Udp))
            {
                socket.EnableBroadcast = true;
                socket.SendTo(Ber.EncodeMessage(request), broadcastAddress);
                var buffer = new byte[65535];
                var deadline = DateTime.UtcNow.AddMilliseconds(interval);
                int left;
                while ((left = (int)(deadline - DateTime.UtcNow).TotalMilliseconds) > 0)
                {
                    if (!socket.Poll(left * 1000, SelectMode.SelectRead)) break;
                    EndPoint from = new IPEndPoint(IPAddress.Any, 0);
                    int n = socket.ReceiveFrom(buffer, ref from);
                    SnmpMessage reply;
                    try { reply = Ber.DecodeMessage(buffer, n); }
                    catch (Exception) { continue; }
                    if (reply.PduType != SnmpType.ResponsePdu || reply.RequestIdValue != request.RequestIdValue || reply.Status != 0) continue;
                    AgentFound?.Invoke(this, new AgentFoundEventArgs((IPEndPoint)from, reply.Vars.FirstOrDefault()));
                }
            }
        }
    }
}
