/*
 * Holds a protobuf response container with eight optional sub-message fields, numbered 1 through
 * 8, and any combination of them may be set at once because nothing here makes them exclusive.
 * Parsing enters through Parser or MergeFrom(CodedInputStream), which pass the bytes to
 * InternalMergeFrom. Writing enters through WriteTo, which reaches InternalWriteTo, and
 * CalculateSize must agree byte for byte with what InternalWriteTo emits. Fields with unrecognised
 * tags are kept in _unknownFields, so they survive a parse-and-write round trip. Cloning, merging,
 * equality and hashing all walk the same eight fields plus that unknown set.
 */
#pragma warning disable 1591, 0612, 3021, 8981
#region Designer generated code

using pb = global::Google.Protobuf;
using pbc = global::Google.Protobuf.Collections;
using pbr = global::Google.Protobuf.Reflection;
using scg = global::System.Collections.Generic;
namespace Renvito.Uplaydll {

  #region Messages
  [global::System.Diagnostics.DebuggerDisplayAttribute("{ToString(),nq}")]
  public sealed class OverlayRsp : pb::IMessage<OverlayRsp>
      , pb::IBufferMessage {
    /// <summary>
    /// Shared parser whose factory makes an empty OverlayRsp for each parse, which
    /// InternalMergeFrom then fills from the input.
    /// </summary>
    private static readonly pb::MessageParser<OverlayRsp> _parser = new pb::MessageParser<OverlayRsp>(() => new OverlayRsp());
    /// <summary>
    /// Stays null until a field with an unrecognised tag is read or merged in; every use below
    /// either checks for null or hands it to library helpers that accept null.
    /// </summary>
    private pb::UnknownFieldSet _unknownFields;

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public static pb::MessageParser<OverlayRsp> Parser { get { return _parser; } }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public static pbr::MessageDescriptor Descriptor {
      // Looks up this type's descriptor by its position, 16, in the file descriptor's message
      // list, which gives reflection-based tools such as JsonFormatter the field names and
      // numbers.
      get { return global::Renvito.Uplaydll.RenvitoDllReflection.Descriptor.MessageTypes[16]; }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    pbr::MessageDescriptor pb::IMessage.Descriptor {
      get { return Descriptor; }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public OverlayRsp() {
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public OverlayRsp(OverlayRsp other) : this() {
      // Deep copy: each non-null sub-message is cloned, so later changes to either instance don't
      // reach the other, and null fields stay null.
      overlayShowRsp_ = other.overlayShowRsp_ != null ? other.overlayShowRsp_.Clone() : null;
      overlaySetShopUrlRsp_ = other.overlaySetShopUrlRsp_ != null ? other.overlaySetShopUrlRsp_.Clone() : null;
      overlayShowBrowserUrlRsp_ = other.overlayShowBrowserUrlRsp_ != null ? other.overlayShowBrowserUrlRsp_.Clone() : null;
      overlayShowNotificationRsp_ = other.overlayShowNotificationRsp_ != null ? other.overlayShowNotificationRsp_.Clone() : null;
      overlayShowFriendInvitationRsp_ = other.overlayShowFriendInvitationRsp_ != null ? other.overlayShowFriendInvitationRsp_.Clone() : null;
      overlayShowFriendSelectionRsp_ = other.overlayShowFriendSelectionRsp_ != null ? other.overlayShowFriendSelectionRsp_.Clone() : null;
      overlayStateChangedPush_ = other.overlayStateChangedPush_ != null ? other.overlayStateChangedPush_.Clone() : null;
      overlayShowMicroAppRsp_ = other.overlayShowMicroAppRsp_ != null ? other.overlayShowMicroAppRsp_.Clone() : null;
      // Unrecognised fields are cloned too, so the copy writes the same extra bytes as the
      // original.
      _unknownFields = pb::UnknownFieldSet.Clone(other._unknownFields);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public OverlayRsp Clone() {
      return new OverlayRsp(this);
    }

    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public const int OverlayShowRspFieldNumber = 1;
    private global::Renvito.Uplaydll.OverlayShowRsp overlayShowRsp_;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public global::Renvito.Uplaydll.OverlayShowRsp OverlayShowRsp {
      get { return overlayShowRsp_; }
      set {
        // No null check: assigning null unsets the field, which is then skipped when writing,
        // sizing, hashing and merging.
        overlayShowRsp_ = value;
      }
    }

    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public const int OverlaySetShopUrlRspFieldNumber = 2;
    private global::Renvito.Uplaydll.OverlaySetShopUrlRsp overlaySetShopUrlRsp_;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public global::Renvito.Uplaydll.OverlaySetShopUrlRsp OverlaySetShopUrlRsp {
      get { return overlaySetShopUrlRsp_; }
      set {
        overlaySetShopUrlRsp_ = value;
      }
    }

    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public const int OverlayShowBrowserUrlRspFieldNumber = 3;
    private global::Renvito.Uplaydll.OverlayShowBrowserUrlRsp overlayShowBrowserUrlRsp_;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public global::Renvito.Uplaydll.OverlayShowBrowserUrlRsp OverlayShowBrowserUrlRsp {
      get { return overlayShowBrowserUrlRsp_; }
      set {
        overlayShowBrowserUrlRsp_ = value;
      }
    }

    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public const int OverlayShowNotificationRspFieldNumber = 4;
    private global::Renvito.Uplaydll.OverlayShowNotificationRsp overlayShowNotificationRsp_;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public global::Renvito.Uplaydll.OverlayShowNotificationRsp OverlayShowNotificationRsp {
      get { return overlayShowNotificationRsp_; }
      set {
        overlayShowNotificationRsp_ = value;
      }
    }

    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public const int OverlayShowFriendInvitationRspFieldNumber = 5;
    private global::Renvito.Uplaydll.OverlayShowFriendInvitationRsp overlayShowFriendInvitationRsp_;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public global::Renvito.Uplaydll.OverlayShowFriendInvitationRsp OverlayShowFriendInvitationRsp {
      get { return overlayShowFriendInvitationRsp_; }
      set {
        overlayShowFriendInvitationRsp_ = value;
      }
    }

    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public const int OverlayShowFriendSelectionRspFieldNumber = 6;
    private global::Renvito.Uplaydll.OverlayShowFriendSelectionRsp overlayShowFriendSelectionRsp_;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public global::Renvito.Uplaydll.OverlayShowFriendSelectionRsp OverlayShowFriendSelectionRsp {
      get { return overlayShowFriendSelectionRsp_; }
      set {
        overlayShowFriendSelectionRsp_ = value;
      }
    }

    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public const int OverlayStateChangedPushFieldNumber = 7;
    private global::Renvito.Uplaydll.OverlayStateChangedPush overlayStateChangedPush_;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public global::Renvito.Uplaydll.OverlayStateChangedPush OverlayStateChangedPush {
      get { return overlayStateChangedPush_; }
      set {
        overlayStateChangedPush_ = value;
      }
    }

    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public const int OverlayShowMicroAppRspFieldNumber = 8;
    private global::Renvito.Uplaydll.OverlayShowMicroAppRsp overlayShowMicroAppRsp_;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public global::Renvito.Uplaydll.OverlayShowMicroAppRsp OverlayShowMicroAppRsp {
      get { return overlayShowMicroAppRsp_; }
      set {
        overlayShowMicroAppRsp_ = value;
      }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public override bool Equals(object other) {
      // An argument that isn't an OverlayRsp becomes null through the as cast and so compares
      // unequal.
      return Equals(other as OverlayRsp);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public bool Equals(OverlayRsp other) {
      if (ReferenceEquals(other, null)) {
        return false;
      }
      if (ReferenceEquals(other, this)) {
        return true;
      }
      // object.Equals treats two nulls as equal and otherwise calls the sub-message's own Equals,
      // so fields are compared by content, not by reference.
      if (!object.Equals(OverlayShowRsp, other.OverlayShowRsp)) return false;
      if (!object.Equals(OverlaySetShopUrlRsp, other.OverlaySetShopUrlRsp)) return false;
      if (!object.Equals(OverlayShowBrowserUrlRsp, other.OverlayShowBrowserUrlRsp)) return false;
      if (!object.Equals(OverlayShowNotificationRsp, other.OverlayShowNotificationRsp)) return false;
      if (!object.Equals(OverlayShowFriendInvitationRsp, other.OverlayShowFriendInvitationRsp)) return false;
      if (!object.Equals(OverlayShowFriendSelectionRsp, other.OverlayShowFriendSelectionRsp)) return false;
      if (!object.Equals(OverlayStateChangedPush, other.OverlayStateChangedPush)) return false;
      if (!object.Equals(OverlayShowMicroAppRsp, other.OverlayShowMicroAppRsp)) return false;
      // Unknown fields take part as well, so two messages that differ only in unrecognised data
      // are unequal.
      return Equals(_unknownFields, other._unknownFields);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public override int GetHashCode() {
      // Starts at 1 and XORs in the hash of each set field; unset fields leave it unchanged, so
      // messages that Equals accepts hash alike.
      int hash = 1;
      if (overlayShowRsp_ != null) hash ^= OverlayShowRsp.GetHashCode();
      if (overlaySetShopUrlRsp_ != null) hash ^= OverlaySetShopUrlRsp.GetHashCode();
      if (overlayShowBrowserUrlRsp_ != null) hash ^= OverlayShowBrowserUrlRsp.GetHashCode();
      if (overlayShowNotificationRsp_ != null) hash ^= OverlayShowNotificationRsp.GetHashCode();
      if (overlayShowFriendInvitationRsp_ != null) hash ^= OverlayShowFriendInvitationRsp.GetHashCode();
      if (overlayShowFriendSelectionRsp_ != null) hash ^= OverlayShowFriendSelectionRsp.GetHashCode();
      if (overlayStateChangedPush_ != null) hash ^= OverlayStateChangedPush.GetHashCode();
      if (overlayShowMicroAppRsp_ != null) hash ^= OverlayShowMicroAppRsp.GetHashCode();
      if (_unknownFields != null) {
        hash ^= _unknownFields.GetHashCode();
      }
      return hash;
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public override string ToString() {
      // Renders the message as JSON text for diagnostics; the DebuggerDisplay attribute on the
      // class shows this same string.
      return pb::JsonFormatter.ToDiagnosticString(this);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public void WriteTo(pb::CodedOutputStream output) {
      output.WriteRawMessage(this);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    void pb::IBufferMessage.InternalWriteTo(ref pb::WriteContext output) {
      // Fields go out in ascending field-number order, each only when non-null: a one-byte tag,
      // then WriteMessage adds the sub-message's length followed by its bytes.
      if (overlayShowRsp_ != null) {
        output.WriteRawTag(10);
        output.WriteMessage(OverlayShowRsp);
      }
      if (overlaySetShopUrlRsp_ != null) {
        output.WriteRawTag(18);
        output.WriteMessage(OverlaySetShopUrlRsp);
      }
      if (overlayShowBrowserUrlRsp_ != null) {
        output.WriteRawTag(26);
        output.WriteMessage(OverlayShowBrowserUrlRsp);
      }
      if (overlayShowNotificationRsp_ != null) {
        output.WriteRawTag(34);
        output.WriteMessage(OverlayShowNotificationRsp);
      }
      if (overlayShowFriendInvitationRsp_ != null) {
        output.WriteRawTag(42);
        output.WriteMessage(OverlayShowFriendInvitationRsp);
      }
      if (overlayShowFriendSelectionRsp_ != null) {
        output.WriteRawTag(50);
        output.WriteMessage(OverlayShowFriendSelectionRsp);
      }
      if (overlayStateChangedPush_ != null) {
        output.WriteRawTag(58);
        output.WriteMessage(OverlayStateChangedPush);
      }
      if (overlayShowMicroAppRsp_ != null) {
        output.WriteRawTag(66);
        output.WriteMessage(OverlayShowMicroAppRsp);
      }
      if (_unknownFields != null) {
        // Unrecognised fields kept from parsing are written last, after all known fields.
        _unknownFields.WriteTo(ref output);
      }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public int CalculateSize() {
      int size = 0;
      if (overlayShowRsp_ != null) {
        // The 1 counts the tag byte: every tag here, 10 through 66, is below 128 and so fits in
        // one varint byte, while ComputeMessageSize covers the length prefix and the body.
        size += 1 + pb::CodedOutputStream.ComputeMessageSize(OverlayShowRsp);
      }
      if (overlaySetShopUrlRsp_ != null) {
        size += 1 + pb::CodedOutputStream.ComputeMessageSize(OverlaySetShopUrlRsp);
      }
      if (overlayShowBrowserUrlRsp_ != null) {
        size += 1 + pb::CodedOutputStream.ComputeMessageSize(OverlayShowBrowserUrlRsp);
      }
      if (overlayShowNotificationRsp_ != null) {
        size += 1 + pb::CodedOutputStream.ComputeMessageSize(OverlayShowNotificationRsp);
      }
      if (overlayShowFriendInvitationRsp_ != null) {
        size += 1 + pb::CodedOutputStream.ComputeMessageSize(OverlayShowFriendInvitationRsp);
      }
      if (overlayShowFriendSelectionRsp_ != null) {
        size += 1 + pb::CodedOutputStream.ComputeMessageSize(OverlayShowFriendSelectionRsp);
      }
      if (overlayStateChangedPush_ != null) {
        size += 1 + pb::CodedOutputStream.ComputeMessageSize(OverlayStateChangedPush);
      }
      if (overlayShowMicroAppRsp_ != null) {
        size += 1 + pb::CodedOutputStream.ComputeMessageSize(OverlayShowMicroAppRsp);
      }
      if (_unknownFields != null) {
        size += _unknownFields.CalculateSize();
      }
      return size;
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public void MergeFrom(OverlayRsp other) {
      // A null source leaves this message unchanged.
      if (other == null) {
        return;
      }
      if (other.overlayShowRsp_ != null) {
        // An empty target is created first so the source's sub-message is merged into it rather
        // than its reference being shared; an existing target keeps any values the source doesn't
        // set.
        if (overlayShowRsp_ == null) {
          OverlayShowRsp = new global::Renvito.Uplaydll.OverlayShowRsp();
        }
        OverlayShowRsp.MergeFrom(other.OverlayShowRsp);
      }
      if (other.overlaySetShopUrlRsp_ != null) {
        if (overlaySetShopUrlRsp_ == null) {
          OverlaySetShopUrlRsp = new global::Renvito.Uplaydll.OverlaySetShopUrlRsp();
        }
        OverlaySetShopUrlRsp.MergeFrom(other.OverlaySetShopUrlRsp);
      }
      if (other.overlayShowBrowserUrlRsp_ != null) {
        if (overlayShowBrowserUrlRsp_ == null) {
          OverlayShowBrowserUrlRsp = new global::Renvito.Uplaydll.OverlayShowBrowserUrlRsp();
        }
        OverlayShowBrowserUrlRsp.MergeFrom(other.OverlayShowBrowserUrlRsp);
      }
      if (other.overlayShowNotificationRsp_ != null) {
        if (overlayShowNotificationRsp_ == null) {
          OverlayShowNotificationRsp = new global::Renvito.Uplaydll.OverlayShowNotificationRsp();
        }
        OverlayShowNotificationRsp.MergeFrom(other.OverlayShowNotificationRsp);
      }
      if (other.overlayShowFriendInvitationRsp_ != null) {
        if (overlayShowFriendInvitationRsp_ == null) {
          OverlayShowFriendInvitationRsp = new global::Renvito.Uplaydll.OverlayShowFriendInvitationRsp();
        }
        OverlayShowFriendInvitationRsp.MergeFrom(other.OverlayShowFriendInvitationRsp);
      }
      if (other.overlayShowFriendSelectionRsp_ != null) {
        if (overlayShowFriendSelectionRsp_ == null) {
          OverlayShowFriendSelectionRsp = new global::Renvito.Uplaydll.OverlayShowFriendSelectionRsp();
        }
        OverlayShowFriendSelectionRsp.MergeFrom(other.OverlayShowFriendSelectionRsp);
      }
      if (other.overlayStateChangedPush_ != null) {
        if (overlayStateChangedPush_ == null) {
          OverlayStateChangedPush = new global::Renvito.Uplaydll.OverlayStateChangedPush();
        }
        OverlayStateChangedPush.MergeFrom(other.OverlayStateChangedPush);
      }
      if (other.overlayShowMicroAppRsp_ != null) {
        if (overlayShowMicroAppRsp_ == null) {
          OverlayShowMicroAppRsp = new global::Renvito.Uplaydll.OverlayShowMicroAppRsp();
        }
        OverlayShowMicroAppRsp.MergeFrom(other.OverlayShowMicroAppRsp);
      }
      // Unknown fields from both messages are combined rather than replaced.
      _unknownFields = pb::UnknownFieldSet.MergeFrom(_unknownFields, other._unknownFields);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public void MergeFrom(pb::CodedInputStream input) {
      // Reads until the input ends, merging into the current contents instead of resetting them
      // first.
      input.ReadRawMessage(this);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    void pb::IBufferMessage.InternalMergeFrom(ref pb::ParseContext input) {
      uint tag;
      // ReadTag returns 0 at the end of the input, which ends the loop.
      while ((tag = input.ReadTag()) != 0) {
      // Wire type 4 is an end-group marker; on one, reading stops and keeps whatever has been read
      // so far.
      if ((tag & 7) == 4) {
        // Abort on any end group tag.
        return;
      }
      switch(tag) {
          default:
            // Any tag not matched below, including a known field number arriving with an
            // unexpected wire type, is stored in _unknownFields rather than dropped.
            _unknownFields = pb::UnknownFieldSet.MergeFieldFrom(_unknownFields, ref input);
            break;
          case 10: {
            // When the same field appears more than once in the input, the later occurrence is
            // merged into the message already read instead of replacing it.
            if (overlayShowRsp_ == null) {
              OverlayShowRsp = new global::Renvito.Uplaydll.OverlayShowRsp();
            }
            input.ReadMessage(OverlayShowRsp);
            break;
          }
          case 18: {
            if (overlaySetShopUrlRsp_ == null) {
              OverlaySetShopUrlRsp = new global::Renvito.Uplaydll.OverlaySetShopUrlRsp();
            }
            input.ReadMessage(OverlaySetShopUrlRsp);
            break;
          }
          case 26: {
            if (overlayShowBrowserUrlRsp_ == null) {
              OverlayShowBrowserUrlRsp = new global::Renvito.Uplaydll.OverlayShowBrowserUrlRsp();
            }
            input.ReadMessage(OverlayShowBrowserUrlRsp);
            break;
          }
          case 34: {
            if (overlayShowNotificationRsp_ == null) {
              OverlayShowNotificationRsp = new global::Renvito.Uplaydll.OverlayShowNotificationRsp();
            }
            input.ReadMessage(OverlayShowNotificationRsp);
            break;
          }
          case 42: {
            if (overlayShowFriendInvitationRsp_ == null) {
              OverlayShowFriendInvitationRsp = new global::Renvito.Uplaydll.OverlayShowFriendInvitationRsp();
            }
            input.ReadMessage(OverlayShowFriendInvitationRsp);
            break;
          }
          case 50: {
            if (overlayShowFriendSelectionRsp_ == null) {
              OverlayShowFriendSelectionRsp = new global::Renvito.Uplaydll.OverlayShowFriendSelectionRsp();
            }
            input.ReadMessage(OverlayShowFriendSelectionRsp);
            break;
          }
          case 58: {
            if (overlayStateChangedPush_ == null) {
              OverlayStateChangedPush = new global::Renvito.Uplaydll.OverlayStateChangedPush();
            }
            input.ReadMessage(OverlayStateChangedPush);
            break;
          }
          case 66: {
            // Tag 66 is (8 << 3) | 2, field 8 as a length-delimited sub-message.
            if (overlayShowMicroAppRsp_ == null) {
              OverlayShowMicroAppRsp = new global::Renvito.Uplaydll.OverlayShowMicroAppRsp();
            }
            input.ReadMessage(OverlayShowMicroAppRsp);
            break;
          }
        }
      }
    }

  }

  #endregion

}

#endregion Designer generated code
