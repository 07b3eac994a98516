/*
 * Fixed-capacity ring buffer of per-tick intent frames, each tagged with a context version in a
 * parallel array. Push overwrites the oldest frame when full. Acknowledge trims acknowledged
 * frames from the oldest end. RemoveOtherContexts rebuilds the ring with only one context's
 * frames. Acknowledge and the sequence getters assume frames are pushed in ascending sequence
 * order.
 */
using System;
using System.Collections.Generic;
using ALRALOR.Shared;
using ALRALOR.Shared.Physics;

namespace ALRALOR.Network.Input
{
    /// <summary>Ограниченный локальный буфер intent-кадров сessionного world-frame. Подтверждение применимо только внутри той же сессии.</summary>
    public sealed class InputFrameBuffer
    {
        public const int DefaultCapacity = 64;
        /// <summary>
        /// _head is the next slot to write and _tail is the oldest live slot. _labels[i] holds the
        /// context version of _buffer[i].
        /// </summary>
        private readonly IntentFrame[] _buffer; private readonly ulong[] _labels; private readonly int _capacity; private int _head, _tail, _count;
        public InputFrameBuffer(int capacity = DefaultCapacity) { if(capacity<=0) throw new ArgumentOutOfRangeException(nameof(capacity),"Capacity должен быть положительным."); _capacity=capacity;_buffer=new IntentFrame[capacity];_labels=new ulong[capacity]; }
        public int Count => _count;
        /// <summary>
        /// Example: with capacity 64 and _head at 0, the latest frame sits at index 63.
        /// </summary>
        public ulong? LatestSequence { get { if(_count==0) return null; int latest=(_head-1+_capacity)%_capacity; return _buffer[latest].Sequence; } }
        public ulong? OldestSequence { get { return _count==0?(ulong?)null:_buffer[_tail].Sequence; } }
        public void Push(in IntentFrame frame) => Push(in frame, 0UL);
        /// <summary>
        /// When the ring is full, _tail advances with _head, so the oldest frame is overwritten
        /// without notice.
        /// </summary>
        public void Push(in IntentFrame frame, ulong contextVersion)
        { SimulationTickRange.RequireAbsolute(frame.Sequence); _buffer[_head]=frame;_labels[_head]=contextVersion;_head=(_head+1)%_capacity;if(_count==_capacity)_tail=(_tail+1)%_capacity;else _count++; }
        public IReadOnlyList<IntentFrame> GetUnacked(ulong lastAckedSeq)
        { var result=new List<IntentFrame>(_count); for(int i=0;i<_count;i++){ int index=(_tail+i)%_capacity; var frame=_buffer[index]; if(frame.Sequence>lastAckedSeq)result.Add(frame); } return result; }
        /// <summary>
        /// Stops at the first frame above the acknowledged sequence. A lower sequence pushed later
        /// would stay behind it.
        /// </summary>
        public void Acknowledge(ulong lastAckedSeq) { while(_count>0 && _buffer[_tail].Sequence<=lastAckedSeq) { _tail=(_tail+1)%_capacity;_count--; } }

        /// <summary>
        /// Survivors are copied in their original order, then the ring is reset and the survivors
        /// are pushed again under the kept label. When nothing is removed, the buffer is left
        /// untouched.
        /// </summary>
        public int RemoveOtherContexts(ulong contextVersion)
        {
            int removed=0,kept=0; var survivors=new IntentFrame[_count];
            for(int i=0;i<_count;i++){int index=(_tail+i)%_capacity;if(_labels[index]==contextVersion)survivors[kept++]=_buffer[index];else removed++;}
            if(removed==0)return 0;
            Reset();
            for(int i=0;i<kept;i++)Push(in survivors[i],contextVersion);
            return removed;
        }
        /// <summary>
        /// The output lines up index-for-index with GetUnacked for the same argument, because both
        /// walk from _tail with the same filter.
        /// </summary>
        public IReadOnlyList<ulong> GetUnackedLabels(ulong lastAckedSeq)
        { var result=new List<ulong>(_count); for(int i=0;i<_count;i++){int index=(_tail+i)%_capacity;if(_buffer[index].Sequence>lastAckedSeq)result.Add(_labels[index]);} return result; }
        /// <summary>
        /// Array contents are left in place. They become unreachable because _count is 0.
        /// </summary>
        public void Reset() => _tail=_head=_count=0;
    }

    /// <summary>Effective input of one absolute simulation tick.</summary>
    public readonly struct IntentFrame
    {
        public readonly ulong Sequence; public readonly long TimestampMs; public readonly float Thrust, StrafeX, StrafeY, YawInput; public readonly YawCommandKind YawKind; public readonly float YawHeadingRad; public readonly bool FlightAssist; public readonly float DeltaTime;
        /// <summary>
        /// Defaults to TorqueFraction yaw with a heading of 0.
        /// </summary>
        public IntentFrame(ulong seq, long timestampMs, float thrust, float strafeX, float strafeY, float yawInput, bool flightAssist, float deltaTime) : this(seq, timestampMs, thrust, strafeX, strafeY, yawInput, flightAssist, deltaTime, YawCommandKind.TorqueFraction, 0f) { }
        public IntentFrame(ulong seq, long timestampMs, float thrust, float strafeX, float strafeY, float yawInput, bool flightAssist, float deltaTime, YawCommandKind yawKind, float yawHeadingRad) { Sequence=seq;TimestampMs=timestampMs;Thrust=thrust;StrafeX=strafeX;StrafeY=strafeY;YawInput=yawInput;FlightAssist=flightAssist;DeltaTime=deltaTime;YawKind=yawKind;YawHeadingRad=yawHeadingRad;}
    }
}
