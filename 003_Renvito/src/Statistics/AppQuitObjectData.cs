using System;
using System.CodeDom.Compiler;
using System.Diagnostics;
using Google.Protobuf;
using Google.Protobuf.Collections;
using Google.Protobuf.Reflection;

namespace Renvito.Statistics
{
    [DebuggerDisplay("{ToString(),nq}")]
    public sealed class AppQuitObjectData : IMessage<AppQuitObjectData>, IMessage, IEquatable<AppQuitObjectData>, IDeepCloneable<AppQuitObjectData>, IBufferMessage
    {
        private UnknownFieldSet _unknownFields;
        private int _hasBits0;

        public const int SecondsSinceStartFieldNumber = 2;
        private uint secondsSinceStart_;

        public const int DemuxConnectionFailureCountFieldNumber = 3;
        private uint demuxConnectionFailureCount_;

        public const int DiscardedEventsCountFieldNumber = 5;
        private uint discardedEventsCount_;

        public const int GeneratedFromCacheFieldNumber = 6;
        private bool generatedFromCache_;

        public const int ShopVisibleFieldNumber = 7;
        private bool shopVisible_;

        public const int QuitReasonFieldNumber = 8;
        private string quitReason_;

        private static readonly MessageParser<AppQuitObjectData> _parser = new MessageParser<AppQuitObjectData>(() => new AppQuitObjectData());

        private static readonly uint SecondsSinceStartDefaultValue = 0u;
        private static readonly uint DemuxConnectionFailureCountDefaultValue = 0u;
        private static readonly uint DiscardedEventsCountDefaultValue = 0u;
        private static readonly bool GeneratedFromCacheDefaultValue = false;
        private static readonly bool ShopVisibleDefaultValue = false;
        private static readonly string QuitReasonDefaultValue = "";

        [DebuggerNonUserCode]
        [GeneratedCode("protoc", null)]
        public static MessageParser<AppQuitObjectData> Parser
        {
            get { return _parser; }
        }

        [DebuggerNonUserCode]
        [GeneratedCode("protoc", null)]
        public static MessageDescriptor Descriptor
        {
            get { return StatisticsReflection.Descriptor.MessageTypes[10]; }
        }

        [DebuggerNonUserCode]
        [GeneratedCode("protoc", null)]
        MessageDescriptor IMessage.Descriptor
        {
            get { return Descriptor; }
        }

        [DebuggerNonUserCode]
        [GeneratedCode("protoc", null)]
        public AppQuitObjectData()
        {
        }

        [DebuggerNonUserCode]
        [GeneratedCode("protoc", null)]
        public AppQuitObjectData(AppQuitObjectData other) : this()
        {
            _hasBits0 = other._hasBits0;
            secondsSinceStart_ = other.secondsSinceStart_;
            demuxConnectionFailureCount_ = other.demuxConnectionFailureCount_;
            discardedEventsCount_ = other.discardedEventsCount_;
            generatedFromCache_ = other.generatedFromCache_;
            shopVisible_ = other.shopVisible_;
            quitReason_ = other.quitReason_;
            _unknownFields = UnknownFieldSet.Clone(other._unknownFields);
        }

        [DebuggerNonUserCode]
        [GeneratedCode("protoc", null)]
        public AppQuitObjectData Clone()
        {
            return new AppQuitObjectData(this);
        }

        [DebuggerNonUserCode]
        [GeneratedCode("protoc", null)]
        public uint SecondsSinceStart
        {
            get
            {
                if ((_hasBits0 & 1) != 0)
                {
                    return secondsSinceStart_;
                }
                return SecondsSinceStartDefaultValue;
            }
            set
            {
                _hasBits0 |= 1;
                secondsSinceStart_ = value;
            }
        }

        [DebuggerNonUserCode]
        [GeneratedCode("protoc", null)]
        public bool HasSecondsSinceStart
        {
            get { return (_hasBits0 & 1) != 0; }
        }

        [DebuggerNonUserCode]
        [GeneratedCode("protoc", null)]
        public void ClearSecondsSinceStart()
        {
            _hasBits0 &= ~1;
        }

        [DebuggerNonUserCode]
        [GeneratedCode("protoc", null)]
        public uint DemuxConnectionFailureCount
        {
            get
            {
                if ((_hasBits0 & 2) != 0)
                {
                    return demuxConnectionFailureCount_;
                }
                return DemuxConnectionFailureCountDefaultValue;
            }
            set
            {
                _hasBits0 |= 2;
                demuxConnectionFailureCount_ = value;
            }
        }

        [DebuggerNonUserCode]
        [GeneratedCode("protoc", null)]
        public bool HasDemuxConnectionFailureCount
        {
            get { return (_hasBits0 & 2) != 0; }
        }

        [DebuggerNonUserCode]
        [GeneratedCode("protoc", null)]
        public void ClearDemuxConnectionFailureCount()
        {
            _hasBits0 &= ~2;
        }

        [DebuggerNonUserCode]
        [GeneratedCode("protoc", null)]
        public uint DiscardedEventsCount
        {
            get
            {
                if ((_hasBits0 & 4) != 0)
                {
                    return discardedEventsCount_;
                }
                return DiscardedEventsCountDefaultValue;
            }
            set
            {
                _hasBits0 |= 4;
                discardedEventsCount_ = value;
            }
        }

        [DebuggerNonUserCode]
        [GeneratedCode("protoc", null)]
        public bool HasDiscardedEventsCount
        {
            get { return (_hasBits0 & 4) != 0; }
        }

        [DebuggerNonUserCode]
        [GeneratedCode("protoc", null)]
        public void ClearDiscardedEventsCount()
        {
            _hasBits0 &= ~4;
        }

        [DebuggerNonUserCode]
        [GeneratedCode("protoc", null)]
        public bool GeneratedFromCache
        {
            get
            {
                if ((_hasBits0 & 8) != 0)
                {
                    return generatedFromCache_;
                }
                return GeneratedFromCacheDefaultValue;
            }
            set
            {
                _hasBits0 |= 8;
                generatedFromCache_ = value;
            }
        }

        [DebuggerNonUserCode]
        [GeneratedCode("protoc", null)]
        public bool HasGeneratedFromCache
        {
            get { return (_hasBits0 & 8) != 0; }
        }

        [DebuggerNonUserCode]
        [GeneratedCode("protoc", null)]
        public void ClearGeneratedFromCache()
        {
            _hasBits0 &= ~8;
        }

        [DebuggerNonUserCode]
        [GeneratedCode("protoc", null)]
        public bool ShopVisible
        {
            get
            {
                if ((_hasBits0 & 16) != 0)
                {
                    return shopVisible_;
                }
                return ShopVisibleDefaultValue;
            }
            set
            {
                _hasBits0 |= 16;
                shopVisible_ = value;
            }
        }

        [DebuggerNonUserCode]
        [GeneratedCode("protoc", null)]
        public bool HasShopVisible
        {
            get { return (_hasBits0 & 16) != 0; }
        }

        [DebuggerNonUserCode]
        [GeneratedCode("protoc", null)]
        public void ClearShopVisible()
        {
            _hasBits0 &= ~16;
        }

        [DebuggerNonUserCode]
        [GeneratedCode("protoc", null)]
        public string QuitReason
        {
            get { return quitReason_ ?? QuitReasonDefaultValue; }
            set { quitReason_ = ProtoPreconditions.CheckNotNull(value, "value"); }
        }

        [DebuggerNonUserCode]
        [GeneratedCode("protoc", null)]
        public bool HasQuitReason
        {
            get { return quitReason_ != null; }
        }

        [DebuggerNonUserCode]
        [GeneratedCode("protoc", null)]
        public void ClearQuitReason()
        {
            quitReason_ = null;
        }

        [DebuggerNonUserCode]
        [GeneratedCode("protoc", null)]
        public override bool Equals(object other)
        {
            return Equals(other as AppQuitObjectData);
        }

        [DebuggerNonUserCode]
        [GeneratedCode("protoc", null)]
        public bool Equals(AppQuitObjectData other)
        {
            if (ReferenceEquals(other, null))
            {
                return false;
            }
            if (ReferenceEquals(other, this))
            {
                return true;
            }
            if (SecondsSinceStart != other.SecondsSinceStart) return false;
            if (DemuxConnectionFailureCount != other.DemuxConnectionFailureCount) return false;
            if (DiscardedEventsCount != other.DiscardedEventsCount) return false;
            if (GeneratedFromCache != other.GeneratedFromCache) return false;
            if (ShopVisible != other.ShopVisible) return false;
            if (QuitReason != other.QuitReason) return false;
            return Equals(_unknownFields, other._unknownFields);
        }

        [DebuggerNonUserCode]
        [GeneratedCode("protoc", null)]
        public override int GetHashCode()
        {
            int hash = 1;
            if (HasSecondsSinceStart) hash ^= SecondsSinceStart.GetHashCode();
            if (HasDemuxConnectionFailureCount) hash ^= DemuxConnectionFailureCount.GetHashCode();
            if (HasDiscardedEventsCount) hash ^= DiscardedEventsCount.GetHashCode();
            if (HasGeneratedFromCache) hash ^= GeneratedFromCache.GetHashCode();
            if (HasShopVisible) hash ^= ShopVisible.GetHashCode();
            if (HasQuitReason) hash ^= QuitReason.GetHashCode();
            if (_unknownFields != null)
            {
                hash ^= _unknownFields.GetHashCode();
            }
            return hash;
        }

        [DebuggerNonUserCode]
        [GeneratedCode("protoc", null)]
        public override string ToString()
        {
            return JsonFormatter.ToDiagnosticString(this);
        }

        [DebuggerNonUserCode]
        [GeneratedCode("protoc", null)]
        public void WriteTo(CodedOutputStream output)
        {
            output.WriteRawMessage(this);
        }

        [DebuggerNonUserCode]
        [GeneratedCode("protoc", null)]
        void IBufferMessage.InternalWriteTo(ref WriteContext output)
        {
            if (HasSecondsSinceStart)
            {
                output.WriteRawTag(16);
                output.WriteUInt32(SecondsSinceStart);
            }
            if (HasDemuxConnectionFailureCount)
            {
                output.WriteRawTag(24);
                output.WriteUInt32(DemuxConnectionFailureCount);
            }
            if (HasDiscardedEventsCount)
            {
                output.WriteRawTag(40);
                output.WriteUInt32(DiscardedEventsCount);
            }
            if (HasGeneratedFromCache)
            {
                output.WriteRawTag(48);
                output.WriteBool(GeneratedFromCache);
            }
            if (HasShopVisible)
            {
                output.WriteRawTag(56);
                output.WriteBool(ShopVisible);
            }
            if (HasQuitReason)
            {
                output.WriteRawTag(66);
                output.WriteString(QuitReason);
            }
            if (_unknownFields != null)
            {
                _unknownFields.WriteTo(ref output);
            }
        }

        [DebuggerNonUserCode]
        [GeneratedCode("protoc", null)]
        public int CalculateSize()
        {
            int size = 0;
            if (HasSecondsSinceStart)
            {
                size += 1 + CodedOutputStream.ComputeUInt32Size(SecondsSinceStart);
            }
            if (HasDemuxConnectionFailureCount)
            {
                size += 1 + CodedOutputStream.ComputeUInt32Size(DemuxConnectionFailureCount);
            }
            if (HasDiscardedEventsCount)
            {
                size += 1 + CodedOutputStream.ComputeUInt32Size(DiscardedEventsCount);
            }
            if (HasGeneratedFromCache)
            {
                size += 1 + 1;
            }
            if (HasShopVisible)
            {
                size += 1 + 1;
            }
            if (HasQuitReason)
            {
                size += 1 + CodedOutputStream.ComputeStringSize(QuitReason);
            }
            if (_unknownFields != null)
            {
                size += _unknownFields.CalculateSize();
            }
            return size;
        }

        [DebuggerNonUserCode]
        [GeneratedCode("protoc", null)]
        public void MergeFrom(AppQuitObjectData other)
        {
            if (other == null)
            {
                return;
            }
            if (other.HasSecondsSinceStart)
            {
                SecondsSinceStart = other.SecondsSinceStart;
            }
            if (other.HasDemuxConnectionFailureCount)
            {
                DemuxConnectionFailureCount = other.DemuxConnectionFailureCount;
            }
            if (other.HasDiscardedEventsCount)
            {
                DiscardedEventsCount = other.DiscardedEventsCount;
            }
            if (other.HasGeneratedFromCache)
            {
                GeneratedFromCache = other.GeneratedFromCache;
            }
            if (other.HasShopVisible)
            {
                ShopVisible = other.ShopVisible;
            }
            if (other.HasQuitReason)
            {
                QuitReason = other.QuitReason;
            }
            _unknownFields = UnknownFieldSet.MergeFrom(_unknownFields, other._unknownFields);
        }

        [DebuggerNonUserCode]
        [GeneratedCode("protoc", null)]
        public void MergeFrom(CodedInputStream input)
        {
            input.ReadRawMessage(this);
        }

        [DebuggerNonUserCode]
        [GeneratedCode("protoc", null)]
        void IBufferMessage.InternalMergeFrom(ref ParseContext input)
        {
            uint tag;
            while ((tag = input.ReadTag()) != 0)
            {
                if ((tag & 7) == 4)
                {
                    return;
                }
                switch (tag)
                {
                    default:
                        _unknownFields = UnknownFieldSet.MergeFieldFrom(_unknownFields, ref input);
                        break;
                    case 16:
                        SecondsSinceStart = input.ReadUInt32();
                        break;
                    case 24:
                        DemuxConnectionFailureCount = input.ReadUInt32();
                        break;
                    case 40:
                        DiscardedEventsCount = input.ReadUInt32();
                        break;
                    case 48:
                        GeneratedFromCache = input.ReadBool();
                        break;
                    case 56:
                        ShopVisible = input.ReadBool();
                        break;
                    case 66:
                        QuitReason = input.ReadString();
                        break;
                }
            }
        }

        [DebuggerNonUserCode]
        [GeneratedCode("protoc", null)]
        public static class Types
        {
            public enum QuitReason
            {
                [OriginalName("USER")] User = 1,
                [OriginalName("LOGOUT")] Logout = 2,
                [OriginalName("FAILEDRELOGIN")] Failedrelogin = 3,
                [OriginalName("LOGOUTPUSH")] Logoutpush = 4,
                [OriginalName("PATCH")] Patch = 5,
                [OriginalName("GOOFFLINE")] Gooffline = 6,
                [OriginalName("GOONLINE")] Goonline = 7,
                [OriginalName("USERBANNED")] Userbanned = 8,
                [OriginalName("RESTART")] Restart = 9,
                [OriginalName("CLIENTOUTDATED")] Clientoutdated = 10,
                [OriginalName("UNKNOWN")] Unknown = 11,
            }
        }
    }
}
