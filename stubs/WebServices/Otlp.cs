// Stand-in for the product's telemetry collector (OTLP/HTTP, protobuf): decodes just enough of an
// ExportTraceServiceRequest to count its spans and read their names, and keeps running totals.
using System;
using System.Collections.Generic;
using System.Text;

namespace Stubs.WebServices
{
    internal sealed class Otlp
    {
        readonly object gate = new object();
        readonly List<string> names = new List<string>();
        int requests;

        /// <summary>ExportTraceServiceRequest: resource_spans(1) -> scope_spans(2) -> spans(2) -> name(5).</summary>
        public List<string> Add(byte[] body)
        {
            var found = new List<string>();
            foreach (var rs in Fields(body, 0, body.Length, 1))
                foreach (var ss in Fields(body, rs.Item1, rs.Item2, 2))
                    foreach (var sp in Fields(body, ss.Item1, ss.Item2, 2))
                    {
                        string name = "";
                        foreach (var n in Fields(body, sp.Item1, sp.Item2, 5)) name = Encoding.UTF8.GetString(body, n.Item1, n.Item2 - n.Item1);
                        found.Add(name);
                    }
            lock (gate) { names.AddRange(found); requests++; }
            return found;
        }

        public object Summary() { lock (gate) return new { count = names.Count, names = names.ToArray(), requests }; }

        public void Reset() { lock (gate) { names.Clear(); requests = 0; } }

        /// <summary>(start, end) of every length-delimited field with the given number in buf[start..end).</summary>
        static IEnumerable<Tuple<int, int>> Fields(byte[] buf, int pos, int end, int wanted)
        {
            while (pos < end)
            {
                ulong tag = Varint(buf, ref pos, end);
                int field = (int)(tag >> 3), wire = (int)(tag & 7);
                switch (wire)
                {
                    case 0: Varint(buf, ref pos, end); break;
                    case 1: pos += 8; break;
                    case 5: pos += 4; break;
                    case 2:
                        int len = checked((int)Varint(buf, ref pos, end));
                        if (len < 0 || pos + len > end) throw new FormatException("truncated protobuf field " + field);
                        if (field == wanted) yield return Tuple.Create(pos, pos + len);
                        pos += len;
                        break;
                    // Wire types 3 and 4 (groups) throw here, whereas protobuf parsers accept and
                    // skip them.
                    default: throw new FormatException("unsupported protobuf wire type " + wire);
                }
                if (pos > end) throw new FormatException("truncated protobuf message");
            }
        }

        static ulong Varint(byte[] buf, ref int pos, int end)
        {
            ulong v = 0;
            for (int shift = 0; shift < 64; shift += 7)
            {
                if (pos >= end) throw new FormatException("truncated varint");
                byte b = buf[pos++];
                v |= (ulong)(b & 0x7F) << shift;
                if ((b & 0x80) == 0) return v;
            }
            throw new FormatException("varint too long");
        }
    }
}
