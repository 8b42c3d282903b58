/*
 * Encodes and decodes the compact little-endian packets of a 30 Hz movement protocol and keeps the
 * per-connection state around them. Input packets carry the last few movement axes redundantly,
 * under a sequence number and an epoch. Inbox stores them in a 128-slot ring and releases one or
 * more per simulation tick, guessing briefly when one is missing. State packets carry a tick, an
 * ack and up to 48 fixed 12-byte actor rows. Track buffers and interpolates each actor's poses,
 * while Playout turns arrival times into a render tick with an adaptive jitter delay. Both readers
 * reject a wrong version or epoch.
 */
using System;
using System.Runtime.InteropServices;
using UnityEngine;

namespace Actor.Presentation
{
    internal static class FordMotion
    {
        internal const int Hz = 30;
        internal const int Repeat = 4, History = 128, RecoveryHistory = 36;
        internal const int MaxActors = 48, MaxDeferredTicks = 24, MaxStepsPerTick = 3;
        internal const float Step = 1f / Hz;
        /// <summary>
        /// The input header holds the version, seq at 1, count at 5 and epoch at 6, followed by two
        /// bytes per axis. The state header holds the version, tick at 1, ack at 5, count at 9 and
        /// epoch at 10, 20 bytes in all, followed by 12-byte rows.
        /// </summary>
        internal const int Header = 20, Row = 12, InputHeader = 10;
        private const byte Version = 2;

        internal static void PutInt(byte[] b, int p, int n)
        {
            // Little-endian order: 0x01020304 is stored as 04 03 02 01.
            b[p] = (byte)n; b[p + 1] = (byte)(n >> 8); b[p + 2] = (byte)(n >> 16); b[p + 3] = (byte)(n >> 24);
        }

        internal static int GetInt(byte[] b, int p)
        {
            return b[p] | (b[p + 1] << 8) | (b[p + 2] << 16) | (b[p + 3] << 24);
        }

        /// <summary>
        /// Floats travel as their raw bits through the overlapping Bits struct, so values
        /// round-trip exactly.
        /// </summary>
        private static void PutFloat(byte[] b, int p, float x)
        { var v = new Bits { f = x }; PutInt(b, p, v.i); }

        private static float GetFloat(byte[] b, int p)
        { var v = new Bits { i = GetInt(b, p) }; return v.f; }

        /// <summary>
        /// Writes the newest axes first, repeat of them clamped to 1..RecoveryHistory and to at
        /// most seq. Example: seq 2 with repeat 4 gives count 2, taken from slots 2 and 1, in a
        /// 14-byte packet.
        /// </summary>
        internal static int WriteInputs(byte[] data, Input[] ring, int seq, int epoch, int repeat = Repeat)
        {
            int count = Math.Min(seq, Math.Max(1, Math.Min(repeat, RecoveryHistory)));
            data[0] = Version; PutInt(data, 1, seq); data[5] = (byte)count; PutInt(data, 6, epoch);
            for (int i = 0; i < count; i++)
            {
                var axis = ring[(seq - i) % History].axis;
                data[InputHeader + i * 2] = (byte)axis.x;
                data[InputHeader + i * 2 + 1] = (byte)axis.y;
            }
            return InputHeader + count * 2;
        }

        internal static void BeginState(byte[] b, int tick, int count, int epoch)
        {
            b[0] = Version; PutInt(b, 1, tick); b[9] = (byte)count; PutInt(b, InputHeader, epoch);
        }

        internal static bool ReadHeader(byte[] b, int n, int epoch, out int tick, out int ack, out int count)
        {
            tick = ack = count = 0;
            if (b == null || n < Header || n > b.Length || b[0] != Version ||
                GetInt(b, InputHeader) != epoch) return false;
            tick = GetInt(b, 1); ack = GetInt(b, 5); count = b[9];
            // The length must match the row count exactly; e.g. 3 actors need 20 + 36 = 56 bytes.
            return tick > 0 && ack >= 0 && count <= MaxActors && n == Header + count * Row;
        }

        internal static void WriteRow(byte[] b, int i, Pose p)
        {
            int o = Header + i * Row;
            var axis = Axis.Of(p.face);
            b[o] = (byte)p.id; PutFloat(b, o + 1, p.at.x); PutFloat(b, o + 5, p.at.y);
            b[o + 9] = (byte)axis.x; b[o + 10] = (byte)axis.y; b[o + 11] = (byte)(p.moving ? 1 : 0);
        }

        internal static bool ReadRow(byte[] b, int i, int tick, out Pose pose)
        {
            int o = Header + i * Row;
            pose = new Pose {
                id = b[o], tick = tick,
                at = new Vector2(GetFloat(b, o + 1), GetFloat(b, o + 5)),
                face = new Axis((sbyte)b[o + 9], (sbyte)b[o + 10]).Direction,
                moving = b[o + 11] != 0
            };
            // Positions must lie in [0, 65536) on both axes, ids in 1..48, and the moving byte
            // must be 0 or 1.
            float limit = 65536f;
            return pose.id > 0 && pose.id <= MaxActors && pose.at.x >= 0f && pose.at.y >= 0f &&
                pose.at.x < limit && pose.at.y < limit && b[o + 11] <= 1;
        }

        /// <summary>
        /// Quantizes a direction to signed bytes scaled by 127 after clamping it to unit length;
        /// e.g. (1, 0) becomes (127, 0) and decodes back to (1, 0).
        /// </summary>
        internal readonly struct Axis
        {
            internal readonly sbyte x, y;
            internal Axis(sbyte x, sbyte y) { this.x = x; this.y = y; }
            internal static Axis Of(Vector2 v)
            {
                v = Vector2.ClampMagnitude(v, 1f);
                return new Axis((sbyte)Mathf.RoundToInt(v.x * 127f), (sbyte)Mathf.RoundToInt(v.y * 127f));
            }
            internal Vector2 Direction
            { get { return Vector2.ClampMagnitude(new Vector2(x / 127f, y / 127f), 1f); } }
        }

        internal struct Input
        {
            internal int seq;
            internal Axis axis;
            internal Vector2 end;
            internal float speed;
            internal double at;
        }

        /// <summary>
        /// Releases redundant input packets in sequence order from a ring indexed by seq % 128; ack
        /// is the last consumed seq and latest the highest received.
        /// </summary>
        internal sealed class Inbox
        {
            private readonly Input[] ring = new Input[History];
            internal int ack, latest, guessed;
            private Axis prior;
            internal float residenceMs;
            private int unspentTicks, quietTicks;
            private float previousSpeed;

            internal bool Offer(byte[] b, int n, int epoch, double now = 0)
            {
                if (b == null || n > b.Length || n < Row || b[0] != Version ||
                    GetInt(b, 6) != epoch) return false;
                int seq = GetInt(b, 1), count = b[5];
                // Rejects packets at or below ack, a seq within 128 of int.MaxValue, a count
                // outside 1..36 or above seq, a wrong length, and a jump of more than 512 past
                // latest.
                if (seq <= ack || seq > int.MaxValue - History ||
                    count < 1 || count > RecoveryHistory || count > seq ||
                    n != InputHeader + count * 2 || (latest > 0 && seq > latest + History * 4)) return false;
                // The first accepted packet sets ack so that its oldest carried input is consumed
                // next; e.g. seq 10 with count 4 sets ack to 6.
                if (latest == 0) ack = seq - count;
                for (int i = count - 1; i >= 0; i--)
                {
                    int item = seq - i;
                    // A slot already holding the same seq is kept, so repeats keep their first
                    // arrival time. Items at or below latest - 128 share a slot with newer ones
                    // and are skipped.
                    if (item > ack && item > latest - History && ring[item % History].seq != item)
                        ring[item % History] = new Input {
                            seq = item, at = now,
                            axis = new Axis((sbyte)b[InputHeader + i * 2], (sbyte)b[InputHeader + i * 2 + 1])
                        };
                }
                latest = Math.Max(latest, seq);
                return true;
            }

            /// <summary>
            /// Returns how many axes to apply this tick: one normally, up to three to catch up
            /// after empty ticks. Example: unspentTicks 5 with four inputs waiting uses 3 and
            /// leaves unspentTicks at 3.
            /// </summary>
            internal int ReadTick(Axis[] steps, float speed, double now)
            {
                if (speed != previousSpeed || speed <= 0f)
                    unspentTicks = 0;
                previousSpeed = speed;
                if (latest <= ack)
                {
                    quietTicks = Math.Min(quietTicks + 1, RecoveryHistory);
                    if (quietTicks >= RecoveryHistory) unspentTicks = 0;
                    else if (latest > 0 && speed > 0f)
                        unspentTicks = Math.Min(MaxDeferredTicks, unspentTicks + 1);
                    return 0;
                }
                quietTicks = 0;
                int wanted = 1 + Math.Min(unspentTicks, MaxStepsPerTick - 1), used = 0;
                while (used < wanted && latest > ack)
                    steps[used++] = Consume(now, unspentTicks);
                unspentTicks = Math.Max(0, unspentTicks - (used - 1));
                if (latest == ack) unspentTicks = 0;
                return used;
            }

            /// <summary>
            /// Leading zero axes are skipped while the prior axis was also zero and more input
            /// waits. A backlog above deferred + 6 is cut so that deferred + 2 remain; e.g. latest
            /// 20, ack 10 and deferred 0 set ack to 17 and consume 18.
            /// </summary>
            internal Axis Consume(double now = 0, int deferred = 0)
            {
                if (latest <= ack) return new Axis();
                while (latest - ack > 1 && prior.x == 0 && prior.y == 0)
                {
                    var repeated = ring[(ack + 1) % History];
                    if (repeated.seq != ack + 1 || repeated.axis.x != 0 || repeated.axis.y != 0) break;
                    ack++;
                }
                if (latest - ack > deferred + 6) ack = latest - deferred - 3;
                int target = ++ack;
                var input = ring[target % History];
                if (input.seq == target)
                { residenceMs = (float)Math.Max(0, (now - input.at) * 1000); prior = input.axis; guessed = 0; return prior; }
                // A missing slot repeats the prior axis for two ticks, then yields zero;
                // residenceMs of -1 marks a guessed axis.
                residenceMs = -1; guessed++;
                return guessed <= 2 ? prior : new Axis();
            }
        }

        /// <summary>
        /// Keeps the last 12 poses of one actor in a ring, with the newest at head.
        /// </summary>
        internal sealed class Track
        {
            private readonly Pose[] samples = new Pose[12];
            private int count, head;

            internal int LatestTick { get { return count == 0 ? 0 : samples[head].tick; } }

            internal void Push(Pose p)
            {
                // Older or duplicate ticks are dropped, and a move over 32 units clears the
                // history so the actor snaps instead of sliding.
                if (count > 0 && p.tick <= samples[head].tick) return;
                if (count > 0 && (p.at - samples[head].at).sqrMagnitude > 32f * 32f) count = 0;
                head = (head + 1) % samples.Length;
                samples[head] = p;
                count = Math.Min(count + 1, samples.Length);
            }

            /// <summary>
            /// Walks back from the newest pose to the first at or before tick and interpolates
            /// toward its successor; e.g. x 0 at tick 10 and x 4 at tick 12 give x 2 at tick 11. A
            /// tick before every sample returns the oldest pose.
            /// </summary>
            internal bool Sample(double tick, out Pose result)
            {
                result = samples[head];
                if (count == 0) { result = new Pose(); return false; }
                for (int i = 1; i < count; i++)
                {
                    var previous = samples[(head + samples.Length - i) % samples.Length];
                    if (previous.tick <= tick)
                    {
                        double weight = (tick - previous.tick) / (result.tick - previous.tick);
                        if (weight <= 1)
                            result.at = Vector2.Lerp(previous.at, result.at, (float)weight);
                        else if (result.moving && i == 1)
                        {
                            // A brief network arrival gap extrapolates along the last reported
                            // movement for at most one tick.
                            float extra = Mathf.Clamp((float)(tick - result.tick), 0, 1);
                            // The speed used is capped at 6 units per tick.
                            result.at += Vector2.ClampMagnitude((result.at - previous.at) / (result.tick - previous.tick), 6) * extra;
                        }
                        return true;
                    }
                    result = previous;
                }
                return true;
            }
        }

        /// <summary>
        /// Maps wall-clock time to a fractional server tick for rendering. anchor estimates when
        /// tick 0 would have arrived, and At subtracts a delay of 0.95 + 2 × jitter ticks, held
        /// within 1.15..4.
        /// </summary>
        internal sealed class Playout
        {
            private bool initialized;
            private double anchor, previousArrival, jitter;
            private int last;

            internal double DelayTicks { get { return Math.Max(1.15, Math.Min(4, .95 + jitter * 2)); } }
            internal double At(double now) { return (now - anchor) * Hz - DelayTicks; }

            internal bool Receive(int tick, double now)
            {
                if (initialized && tick <= last) return false;
                double arrival = now - tick / (double)Hz;
                // The first packet, or a gap of over one second, resets anchor and jitter.
                if (!initialized || now - previousArrival > 1)
                { anchor = arrival; jitter = 0; initialized = true; }
                else
                {
                    const double alpha = .1;
                    // The sample is how far the arrival gap in ticks differs from the tick gap;
                    // e.g. ticks 2 apart arriving 0.1 s apart give |3 - 2| = 1.
                    double sample = Math.Abs((now - previousArrival) * Hz - (tick - last));
                    jitter += alpha * (sample - jitter);
                    // The anchor moves 8% toward each estimate, but by at most 1 ms later or 12 ms
                    // earlier per packet, so it follows earlier arrivals faster.
                    anchor += Math.Max(-.012, Math.Min(.001, (arrival - anchor) * .08));
                }
                previousArrival = now; last = tick;
                return true;
            }
        }

        /// <summary>
        /// Overlaps a float and an int at offset 0 to reinterpret the bits without unsafe code.
        /// </summary>
        [StructLayout(LayoutKind.Explicit)]
        private struct Bits { [FieldOffset(0)] internal float f; [FieldOffset(0)] internal int i; }

        internal struct Pose
        {
            internal int id, tick; internal Vector2 at, face; internal bool moving;
        }
    }
}
